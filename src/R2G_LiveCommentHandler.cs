/*
 * Turns a live-room comment into a spawned unit in the map that owns the room. The message is
 * silently dropped if the open id, map or content is missing. No reply is sent, since this is a
 * one-way actor message.
 */
using System.Numerics;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Gate)]
    public class R2G_LiveCommentHandler : AMActorHandler<Scene, R2G_LiveComment>
    {
        protected override async ETTask Run(Scene scene, R2G_LiveComment request)
        {
            if (string.IsNullOrEmpty(request.OpenId))
            {
                Log.Debug($"未找到openId...");
                return;
            }
            
            Map map = scene.GetComponent<GameMapComponent>().GetMapByRoomId(request.RoomId);
            if (map == null)
            {
                Log.Debug($"未找到房间...");
                return;
            }

            if (string.IsNullOrEmpty(request.Content))
            {
                Log.Debug($"null live comment");
                return;
            }

            int[] units = {101, 121, 111, 131};
            // 49 is the character '1', so content starting with '1' to '4' picks index 0 to 3; for
            // example, "3" gives 51 - 49 = 2, which is unit 111.
            int index = request.Content[0] - 49;
            if (index < 0 || index >= units.Length)
            {
                Log.Debug($"illegal live comment");
                return;
            }
            
            // The new unit appears at a random player's position and carries the commenter's open
            // id, nickname and avatar URL.
            Vector2 pos = map.GetRandomPlayerPos();
            await map.AddUnitPlayer(request.OpenId, units[index], 1, "", pos.X, pos.Y, request.NickName, request.Url);
            await ETTask.CompletedTask;
        }
    }
}
