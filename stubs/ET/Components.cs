// Stand-in for the component framework's server components; most are plain components that the start adds.
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace ET
{
    public enum MailboxType
    {
        OrderedMessage,
        UnOrderedMessage,
        GateSession,
    }

    public class MailBoxComponent : Entity
    {
        public MailboxType MailboxType;

        public class MailBoxComponentAwakeSystem : AwakeSystem<MailBoxComponent, MailboxType>
        {
            protected override void Awake(MailBoxComponent self, MailboxType mailboxType) => self.MailboxType = mailboxType;
        }
    }

    public class RobotCase : Entity
    {
    }

    public static class RobotCaseType
    {
        public const int FirstCase = 1;
    }

    public class ObjectWait : Entity
    {
    }
}

namespace ET.Server
{
    public class AIDispatcherComponent : Entity
    {
    }

    public class ActorMessageSenderComponent : Entity
    {
    }

    public class LocationProxyComponent : Entity
    {
    }

    public class LocationComponent : Entity
    {
    }

    public class RobotCaseComponent : Entity
    {
    }

    public class RobotManagerComponent : Entity
    {
    }

    public class ConsoleComponent : Entity
    {
    }

    public class BenchmarkServerComponent : Entity
    {
        public long Count;
    }

    public class BenchmarkClientComponent : Entity
    {
    }

    public class ServerSceneManagerComponent : Entity
    {
        public static ServerSceneManagerComponent Instance { get; private set; }

        public class ServerSceneManagerComponentAwakeSystem : AwakeSystem<ServerSceneManagerComponent>
        {
            protected override void Awake(ServerSceneManagerComponent self) => Instance = self;
        }
    }

    public class WatcherComponent : Entity
    {
        public static WatcherComponent Instance { get; set; }
        public readonly Dictionary<int, Process> Processes = new();
    }

    public class ActorLocationSender : Entity
    {
        public long LastSendOrRecvTime;
    }

    /// <summary>Every 10 s the [Invoke(102)] timer checks the senders and disposes those idle for a minute.</summary>
    public class ActorLocationSenderComponent : Entity
    {
        public const long TIMEOUT_TIME = 60 * 1000;
        public long CheckTimer;

        public void Check()
        {
            long timeNow = TimeHelper.ServerNow();
            foreach (ActorLocationSender sender in this.Children.Values.OfType<ActorLocationSender>().ToArray())
            {
                if (timeNow > sender.LastSendOrRecvTime + TIMEOUT_TIME)
                {
                    sender.Dispose();
                }
            }
        }

        public class ActorLocationSenderComponentAwakeSystem : AwakeSystem<ActorLocationSenderComponent>
        {
            protected override void Awake(ActorLocationSenderComponent self) => self.CheckTimer = TimerComponent.Instance.NewRepeatedTimer(10 * 1000, 102, self);
        }

        public class ActorLocationSenderComponentDestroySystem : DestroySystem<ActorLocationSenderComponent>
        {
            protected override void Destroy(ActorLocationSenderComponent self) => TimerComponent.Instance.Remove(ref self.CheckTimer);
        }
    }

    public class HttpHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }
        public string Path { get; }

        public HttpHandlerAttribute(SceneType sceneType, string path)
        {
            this.SceneType = sceneType;
            this.Path = path;
        }
    }

    public interface IHttpHandler
    {
        ETTask Handle(Entity domain, HttpListenerContext context);
    }

    public static class JsonHelper
    {
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    /// <summary>Serves the prefix with HttpListener; each request runs on the main thread in the [HttpHandler] of its path.</summary>
    public class HttpComponent : Entity
    {
        private HttpListener listener;
        private readonly Dictionary<string, IHttpHandler> dispatcher = new();

        private async void Accept()
        {
            try
            {
                while (true)
                {
                    this.Handle(await this.listener.GetContextAsync()).Coroutine();
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or HttpListenerException)
            {
            }
        }

        private async ETTask Handle(HttpListenerContext context)
        {
            try
            {
                if (this.dispatcher.TryGetValue(context.Request.Url.AbsolutePath, out IHttpHandler handler))
                {
                    await handler.Handle(this.DomainScene(), context);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            context.Response.Close();
        }

        public class HttpComponentAwakeSystem : AwakeSystem<HttpComponent, string>
        {
            protected override void Awake(HttpComponent self, string prefix)
            {
                foreach (Type type in EventSystem.Instance.GetTypes(typeof(HttpHandlerAttribute)))
                {
                    HttpHandlerAttribute attr = type.GetCustomAttribute<HttpHandlerAttribute>();
                    if (attr.SceneType == self.DomainScene().SceneType)
                    {
                        self.dispatcher.Add(attr.Path, (IHttpHandler)Activator.CreateInstance(type));
                    }
                }
                self.listener = new HttpListener();
                self.listener.Prefixes.Add(prefix);
                self.listener.Start();
                self.Accept();
            }
        }

        public class HttpComponentDestroySystem : DestroySystem<HttpComponent>
        {
            protected override void Destroy(HttpComponent self) => self.listener.Close();
        }
    }

    public class DBManagerComponent : Entity
    {
        public static DBManagerComponent Instance { get; private set; }

        public DBComponent GetZoneDB(int zone) => this.GetChild<DBComponent>(zone) ?? this.AddChildWithId<DBComponent>(zone);

        public class DBManagerComponentAwakeSystem : AwakeSystem<DBManagerComponent>
        {
            protected override void Awake(DBManagerComponent self) => Instance = self;
        }
    }

    /// <summary>Stand-in for a zone's database: documents kept per type as a JSON file under ../Db/{zone}/.</summary>
    public class DBComponent : Entity
    {
        private string FilePath<T>() => $"../Db/{this.Id}/{typeof(T).Name}.json";

        private List<T> Load<T>() => File.Exists(this.FilePath<T>()) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(this.FilePath<T>())) : new List<T>();

        /// <summary>
        /// Each query reads and deserializes the type's whole JSON file and filters it in memory
        /// with the compiled expression, and a missing file gives an empty list. ET's DBComponent
        /// instead sends the filter to a MongoDB collection.
        /// </summary>
        public async ETTask<List<T>> Query<T>(Expression<Func<T, bool>> filter) where T : Entity
        {
            await ETTask.CompletedTask;
            return this.Load<T>().Where(filter.Compile()).ToList();
        }

        /// <summary>Replaces the document with the same Id, or adds it.</summary>
        public async ETTask Save<T>(T entity) where T : Entity
        {
            // Each save loads the whole file, replaces the entity, and rewrites the file in full.
            // ET's DBComponent does a single upsert in MongoDB.
            List<T> all = this.Load<T>();
            all.RemoveAll(e => e.Id == entity.Id);
            all.Add(entity);
            Directory.CreateDirectory(Path.GetDirectoryName(this.FilePath<T>()));
            File.WriteAllText(this.FilePath<T>(), JsonConvert.SerializeObject(all, Formatting.Indented));
            await ETTask.CompletedTask;
        }
    }

    public class RouterNode : Entity
    {
        public string InnerAddress;
        public IPEndPoint InnerIpEndPoint;
        public IPEndPoint OuterIpEndPoint;
        public uint OuterConn;
        public uint InnerConn;
        public long LastRecvOuterTime;
        public long LastRecvInnerTime;
        public int RouterSyncCount;
        public int SyncCount;
        public int LimitCountPerSecond;
        public long LastCheckTime;
    }

    /// <summary>
    /// Listens on the Router scene's endpoint. A client's first frame names the inner address "ip:port"; the router
    /// connects there and forwards frames both ways. Each client connection is a RouterNode child.
    /// </summary>
    public class RouterComponent : Entity
    {
        private TcpListener listener;
        private Func<RouterNode, long, bool> checkOuterCount;

        private async void Accept()
        {
            try
            {
                while (true)
                {
                    this.Serve(await this.listener.AcceptTcpClientAsync());
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
            }
        }

        private async void Serve(TcpClient outer)
        {
            RouterNode node = this.AddChild<RouterNode>();
            node.OuterIpEndPoint = (IPEndPoint)outer.Client.RemoteEndPoint;
            using TcpClient inner = new();
            try
            {
                node.InnerAddress = Encoding.UTF8.GetString(await MessageSerializer.ReadFrame(outer.GetStream()));
                node.InnerIpEndPoint = NetworkHelper.ToIPEndPoint(node.InnerAddress);
                await inner.ConnectAsync(node.InnerIpEndPoint);
                Task back = Pump(inner, outer, () => node.LastRecvInnerTime = TimeHelper.ServerNow());
                await Pump(outer, inner, () => node.LastRecvOuterTime = TimeHelper.ServerNow(), () => this.checkOuterCount(node, TimeHelper.ServerNow()));
                await back;
            }
            catch (Exception e)
            {
                Log.Debug($"router node {node.OuterIpEndPoint} closed: {e.Message}");
            }
            outer.Close();
            inner.Close();
            node.Dispose();
        }

        /// <summary>Forwards frames until either side closes, then closes both; a frame that fails the check is dropped.</summary>
        private static async Task Pump(TcpClient from, TcpClient to, Action onRecv, Func<bool> check = null)
        {
            try
            {
                while (await MessageSerializer.ReadFrame(from.GetStream()) is { } payload)
                {
                    onRecv();
                    if (check == null || check())
                    {
                        await to.GetStream().WriteAsync(MessageSerializer.Frame(payload));
                    }
                }
            }
            finally
            {
                from.Close();
                to.Close();
            }
        }

        public class RouterComponentAwakeSystem : AwakeSystem<RouterComponent, IPEndPoint, string, NetworkProtocol>
        {
            /// <summary>
            /// This stub ignores innerIP and protocol and relays length-framed TCP streams. ET's
            /// router relays KCP datagrams over UDP sockets.
            /// </summary>
            protected override void Awake(RouterComponent self, IPEndPoint address, string innerIP, NetworkProtocol protocol)
            {
                // The router node's rate rule lives in the program's RouterNodeSystem.
                MethodInfo method = EventSystem.Instance.Assemblies.SelectMany(a => a.GetTypes())
                        .Select(t => t.GetMethod("CheckOuterCount", BindingFlags.Public | BindingFlags.Static)).First(m => m != null);
                self.checkOuterCount = method.CreateDelegate<Func<RouterNode, long, bool>>();
                self.listener = new TcpListener(address);
                self.listener.Start();
                self.Accept();
            }
        }

        public class RouterComponentDestroySystem : DestroySystem<RouterComponent>
        {
            protected override void Destroy(RouterComponent self) => self.listener.Stop();
        }
    }
}
