/*
 * Client-side networking. On awake the component registers a service with NetServices and hooks
 * read and error callbacks that find the target Session among its children by channel id. Create
 * adds that Session child and opens the channel. Incoming messages refresh the session's receive
 * time and are published as NetClientComponentOnRead. Errors store the code and dispose the
 * session, and Destroy removes the service.
 */
using System.Net;
using System.Net.Sockets;

namespace ET.Client
{
    [FriendOf(typeof(NetClientComponent))]
    public static class NetClientComponentSystem
    {
        private static void OnRead(this NetClientComponent self, long channelId, long actorId, object message)
        {
            Session session = self.GetChild<Session>(channelId);
            // Data for a channel with no Session child is dropped silently.
            if (session == null)
            {
                return;
            }

            session.LastRecvTime = TimeHelper.ClientNow();

            OpcodeHelper.LogMsg(self.DomainZone(), message);
            EventSystem.Instance.Publish(NetClientComponentOnRead.Clone(session, message));
        }

        private static void OnError(this NetClientComponent self, long channelId, int error)
        {
            Session session = self.GetChild<Session>(channelId);
            if (session == null)
            {
                return;
            }

            // The error code is stored before Dispose, so it is already set while the session is
            // torn down.
            session.Error = error;
            session.Dispose();
        }
        
        public static Session Create(this NetClientComponent self, IPEndPoint realIPEndPoint)
        {
            // This overload generates its own channel id and connects straight to the real
            // endpoint.
            long localConn = NetServices.Instance.CreateConnectChannelId();
            Session session = self.AddChildWithId<Session, int>(localConn, self.ServiceId);
            session.RemoteAddress = realIPEndPoint;
            // Benchmark scenes get no SessionIdleCheckerComponent on their sessions.
            if (self.DomainScene().SceneType != SceneType.Benchmark)
            {
                session.AddComponent<SessionIdleCheckerComponent>();
            }
            NetServices.Instance.CreateChannel(self.ServiceId, session.Id, realIPEndPoint);
            return session;
        }

        public static Session Create(this NetClientComponent self, IPEndPoint routerIPEndPoint, IPEndPoint realIPEndPoint, uint localConn)
        {
            // Here the caller supplies the connection id, and the channel is opened to the router
            // endpoint while RemoteAddress still records the real endpoint.
            Session session = self.AddChildWithId<Session, int>(localConn, self.ServiceId);
            session.RemoteAddress = realIPEndPoint;
            if (self.DomainScene().SceneType != SceneType.Benchmark)
            {
                session.AddComponent<SessionIdleCheckerComponent>();
            }
            NetServices.Instance.CreateChannel(self.ServiceId, session.Id, routerIPEndPoint);
            return session;
        }

        [ObjectSystem]
        public class AwakeSystem: AwakeSystem<NetClientComponent, AddressFamily, NetworkProtocol>
        {
            protected override void Awake(NetClientComponent self, AddressFamily addressFamily, NetworkProtocol protocol)
            {
                self.ServiceId = NetServices.Instance.AddService(new TService());
                NetServices.Instance.RegisterReadCallback(self.ServiceId, self.OnRead);
                NetServices.Instance.RegisterErrorCallback(self.ServiceId, self.OnError);
            }
        }

        [ObjectSystem]
        public class DestroySystem: DestroySystem<NetClientComponent>
        {
            protected override void Destroy(NetClientComponent self)
            {
                NetServices.Instance.RemoveService(self.ServiceId);
            }
        }
    }
}
