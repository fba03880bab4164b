/*
 * Builds a player's starting skill list from the profession's character config and turns it into
 * the skill list sent to the battle server. Awake adds each non-null entry of InitSkillList as an
 * unlocked skill, then computes the battle-server list once and stores it on the component. That
 * list holds every unlocked skill that has a config entry and is not passive, followed by every
 * skill config of the player's profession with SkillType 4 at level 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace ET.Server
{
    [FriendOf(typeof(PlayerSkillComponent))]
    public static class PlayerSkillComponentSystem
    {
        public class PlayerSkillComponentAwakeSystem : AwakeSystem<PlayerSkillComponent>
        {
            protected override void Awake(PlayerSkillComponent self)
            {
                Log.Info("创建玩家技能组件...");

                var player = self.GetParent<WNPlayer>();
                self.Data = new PlayerSkillInfo();
                self.Data.Skills = new List<Struct.PlayerSkillBaseData>();

                var initData = ConfigSingleton<CharacterConfigCategory>.Instance.Get(
                    PlayerSystem.GetPro(player));
                // A missing character config or an empty InitSkillList leaves the player with no
                // starting skills, and the battle-server list can then hold only the profession's
                // type-4 skills.
                if (initData != null && initData.InitSkillList.Count > 0)
                {
                    foreach (var intIntData in initData.InitSkillList.Where(intIntData => intIntData != null))
                    {
                        // value1 and value2 are passed through unchanged, with each starting skill
                        // marked unlocked and the last argument set to 0.
                        self.Data.Skills.Add(new Struct.PlayerSkillBaseData(intIntData.value1, intIntData.value2,
                            true, 0));
                    }
                }

                self.ToJson4BattleServerSkills = ToJson4BattleServerSkills(self);
            }
        }

        public class PlayerSkillComponentDestroySystem : DestroySystem<PlayerSkillComponent>
        {
            protected override void Destroy(PlayerSkillComponent self)
            {
            }
        }

        /// <summary>
        /// Scans every skill config and keeps those whose ProId equals the player's profession and
        /// whose SkillType is 4. Each is sent at level 1, with zero skill time, zero cooldown, flag
        /// 0 and no auto launch.
        /// </summary>
        private static IEnumerable<Struct.SkillInfo> GetPassiveSkillInfoBS(this PlayerSkillComponent self)
        {
            var arr = new List<Struct.SkillInfo>();

            var skillConfigs = ConfigSingleton<SkillConfigCategory>.Instance.GetAll()
                .Values.Where(prop => prop != null);
            foreach (var skillConfig in skillConfigs)
            {
                if (skillConfig.ProId != PlayerSystem.GetPro(self.GetParent<WNPlayer>()) ||
                    skillConfig.SkillType != 4)
                {
                    continue;
                }

                var obj = new Struct.SkillInfo();
                obj.type = skillConfig.SkillType;
                obj.id = skillConfig.Id;
                obj.level = 1;
                obj.skillTime = 0;
                obj.cdTime = 0;
                obj.flag = 0;
                obj.autoLaunch = false;
                arr.Add(obj);
            }

            return arr;
        }

        /// <summary>
        /// 获取玩家技能信息json
        /// </summary>
        /// <returns></returns>
        private static List<Struct.SkillInfo> ToJson4BattleServerSkills(this PlayerSkillComponent self)
        {
            var arr = new List<Struct.SkillInfo>();

            var unlockedSkills = self.Data.Skills.Where(skill => skill != null && skill.unlock);
            foreach (var skill in unlockedSkills)
            {
                if (!skill.unlock)
                {
                    continue;
                }

                // Skills with no config entry are dropped, so only configured non-passive skills
                // are sent from the player's own list.
                var skillConfig = ConfigSingleton<SkillConfigCategory>.Instance.Get(skill.id);
                // 被动技能不用发
                if (skillConfig != null && !skillConfig.IsPassive())
                {
                    arr.Add(skill.NewSkillInfo());
                }
            }

            // Passive skills reach the battle server only through this profession-wide scan,
            // appended after the active skills.
            arr.AddRange(self.GetPassiveSkillInfoBS());

            return arr;
        }
    }
}
