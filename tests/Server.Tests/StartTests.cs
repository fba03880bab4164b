using System.Numerics;
using ET;
using ET.Server;
using Xunit;

namespace Server.Tests
{
    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture fixture;

        public StartTests(ServerFixture fixture) => this.fixture = fixture;

        [Fact]
        public void ServerStartCreatesTheTableScenesAndConnectsToTheBattleServer()
        {
            // The sequence is compared in order, so a change in the order of the manager's
            // children fails the test even with the same scene types.
            Assert.Equal(new[] { SceneType.Http, SceneType.GameGate, SceneType.Game, SceneType.Location, SceneType.Router },
                ServerSceneManagerComponent.Instance.Children.Values.Cast<Scene>().Select(s => s.SceneType));
            Scene game = ServerFixture.GameScene;
            // Scene 10001 must have the instance id that the start-scene config gives it.
            Assert.Equal(StartSceneConfigCategory.Instance.Get(10001).InstanceId, game.InstanceId);
            foreach (Type type in new[] { typeof(MailBoxComponent), typeof(NetServerComponent), typeof(GameTokenInfoComponent), typeof(GamePlayerComponent),
                     typeof(GameMapComponent), typeof(BattleIceAgentComponent), typeof(ObjectWait) })
            {
                // The type name is the failure message, so it tells which component is missing.
                Assert.True(game.Components.ContainsKey(type), type.Name);
            }
            Assert.Equal("battle-stand-in 1.0", game.GetComponent<BattleIceAgentComponent>().StrBattleServerVersion);
            // Both calls were printed during the fixture's start, so these waits read from the
            // first line with no mark.
            this.fixture.Battle.WaitLine("setCallback [{\"name\":\"bs-10001\"");
            this.fixture.Battle.WaitLine("registerGameServer [10001,10001]");
            Assert.NotNull(Root.Instance.Scene.GetComponent<DBManagerComponent>());
        }

        [Fact]
        public void WatcherStartsAServerProcessPerProcessRow()
        {
            using StandIn watcher = new("Server.dll --AppType=Watcher --StartConfig=StartConfig/Localhost");
            // The watcher must launch one child for the Localhost process row, and the child's own
            // start line must appear in the same output.
            watcher.WaitLine("watcher start process: dotnet Server.dll --AppType=Server --Process=1 --StartConfig=StartConfig/Localhost");
            watcher.WaitLine("server start: --AppType=Server --Process=1");
            Assert.False(watcher.Process.HasExited);
        }

        [Fact]
        public void GameToolStartsWithTheSharedComponentsAndKeepsRunning()
        {
            using StandIn tool = new("Server.dll --AppType=GameTool");
            tool.WaitLine("AppType: GameTool");
            // Half a second gives a failing start time to exit before HasExited is checked. The
            // tool must also create no Http scene.
            Thread.Sleep(500);
            Assert.False(tool.Process.HasExited);
            Assert.Empty(tool.Lines("scene create: Http"));
        }

        [Fact]
        public void SpawnPositionsTakeThePresetSlotsInOrderThenTheWedgeAndResetRefillsThem()
        {
            // A bare Map with only its unit collections set, so no scene or server is involved.
            Map map = new() { UnitPlayers = new(), DeadUnits = new(), DeadUnitPlayer = new() };
            map.Reset();
            // The first two preset slots for battle index 0 lie 6 apart on the same row.
            Assert.Equal(new Vector2(96, 216), map.GetRandomPlayerPos());
            Assert.Equal(new Vector2(102, 216), map.GetRandomPlayerPos());
            // Draws slots 2 through 39, using up all 40 preset slots of index 0.
            for (int i = 2; i < 40; i++)
            {
                map.GetRandomPlayerPos();
            }
            for (int i = 0; i < 50; i++)
            {
                // Past the 40 slots of tower 0 a point lies 10–65 from (103, 197) at 257°–278°.
                Vector2 d = map.GetRandomPlayerPos() - new Vector2(103, 197);
                // -d.Y flips the y axis, and adding 360 lifts the negative angle into range. For
                // example d = (0, 40) gives atan2(-40, 0) = -90°, and -90 + 360 = 270°. The 0.1
                // margins allow for float rounding.
                double angle = Math.Atan2(-d.Y, d.X) * 180 / Math.PI + 360;
                Assert.InRange(d.Length(), 9.9, 65.1);
                Assert.InRange(angle, 256.9, 278.1);
            }
            // After CurBattleIndex is set to 2, the next position comes from index 2's slots,
            // starting at (94, 60).
            map.CurBattleIndex = 2;
            Assert.Equal(new Vector2(94, 60), map.GetRandomPlayerPos());
            // Reset must put CurBattleIndex back to 0 and refill the slots, so the first slot
            // comes out again.
            map.Reset();
            Assert.Equal(0, map.CurBattleIndex);
            Assert.Equal(new Vector2(96, 216), map.GetRandomPlayerPos());
        }
    }
}
