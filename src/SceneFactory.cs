/*
 * Builds a server scene and attaches the components its SceneType needs. Every scene gets an
 * ordered-message mailbox; the switch then adds networking and per-role managers, and types with
 * no case keep only the mailbox. The Game case also publishes this server's config id and a fresh
 * UUID through static ConstGame fields that MapHelper reads.
 */
using System;
using System.Net;

namespace ET.Server
{
    public static class SceneFactory
    {
        public static async ETTask<Scene> CreateServerScene(Entity parent, long id, long instanceId, int zone, string name, SceneType sceneType, StartSceneConfig startSceneConfig = null)
        {
            // Awaiting a completed task keeps the method async while all of its work runs
            // synchronously.
            await ETTask.CompletedTask;

            Scene scene = EntitySceneFactory.CreateScene(id, instanceId, zone, sceneType, name, parent);
            scene.AddComponent<MailBoxComponent, MailboxType>(MailboxType.OrderedMessage);

            switch (scene.SceneType)
            {
                // Router, Http, GameGate, Game and BenchmarkServer read startSceneConfig, so they
                // need a non-null one despite its default.
                case SceneType.Router:
                    scene.AddComponent<RouterComponent, IPEndPoint, string, NetworkProtocol>(startSceneConfig.InnerIPOutPort, startSceneConfig.StartProcessConfig.InnerIP, NetworkProtocol.UDP);
                    break;
                case SceneType.Http:
                    // The + host in the HttpListener prefix accepts any host name on the
                    // configured outer port.
                    scene.AddComponent<HttpComponent, string>($"http://+:{startSceneConfig.OuterPort}/");
                    break;
                case SceneType.GameGate:
                    scene.AddComponent<NetServerComponent, IPEndPoint, NetworkProtocol>(startSceneConfig.InnerIPOutPort, NetworkProtocol.TCP);
                    scene.AddComponent<UserSessionComponent>();
                    break;
                case SceneType.Game:
                    // A later Game scene in the same process would overwrite both values, and the
                    // UUID is new on every creation.
                    ConstGame.GameServerId = startSceneConfig.Id;// 让c#代码知道本服server id
                    ConstGame.GameServerUUID = Guid.NewGuid().ToString();
                    scene.AddComponent<NetServerComponent, IPEndPoint, NetworkProtocol>(startSceneConfig.InnerIPOutPort, NetworkProtocol.TCP);
                    scene.AddComponent<GameTokenInfoComponent>();
                    scene.AddComponent<GamePlayerComponent>();
                    scene.AddComponent<GameMapComponent>();
                    scene.AddComponent<GameDouyinComponent>();
                    scene.AddComponent<BattleIceAgentComponent>();
                    scene.AddComponent<ObjectWait>();
                    break;
                case SceneType.Location:
                    scene.AddComponent<LocationComponent>();
                    break;
                case SceneType.Robot:
                    scene.AddComponent<RobotManagerComponent>();
                    break;
                case SceneType.BenchmarkServer:
                    scene.AddComponent<BenchmarkServerComponent>();
                    scene.AddComponent<NetServerComponent, IPEndPoint, NetworkProtocol>(startSceneConfig.InnerIPOutPort, NetworkProtocol.TCP);
                    break;
                case SceneType.BenchmarkClient:
                    scene.AddComponent<BenchmarkClientComponent>();
                    break;
            }
            
            return scene;
        }
    }
}
