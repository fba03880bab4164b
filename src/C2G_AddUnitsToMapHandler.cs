/*
 * Handles a gate request that adds a unit player to the requesting player's map. It checks the
 * scene type, the bound player and the parameters, and replies with an error code on a failed
 * check. When all checks pass, it draws random openIds until one is unused in the map. It then
 * awaits MapSystem.AddUnitPlayer with that id, a random display name and a random avatar URL
 * before replying.
 */
using System;

namespace ET.Server
{
    [MessageHandler(SceneType.Gate)]
    public class C2G_AddUnitsToMapHandler : AMRpcHandler<C2G_AddUnitsToMap, G2C_AddUnitsToMap>
    {
        protected override async ETTask Run(Session session, C2G_AddUnitsToMap request, G2C_AddUnitsToMap response, Action reply)
        {
            if (session.DomainScene().SceneType != SceneType.Gate)
            {
                Log.Debug($"Game 请求的Scene错误...SceneType={session.DomainScene().SceneType}");
                // A request on a non-gate scene closes the session without any reply.
                session.Dispose();
                return;
            }

            // The accept-timeout component is removed once a request reaches this handler.
            session.RemoveComponent<SessionAcceptTimeoutComponent>();

            SessionPlayerComponent sessionPlayerComponent = session.GetComponent<SessionPlayerComponent>();
            WNPlayer player = sessionPlayerComponent.GetMyPlayer();
            
            if (player == null)
            {
                Log.Debug("操作错误, player is null");
                response.Error = ErrorCore.ERR_PlayerNotFind;
                reply();
                return;
            }

            // UnitId must be positive and Force must be 0 to 3. ERR_Param marks bad parameters;
            // ERR_PlayerNotFind marks a session without a player.
            if (request.UnitId <= 0 || request.Force < 0 || request.Force > 3)
            {
                Log.Debug($"参数错误...unitId={request.UnitId}, force={request.Force}");
                response.Error = ErrorCore.ERR_Param;
                reply();
                return;
            }

            // The loop retries until GetUnitPlayerByOpenId finds no unit for the candidate id. It
            // leaves only after the add has been awaited.
            while (true)
            {
                // Next(99999999) returns 0 to 99999998, so candidate ids run from 10000 to
                // 100009998 and are sent as decimal strings.
                string openId = (10000 + (new Random()).Next(99999999)).ToString();
                Struct.UnitPlayerData unitData = MapSystem.GetUnitPlayerByOpenId(player.Map, openId);
                if (unitData != null)
                {
                    continue;
                }

                await MapSystem.AddUnitPlayer(player.Map, openId, request.UnitId, request.Force, request.Flag, request.X, request.Y, this.GetRandomPlayerName(), this.GetRandomUrl());
                break;
            }

            reply();
        }
        
        private string GetRandomPlayerName()
        {
            string[] result =
            {
                "好人", "小新", "精钢侠", "带投大戈", "奥仔", "袄特门", "兔比斯", "张剑闯天牙", "窝耗帅", "大白"
            };

            Random rd = new Random();
            string surname = result[rd.Next(result.Length)];
            // The name is one of ten fixed names followed by a number from 0 to 98, since Next(99)
            // excludes 99.
            return surname + rd.Next(99).ToString();
        }
        
        private string GetRandomUrl()
        {
            string[] result =
            {
                "https://pic1.zhimg.com/v2-3f475a4727cdff2c7289ce3c728a0e67_r.jpg",
                "https://img.zcool.cn/community/01cfd95d145660a8012051cdb52093.png@1280w_1l_2o_100sh.png",
                "https://pic4.zhimg.com/v2-ceb6cc092425322d0b4cab403cd403d7_r.jpg",
                "https://pic3.zhimg.com/50/v2-e1ad5394ae2d3b2dc9d04c1d7a63f0e6_hd.jpg",
                "https://pic1.zhimg.com/v2-9ee4a6f411b9a8ff076c38f1dcb03024_b.jpg",
            };

            Random rd = new Random();
            // Picks one of the five fixed image URLs with equal chance.
            return result[rd.Next(result.Length)];
        }
    }
}
