/*
 * Adds a like message's count to the sender's unit, if one exists, and to the room's running like
 * total, then sends milestone events to the battle server and pushes the combined total to the
 * map's player client.
 */
using System.Text.Json;
using BattleIce;
using Struct;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Chat)]
    public class R2G_LiveLikeHandler : AMActorHandler<Scene, R2G_LiveLike>
    {
        protected override async ETTask Run(Scene scene, R2G_LiveLike request)
        {
            Map map = scene.GetComponent<GameMapComponent>().GetMapByRoomId(request.RoomId);
            if (map == null)
            {
                Log.Debug($"未找到房间...roomId={request.RoomId}");
                return;
            }

            UnitPlayerData unitPlayerData = MapSystem.GetUnitPlayerByOpenId(map, request.OpenId);
            if (unitPlayerData != null)
            {
                unitPlayerData.Likes += request.Likes;
                unitPlayerData.ContributeValue += request.Likes;
            }

            // TotalLikeNum holds the likes within the current block of 1000 and ConfigNum counts
            // completed blocks; for example 950 plus 80 becomes 30 and ConfigNum rises by one.
            // Only one block rolls over per message, so a remainder of 1000 or more waits for the
            // next like message.
            map.TotalLikeNum += request.Likes;
            bool levelUp = false;
            if (map.TotalLikeNum >= 1000)
            {
                map.TotalLikeNum -= 1000;
                map.ConfigNum += 1;
                levelUp = true;
            }
            // Recombines the blocks into the overall count; for example ConfigNum 3 and 30 give
            // 3030.
            long totalLikeNum = map.ConfigNum * 1000 + map.TotalLikeNum;
            // The 100-like event needs the total to pass LastLike100Num + 100 strictly and moves
            // the marker by only 100, so a jump of several hundred catches up at one event per
            // message.
            if (totalLikeNum > map.LastLike100Num + 100)
            {
                map.LastLike100Num += 100;
                TriggerEventNotify triggerEventNotify = new TriggerEventNotify();
                triggerEventNotify.message = BattleNotify.LIKE_100.ToString();
                map.GetXmdsManager().notifyBattleServer(map.Id.ToString(), "TriggerEventR2B", JsonSerializer.Serialize(triggerEventNotify));
            }

            if (map.Player != null)
            {//推送游戏端
                MessageHelper.SendToClient(map.Player, new G2C_LikeInfoPush() { TotalNum = totalLikeNum, ConfigNum = 1000 });
            }

            // The level-up event goes out after the client push, and only on the message that
            // rolled over a block.
            if (levelUp)
            {
                TriggerEventNotify triggerEventNotify = new TriggerEventNotify();
                triggerEventNotify.message = BattleNotify.LIKE_LEVEL_UP.ToString();
                map.GetXmdsManager().notifyBattleServer(map.Id.ToString(), "TriggerEventR2B", JsonSerializer.Serialize(triggerEventNotify));
            }
            await ETTask.CompletedTask;

        }
    }
}
