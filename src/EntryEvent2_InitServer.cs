/*
 * On the main entry event, adds the root-scene components that every application type shares. It
 * then sets up by Options.AppType. A Server opens an inner KCP listener at this process's inner
 * endpoint and creates each scene configured for the process. A Watcher starts the watcher and
 * listens on this machine's inner IP and watcher port. A GameTool adds nothing more. A console
 * input component is added only when Options.Console is 1.
 */
using System.Net;

namespace ET.Server
{
    [Event(SceneType.Main)]
    public class EntryEvent2_InitServer: BEvent<EventType.EntryEvent2>
    {
        protected override async ETTask OnEvent(EventType.EntryEvent2 args)
        {
            Root.Instance.Scene.AddComponent<AIDispatcherComponent>();
            Root.Instance.Scene.AddComponent<ActorMessageSenderComponent>();
            Root.Instance.Scene.AddComponent<ActorLocationSenderComponent>();
            Root.Instance.Scene.AddComponent<LocationProxyComponent>();
            Root.Instance.Scene.AddComponent<ActorMessageDispatcherComponent>();
            Root.Instance.Scene.AddComponent<ServerSceneManagerComponent>();
            Root.Instance.Scene.AddComponent<RobotCaseComponent>();
            Root.Instance.Scene.AddComponent<DBManagerComponent>();

            // The config is looked up by the process number, but only the Server branch uses it.
            StartProcessConfig startProcessConfig = StartProcessConfigCategory.Instance.Get(Options.Instance.Process);

            Log.Debug($"AppType: {Options.Instance.AppType}");

            switch (Options.Instance.AppType)
            {
                case AppType.Server:
                {
                    Root.Instance.Scene.AddComponent<NetInnerComponent, IPEndPoint, NetworkProtocol>(startProcessConfig.InnerIPPort, NetworkProtocol.KCP);
                    var processScenes = StartSceneConfigCategory.Instance.GetByProcess(Options.Instance.Process);
                    foreach (StartSceneConfig startConfig in processScenes)
                    {
                        // Each scene creation is awaited in turn, so the scenes are created one at
                        // a time in the order the config returns them.
                        await SceneFactory.CreateServerScene(ServerSceneManagerComponent.Instance, startConfig.Id, startConfig.InstanceId, startConfig.Zone, startConfig.Name, startConfig.Type, startConfig);
                    }
                    break;
                }
                case AppType.Watcher:
                {
                    StartMachineConfig startMachineConfig = WatcherHelper.GetThisMachineConfig();
                    WatcherComponent watcherComponent = Root.Instance.Scene.AddComponent<WatcherComponent>();
                    // The watcher starts before the inner network component is added.
                    watcherComponent.Start(Options.Instance.CreateScenes);
                        
                    // The endpoint is built by parsing an "ip:port" string from the machine
                    // config.
                    Root.Instance.Scene.AddComponent<NetInnerComponent, IPEndPoint, NetworkProtocol>(NetworkHelper.ToIPEndPoint($"{startMachineConfig.InnerIP}:{startMachineConfig.WatcherPort}"), NetworkProtocol.KCP);
                    break;
                }
                case AppType.GameTool:
                {
                    break;
                }
            }

            // 控制台输入组件
            if (Options.Instance.Console == 1)
            {
                Root.Instance.Scene.AddComponent<ConsoleComponent>();
            }
        }
    }
}
