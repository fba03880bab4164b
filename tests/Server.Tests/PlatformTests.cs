using System.Security.Cryptography;
using System.Text;
using ET;
using ET.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>The live platform's token, rooms and push tasks through its stand-in, and its callback /tk.</summary>
    [Collection("Server")]
    public class PlatformTests
    {
        private readonly StandIn douyin;
        private readonly StandIn battle;

        public PlatformTests(ServerFixture fixture)
        {
            this.douyin = fixture.Douyin;
            this.battle = fixture.Battle;
        }

        /// <summary>The README's signing: header pairs sorted by name as k=v joined by '&', the body, the secret; MD5, Base64.</summary>
        private static string Sign(Dictionary<string, string> headers, string body) => Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(
                string.Join("&", headers.OrderBy(h => h.Key, StringComparer.Ordinal).Select(h => $"{h.Key}={h.Value}")) + body + "YOUR_DOUYIN_SECRET")));

        /// <summary>
        /// Posts to /tk with four signed headers; rightSignature false signs the body plus a space
        /// so the signature no longer matches, drop leaves that header off the request though it
        /// still counts in the signature, and body replaces the JSON sent. Returns the raw response
        /// text.
        /// </summary>
        private static string Callback(long roomId, string msgType, JArray entries, bool rightSignature = true, string drop = null, string body = null)
        {
            body ??= entries.ToString();
            Dictionary<string, string> headers = new() { ["x-roomid"] = roomId.ToString(), ["x-msg-type"] = msgType, ["x-nonce-str"] = "n1", ["x-timestamp"] = "1607153033" };
            HttpRequestMessage request = new(HttpMethod.Post, "/tk") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Add("x-signature", Sign(headers, rightSignature ? body : body + " "));
            foreach (var header in headers.Where(h => h.Key != drop))
            {
                request.Headers.Add(header.Key, header.Value);
            }
            return HttpTests.http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Builds one callback entry with fixed base fields; each extra pair adds or overwrites a
        /// key, and a null openId leaves sec_openid null.
        /// </summary>
        private static JObject Entry(string openId, params (string, object)[] fields)
        {
            JObject entry = new() { ["msg_id"] = "1", ["sec_openid"] = openId, ["avatar_url"] = "a", ["nickname"] = openId, ["timestamp"] = 1607153033 };
            foreach ((string key, object value) in fields)
            {
                entry[key] = JToken.FromObject(value);
            }
            return entry;
        }

        [Fact]
        public void AccessTokenIsFetchedAtStartAgainOnExpiryAndAfterA40004()
        {
            ServerFixture.Wait(() => this.douyin.Lines("POST /api/apps/v2/token").Count >= 2, 10000);
            ServerFixture.OnMain(() =>
            {
                GameDouyinComponent douyin = ServerFixture.GameScene.GetComponent<GameDouyinComponent>();
                // A bad token whose time never expires means the only way to a new token request
                // after the mark is the refused room lookup.
                douyin.AccessToken = "refused";
                douyin.AccessTokenTime = long.MaxValue;
                return true;
            });
            int mark = this.douyin.Mark;
            using TestClient refused = new(30302);
            Assert.Equal(ErrorCore.ERR_GetRoomInfoFial, refused.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "room-a" }).Error);
            this.douyin.WaitLine("POST /api/apps/v2/token", mark);
            // The login is retried only after the stored token has changed, so its success shows
            // the refetch took effect.
            ServerFixture.Wait(() => ServerFixture.OnMain(() => ServerFixture.GameScene.GetComponent<GameDouyinComponent>().AccessToken) != "refused");
            Assert.Equal(0, refused.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "room-a" }).Error);
        }

        [Fact]
        public void LoginWithARoomTokenAnswersThatRoomAndAnUnknownTokenIsRefused()
        {
            using TestClient client = new(30302);
            PlayerBasic first = client.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "room-a" }).Player;
            Assert.StartsWith("anchor-", first.name);
            using TestClient unknown = new(30302);
            Assert.Equal(ErrorCore.ERR_GetRoomInfoFial, unknown.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "no-such-room" }).Error);
        }

        [Fact]
        public void ARoomWithATokenStartsItsThreePushTasksAndStopsThemWhenTheMapGoes()
        {
            int mark = this.douyin.Mark;
            (TestClient client, _, Map map) = SessionTests.Bound("room-b");
            this.douyin.WaitLine($"POST /api/gift/top_gift {{\"room_id\":\"{map.RoomId}\"", mark);
            foreach (string type in new[] { "live_comment", "live_gift", "live_like" })
            {
                this.douyin.WaitLine($"POST /api/live_data/task/start {{\"roomid\":\"{map.RoomId}\",\"appid\":\"YOUR_DOUYIN_APP_ID\",\"msg_type\":\"{type}\"", mark);
            }
            // Once six polls are logged, the count must stay the same over 300 ms, so polling does
            // not go on repeating.
            ServerFixture.Wait(() => this.douyin.Lines("GET /api/live_data/task/get", mark).Count >= 6);
            int polls = this.douyin.Lines("GET /api/live_data/task/get", mark).Count;
            Thread.Sleep(300);
            Assert.Equal(polls, this.douyin.Lines("GET /api/live_data/task/get", mark).Count);
            // Closing the bound client lets the map go, which must send exactly three stop
            // requests for this room.
            client.Dispose();
            ServerFixture.Wait(() => this.douyin.Lines($"POST /api/live_data/task/stop {{\"roomid\":\"{map.RoomId}\"", mark).Count == 3);
        }

        [Fact]
        public void CallbackForwardsEveryEntryToTheRoomAndRefusesBadRequests()
        {
            (TestClient client, long roomId, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            int mark = this.battle.Mark;
            // Three distinct viewers each comment once, so three unit players are expected, the
            // spaced " 1 " content included.
            JArray comments = new(Entry("c1", ("content", " 1 ")), Entry("c2", ("content", "2")), Entry("c3", ("content", "3")));
            Assert.Equal(0, (int)JObject.Parse(Callback(roomId, "live_comment", comments))["Error"]);
            ServerFixture.Wait(() => ServerFixture.OnMain(() => map.UnitPlayers.Count) == 3);
            // Each of the three viewers sends one gift with the fourth key of GiftHash, which must
            // produce three pushes with GiftType 4.
            JArray gifts = new(new[] { "c1", "c2", "c3" }.Select(c => Entry(c, ("sec_gift_id", DouyinItem.GiftHash.Keys.ElementAt(3)), ("gift_num", 1), ("gift_value", 99))));
            Assert.Equal(0, (int)JObject.Parse(Callback(roomId, "live_gift", gifts))["Error"]);
            ServerFixture.Wait(() => client.All<G2C_GiftInfoPush>().Count(p => p.GiftType == 4) == 3);
            Assert.Equal(0, (int)JObject.Parse(Callback(roomId, "live_like", new JArray(Entry("c1", ("like_num", 1)), Entry("c2", ("like_num", 7)), Entry("c3", ("like_num", 5)))))["Error"]);
            // Likes add up across viewers: 1 + 7 + 5 = 13.
            client.Wait<G2C_LikeInfoPush>(p => p.TotalNum == 13);

            JArray more = new(Entry("c9", ("content", "4")));
            // A wrong signature, a missing roomid or msg-type header, or an empty body each get an
            // empty response.
            Assert.Equal("", Callback(roomId, "live_comment", more, rightSignature: false));
            Assert.Equal("", Callback(roomId, "live_comment", more, drop: "x-roomid"));
            Assert.Equal("", Callback(roomId, "live_comment", more, drop: "x-msg-type"));
            Assert.Equal("", Callback(roomId, "live_comment", more, body: ""));
            // A null sec_openid or a negative like_num is answered with error 200004.
            Assert.Equal(200004, (int)JObject.Parse(Callback(roomId, "live_comment", new JArray(Entry(null, ("content", "4")))))["Error"]);
            Assert.Equal(200004, (int)JObject.Parse(Callback(roomId, "live_like", new JArray(Entry("c2", ("like_num", -1)))))["Error"]);
            Thread.Sleep(200);
            Assert.Equal(3, ServerFixture.OnMain(() => map.UnitPlayers.Count));
            Assert.Equal(3, this.battle.Lines("addUnits [", mark).Count);
        }
    }
}
