using ET;
using ET.Server;
using Newtonsoft.Json.Linq;
using Struct;
using Xunit;

namespace Server.Tests
{
    /// <summary>Viewers' comments, gifts and likes, the rank and the battle server's events, driven as the program is.</summary>
    [Collection("Server")]
    public class ViewerTests
    {
        /// <summary>
        /// Gift ids sent as GiftId exactly as written. Each test states the effect its id is
        /// expected to trigger.
        /// </summary>
        private const string Revive1 = "n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=";
        private const string Revive3 = "28rYzVFNyXEXFC8HI+f/WG+I7a6lfl3OyZZjUS+CVuwCgYZrPrUdytGHu0c=";
        private const string LevelUp = "PJ0FFeaDzXUreuUBZH6Hs+b56Jh0tQjrq0bIrrlZmv13GSAL9Q1hf59fjGk=";
        private const string Buff = "IkkadLfz7O/a5UR45p/OOCCG6ewAWVbsuzR/Z+v1v76CBU+mTG/wPjqdpfg=";
        private readonly StandIn battle;

        public ViewerTests(ServerFixture fixture) => this.battle = fixture.Battle;

        /// <summary>
        /// RoomId is taken from the map, so the event reaches that map and no other.
        /// </summary>
        private static void Comment(Map map, string openId, string content) =>
                ServerFixture.SendActor(new R2G_LiveComment { OpenId = openId, RoomId = map.RoomId, Content = content, NickName = openId, Url = "u" });

        private static void Gift(Map map, string openId, string giftId, long num = 1, long value = 10) =>
                ServerFixture.SendActor(new R2G_LiveGift { OpenId = openId, RoomId = map.RoomId, GiftId = giftId, GiftNum = num, GiftValue = value, NickName = openId, Url = "u" });

        private static void Like(Map map, string openId, long likes) =>
                ServerFixture.SendActor(new R2G_LiveLike { OpenId = openId, RoomId = map.RoomId, Likes = likes, NickName = openId, Url = "u" });

        private static UnitPlayerData Unit(Map map, string openId) => ServerFixture.OnMain(() => map.GetUnitPlayerByOpenId(openId));

        /// <summary>
        /// The first addUnits call for this map since mark. Its second arg is a JSON string holding
        /// the array of units.
        /// </summary>
        private JArray AddUnits(Map map, int mark) => JArray.Parse((string)this.battle.WaitCall("addUnits", mark, a => (string)a[0] == map.Id.ToString())[1]);

        /// <summary>The TriggerEventR2B commands sent for the map since mark, as (message, TriggerUnits).</summary>
        private List<(string, string)> Notified(Map map, int mark, int count)
        {
            // Re-reads all calls since mark on every poll until at least count arrive for this
            // map. It returns all of them, which may be more than count.
            List<JObject> found = null;
            ServerFixture.Wait(() => (found = this.battle.Calls("notifyBattleServer", mark).Where(a => (string)a[0] == map.Id.ToString())
                    .Select(a => JObject.Parse((string)a[2])).ToList()).Count >= count);
            return found.Select(j => ((string)j["message"], (string)j["TriggerUnits"])).ToList();
        }

        [Fact]
        public void CommentsAddTheViewersUnitAtTheNextSpawnPositionOnce()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            // The mark is taken after the bind, so the map's creation calls are excluded.
            int mark = this.battle.Mark;
            // With Develop on, "test:8" adds one unit at the first spawn slot (96, 216), with one
            // of four template ids.
            client.Send(new C2G_BattleNotify { Message = "test:8" });
            JToken unit = this.AddUnits(map, mark)[0];
            Assert.Contains((int)unit["id"], new[] { 101, 121, 111, 131 });
            Assert.Equal((96f, 216f), ((float)unit["x"], (float)unit["y"]));
            // A new mark skips the first addUnits, so the next read finds v1's unit.
            mark = this.battle.Mark;
            // Content "3" must give template 111 at the second slot (102, 216).
            Comment(map, "v1", "3");
            unit = this.AddUnits(map, mark)[0];
            Assert.Equal((111, 102f, 216f), ((int)unit["id"], (float)unit["x"], (float)unit["y"]));
            // v2 with "5", v3 with an empty comment and v1's second comment add nothing. The count
            // below is 3: the "test:8" unit, v1 and v4.
            Comment(map, "v2", "5");
            Comment(map, "v3", "");
            Comment(map, "v1", "1");
            mark = this.battle.Mark;
            // The mark is taken after those comments, so the addUnits read is v4's, which must be
            // template 131.
            Comment(map, "v4", "4");
            Assert.Equal(131, (int)this.AddUnits(map, mark)[0]["id"]);
            Assert.Equal(3, ServerFixture.OnMain(() => map.UnitPlayers.Count));
            Assert.Equal(111, Unit(map, "v1").TemplateId);
        }

        [Fact]
        public void GiftsCreateTheGiverPushTheGiftAndTriggerTheirEffect()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            int mark = this.battle.Mark;
            // The gift has count 1 and value 990. It must create g1's unit and push its info: type
            // 4, count 1, total money 990, and the giver's ObjId as the unit.
            Gift(map, "g1", Buff, 1, 990);
            G2C_GiftInfoPush push = client.Wait<G2C_GiftInfoPush>();
            UnitPlayerData giver = Unit(map, "g1");
            Assert.Equal(("g1", 4, 1, 990, giver.ObjId), (push.NickName, push.GiftType, push.GiftNum, push.TotalMoney, push.UnitId));
            // The first command is GIFT_BUFF_TYPE_1, and it targets the giver's object id.
            Assert.Equal(("GIFT_BUFF_TYPE_1", giver.ObjId.ToString()), this.Notified(map, mark, 1)[0]);
            Assert.True(giver.ContributeValue >= 99);
            client.Send(new C2G_BattleNotify { Message = "test:5" });
            // Notified returns every command since mark, so "test:5" adds the second command,
            // GIFT_RECOVER. Its type 5 push brings the running total to 2980 (990 + 1990).
            Assert.Equal("GIFT_RECOVER", this.Notified(map, mark, 2)[1].Item1);
            Assert.Equal(990 + 1990, client.Wait<G2C_GiftInfoPush>(p => p.GiftType == 5).TotalMoney);
            client.Send(new C2G_BattleNotify { Message = "test:6" });
            // "test:6" must give the third command, GIFT_REVIVE_LIMIT.
            Assert.Equal("GIFT_REVIVE_LIMIT", this.Notified(map, mark, 3)[2].Item1);
        }

        [Fact]
        public void ReviveGiftsReviveTheDownGiverFirstThenDownedUnitsThenOthers()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            foreach (string viewer in new[] { "a", "b", "c", "d" })
            {
                Comment(map, viewer, "1");
            }
            ServerFixture.Wait(() => Unit(map, "d") != null);
            // Object ids in the order a, b, c, d.
            int[] ids = new[] { "a", "b", "c", "d" }.Select(v => Unit(map, v).ObjId).ToArray();
            // On the main thread, a is marked down, and c then b are put in the downed list in
            // that order.
            ServerFixture.OnMain(() =>
            {
                map.GetUnitPlayerByOpenId("a").DeadState = 1;
                map.DeadUnitPlayer.AddRange(new[] { ids[2], ids[1] });
                return true;
            });
            int mark = this.battle.Mark;
            // Revive1 with count 2 targets a, the downed giver, first, then c, the first downed
            // unit. That leaves b in the list.
            Gift(map, "a", Revive1, 2);
            Assert.Equal(("GIFT_REVIVE_1", $"{ids[0]},{ids[2]}"), this.Notified(map, mark, 1)[0]);
            Assert.Equal(0, Unit(map, "a").DeadState);
            // Revive3 targets b, the last downed unit, then c and d. The downed list must end
            // empty.
            Gift(map, "a", Revive3, 1);
            Assert.Equal(("GIFT_REVIVE_2", $"{ids[1]},{ids[2]},{ids[3]}"), this.Notified(map, mark, 2)[1]);
            Assert.Empty(ServerFixture.OnMain(() => map.DeadUnitPlayer.ToList()));
        }

        [Fact]
        public void LevelUpGiftsRaiseTheLevelUpToThreeThenReportExcess()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            int mark = this.battle.Mark;
            // Three level-up gifts from one viewer must give two GIFT_LEVEL_UP and then
            // GIFT_LEVEL_UP_EXCESS, leaving the level at 3.
            for (int i = 0; i < 3; i++)
            {
                Gift(map, "up", LevelUp);
            }
            Assert.Equal(new[] { "GIFT_LEVEL_UP", "GIFT_LEVEL_UP", "GIFT_LEVEL_UP_EXCESS" }, this.Notified(map, mark, 3).Select(n => n.Item1));
            Assert.Equal(3, Unit(map, "up").Level);
        }

        [Fact]
        public void LikesAddToTheViewerAndTheRoomAndPushTheTotal()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            // The unit from "test:8" is waited for before "test:7", so its likes have a unit to
            // land on.
            client.Send(new C2G_BattleNotify { Message = "test:8" });
            // OnMain runs inside each poll, so every read of the count happens on the main thread.
            ServerFixture.Wait(() => ServerFixture.OnMain(() => map.UnitPlayers.Count) == 1);
            client.Send(new C2G_BattleNotify { Message = "test:7" });
            G2C_LikeInfoPush push = client.Wait<G2C_LikeInfoPush>();
            // "test:7" must push a total of 30 against a configured 1000, all credited to the one
            // unit.
            Assert.Equal((30, 1000), (push.TotalNum, push.ConfigNum));
            Assert.Equal(30, ServerFixture.OnMain(() => map.UnitPlayers.Values.Single().Likes));
        }

        [Fact]
        public void LikeThresholdsSendLike100PastEachFurtherHundredAndLevelUpEachThousand()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            int mark = this.battle.Mark;
            // The running totals are 100, 120, 170, 210 and 1010. 100 sends LIKE_100, 120 and 170
            // send nothing, 210 sends one, and 1010 sends one LIKE_100 plus LIKE_LEVEL_UP.
            foreach (long likes in new long[] { 100, 20, 50, 40, 800 })
            {
                Like(map, "fan", likes);
            }
            ServerFixture.Wait(() => client.All<G2C_LikeInfoPush>().Count == 5);
            Assert.Equal(new long[] { 100, 120, 170, 210, 1010 }, client.All<G2C_LikeInfoPush>().Select(p => p.TotalNum));
            Assert.Equal(new[] { "LIKE_100", "LIKE_100", "LIKE_100", "LIKE_LEVEL_UP" }, this.Notified(map, mark, 4).Select(n => n.Item1));
            // After the 1000 threshold, the room's total is left at 10 (1010 − 1000) and ConfigNum
            // at 1.
            Assert.Equal((10L, 1L), ServerFixture.OnMain(() => (map.TotalLikeNum, map.ConfigNum)));
        }

        [Fact]
        public void RankPushesTheTopThreeWhenTheOrderChangesAtMostEveryThreeSeconds()
        {
            (TestClient client, _, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            // Each viewer comments first to get a unit, then likes. r4 gets none.
            foreach ((string viewer, long likes) in new[] { ("r1", 3000L), ("r2", 2000L), ("r3", 1000L), ("r4", 0L) })
            {
                Comment(map, viewer, "1");
                Like(map, viewer, likes);
            }
            // The first push lists r1, r2, r3 by likes, ranked 1 to 3.
            G2C_RankNotify first = client.Wait<G2C_RankNotify>(r => r.InfoList.Count == 3);
            Assert.Equal(new[] { "r1", "r2", "r3" }, first.InfoList.Select(i => i.Name));
            Assert.Equal(new[] { 1, 2, 3 }, first.InfoList.Select(i => i.Ranking));
            // r4's contribute value must grow over half a second with no new event.
            long r4 = Unit(map, "r4").ContributeValue;
            Thread.Sleep(500);
            Assert.True(Unit(map, "r4").ContributeValue > r4);
            // r4 now leads, but 1.5 s later there must still be only one push. The second push may
            // come only later, within the 15 s wait.
            Like(map, "r4", 100000);
            Thread.Sleep(1500);
            Assert.Single(client.All<G2C_RankNotify>());
            G2C_RankNotify second = client.Wait<G2C_RankNotify>(r => r.InfoList[0].Name == "r4");
            Assert.Equal(new[] { "r4", "r1", "r2" }, second.InfoList.Select(i => i.Name));
            // Exactly two pushes, one for each change of order.
            Assert.Equal(2, client.All<G2C_RankNotify>().Count);
        }

        [Fact]
        public void BattleEventsMoveUnitsToTheNextTowerMarkUnitsDownAndUpAndEndTheGame()
        {
            (TestClient client, long playerId, Map map) = SessionTests.Bound();
            using TestClient connection = client;
            Comment(map, "e1", "1");
            Comment(map, "e2", "2");
            ServerFixture.Wait(() => Unit(map, "e2") != null);
            int e1 = Unit(map, "e1").ObjId;
            // Builds an areaEvent line. An id of 0 means this map, so other ids address a zone
            // that isn't this map.
            string Area(string name, string msg = "", long id = 0) => $"areaEvent {{\"instanceId\":{(id == 0 ? map.Id : id)},\"eventName\":\"{name}\",\"msg\":\"{msg}\"}}";
            int mark = this.battle.Mark;
            // Dead:Tower1 must move units with transferUnit to (188, 120), and Dead:Tower2 to (92,
            // 67).
            this.battle.Send(Area("message", "Dead:Tower1"));
            this.battle.WaitCall("transferUnit", mark, a => (float)a[2] == 188 && (float)a[3] == 120);
            this.battle.Send(Area("message", "Dead:Tower2"));
            this.battle.WaitCall("transferUnit", mark, a => (float)a[2] == 92 && (float)a[3] == 67);
            // Dead:<objId> must set DeadState 1 and add the id to DeadUnitPlayer. Revive:<objId>
            // must undo both.
            this.battle.Send(Area("message", $"Dead:{e1}"));
            ServerFixture.Wait(() => Unit(map, "e1").DeadState == 1 && map.DeadUnitPlayer.Contains(e1));
            this.battle.Send(Area("message", $"Revive:{e1}"));
            ServerFixture.Wait(() => Unit(map, "e1").DeadState == 0 && !map.DeadUnitPlayer.Contains(e1));
            // An event for instance 12345 must move nothing. The count below is 4 transferUnit
            // lines: two tower events times two units.
            this.battle.Send(Area("message", "Dead:Tower1", 12345));
            // gameOver must push a final rank of both viewers with positive values, then leave and
            // destroy the zone and dispose the map.
            this.battle.Send(Area("gameOver"));
            G2C_RankNotify final = client.Wait<G2C_RankNotify>(r => r.InfoList.Count == 2 && r.InfoList.All(i => i.Value > 0));
            Assert.Equal(new[] { 1, 2 }, final.InfoList.Select(i => i.Ranking));
            this.battle.WaitCall("playerLeaveRequest", mark, a => (string)a[1] == map.Id.ToString());
            this.battle.WaitCall("destroyZoneRequest", mark, a => (string)a[0] == map.Id.ToString());
            ServerFixture.Wait(() => map.IsDisposed);
            Assert.Equal(4, this.battle.Lines("transferUnit [", mark).Count);
            // Binding again after game over must give a new map and a new createZoneRequest for
            // it.
            long newMap = client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId }).Player.instanceId;
            Assert.NotEqual(map.Id, newMap);
            this.battle.WaitCall("createZoneRequest", mark, a => (string)a[3] == newMap.ToString());
        }
    }
}
