/*
 * Binds a player to the session after C2G_LoginGame. It reuses an online WNPlayer or creates one.
 * If the same player is already bound to another session, that session is taken over. The player
 * is then placed into a map chosen by MapHelper, and the reply reports the map's template,
 * instance and map ids.
 */
namespace ET.Server
{
	[MessageHandler(SceneType.Gate)]
	public class C2G_BindPlayerHandler : AMRpcHandler<C2G_BindPlayer, G2C_BindPlayer>
	{
		protected override async ETTask Run(Session session, C2G_BindPlayer request, G2C_BindPlayer response, Action reply)
		{
			if (string.IsNullOrEmpty(request.PlayerId.ToString().Trim()))
			{
				Log.Debug("参数错误,角色id为空");
				response.Error = ErrorCore.ERR_Param;
				reply();
				return;
			}

			PlayerInfo playerInfo = session.GetComponent<SessionPlayerComponent>().PlayerInfo;
			// PlayerInfo is set by C2G_LoginGame, so a session that logged in may only bind its
			// own generated id.
			if (playerInfo != null && request.PlayerId != playerInfo.Id)
			{
				Log.Debug("参数错误,角色id错误");
				response.Error = ErrorCore.ERR_Param;
				reply();
				return;
			}
			
			Scene scene = session.DomainScene();
			WNPlayer player = scene.GetComponent<GamePlayerComponent>().Get(request.PlayerId);
			if (player != null)
			{
				if (player.Session.InstanceId != session.InstanceId) // 挤掉在线
				{
					player.Session = session;
					Log.Debug("重新登录,赋值session...");
				}
			}
			else
			{
				player = scene.GetComponent<GamePlayerComponent>().AddChild<WNPlayer, Session>(session);
			}
			
			// A non-positive request id falls back to the id of the player just found or created.
			session.GetComponent<SessionPlayerComponent>().BindPlayerId(request.PlayerId > 0 ? request.PlayerId : player.GetId());

			Map map = MapHelper.BindPlayerDispatch(player);
			MapConfig mapConfig = map.Prop;
			
			// OnLogin runs before the map is told about the login, so the player's own state is
			// set up first.
			player.OnLogin();
			map.PlayerLogin(player);

			response.Player = player.PlayerInfoToProto();
			response.Player.areaId = mapConfig.TemplateID;
			response.Player.instanceId = map.Id;
			response.Player.mapId = map.MapId;
			
			reply();
			await ETTask.CompletedTask;
		}
	}
}
