/*
 * Removes a unit from the bound player's map by id. It rejects a missing player and any unit id of
 * 0 or below. The reply is sent only after the removal has been awaited.
 */
namespace ET.Server
{
    [MessageHandler(SceneType.Gate)]
    public class C2G_RemoveUnitHandler : AMRpcHandler<C2G_RemoveUnit, G2C_RemoveUnit>
    {
        protected override async ETTask Run(Session session, C2G_RemoveUnit request, G2C_RemoveUnit response, Action reply)
        {
            WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
            if (player == null)
            {
                Log.Debug($"操作错误, player is null");
                response.Error = ErrorCore.ERR_PlayerNotFind;
                reply();
                return;
            }

            if (request.UnitId <= 0)
            {
                Log.Debug($"参数错误...unitId={request.UnitId}");
                response.Error = ErrorCore.ERR_Param;
                reply();
                return;
            }
            
            await player.Map.RemovePointUnit(request.UnitId);
            reply();
        }
    }
}
