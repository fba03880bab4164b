using ET;
using ET.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests
{
    /// <summary>The streamer client's path through the Game scene, with the battle stand-in.</summary>
    [Collection("Server")]
    public class SessionTests
    {
        /// <summary>
        /// The fixture's one battle process, shared by every test class in the collection, so its
        /// line list also holds other tests' calls.
        /// </summary>
        private readonly StandIn battle;

        public SessionTests(ServerFixture fixture) => this.battle = fixture.Battle;

        /// <summary>
        /// Each call opens its own connection, and the caller owns and must dispose the returned
        /// client. With the empty token the server answers a new player, as LoginWithoutToken
        /// checks.
        /// </summary>
        public static (TestClient Client, long PlayerId) Login(string token = "")
        {
            TestClient client = new(30302);
            return (client, client.Call<G2C_LoginGame>(new C2G_LoginGame { Token = token }).Player.id);
        }

        /// <summary>
        /// The bind response carries the map's instance id in Player.instanceId. GameMapComponent
        /// is then read through OnMain, on the server's main thread, like all server state in these
        /// tests.
        /// </summary>
        public static (TestClient Client, long PlayerId, Map Map) Bound(string token = "")
        {
            (TestClient client, long playerId) = Login(token);
            long mapId = client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId }).Player.instanceId;
            return (client, playerId, ServerFixture.OnMain(() => GameMapComponent.Instance.Get(mapId)));
        }

        [Fact]
        public void LoginWithoutTokenAnswersANewPlayerAndItsOwnRoom()
        {
            using TestClient client = new(30302);
            G2C_LoginGame login = client.Call<G2C_LoginGame>(new C2G_LoginGame { Token = "" });
            // Error 0 is success. The room id is the player id as text, and the name is the fixed
            // prefix followed by that id.
            Assert.Equal((0, login.Player.id.ToString(), $"主播-{login.Player.id}"), (login.Error, login.Player.roomId, login.Player.name));
            // The sessions are read on the main thread. The null-conditional skips any session
            // that has no SessionPlayerComponent, so the check passes only if some session carries
            // this player.
            Assert.True(ServerFixture.OnMain(() => ServerFixture.GameScene.GetComponent<NetServerComponent>().Children.Values.Cast<Session>()
                    .Any(s => s.GetComponent<SessionPlayerComponent>()?.PlayerInfo.Id == login.Player.id)));
        }

        [Fact]
        public void BindCreatesThePlayerAndTheRoomsMapAndReusesItOnASecondBind()
        {
            int mark = this.battle.Mark;
            (TestClient client, long playerId) = Login();
            using TestClient connection = client;
            // Binding any id other than the one this session logged in with is refused with
            // ERR_Param.
            Assert.Equal(ErrorCore.ERR_Param, client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId + 1 }).Error);
            Player player = client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId }).Player;
            Assert.Equal((20098, 10098, playerId), (player.areaId, player.mapId, player.id));
            // createZoneRequest args are the room id as a string, the callback name, the area id
            // and the map instance id as a string. The room id equals the player id, so a[0] picks
            // this player's call.
            JArray create = this.battle.WaitCall("createZoneRequest", mark, a => (string)a[0] == playerId.ToString());
            Assert.Equal(("bs-10001", 20098, player.instanceId.ToString()), ((string)create[1], (int)create[2], (string)create[3]));
            // The lookup is by room id, which is the player id, and it must find the same map the
            // bind answered.
            Map map = ServerFixture.OnMain(() => GameMapComponent.Instance.GetMapByRoomId(playerId));
            Assert.Equal(player.instanceId, map.Id);
            Assert.Equal(playerId, map.Player.GetId());
            Assert.NotNull(map.Player.GetComponent<PlayerBtlComponent>());
            // A second bind answers the same instance rather than a new map.
            Assert.Equal(player.instanceId, client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId }).Player.instanceId);
            // Exactly one createZoneRequest for this room since mark proves the second bind reused
            // the zone.
            Assert.Single(this.battle.Lines($"createZoneRequest [\"{playerId}\"", mark));
        }

        [Fact]
        public void EnterMapSendsTheEnterSceneDataAndRefusesWithoutPlayerOrForAnotherMap()
        {
            int mark = this.battle.Mark;
            (TestClient client, long playerId) = Login();
            using TestClient connection = client;
            // Before any bind the session has no player, so EnterMap fails with ERR_PlayerNotFind.
            Assert.Equal(ErrorCore.ERR_PlayerNotFind, client.Call<G2C_EnterMap>(new C2G_EnterMap()).Error);
            long mapId = client.Call<G2C_BindPlayer>(new C2G_BindPlayer { PlayerId = playerId }).Player.instanceId;
            // Any instance id other than the bound map's is refused with ERR_MapExist. The bound
            // id is echoed back as MapInstanceId.
            Assert.Equal(ErrorCore.ERR_MapExist, client.Call<G2C_EnterMap>(new C2G_EnterMap { InstanceId = mapId + 1 }).Error);
            Assert.Equal(mapId, client.Call<G2C_EnterMap>(new C2G_EnterMap { InstanceId = mapId }).MapInstanceId);
            // playerEnterRequest args are the player id, the map id and the enter-scene data as a
            // JSON string.
            JArray enter = this.battle.WaitCall("playerEnterRequest", mark, a => (string)a[0] == playerId.ToString());
            Assert.Equal(mapId.ToString(), (string)enter[1]);
            JObject data = JObject.Parse((string)enter[2]);
            // The expected speed evaluates to 3.0, that is 6.0 × 5000 / 10000.
            Assert.Equal(6.0f * 5000 / 10000, (float)data["effects"]["MoveSpeed"]);
            Assert.Equal(1000, (int)data["effects"]["Hp"]);
            // Skill ids must come in this order, not just as a set.
            Assert.Equal(new[] { 101, 102, 103 }, data["skillOb"].Select(s => (int)s["id"]));
            Assert.Equal($"主播-{playerId}", (string)data["basic"]["name"]);
            Assert.Equal(999999, (int)data["tempData"]["hp"]);
            Assert.Equal((0f, 0f), ((float)data["tempData"]["x"], (float)data["tempData"]["y"]));
        }

        [Fact]
        public void AddUnitAddsOneViewerUnitAndRefusesBadParametersOrNoPlayer()
        {
            (TestClient loggedIn, _) = Login();
            using (loggedIn)
            {
                // This client logged in but never bound, so it is refused with 200003. The using
                // block closes it before the bound client below is opened.
                Assert.Equal(200003, loggedIn.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 101 }).Error);
            }
            // The mark is taken after the unbound attempt, so only the bound client's calls are
            // read.
            int mark = this.battle.Mark;
            (TestClient client, _, Map map) = Bound();
            using TestClient connection = client;
            // UnitId 0 and Force 4 are both refused with 200004. Neither adds a unit, which the
            // Single check below depends on.
            Assert.Equal(200004, client.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 0 }).Error);
            Assert.Equal(200004, client.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 101, Force = 4 }).Error);
            Assert.Equal(0, client.Call<G2C_AddUnitsToMap>(new C2G_AddUnitsToMap { UnitId = 111, Force = 3, X = 5, Y = 6 }).Error);
            // addUnits args are the map id and a JSON string holding an array of units. The first
            // unit must carry the requested template id and force.
            JToken added = JArray.Parse((string)this.battle.WaitCall("addUnits", mark, a => (string)a[0] == map.Id.ToString())[1])[0];
            Assert.Equal((111, 3), ((int)added["id"], (int)added["force"]));
            // Single both reads the unit and proves exactly one was added.
            Struct.UnitPlayerData unit = ServerFixture.OnMain(() => map.UnitPlayers.Values.Single());
            // A viewer unit's object id is expected to be at least 1000.
            Assert.True(unit.ObjId >= 1000);
        }

        [Fact]
        public void RemoveUnitRemovesTheObjectAndRefusesABadUnitId()
        {
            int mark = this.battle.Mark;
            (TestClient client, _, Map map) = Bound();
            using TestClient connection = client;
            // UnitId 0 is refused. 1234, an id never added to this map, is still accepted and
            // forwarded as removePointUnit with the map id and the unit id.
            Assert.Equal(ErrorCore.ERR_Param, client.Call<G2C_RemoveUnit>(new C2G_RemoveUnit { UnitId = 0 }).Error);
            Assert.Equal(0, client.Call<G2C_RemoveUnit>(new C2G_RemoveUnit { UnitId = 1234 }).Error);
            this.battle.WaitCall("removePointUnit", mark, a => (string)a[0] == map.Id.ToString() && (int)a[1] == 1234);
        }

        [Fact]
        public void TriggerBattleFunctionReachesTheBattleServer()
        {
            int mark = this.battle.Mark;
            (TestClient client, long playerId, _) = Bound();
            using TestClient connection = client;
            C2G_TriggrBattleFunction request = new() { TriggerID = 9, Value1 = 1, Value2 = 2, Value3 = 3, Value4 = 4, Value5 = 5, Value6 = 6 };
            Assert.Equal(0, client.Call<G2C_TriggrBattleFunction>(request).Error);
            JArray call = this.battle.WaitCall("triggrBattleFunction", mark, a => (string)a[0] == playerId.ToString());
            // The args are the player id, then the trigger id and the six values in order.
            // Skipping the first leaves 9, 1 … 6.
            Assert.Equal(new[] { 9, 1, 2, 3, 4, 5, 6 }, call.Skip(1).Select(v => (int)v));
        }

        [Fact]
        public void BattleTextIsForwardedAsATriggerEventAndAnEmptyTextIsRefused()
        {
            int mark = this.battle.Mark;
            (TestClient client, _, Map map) = Bound();
            using TestClient connection = client;
            // An empty message is refused with ERR_Param and is not forwarded.
            Assert.Equal(ErrorCore.ERR_Param, client.Call<G2C_BattleNotify>(new C2G_BattleNotify { Message = "" }).Error);
            Assert.Equal(0, client.Call<G2C_BattleNotify>(new C2G_BattleNotify { Message = "boss come" }).Error);
            // notifyBattleServer args are the map id, the event name and a JSON string whose
            // message field holds the text.
            JArray notify = this.battle.WaitCall("notifyBattleServer", mark, a => (string)a[0] == map.Id.ToString());
            Assert.Equal("TriggerEventR2B", (string)notify[1]);
            Assert.Equal("boss come", (string)JObject.Parse((string)notify[2])["message"]);
            // With Develop at 0, "test:8" is only forwarded as text and adds no unit. Develop is
            // one process-wide option shared by every test, so finally restores 1 even when an
            // assertion fails.
            Options.Instance.Develop = 0;
            try
            {
                Assert.Equal(0, client.Call<G2C_BattleNotify>(new C2G_BattleNotify { Message = "test:8" }).Error);
                // The body must contain "test:8", because the "boss come" call also matches the
                // map id since mark.
                this.battle.WaitCall("notifyBattleServer", mark, a => (string)a[0] == map.Id.ToString() && a[2].ToString().Contains("test:8"));
                Assert.Empty(ServerFixture.OnMain(() => map.UnitPlayers.Values.ToList()));
            }
            finally
            {
                Options.Instance.Develop = 1;
            }
        }

        [Fact]
        public void DisconnectLeavesAndDestroysTheZoneAndDisposesMapAndPlayer()
        {
            int mark = this.battle.Mark;
            (TestClient client, long playerId, Map map) = Bound();
            // Captured now so the player's disposal can still be checked after the map is
            // disposed.
            WNPlayer player = map.Player;
            // The answer isn't checked. Waiting for it only makes sure the request was handled
            // before the socket closes.
            client.Call<G2C_EnterMap>(new C2G_EnterMap());
            // Closing the socket is the disconnect. The server is then expected to send
            // playerLeaveRequest (player id, map id) and destroyZoneRequest (map id).
            client.Dispose();
            JArray leave = this.battle.WaitCall("playerLeaveRequest", mark, a => (string)a[0] == playerId.ToString());
            Assert.Equal(map.Id.ToString(), (string)leave[1]);
            this.battle.WaitCall("destroyZoneRequest", mark, a => (string)a[0] == map.Id.ToString());
            // Disposal follows those calls on the server's own time, so it is polled.
            ServerFixture.Wait(() => map.IsDisposed && player.IsDisposed);
            Assert.Null(ServerFixture.OnMain(() => GameMapComponent.Instance.GetMapByRoomId(playerId)));
            Assert.Empty(this.battle.Lines("unknown zone", mark));

            (client, playerId, map) = Bound();
            player = map.Player;
            this.battle.Send($"areaEvent {{\"instanceId\":{map.Id},\"eventName\":\"gameOver\"}}");
            ServerFixture.Wait(() => map.IsDisposed);
            client.Dispose();
            ServerFixture.Wait(() => player.IsDisposed);
            // The player must also be gone from GamePlayerComponent, not just disposed.
            Assert.Null(ServerFixture.OnMain(() => ServerFixture.GameScene.GetComponent<GamePlayerComponent>().Get(playerId)));
        }
    }
}
