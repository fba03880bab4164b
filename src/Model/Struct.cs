/*
 * Plain data records for viewer units on a map, units handed to the battle server, skill entries,
 * and the named battle script events. UnitPlayerData links back to its Map, while MonsterUnit and
 * SkillInfo carry only values. PlayerSkillBaseData is built with all four fields through its
 * constructor.
 */
using ET.Server;

namespace Struct
{
    /// <summary>A viewer's unit on a map.</summary>
    public class UnitPlayerData
    {
        public string OpenId;
        public int TemplateId;
        public int ObjId;
        public string Name;
        public string Url;
        public int Level;
        public long Likes;
        /// <summary>
        /// ReliveTime is a long time stamp, and it is 0 until set.
        /// </summary>
        public long ReliveTime;
        public float x;
        public float y;
        public Map Map;
        public long ContributeValue;
        /// <summary>
        /// DeadState and GiftMoney are ints that start at 0.
        /// </summary>
        public int DeadState;
        public int GiftMoney;
    }

    /// <summary>A unit as the battle server adds it.</summary>
    public class MonsterUnit
    {
        public int id;
        public int force;
        public string flag;
        public float x;
        public float y;
        public bool autoGuard;
        /// <summary>
        /// uuid and alias are strings that stay null unless set.
        /// </summary>
        public string uuid;
        public string alias;
    }

    public class PlayerSkillBaseData
    {
        public int id;
        public int level;
        public bool unlock;
        public long skillTime;

        public PlayerSkillBaseData(int id, int level, bool unlock, long skillTime)
        {
            this.id = id;
            this.level = level;
            this.unlock = unlock;
            this.skillTime = skillTime;
        }
    }

    /// <summary>A skill as the battle server receives it.</summary>
    public class SkillInfo
    {
        public int type;
        public int id;
        public int level;
        public long skillTime;
        /// <summary>
        /// skillTime and cdTime are longs, and flag is an int beside the autoLaunch switch.
        /// </summary>
        public long cdTime;
        public int flag;
        public bool autoLaunch;
    }

    /// <summary>The battle script events the game server triggers.</summary>
    public enum BattleNotify
    {
        /// <summary>
        /// Members are numbered 0 to 8 in declaration order, so inserting or reordering one changes
        /// the value of each member after it.
        /// </summary>
        LIKE_100,
        LIKE_LEVEL_UP,
        GIFT_REVIVE_1,
        GIFT_REVIVE_2,
        GIFT_LEVEL_UP,
        GIFT_LEVEL_UP_EXCESS,
        GIFT_BUFF_TYPE_1,
        GIFT_RECOVER,
        GIFT_REVIVE_LIMIT,
    }
}
