/*
 * Checks the HTTP endpoint on local port 30300: the router listing, a 404 for an unknown path, and
 * the version record, which is kept as a one-entry JSON array on disk and read back on later
 * requests.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    [Collection("Server")]
    public class HttpTests
    {
        internal static readonly HttpClient http = new() { BaseAddress = new Uri("http://127.0.0.1:30300") };

        [Fact]
        public void GetRouterListsTheRealmsAndRouters()
        {
            JObject json = JObject.Parse(http.GetStringAsync("/get_router").Result);
            Assert.Equal(new[] { "127.0.0.1:30301" }, json["Realms"].ToObject<string[]>());
            Assert.Equal(new[] { "127.0.0.1:30304" }, json["Routers"].ToObject<string[]>());
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/no_such_path").Result.StatusCode);
        }

        [Fact]
        public void GetVersionCreatesVersion100OnceAndThenReturnsTheStoredRecord()
        {
            JObject first = JObject.Parse(http.GetStringAsync("/get_version").Result);
            Assert.Equal(100, (int)first["Version"]);
            Assert.StartsWith("https://", (string)first["Url"]);
            string file = "../Db/1/VersionInfo.json";
            JArray stored = JArray.Parse(File.ReadAllText(file));
            Assert.Single(stored);
            // Editing the stored version to 123 shows the next answer comes from the file, not a
            // fresh default, and the file still holding one entry shows no second record was
            // added.
            stored[0]["Version"] = 123;
            File.WriteAllText(file, stored.ToString());
            Assert.Equal(123, (int)JObject.Parse(http.GetStringAsync("/get_version").Result)["Version"]);
            Assert.Single(JArray.Parse(File.ReadAllText(file)));
        }
    }
}
