// Stand-in for the component framework's network: every NetworkProtocol (TCP, KCP, UDP) is carried over TCP.
// A frame is a 4-byte little-endian length N, then N bytes of UTF-8: the message's type name, a space, its JSON.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace ET
{
    /// <summary>
    /// A TService either listens or connects, and each TCP connection becomes a TChannel. The
    /// channel's read loop decodes frames and hands each message to the service's read callback,
    /// which is the same code path for accepted and connected channels. On the server, that
    /// callback finds the Session child whose id is the channel id and passes the message to
    /// MessageDispatcher. Responses complete the ETTask that Call stored under the same RpcId.
    /// Other requests go to the handler registered for the message type and the scene type. When a
    /// stream ends or a connection fails, the service drops the channel, and the error callback
    /// then disposes the Session, which fails its pending calls.
    /// </summary>
    public enum NetworkProtocol
    {
        TCP,
        KCP,
        UDP,
    }

    public interface IMessage
    {
    }

    public interface IRequest : IMessage
    {
        int RpcId { get; set; }
    }

    public interface IResponse : IMessage
    {
        int Error { get; set; }
        string Message { get; set; }
        int RpcId { get; set; }
    }

    public interface IActorMessage : IMessage
    {
    }

    public static class MessageSerializer
    {
        private static Dictionary<string, Type> types;

        public static byte[] Encode(object message) => Frame(Encoding.UTF8.GetBytes($"{message.GetType().Name} {JsonConvert.SerializeObject(message)}"));

        public static byte[] Frame(byte[] payload)
        {
            byte[] bytes = new byte[payload.Length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, payload.Length);
            payload.CopyTo(bytes, 4);
            return bytes;
        }

        public static object Decode(byte[] payload)
        {
            types ??= EventSystem.Instance.AllTypes.Where(t => typeof(IMessage).IsAssignableFrom(t)).ToDictionary(t => t.Name);
            string text = Encoding.UTF8.GetString(payload);
            int index = text.IndexOf(' ');
            return JsonConvert.DeserializeObject(text[(index + 1)..], types[text[..index]]);
        }

        /// <summary>Reads one frame's payload; null once the stream has ended.</summary>
        public static async Task<byte[]> ReadFrame(Stream stream)
        {
            byte[] head = new byte[4];
            if (await stream.ReadAtLeastAsync(head, 4, false) < 4)
            {
                return null;
            }
            byte[] payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
            await stream.ReadExactlyAsync(payload);
            return payload;
        }
    }

    /// <summary>One TCP connection; sends are queued and written in order off the caller's thread.</summary>
    public class TChannel
    {
        public long Id;
        public TcpClient Client;
        public IPEndPoint RemoteAddress;
        private readonly System.Threading.Channels.Channel<byte[]> sends = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();

        public TChannel(long id, TcpClient client)
        {
            this.Id = id;
            this.Client = client;
        }

        public void Start() => Task.Run(this.WriteLoop);

        private async Task WriteLoop()
        {
            try
            {
                await foreach (byte[] bytes in this.sends.Reader.ReadAllAsync())
                {
                    await this.Client.GetStream().WriteAsync(bytes);
                }
            }
            catch (Exception)
            {
                this.Close();
            }
        }

        public void Send(byte[] bytes) => this.sends.Writer.TryWrite(bytes);

        public void Close()
        {
            this.sends.Writer.TryComplete();
            this.Client.Close();
        }
    }

    public class TService
    {
        public int Id;
        public Action<long, long, object> ReadCallback;
        public Action<long, int> ErrorCallback;
        public Action<long, IPEndPoint> AcceptCallback;
        private readonly ConcurrentDictionary<long, TChannel> channels = new();
        private TcpListener listener;

        public TService(IPEndPoint listen = null)
        {
            if (listen == null)
            {
                return;
            }
            this.listener = new TcpListener(listen);
            this.listener.Start();
            this.AcceptLoop();
        }

        private async void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await this.listener.AcceptTcpClientAsync();
                    TChannel channel = this.Add(NetServices.Instance.CreateConnectChannelId(), client, (IPEndPoint)client.Client.RemoteEndPoint);
                    channel.Start();
                    this.AcceptCallback?.Invoke(channel.Id, channel.RemoteAddress);
                    this.ReadLoop(channel);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException or SocketException)
            {
            }
        }

        private TChannel Add(long id, TcpClient client, IPEndPoint remote)
        {
            TChannel channel = new(id, client) { RemoteAddress = remote };
            this.channels[id] = channel;
            return channel;
        }

        public async void Connect(long id, IPEndPoint remote)
        {
            TChannel channel = this.Add(id, new TcpClient(remote.AddressFamily), remote);
            try
            {
                await channel.Client.ConnectAsync(remote);
                channel.Start();
            }
            catch (Exception e)
            {
                Log.Error($"connect {remote} fail: {e.Message}");
                this.OnError(channel, 100001);
                return;
            }
            this.ReadLoop(channel);
        }

        private async void ReadLoop(TChannel channel)
        {
            try
            {
                Stream stream = channel.Client.GetStream();
                while (await MessageSerializer.ReadFrame(stream) is { } payload)
                {
                    object message;
                    try
                    {
                        message = MessageSerializer.Decode(payload);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"bad frame from {channel.RemoteAddress}: {e.Message}");
                        continue;
                    }
                    // The actor id argument is always 0 here, unlike ET, where it carries the id
                    // read from the packet.
                    this.ReadCallback?.Invoke(channel.Id, 0, message);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
            }
            this.OnError(channel, 102008);
        }

        private void OnError(TChannel channel, int error)
        {
            if (this.channels.TryRemove(channel.Id, out _))
            {
                channel.Close();
                this.ErrorCallback?.Invoke(channel.Id, error);
            }
        }

        public void Send(long channelId, object message) => this.channels.GetValueOrDefault(channelId)?.Send(MessageSerializer.Encode(message));

        public void Remove(long channelId)
        {
            if (this.channels.TryRemove(channelId, out TChannel channel))
            {
                channel.Close();
            }
        }

        public void Dispose()
        {
            this.listener?.Stop();
            foreach (TChannel channel in this.channels.Values)
            {
                channel.Close();
            }
            this.channels.Clear();
        }
    }

    public class NetServices
    {
        public static NetServices Instance { get; } = new();
        private readonly ConcurrentDictionary<int, TService> services = new();
        private int serviceIds;
        private long channelIds;

        public int AddService(TService service)
        {
            service.Id = ++this.serviceIds;
            this.services[service.Id] = service;
            return service.Id;
        }

        public void RemoveService(int serviceId)
        {
            if (this.services.TryRemove(serviceId, out TService service))
            {
                service.Dispose();
            }
        }

        public long CreateConnectChannelId() => Interlocked.Increment(ref this.channelIds);

        public void CreateChannel(int serviceId, long channelId, IPEndPoint address) => this.services[serviceId].Connect(channelId, address);

        public void RemoveChannel(int serviceId, long channelId) => this.services.GetValueOrDefault(serviceId)?.Remove(channelId);

        public void SendMessage(int serviceId, long channelId, object message) => this.services.GetValueOrDefault(serviceId)?.Send(channelId, message);

        public void RegisterReadCallback(int serviceId, Action<long, long, object> action) => this.services[serviceId].ReadCallback = action;

        public void RegisterErrorCallback(int serviceId, Action<long, int> action) => this.services[serviceId].ErrorCallback = action;

        public void RegisterAcceptCallback(int serviceId, Action<long, IPEndPoint> action) => this.services[serviceId].AcceptCallback = action;
    }

    public class Session : Entity
    {
        public int ServiceId;
        public IPEndPoint RemoteAddress;
        public long LastRecvTime;
        public long LastSendTime;
        public int Error;
        private int rpcId;
        private readonly Dictionary<int, ETTask<IResponse>> requestCallbacks = new();

        public void Send(IMessage message)
        {
            this.LastSendTime = TimeHelper.ClientNow();
            NetServices.Instance.SendMessage(this.ServiceId, this.Id, message);
        }

        public ETTask<IResponse> Call(IRequest request)
        {
            request.RpcId = ++this.rpcId;
            ETTask<IResponse> task = new();
            this.requestCallbacks.Add(request.RpcId, task);
            this.Send(request);
            return task;
        }

        public void OnResponse(IResponse response)
        {
            if (this.requestCallbacks.Remove(response.RpcId, out ETTask<IResponse> task))
            {
                task.SetResult(response);
            }
        }

        public class SessionAwakeSystem : AwakeSystem<Session, int>
        {
            protected override void Awake(Session self, int serviceId)
            {
                self.ServiceId = serviceId;
                self.LastRecvTime = TimeHelper.ClientNow();
            }
        }

        public class SessionDestroySystem : DestroySystem<Session>
        {
            protected override void Destroy(Session self)
            {
                NetServices.Instance.RemoveChannel(self.ServiceId, self.Id);
                foreach (ETTask<IResponse> task in self.requestCallbacks.Values.ToArray())
                {
                    task.SetException(new Exception($"session disposed: {self.Error}"));
                }
                self.requestCallbacks.Clear();
            }
        }
    }

    public interface IMHandler
    {
        Type GetRequestType();
        ETTask Handle(Session session, object message);
    }

    public class MessageHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public MessageHandlerAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public abstract class AMRpcHandler<Request, Response> : IMHandler where Request : class, IRequest where Response : class, IResponse, new()
    {
        public Type GetRequestType() => typeof(Request);

        protected abstract ETTask Run(Session session, Request request, Response response, Action reply);

        public async ETTask Handle(Session session, object message)
        {
            Request request = (Request)message;
            Response response = new() { RpcId = request.RpcId };
            long instanceId = session.InstanceId;
            void Reply()
            {
                // A reply to a session that went away meanwhile is dropped.
                if (session.InstanceId == instanceId)
                {
                    session.Send(response);
                }
            }
            try
            {
                await this.Run(session, request, response, Reply);
            }
            catch (Exception e)
            {
                Log.Error(e);
                response.Error = 100002; // rpc fail
                response.Message = e.ToString();
                Reply();
            }
        }
    }

    /// <summary>Dispatches each request to the [MessageHandler] of its type and of the session's scene type.</summary>
    public static class MessageDispatcher
    {
        private static Dictionary<(Type, SceneType), IMHandler> handlers;

        public static void Handle(Session session, object message)
        {
            handlers ??= EventSystem.Instance.GetTypes(typeof(MessageHandlerAttribute)).Select(t => (IMHandler)Activator.CreateInstance(t))
                    .ToDictionary(h => (h.GetRequestType(), h.GetType().GetCustomAttributes(typeof(MessageHandlerAttribute), false).Cast<MessageHandlerAttribute>().First().SceneType));
            if (message is IResponse response)
            {
                session.OnResponse(response);
            }
            else if (handlers.TryGetValue((message.GetType(), session.DomainScene().SceneType), out IMHandler handler))
            {
                handler.Handle(session, message).Coroutine();
            }
            else
            {
                Log.Error($"no message handler: {message.GetType().Name} {session.DomainScene().SceneType}");
            }
        }
    }

    public static class OpcodeHelper
    {
        public static void LogMsg(int zone, object message)
        {
            string name = message.GetType().Name;
            if (!name.Contains("Ping") && !name.Contains("Benchmark"))
            {
                Log.Debug($"zone: {zone} {name} {JsonConvert.SerializeObject(message)}");
            }
        }
    }

    /// <summary>
    /// This stub does nothing when added, unlike ET, where it disposes sessions that have gone idle
    /// too long.
    /// </summary>
    public class SessionIdleCheckerComponent : Entity
    {
    }

    /// <summary>
    /// This stub does nothing when added, unlike ET, where it disposes an accepted session after a
    /// timeout.
    /// </summary>
    public class SessionAcceptTimeoutComponent : Entity
    {
    }
}

namespace ET.Server
{
    public class NetServerComponent : Entity
    {
        public int ServiceId;

        public class NetServerComponentAwakeSystem : AwakeSystem<NetServerComponent, IPEndPoint, NetworkProtocol>
        {
            protected override void Awake(NetServerComponent self, IPEndPoint address, NetworkProtocol protocol)
            {
                self.ServiceId = NetServices.Instance.AddService(new TService(address));
                NetServices.Instance.RegisterAcceptCallback(self.ServiceId,
                    (channelId, remote) => self.AddChildWithId<Session, int>(channelId, self.ServiceId).RemoteAddress = remote);
                NetServices.Instance.RegisterReadCallback(self.ServiceId, (channelId, actorId, message) =>
                {
                    Session session = self.GetChild<Session>(channelId);
                    if (session == null)
                    {
                        return;
                    }
                    session.LastRecvTime = TimeHelper.ClientNow();
                    OpcodeHelper.LogMsg(self.DomainZone(), message);
                    MessageDispatcher.Handle(session, message);
                });
                NetServices.Instance.RegisterErrorCallback(self.ServiceId, (channelId, error) =>
                {
                    Session session = self.GetChild<Session>(channelId);
                    if (session != null)
                    {
                        session.Error = error;
                        session.Dispose();
                    }
                });
            }
        }

        public class NetServerComponentDestroySystem : DestroySystem<NetServerComponent>
        {
            protected override void Destroy(NetServerComponent self) => NetServices.Instance.RemoveService(self.ServiceId);
        }
    }

    /// <summary>
    /// This stub opens no service, unlike ET, where this component runs the inner network between
    /// server processes.
    /// </summary>
    public class NetInnerComponent : Entity
    {
    }

    public class ActorMessageHandlerAttribute : BaseAttribute
    {
        public SceneType SceneType { get; }

        public ActorMessageHandlerAttribute(SceneType sceneType) => this.SceneType = sceneType;
    }

    public interface IMActorHandler
    {
        Type GetMessageType();
        ETTask Handle(Entity entity, object message);
    }

    public abstract class AMActorHandler<E, Message> : IMActorHandler where E : Entity where Message : class, IActorMessage
    {
        public Type GetMessageType() => typeof(Message);

        public ETTask Handle(Entity entity, object message) => this.Run((E)entity, (Message)message);

        protected abstract ETTask Run(E entity, Message message);
    }

    /// <summary>Runs the [ActorMessageHandler] of a message's type for the entity's scene type.</summary>
    public class ActorMessageDispatcherComponent : Entity
    {
        public static ActorMessageDispatcherComponent Instance { get; private set; }
        private readonly List<(SceneType SceneType, IMActorHandler Handler)> handlers = new();

        public void Handle(Entity entity, object message)
        {
            if (entity == null)
            {
                Log.Error($"actor not found: {message.GetType().Name}");
                return;
            }
            foreach (var (sceneType, handler) in this.handlers)
            {
                if (handler.GetMessageType() == message.GetType() && sceneType == entity.DomainScene().SceneType)
                {
                    handler.Handle(entity, message).Coroutine();
                }
            }
        }

        public class ActorMessageDispatcherComponentAwakeSystem : AwakeSystem<ActorMessageDispatcherComponent>
        {
            protected override void Awake(ActorMessageDispatcherComponent self)
            {
                Instance = self;
                foreach (Type type in EventSystem.Instance.GetTypes(typeof(ActorMessageHandlerAttribute)))
                {
                    foreach (ActorMessageHandlerAttribute attr in type.GetCustomAttributes(typeof(ActorMessageHandlerAttribute), false))
                    {
                        self.handlers.Add((attr.SceneType, (IMActorHandler)Activator.CreateInstance(type)));
                    }
                }
            }
        }
    }
}

namespace ET.Client
{
    public class NetClientComponent : Entity
    {
        public int ServiceId;
    }

    public struct NetClientComponentOnRead
    {
        public Session Session;
        public object Message;

        public static NetClientComponentOnRead Clone(Session session, object message) => new() { Session = session, Message = message };
    }

    /// <summary>Completes a pending Call with its response.</summary>
    [Event(SceneType.Main)]
    public class NetClientComponentOnReadEvent : BEvent<NetClientComponentOnRead>
    {
        /// <summary>
        /// Non-response messages are ignored here, unlike ET, which also dispatches them to message
        /// handlers.
        /// </summary>
        protected override async ETTask OnEvent(NetClientComponentOnRead args)
        {
            if (args.Message is IResponse response)
            {
                args.Session.OnResponse(response);
            }
            await ETTask.CompletedTask;
        }
    }
}
