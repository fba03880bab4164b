/*
 * Replies with TimeHelper.ClientNow(), without needing any logged-in player.
 */
namespace ET.Server
{
	[MessageHandler(SceneType.Gate)]
	public class C2G_PingHandler : AMRpcHandler<C2G_Ping, G2C_Ping>
	{
		protected override async ETTask Run(Session session, C2G_Ping request, G2C_Ping response, Action reply)
		{
			response.Time = TimeHelper.ClientNow();
			reply();
			await ETTask.CompletedTask;
		}
	}
}
