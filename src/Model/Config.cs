/*
 * Config records for maps, professions and skills. Each is keyed by an integer Id through IConfig
 * and gathered by a ConfigCategory subclass that passes its own type and its record type as the
 * generic arguments. CharacterConfig lists its starting skills as IntIntData pairs.
 */
using System.Collections.Generic;

namespace ET
{
    public class MapConfig : IConfig
    {
        public int Id { get; set; }
        public string Name;
        public int Type;
        public int TemplateID;
        public int MonsterHard;
        public int ignorePkRule;
        public int AutoFight;
        public int AreaType;
        public int RideMount;
        public int killInterval;
        public int killFullNum;
        public int killFullCollSec;
    }

    public class MapConfigCategory : ConfigCategory<MapConfigCategory, MapConfig>
    {
    }

    public class IntIntData
    {
        public int value1;
        public int value2;
    }

    /// <summary>A profession: its unit template, base attributes and initial (skill id, level) pairs.</summary>
    public class CharacterConfig : IConfig
    {
        public int Id { get; set; }
        public int TemplateId;
        public int InitMaxHP;
        public int InitAttack;
        public int BaseMoveSpeed;
        public int BaseAtkSpeed;
        public float _InitSpeed;
        /// <summary>
        /// Starts as an empty list, so a profession with no starting skills reads as an empty list
        /// unless the loader sets the field to null.
        /// </summary>
        public List<IntIntData> InitSkillList = new();
    }

    public class CharacterConfigCategory : ConfigCategory<CharacterConfigCategory, CharacterConfig>
    {
    }

    public class SkillConfig : IConfig
    {
        public int Id { get; set; }
        /// <summary>
        /// ProId is an int, the same type as CharacterConfig.Id.
        /// </summary>
        public int ProId;
        public int SkillType;
    }

    public class SkillConfigCategory : ConfigCategory<SkillConfigCategory, SkillConfig>
    {
    }
}
