/*
 * Maps player data onto outgoing proto objects, turning the numeric room id into a string in both
 * conversions.
 */
namespace ET.Server
{
    /// <summary>
    /// 角色帮助类
    /// </summary>
    public static class PlayerHelper
    {
        // 把PlayerInfo转换成PlayerBasicProto
        public static PlayerBasic PlayerInfoToPlayerBasicProto(this PlayerInfo playerInfo)
        {
            // PlayerBasic carries just identity and progress: id, room, name, level and exp.
            return new PlayerBasic
            {
                id = playerInfo.Id,
                roomId = playerInfo.RoomId.ToString(),
                name = playerInfo.Name,
                level = playerInfo.Level,
                exp = playerInfo.Exp
            };
        }

        // 把WNPlayer数据存到Player
        public static Player PlayerInfoToProto(this WNPlayer player)
        {
            // Only id, roomId, name, level, exp and gold come from the player; vip, hp, mp,
            // fightPower, diamond and energy are fixed values set here.
            return new Player
            {
                id = player.GetId(),
                roomId = player.GetRoomId().ToString(),
                name = player.GetName(),
                level = player.GetLevel(),
                exp = player.GetExp(),
                vip = 0,
                hp = 1000,
                mp = 0,
                fightPower = 5,
                gold = player.GetGold(),
                diamond = 77,
                energy = 0
            };
        }
    }
}
