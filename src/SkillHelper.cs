/*
 * Helpers over skill config: a passive check by skill type and a builder that makes a SkillInfo
 * from a player's base skill data.
 */
namespace ET.Server
{
    public static class SkillHelper
    {
        public static bool IsPassive(this SkillConfig prop)
        {
            return prop.SkillType == 4;
        }
        
        public static Struct.SkillInfo NewSkillInfo(this Struct.PlayerSkillBaseData baseSkill) {
            Struct.SkillInfo data = new ();
            SkillConfig skillProp = SkillConfigCategory.Instance.Get(baseSkill.id);
            // Type comes from config and the rest from the base data, and cdTime always starts at
            // 0.
            data.type = skillProp.SkillType;
            data.id = baseSkill.id;
            data.level = baseSkill.level;
            data.skillTime = baseSkill.skillTime;
            data.cdTime = 0;
            return data;
        }
    }
}
