/*
 * Completes the player's entry into the map they were bound to. The request may only name that
 * same map instance, or 0 to accept whichever map the player has. The map's enter-request step
 * runs before its entered step, and the reply carries the resulting map instance id.
 */
namespace ET.Server
{
	/// <summary>
	/// 进入游戏地图
	/// </summary>
	[MessageHandler(SceneType.Gate)]
	public class C2G_EnterMapHandler : AMRpcHandler<C2G_EnterMap, G2C_EnterMap>
	{
		protected override async ETTask Run(Session session, C2G_EnterMap request, G2C_EnterMap response, Action reply)
		{
			if (session.DomainScene().SceneType != SceneType.Gate)
			{
				Log.Debug($"Game 请求的Scene错误...SceneType={session.DomainScene().SceneType}");
				// The session is disposed without a reply, so the client sees the connection close
				// rather than an error code.
				session.Dispose();
				return;
			}

			// Removing the accept timeout keeps the session from being closed for inactivity once
			// it has entered a map.
			session.RemoveComponent<SessionAcceptTimeoutComponent>();
			
			WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
			if (player == null)
			{
				Log.Debug("操作错误, player is null");
				response.Error = ErrorCore.ERR_PlayerNotFind;
				reply();
				return;
			}
			
			Log.Info($"玩家请求进入场景: playerId={player.GetId()}, instanceId={request.InstanceId}");

			Map map = player.Map;
			// A request for a different instance is refused with ERR_MapExist; an InstanceId of 0
			// skips this check.
			if (request.InstanceId > 0 && map != null && map.Id != request.InstanceId)
			{
				Log.Debug($"连续切图吗? playerId={player.GetId()}, name={player.GetName()}, mapId={map.MapId}, map.InstanceId={map.Id}, request.InstanceId={request.InstanceId}");
				response.Error = ErrorCore.ERR_MapExist;
				reply();
				return;
			}

			if (map == null)
			{
				Log.Debug($"进入场景出错, 场景不存在...playerId={player.GetId()}, instanceId={request.InstanceId}");
				response.Error = ErrorCore.ERR_MapNotFind;
				reply();
				return;
			}
			
			map.PlayerEnterRequest(player);
			map.PlayerEntered(player);
			
			response.MapInstanceId = player.Map.Id;
			reply();
			
			await ETTask.CompletedTask;
		}
	}
}
