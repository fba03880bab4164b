/*
 * Handles a realm-gate login request. A request that reaches any other scene type has its session
 * closed, and a request on a session that already holds a SessionLockComponent gets error 200006.
 * Otherwise the reply lists the outer address of every game server in the session's zone.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    [MessageHandler(SceneType.RealmGate)]
    public class C2R_LoginHandler: AMRpcHandler<C2R_Login, R2C_Login>
    {
        protected override async ETTask Run(Session session, C2R_Login request, R2C_Login response, Action reply)
        {
            if (session.DomainScene().SceneType != SceneType.RealmGate)
            {
                Log.Debug($"请求的Scene错误...SceneType={session.DomainScene().SceneType}");
                session.Dispose();
                return;
            }
            
            var sessionLockComponent = session.GetComponent<SessionLockComponent>();
            if (sessionLockComponent != null)
            {
                response.Error = 200006;
                reply();
                return;
            }
            
            // The lock is added before the reply and is not removed here, so any later login
            // request on this same session takes the error branch above.
            session.AddComponent<SessionLockComponent>();
            var servers = RealmGateAddressHelper.GetAllGame(session.DomainZone());
            // With no servers found, Address is left unset and the reply still goes out with no
            // error.
            if (servers != null && servers.Count > 0)
            {
                response.Address = new List<string>();
                foreach (var tmpServer in servers)
                {
                    response.Address.Add(tmpServer.OuterIPPort.ToString());
                }
            }
            
            reply();
            await ETTask.CompletedTask;
        }
    }
}
