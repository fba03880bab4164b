/*
 * Runs a load test against the configured benchmark server. When a BenchmarkClientComponent wakes,
 * it starts 50 concurrent loops. Each loop creates its own benchmark scene and opens a KCP client
 * session. It then sends C2G_Benchmark calls in batches and awaits each whole batch before
 * building the next one. On the server, the handler counts each request on the scene's
 * BenchmarkServerComponent and replies at once.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace ET.Server
{
    public static class BenchmarkClientComponentSystem
    {
        private static async ETTask Start(this BenchmarkClientComponent self)
        {
            // Each loop waits one second before it builds its scene and connection.
            await TimerComponent.Instance.WaitAsync(1000);
            
            var connectScene = await SceneFactory.CreateServerScene(self, IdGenerater.Instance.GenerateId(), IdGenerater.Instance.GenerateInstanceId(), self.DomainZone(), "bechmark", SceneType.Benchmark);
            
            Client.NetClientComponent netClientComponent = connectScene.AddComponent<Client.NetClientComponent, AddressFamily, NetworkProtocol>(AddressFamily.InterNetwork, NetworkProtocol.KCP);
            
            using Session session = Client.NetClientComponentSystem.Create(netClientComponent, StartSceneConfigCategory.Instance.BenchmarkServer.OuterIPPort);
            
            // The capacity sets the batch size, because the inner loop runs up to list.Capacity.
            // Clear keeps that capacity, so every batch holds 100000 calls.
            List<ETTask<IResponse>> list = new List<ETTask<IResponse>>(100000);
            for (int j = 0; j < 100000000; ++j)
            {
                list.Clear();
                for (int i = 0; i < list.Capacity; ++i)
                {
                    list.Add(session.Call(new C2G_Benchmark()));
                }

                // The next batch starts only after all 100000 responses of this batch have
                // completed.
                await ETTaskHelper.WaitAll(list);
            }
        }
        
        public class AwakeSystem: AwakeSystem<BenchmarkClientComponent>
        {
            protected override void Awake(BenchmarkClientComponent self)
            {
                for (int i = 0; i < 50; ++i)
                {
                    // Each Start runs fire-and-forget, so the 50 loops run side by side.
                    self.Start().Coroutine();
                }
            }
        }
    }

    [MessageHandler(SceneType.BenchmarkServer)]
    public class C2G_BenchmarkHandler: AMRpcHandler<C2G_Benchmark, G2C_Benchmark>
    {
        protected override async ETTask Run(Session session, C2G_Benchmark request, G2C_Benchmark response, Action reply)
        {
            BenchmarkServerComponent benchmarkServerComponent = session.DomainScene().GetComponent<BenchmarkServerComponent>();
            // The post-increment tests the count before it rises. The log fires on the 1st, the
            // 1000001st and so on, and prints the count after the increment, such as 1 or 1000001.
            if (benchmarkServerComponent.Count++ % 1000000 == 0)
            {
                Log.Debug($"benchmark count: {benchmarkServerComponent.Count} {TimeHelper.ClientNow()}");
            }
            reply();
            await ETTask.CompletedTask;
        }
    }
}
