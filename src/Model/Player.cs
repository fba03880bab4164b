/*
 * The streamer's player entity and its components on the Game scene: persistent info, per-map
 * temporary data, skills and battle attributes. Also the map-position record and the integer
 * constants for born type and enter state. WNPlayer holds the Session that client messages go
 * through and the Map it is in. The temp-data and skill components keep ready-made dictionaries
 * and lists for the battle server beside their source data.
 */
using System.Collections.Generic;
using Model;

namespace ET.Server
{
    /// <summary>The streamer's player on the Game scene.</summary>
    public class WNPlayer : Entity
    {
        public Session Session;
        public long GameSessionActorId;
        public CharacterConfig BasicProp;
        public int BornType;
        /// <summary>
        /// Starts at 0, which equals PlayerEnterState.NotInMap.
        /// </summary>
        public int EnterState;
        public Map Map;
        public int Force;
        /// <summary>
        /// ReadyFirst starts false on a new player.
        /// </summary>
        public bool ReadyFirst;
    }

    public class PlayerInfo
    {
        public long Id;
        public long RoomId;
        public string AnchorOpenId;
        public string AvatarUrl;
        public string Name;
        public bool TokenIsNull;
        public int PlayerType;
        public int Sex;
        public int Pro;
        public int Level;
        public long Exp;
        public long Gold;
        /// <summary>
        /// LogicServerId is an int, the same type as Map.LogicServerId.
        /// </summary>
        public int LogicServerId;
    }

    public class PlayerSkillInfo
    {
        public List<Struct.PlayerSkillBaseData> Skills;
    }

    public enum PlayerBtlData
    {
        Hp,
        Attack,
        MoveSpeed,
        AtkSpeed,
    }

    public class PlayerDataComponent : Entity
    {
        public PlayerInfo Data;
    }

    public class PlayerTempDataComponent : Entity
    {
        public PlayerMapInfo MapData;
        public Dictionary<string, object> ToJson4BattleServerTempData;
    }

    public class PlayerSkillComponent : Entity
    {
        public PlayerSkillInfo Data;
        public List<Struct.SkillInfo> ToJson4BattleServerSkills;
    }

    public class PlayerMoneyComponent : Entity
    {
    }

    public class PlayerBtlComponent : Entity
    {
        public CharacterConfig CharacterProp;
        /// <summary>
        /// Both dictionaries key int values by the four PlayerBtlData attributes; an attribute not
        /// yet added is absent rather than 0.
        /// </summary>
        public readonly Dictionary<PlayerBtlData, int> Data_Pro_Lv = new();
        public readonly Dictionary<PlayerBtlData, int> AllInflus = new();
        /// <summary>
        /// A readonly per-instance value fixed at 10000.
        /// </summary>
        public readonly int Tenthousand = 10000;
    }
}

namespace Model
{
    /// <summary>Where the player is, was born and was last.</summary>
    public class PlayerMapInfo
    {
        public int mapId;
        public long mapInstanceId;
        public float x;
        public float y;
        public float direction;
        public int hp;
        public int mp;
        public bool ready;
        /// <summary>
        /// The born group repeats x, y, mapId and mapInstanceId without a direction, and the
        /// history group repeats all five.
        /// </summary>
        public float bornX;
        public float bornY;
        public int bornMapId;
        public long bornMapInstanceId;
        public float historyX;
        public float historyY;
        public float historyDirection;
        public int historyMapId;
        public long historyMapInstanceId;
    }

    public static class PlayerBornType
    {
        /// <summary>
        /// The three born types are 0, 1 and 2; 0 is also the default of WNPlayer.BornType.
        /// </summary>
        public const int Logged = 0;
        public const int Skipping = 1;
        public const int NewBorn = 2;
    }

    public static class PlayerEnterState
    {
        public const int NotInMap = 0;
    }
}
