/*
 * Starts an Ice client on its own thread when the component awakes, and keeps the component in a
 * static Instance that the thread reads. The thread's run method resolves the zone manager proxy
 * from config and registers a callback object over that same connection. It then registers the
 * game server and stores the returned version, then resolves the second proxy; each failure logs
 * and returns its own nonzero code. Finally it adds FastStreamComponent to the domain scene and
 * blocks until the communicator shuts down, which Destroy causes by disposing it. Event
 * notifications from the zone manager are parsed as JSON and sent to helper methods by event type.
 */
using System.Threading;
using ET.Server;
using Ice;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class BattleIceAgentComponentSystem
    {
        public class BattleIceAgentComponentAwakeSystem : AwakeSystem<BattleIceAgentComponent>
        {
            protected override void Awake(BattleIceAgentComponent self)
            {
                // Instance must be set before the thread starts, because run reads it straight
                // away.
                BattleIceAgentComponent.Instance = self;

                //开启Ice 服务
                Thread iceThread = new Thread(() =>
                {
                    IceApp app = new IceApp();
                    // Application.main builds the communicator from this config file, resolved
                    // against the process working directory, then calls run and returns its code.
                    app.main(System.Array.Empty<string>(), "../Config/ice.config");
                });
                iceThread.Start();
            }
        }

        public class BattleIceAgentComponentDestroySystem : DestroySystem<BattleIceAgentComponent>
        {
            protected override void Destroy(BattleIceAgentComponent self)
            {
                Log.Info("Ice component destroyed");
                // Disposing the communicator ends waitForShutdown on the Ice thread, so run can
                // log and return 0.
                Ice.Application.communicator().Dispose();
            }
        }


        [ObjectSystem]
        [FriendOf(typeof(BattleIceAgentComponent))]
        class IceApp : Application
        {
            public override int run(string[] args)
            {
                try
                {
                    //将战斗服连接到世界服
                    var zone = BattleIce.ZoneManagerPrxHelper.checkedCast(communicator().propertyToProxy("zoneManager.Proxy"));
                    // checkedCast contacts the remote object and yields null when it does not
                    // implement the interface; an unreachable server throws instead and ends up in
                    // the catch below.
                    if (zone == null)
                    {
                        Log.Error("not found ice proxy: zoneManager");
                        return 1;
                    }

                    BattleIceAgentComponent.Instance.IceZoneManager = zone;
                    Log.Debug("got zoneManager.Proxy");
                    //设置ICE 代理超时时间
                    zone.ice_invocationTimeout(15000);
                    // An adapter with an empty name has no endpoints of its own, so it can only
                    // serve calls that arrive over connections it is attached to.
                    Ice.ObjectAdapter adapter = communicator().createObjectAdapter("");
                    // The callback identity is "bs-" plus the server id; for id 3 it is "bs-3".
                    Ice.ObjectPrx prx = adapter.add(new ZoneManagerCallback(), communicator().stringToIdentity("bs-" + ConstGame.GameServerId));
                    // Attaching the adapter to the connection that checkedCast opened lets the
                    // zone manager call eventNotify back over that same connection.
                    zone.ice_getCachedConnection().setAdapter(adapter);
                    int res = zone.setCallback(prx.ice_getIdentity(), ConstGame.GameServerUUID);
                    // A negative result from setCallback means the zone manager refused the
                    // callback, and run stops with code 2 before registering the server.
                    if (res < 0)
                    {
                        Log.Error($"战斗服连接异常: {res}");
                        return 2;
                    }

                    //开启服务
                    string version = zone.registerGameServer(ConstGame.GameServerId, ConstGame.GameServerId);
                    BattleIceAgentComponent.Instance.StrBattleServerVersion = version;
                    Log.Info($"Battle Server version:  {version}");
                }
                catch (Ice.Exception e)
                {
                    Log.Error($"BattleIceAgentComponent ZoneManagerPrx Exception.{e.Message}");
                    return 3;
                }

                try
                {
                    //连接FW
                    var xmds = BattleIce.XmdsManagerPrxHelper.checkedCast(communicator().propertyToProxy("XmdsManager.Proxy"));
                    if (xmds == null)
                    {
                        Log.Error("not found ice proxy: XmdsManager");
                        return 4;
                    }
                    Log.Debug("got XmdsManager.Proxy");
                    BattleIceAgentComponent.Instance.IceXmdsManager = xmds;
                    //设置ICE 代理超时时间
                    xmds.ice_invocationTimeout(15000);
                }
                catch (Ice.Exception e)
                {
                    Log.Error($"BattleIceAgentComponent XmdsManagerPrx Exception.{e.Message}");

                    return 5;
                }

                // This is reached only once both proxies are stored on Instance.
                Scene scene = BattleIceAgentComponent.Instance.DomainScene();
                scene.AddComponent<FastStreamComponent>();
                communicator().waitForShutdown();
                Log.Info("ice thread end");
                return 0;
            }
        }


        [ObjectSystem]
        class ZoneManagerCallback : BattleIce.ZoneManagerCallbackDisp_
        {
            public override void eventNotify(string eventType, string msg, Current current__)
            {
                // Unrecognised event types are ignored; JObject.Parse throws if msg is not valid
                // JSON.
                switch (eventType)
                {
                    case "areaEvent":
                    // Area and zone events share one handler.
                    case "zoneEvent":
                        BattleServerEventHelper.AreaBattleServerEvent(JObject.Parse(msg));
                        break;
                    case "playerEvent":
                        BattleServerEventHelper.PlayerBattleServerEvent(JObject.Parse(msg));
                        break;
                    case "taskEvent":
                        BattleServerEventHelper.TaskBattleServerEvent(JObject.Parse(msg));
                        break;
                    case "mapNotify":
                        BattleServerEventHelper.MapNotifyEvent(JObject.Parse(msg));
                        break;
                }
            }
        }
    }
}
