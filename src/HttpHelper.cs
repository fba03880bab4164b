/*
 * HTTP helpers for both sides. They read request bodies and write JSON replies for HttpListener,
 * and make blocking outbound POST and GET calls to the platform API through HttpClient, whose
 * target host PlatformUrl can redirect. The outbound calls return the body on a success status and
 * null otherwise, logging the status code. Signature builds a Base64 MD5 digest over sorted
 * headers, body and secret.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net.Http;

namespace ET.Server
{
    public static class HttpHelper
    {
        public static async ETTask<string> GetBodyParameter(HttpListenerContext context)
        {
            // Reads the whole request body as text with StreamReader's default UTF-8 decoding.
            return await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        }

        public static void Response(HttpListenerContext context, object response)
        {
            // ContentLength64 is the UTF-8 byte count of the JSON, which can exceed its character
            // count for non-ASCII text.
            byte[] buffer = Encoding.UTF8.GetBytes(JsonHelper.ToJson(response));
            context.Response.StatusCode = 200;
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The setting DOUYIN_API_URL (a scheme and host such as http://127.0.0.1:30500) points the platform
        /// requests at another server; unset, the written addresses stay.
        /// </summary>
        private static string PlatformUrl(string url)
        {
            string host = Environment.GetEnvironmentVariable("DOUYIN_API_URL");
            // When the variable is set, its trailing slash is trimmed and only the path and query
            // of url are kept, replacing url's scheme and host; url must then be absolute for Uri
            // to parse it.
            return string.IsNullOrEmpty(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// 发送POST请求
        /// </summary>
        /// <param name="url">请求URL</param>
        /// <param name="heads">请求头</param>
        /// <param name="param">请求参数</param>
        public static string PostRequestByDouyin(string url, Dictionary<string, string> heads, JObject param)
        {
            // No request is sent without a url and a non-empty JSON body; callers get null, the
            // same as for a failed status.
            if (string.IsNullOrEmpty(url) || param == null || param.Count <= 0)
            {
                return null;
            }

            using var client = new HttpClient();
            // 设置请求头
            client.DefaultRequestHeaders.Accept.TryParseAdd("application/json");

            //添加header请求头
            if (heads != null && heads.Count >= 0)
            {
                foreach (KeyValuePair<string, string> item in heads)
                {
                    client.DefaultRequestHeaders.Add(item.Key, item.Value);
                }
            }
            
            // 参数加入content
            HttpContent httpContent = new StringContent(JsonConvert.SerializeObject(param), Encoding.UTF8, "application/json");

            //请求出果
            var response = client.PostAsync(PlatformUrl(url), httpContent).Result;
            // A non-success status is logged at debug level with the url as passed in, not the
            // redirected one, and yields null.
            if (response.IsSuccessStatusCode)
            {
                return response.Content.ReadAsStringAsync().Result;
            }

            var statusCode = response.StatusCode.ToString();
            Log.Debug($"http请求错误...statusCode:{statusCode}, url:{url}");
            return null;
        }

        /// <summary>
        /// 发送Get请求
        /// </summary>
        /// <param name="baseUrl">请求URL</param>
        /// <param name="heads">请求头</param>
        /// <param name="param">GET请求参数</param>
        public static string GetRequestByDouyin(string baseUrl, Dictionary<string, string> heads, Dictionary<string, string> param)
        {
            // A GET with no query parameters is never sent and returns null.
            if (string.IsNullOrEmpty(baseUrl) || (param == null || param.Count <= 0))
            {
                return null;
            }
            using var client = new HttpClient();
            // 设置请求头
            client.DefaultRequestHeaders.Accept.TryParseAdd("application/json");

            //添加header请求头
            if (heads != null && heads.Count >= 0)
            {
                foreach (KeyValuePair<string, string> item in heads)
                {
                    client.DefaultRequestHeaders.Add(item.Key, item.Value);
                }
            }

            //添加GET请求参数
            var url = new StringBuilder(PlatformUrl(baseUrl));
            // Parameters are appended as key=value pairs joined by &, in the order param.Keys
            // yields them; {a:1, b:2} gives ?a=1&b=2 after the base url.
            if (param != null && param.Count >= 0)
            {
                url.Append('?');
                var queryParams = new List<string>(param.Keys);
                for (var i = 0; i < param.Count; i++)
                {
                    url.Append(queryParams[i]).Append('=').Append(param[queryParams[i]]);
                    if (i < param.Count - 1)
                    {
                        url.Append('&');
                    }
                }
            }

            //请求出果
            var response = client.GetAsync(url.ToString()).Result;
            if (response.IsSuccessStatusCode)
            {
                return response.Content.ReadAsStringAsync().Result;
            }

            var statusCode = response.StatusCode.ToString();
            Log.Debug($"http请求错误...statusCode:{statusCode}, url:{url}");
            return null;
        }

        //签名
        public static string Signature(Dictionary<string, string> header, string bodyStr, string secret)
        {
            // Header keys are sorted with the default string comparer and joined as key=value with
            // &, and the body and secret follow. Headers {b:2, a:1}, body X and secret S hash the
            // text a=1&b=2XS, and the 16-byte MD5 digest comes back as a 24-character Base64
            // string.
            List<string> headKeyList = new List<string>(4);
            headKeyList.AddRange(header.Select(keyValuePair => keyValuePair.Key));
            headKeyList.Sort();

            List<string> headSignData = new List<string>(4);
            headSignData.AddRange(headKeyList.Select(key => key + "=" + header[key]));
            var joinHeaderStr = string.Join("&", headSignData);
            var md5StrSign = joinHeaderStr + bodyStr + secret;
            byte[] md5Hash = MD5.HashData(Encoding.UTF8.GetBytes(md5StrSign));
            return Convert.ToBase64String(md5Hash);
        }
    }
}
