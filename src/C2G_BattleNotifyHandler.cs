/*
 * Handles a client text message on the gate. Outside development mode, the text is forwarded to
 * the battle server as a TriggerEventR2B event for the player's map. With `--Develop=1`, a message
 * of the form "test:N" is handled differently: it fakes live-room traffic (comments, likes or
 * gifts). The fake events are sent as actor messages to a gate, the same R2G path that real live
 * events take. The random player name and avatar helpers exist only to build these fake comment
 * senders.
 */
using System.Text.Json;
using System.Text.Unicode;
using Struct;

namespace ET.Server
{
	[MessageHandler(SceneType.Gate)]
	[FriendOf(typeof(GameMapComponent))]
	public class C2G_BattleNotifyHandler : AMRpcHandler<C2G_BattleNotify, G2C_BattleNotify>
	{
		protected override async ETTask Run(Session session, C2G_BattleNotify request, G2C_BattleNotify response, Action reply)
		{
			WNPlayer player = session.GetComponent<SessionPlayerComponent>().GetMyPlayer();
			if (player == null)
			{
				Log.Debug("操作错误, player is null");
				response.Error = ErrorCore.ERR_PlayerNotFind;
				reply();
				return;
			}
			
			if (string.IsNullOrEmpty(request.Message))
			{
				Log.Debug($"参数错误, request.NameType={request.Message}");
				response.Error = ErrorCore.ERR_Param;
				reply();
				return;
			}
			
			// 测试指令, 仅开发模式(--Develop=1)可用, 否则同其他文本转发给battle服
			if (Options.Instance.Develop == 1 && request.Message.StartsWith("test:"))
			{
				Map map = player.Map;
				if (map == null || map.UnitPlayers == null)
				{
					Log.Debug("map not exist, abort cmd");
					response.Error = ErrorCore.ERR_MapNotFind;
					reply();
					return;
				}
				
				// Rooms map a room id to a map id, so this searches backwards for the room that
				// owns the player's map; roomId stays 0 if no room matches.
				long roomId = 0;
				var rooms = GameMapComponent.Instance.rooms;
				foreach (var k in rooms.Keys)
				{
					if (rooms[k] == map.Id)
					{
						roomId = k;
						break;
					}
				}

				// Uses the first Id 10001 entry from GetAllGame(1) as the actor target;
				// gateInstanceId stays 0 when none is found.
				long gateInstanceId = 0;
				List<StartSceneConfig> gates = RealmGateAddressHelper.GetAllGame(1);
				foreach (StartSceneConfig config in gates.Where(config => config != null && config.Id == 10001))
				{
					gateInstanceId = config.InstanceId;
					break;
				}

				// Skips the five-character "test:" prefix, so "test:3" parses to 3 and "test:abc"
				// is rejected with ERR_Param.
				if (!int.TryParse(request.Message.Substring(5), out int num))
				{
					response.Error = ErrorCore.ERR_Param;
					reply();
					return;
				}
				if (num == 8)
				{
					// Draws ids in the range 10000 to 100009998 and retries until no unit player
					// in the map already uses one, so the fake commenter joins as a new viewer.
					string openId = $"xx";
					while (true)
					{
						openId = (10000 + new Random().Next(99999999)).ToString();
						if (MapSystem.GetUnitPlayerByOpenId(player.Map, openId) == null)
						{
							break;
						}
					}
					
					string nickName = GetRandomPlayerName();
					string url = GetRandomUrl();
					// Comment text "1" to "4" is what R2G_LiveCommentHandler turns into a unit
					// index, so each fake comment spawns one of its four unit types.
					string[] comments = {"1", "2", "3", "4"};
					MessageHelper.SendActor(gateInstanceId, new R2G_LiveComment() {OpenId = openId, Url = url, RoomId = roomId, NickName = nickName, Content = comments.RandomArray()});
				}
				
				// Command 8 has already been sent above, so it works even on an empty map; likes
				// and gifts below need an existing unit player to act as the sender.
				UnitPlayerData[] unitData = map.UnitPlayers.Values.ToArray();
				if (unitData.Length == 0)
				{
					Log.Debug("Player count == 0, abort cmd");
					reply();
					return;
				}
				
				Random random = new();
				UnitPlayerData playerData = unitData[random.Next(unitData.Length)];
				if (num == 7)
				{
					MessageHelper.SendActor(gateInstanceId, new R2G_LiveLike() {OpenId = playerData.OpenId, RoomId = roomId, NickName = playerData.Name, Url = playerData.Url, Likes = 30});
				}
				else if (num is >= 1 and <= 6)
				{
					string[] giftIds = { "n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=", "28rYzVFNyXEXFC8HI+f/WG+I7a6lfl3OyZZjUS+CVuwCgYZrPrUdytGHu0c=", "PJ0FFeaDzXUreuUBZH6Hs+b56Jh0tQjrq0bIrrlZmv13GSAL9Q1hf59fjGk=", "IkkadLfz7O/a5UR45p/OOCCG6ewAWVbsuzR/Z+v1v76CBU+mTG/wPjqdpfg=", "gx7pmjQfhBaDOG2XkWI2peZ66YFWkCWRjZXpTqb23O/epru+sxWyTV/3Ufs=", "pGLo7HKNk1i4djkicmJXf6iWEyd+pfPBjbsHmd3WcX0Ierm2UdnRR7UINvI=" };
					int[] giftValues = {10, 100, 520, 990, 1990, 5200};
					// Command 1 yields the floor of sqrt(1..99), i.e. 1 to 9, weighted toward the
					// high end. Command 2 is uniform over 1 to 9. Commands 3 to 6 always send a
					// single gift.
					int giftNum = 1;
					switch (num)
					{
						case 1:
							giftNum = (int)Math.Sqrt(random.Next(1, 100));
							break;
						case 2:
							giftNum = random.Next(1, 10);
							break;
					}
					
					// Gift id and unit value are picked by num - 1. For example, num 2 with
					// giftNum 5 sends the second gift with GiftValue 100 * 5 = 500.
					MessageHelper.SendActor(gateInstanceId, new R2G_LiveGift() {OpenId = playerData.OpenId, RoomId = roomId, NickName = playerData.Name, Url = playerData.Url, GiftId = giftIds[num - 1], GiftNum = giftNum, GiftValue = giftValues[num - 1] * giftNum});
				}
				// Any other parsed number just replies without an error and sends nothing.
				reply();
				return;
			}
			
			// 转发给battle服, 调战斗脚本指令
			player.GetXmdsManager().notifyBattleServer(player.Map.Id.ToString(), "TriggerEventR2B", JsonSerializer.Serialize(new TriggerEventNotify{ message = request.Message }));
			reply();

			await ETTask.CompletedTask;
		}

		/// <summary>
		/// Appends a number from 0 to 98, so a picked name becomes, for example, the name followed
		/// by 42.
		/// </summary>
		private string GetRandomPlayerName()
		{
			string[] names = {"好人", "小新", "精钢侠", "带投大戈", "奥仔", "袄特门", "兔比斯", "张剑闯天牙", "窝耗帅", "大白"};
			Random random = new();
			return names[random.Next(names.Length)] + random.Next(99);
		}
		
		/// <summary>
		/// Returns one of the fixed avatar URLs, chosen at random.
		/// </summary>
		private string GetRandomUrl()
		{
			string[] urls = {"https://pic1.zhimg.com/v2-3f475a4727cdff2c7289ce3c728a0e67_r.jpg", "https://img.zcool.cn/community/01cfd95d145660a8012051cdb52093.png@1280w_1l_2o_100sh.png", "https://pic4.zhimg.com/v2-ceb6cc092425322d0b4cab403cd403d7_r.jpg", "https://pic3.zhimg.com/50/v2-e1ad5394ae2d3b2dc9d04c1d7a63f0e6_hd.jpg", "https://pic1.zhimg.com/v2-9ee4a6f411b9a8ff076c38f1dcb03024_b.jpg"};
			Random random = new();
			return urls[random.Next(urls.Length)];
		}
	}
}
