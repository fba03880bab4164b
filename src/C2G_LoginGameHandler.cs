/*
 * Logs a session into the gate and creates its PlayerInfo with a freshly generated id. An empty
 * token means a tokenless session, which gets a synthetic anchor whose room id and open id both
 * equal that generated id. A non-empty token is exchanged for live-room info, and the room id,
 * anchor open id, avatar and nickname are read from its data.info object. The stored PlayerInfo is
 * what C2G_BindPlayer later checks the requested player id against.
 */
using Newtonsoft.Json.Linq;

namespace ET.Server
{
	/// <summary>
	/// 登录游戏服
	/// </summary>
	[MessageHandler(SceneType.Gate)]
	public class C2G_LoginGameHandler : AMRpcHandler<C2G_LoginGame, G2C_LoginGame>
	{
		protected override async ETTask Run(Session session, C2G_LoginGame request, G2C_LoginGame response, Action reply)
		{
			if (session.DomainScene().SceneType != SceneType.Gate)
			{
				Log.Error($"Game 请求的Scene错误...SceneType={session.DomainScene().SceneType}");
				session.Dispose();
				return;
			}

			// Removing the accept timeout keeps a logged-in session from being closed for
			// inactivity.
			session.RemoveComponent<SessionAcceptTimeoutComponent>();
			
			Scene scene = session.DomainScene();
			bool isBattle = string.IsNullOrEmpty(request.Token);

			PlayerInfo playerInfo = new();
			playerInfo.Id = IdGenerater.Instance.GenerateUnitId(scene.DomainZone());
			if (isBattle)
			{
				playerInfo.RoomId = playerInfo.Id;
				playerInfo.AnchorOpenId = playerInfo.Id.ToString();
				playerInfo.AvatarUrl = "";
				playerInfo.Name = $"主播-{playerInfo.Id}";
				playerInfo.TokenIsNull = true;
			}
			else
			{
				// A null result fails the login with ERR_GetRoomInfoFial, and no components are
				// attached to the session.
				JObject result = scene.GetComponent<GameDouyinComponent>().GetRoomInfo(request.Token);
				if (result == null)
				{
					Log.Error("获取抖音roomInfo失败...");
					response.Error = ErrorCore.ERR_GetRoomInfoFial;
					reply();
					return;
				}
				
				var info = result.SelectToken("data").SelectToken("info");
				playerInfo.RoomId = Convert.ToInt64(info.SelectToken("room_id"));
				playerInfo.AnchorOpenId = Convert.ToString(info.SelectToken("anchor_open_id"));
				playerInfo.AvatarUrl = Convert.ToString(info.SelectToken("avatar_url"));
				playerInfo.Name = Convert.ToString(info.SelectToken("nick_name"));
				playerInfo.TokenIsNull = false;
			}
			
			playerInfo.Sex = 0;
			playerInfo.Pro = 1;
			playerInfo.Level = 1;
			playerInfo.Exp = 0;

			session.AddComponent<SessionPlayerComponent, PlayerInfo>(playerInfo);
			// The GateSession mailbox lets actor messages be delivered to this session.
			session.AddComponent<MailBoxComponent, MailboxType>(MailboxType.GateSession);
			
			response.Player = playerInfo.PlayerInfoToPlayerBasicProto();
			reply();

			await ETTask.CompletedTask;
		}
	}
}
