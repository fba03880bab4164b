/*
 * Keeps an access token for the Douyin open API and calls two API endpoints with it. Awake fetches
 * the token, and Update fetches it again once the current time passes AccessTokenTime. GetRoomInfo
 * and TopGifts send the token in a header and refuse to run without one. When either gets error
 * code 40004, it sets AccessTokenTime to 0, so the next Update fetches a fresh token.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    [FriendOfAttribute(typeof (ET.Server.GameDouyinComponent))]
    public static  class GameDouyinComponentSystem
    {
        public class GameDouyinComponentAwakeSystem : AwakeSystem<GameDouyinComponent>
        {
            protected override void Awake(GameDouyinComponent self)
            {
                Log.Info("创建抖音组件...");
                self.InitAccessToken();
            }
        }

        public class GameDouyinComponentDestroySystem : DestroySystem<GameDouyinComponent>
        {
            protected override void Destroy(GameDouyinComponent self)
            {
            }
        }

        public class GameDouyinComponentUpdateSystem : UpdateSystem<GameDouyinComponent>
        {
            protected override void Update(GameDouyinComponent self)
            {
                // A failed fetch leaves AccessTokenTime unchanged. Once it has expired, the fetch
                // is retried on every update until it succeeds.
                if (TimeHelper.ClientNow() <= self.AccessTokenTime)
                {
                    return;
                }

                self.InitAccessToken();
            }
        }

        /// <summary>
        /// Posts the app credentials to the token endpoint. On success, it stores the token and its
        /// expiry time in milliseconds. On an empty response or a nonzero err_no, it logs the
        /// problem and changes nothing.
        /// </summary>
        public static void InitAccessToken(this GameDouyinComponent self)
        {
            Dictionary<string, string> headersMap = new Dictionary<string, string>();
            JObject jsonObj = new JObject();
            jsonObj.Add("appid", "YOUR_APP_ID");
            jsonObj.Add("secret", "YOUR_APP_SECRET");
            jsonObj.Add("grant_type", "client_credential");

            string str = HttpHelper.PostRequestByDouyin("https://developer.toutiao.com/api/apps/v2/token", headersMap, jsonObj);
            if (string.IsNullOrEmpty(str))
            {
                Log.Error("InitAccessToken - GetAccessTokenUrl请求失败...返回为null");
                return;
            }

            JObject json = JObject.Parse(str);
            // This token response reports its status in err_no. The webcast calls below read
            // errcode instead.
            int errcode = Convert.ToInt32(json.SelectToken("err_no"));
            if (errcode != 0)
            {
                string errorMsg = Convert.ToString(json.SelectToken("err_tips"));
                Log.Error($"InitAccessToken - GetAccessTokenUrl请求成功...返回错误:{errcode}, 错误信息:{errorMsg}");
                return;
            }

            self.AccessToken = Convert.ToString(json.SelectToken("data").SelectToken("access_token"));
            long tsLen = Convert.ToInt64(json.SelectToken("data").SelectToken("expires_in"));
            // expires_in is in seconds and is scaled to milliseconds. For example, 7200 gives an
            // expiry 7200000 ms after now.
            self.AccessTokenTime = TimeHelper.ClientNow() + tsLen * 1000;
            Log.Info($"AccessToken刷新完成, AccessTokenTime:{self.AccessTokenTime}");
        }

        /// <summary>
        /// Exchanges a live token for the room info JSON. It returns the parsed response on
        /// success. It returns null when no access token is held, the response is empty, or errcode
        /// is nonzero.
        /// </summary>
        public static JObject GetRoomInfo(this GameDouyinComponent self, string token)
        {
            if (string.IsNullOrEmpty(self.AccessToken))
            {
                Log.Error("InitRoomId...AccessToken为null");
                return null;
            }

            Dictionary<string, string> headersMap = new Dictionary<string, string>();
            headersMap.Add("X-Token", self.AccessToken);
            JObject jsonObj = new JObject();
            jsonObj.Add("token", token);

            // 方式一, 通过token, 换取信息 [房间号和房主openid]
            string ttInfo = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/webcastmate/info", headersMap, jsonObj);
            if (string.IsNullOrEmpty(ttInfo))
            {
                Log.Error($"InitRoomId - GetLiveInfoUrl请求失败...返回为null");
                return null;
            }

            JObject ttInfoJson = JObject.Parse(ttInfo);
            int errcode = Convert.ToInt32(ttInfoJson.SelectToken("errcode"));
            if (errcode != 0)
            {
                if (errcode == 40004)
                {
                    Log.Debug($"InitRoomId - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    // Setting the expiry to 0 makes the Update check ClientNow() <= 0 fail, so the
                    // token is fetched again on the next update.
                    self.AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"InitRoomId - GetLiveInfoUrl请求成功...返回错误:{errcode}");
                }

                return null;
            }

            return ttInfoJson;
        }

        /// <summary>
        /// 热门礼物 [抖音查询半个小时热度值最高的礼物]
        /// </summary>
        public static void TopGifts(this GameDouyinComponent self, long roomId)
        {
            // TopGifts returns nothing. It only logs failures, and on error code 40004 it triggers
            // a token refresh as GetRoomInfo does.
            if (string.IsNullOrEmpty(self.AccessToken))
            {
                Log.Error($"TopGifts...AccessToken为null");
                return;
            }

            JArray giftArray = new JArray();
            // The request lists every gift id that is a key in DouyinItem.GiftHash.
            foreach (string giftId in DouyinItem.GiftHash.Keys)
            {
                giftArray.Add(giftId);
            }

            Dictionary<string, string> headersMap = new Dictionary<string, string>();
            headersMap.Add("x-token", self.AccessToken);
            JObject jsonObj = new JObject();
            jsonObj.Add("room_id", roomId.ToString());
            jsonObj.Add("app_id", "YOUR_APP_ID");
            jsonObj.Add("sec_gift_id_list", giftArray);

            string jsonGifts = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/gift/top_gift", headersMap, jsonObj);
            if (string.IsNullOrEmpty(jsonGifts))
            {
                Log.Error("TopGifts - TopGiftUrl请求失败...返回为null");
                return;
            }

            JObject jsonObject = JObject.Parse(jsonGifts);
            int errcode = Convert.ToInt32(jsonObject.SelectToken("errcode"));
            // A zero errcode leads to no further action. A nonzero errcode is only logged, except
            // 40004, which forces a token refresh.
            if (errcode != 0)
            {
                if (errcode == 40004)
                {
                    Log.Debug($"TopGifts - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    self.AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"TopGifts - TopGiftUrl请求成功...返回错误:{errcode}, str={jsonGifts}");
                }
            }
        }
    }
}
