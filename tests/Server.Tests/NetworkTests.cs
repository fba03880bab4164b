/*
 * Drives the realm (30301), gate (30302) and router (30304) over TCP with TestClient, checks the
 * router's frame limit directly on a RouterNode, and starts a separate benchmark process whose
 * output lines it waits on.
 */
using ET;
using ET.Server;
using Xunit;

namespace Server.Tests
{
    [Collection("Server")]
    public class NetworkTests
    {
        [Fact]
        public void RealmLoginListsTheZonesGameScenesOnceAndRefusesASecondLogin()
        {
            using TestClient client = new(30301);
            R2C_Login first = client.Call<R2C_Login>(new C2R_Login());
            Assert.Equal(0, first.Error);
            Assert.Equal(new[] { "127.0.0.1:30302" }, first.Address);
            Assert.Equal(200006, client.Call<R2C_Login>(new C2R_Login()).Error);
        }

        [Fact]
        public void PingAnswersTheServersTime()
        {
            using TestClient client = new(30302);
            long before = TimeHelper.ClientNow();
            G2C_Ping ping = client.Call<G2C_Ping>(new C2G_Ping());
            Assert.InRange(ping.Time, before, TimeHelper.ClientNow());
        }

        [Fact]
        public void RouterForwardsToTheNamedSceneAndDropsFramesPastTheThousandthInASecond()
        {
            using TestClient client = new(30304, "127.0.0.1:30302");
            Assert.Equal(0, client.Call<G2C_Ping>(new C2G_Ping()).Error);
            // With the first Call this makes 1003 frames in one window; 1000 pass, the first reply
            // plus sends 10000 to 10998, and the sleep lets any reply to a dropped frame show up
            // before counting.
            for (int i = 0; i < 1002; i++)
            {
                client.Send(new C2G_Ping { RpcId = 10000 + i });
            }
            client.Wait<G2C_Ping>(p => p.RpcId == 10998);
            Thread.Sleep(500);
            Assert.Equal(1000, client.All<G2C_Ping>().Count);
        }

        [Fact]
        public void RouterRateRuleDropsThe1001stFrameOfAWindowAndOpensANewWindowAfterASecond()
        {
            RouterNode node = new();
            for (int i = 0; i < 1000; i++)
            {
                Assert.True(node.CheckOuterCount(5000 + i % 1000));
            }
            // The window opened at 5000 holds 1000 frames; 5999 and 6000 are still inside it (6000
            // - 5000 is not over 1000) and refused, while 6001 starts a new window.
            Assert.False(node.CheckOuterCount(5999));
            Assert.False(node.CheckOuterCount(6000));
            Assert.True(node.CheckOuterCount(6001));
        }

        [Fact]
        public void BenchmarkClientLoopsAreAnsweredAndCounted()
        {
            using StandIn benchmark = new("Server.dll --AppType=Server --Process=1 --StartConfig=StartConfig/Benchmark");
            benchmark.WaitLine("scene create: BenchmarkClient");
            benchmark.WaitLine("benchmark count: 1 ", timeout: 30000);
        }
    }
}
