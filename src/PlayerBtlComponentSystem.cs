/*
 * Builds a player's battle stats from the character's base config when the component wakes and
 * exports them for the battle server. Awake takes CharacterProp from the player; if it is null,
 * the stat tables are not filled. Otherwise CalProLvlData writes HP, attack, move speed and attack
 * speed into Data_Pro_Lv, and CalFinalData passes them through CalModuleData into AllInflus, the
 * table that GetAllInflus and GetBattleServerEffects read.
 */
using System.Collections.Generic;
using System.Linq;

namespace ET.Server
{
    [FriendOf(typeof(PlayerBtlComponent))]
    public static class PlayerBtlComponentSystem
    {
        public class PlayerBtlComponentAwakeSystem : AwakeSystem<PlayerBtlComponent>
        {
            protected override void Awake(PlayerBtlComponent self)
            {
                Log.Info("创建玩家属性组件...");

                var player = self.GetParent<WNPlayer>();
                self.CharacterProp = player.BasicProp;
                if (self.CharacterProp == null)
                {
                    Log.Warning(
                        $"PlayerBtlComponentSystem 玩家职业信息为空: playerId={PlayerSystem.GetId(player)}, 职业={PlayerSystem.GetPro(player)}");
                    return;
                }

                CalProLvlData(self);
                self.CalFinalData();
            }
        }

        public class PlayerBtlComponentDestroySystem : DestroySystem<PlayerBtlComponent>
        {
            protected override void Destroy(PlayerBtlComponent self)
            {
            }
        }

        /// <summary>
        /// These are base attributes from the character config. CharacterProp must be non-null
        /// here; Awake logs and returns before calling this when it is null.
        /// </summary>
        public static void CalProLvlData(this PlayerBtlComponent self)
        {
            // Clearing first means the result depends only on the current CharacterProp values and
            // nothing is left over from an earlier call.
            self.Data_Pro_Lv.Clear();

            var dic = new Dictionary<PlayerBtlData, int>();
            dic.TryAdd(PlayerBtlData.Hp, self.CharacterProp.InitMaxHP);
            dic.TryAdd(PlayerBtlData.Attack, self.CharacterProp.InitAttack);
            dic.TryAdd(PlayerBtlData.MoveSpeed, self.CharacterProp.BaseMoveSpeed);
            dic.TryAdd(PlayerBtlData.AtkSpeed, self.CharacterProp.BaseAtkSpeed);

            AttributeHelper.AddData2AllData(dic, self.Data_Pro_Lv);
        }

        public static void CalFinalData(this PlayerBtlComponent self)
        {
            self.CalModuleData();
        }

        //  计算功能影响的属性加成
        public static void CalModuleData(this PlayerBtlComponent self)
        {
            // AllInflus is rebuilt from scratch, so any call here replaces earlier totals with
            // values derived from Data_Pro_Lv alone.
            self.AllInflus.Clear();
            AttributeHelper.AddData2AllData(self.Data_Pro_Lv, self.AllInflus);
        }

        /// <summary>
        /// Returns 0 for any stat that has no entry, the same as a stat that was never computed.
        /// </summary>
        public static int GetAllInflus(this PlayerBtlComponent self, PlayerBtlData key)
        {
            if (self.AllInflus.TryGetValue(key, out var value))
                return value;
            return 0;
        }

        public static Dictionary<string, float> GetBattleServerEffects(this PlayerBtlComponent self)
        {
            var addInflus = new Dictionary<string, float>();
            // Only positive stats are exported; zero or negative entries are left out and their
            // enum names are used as keys.
            var influsToPass = self.AllInflus.Where(keyValue => keyValue.Value > 0);
            foreach (var keyValue in influsToPass)
            {
                addInflus.Add(keyValue.Key.ToString(), keyValue.Value);
            }

            // MoveSpeed is in ten-thousandths. With a Tenthousand of 10000, a value of 5000 gives
            // _InitSpeed × 0.5. The computed speed replaces the "MoveSpeed" entry added above.
            var moveSpeed = addInflus.TryGetValue(PlayerBtlData.MoveSpeed.ToString(), out var value) ? value : 0f;
            var initSpeed =
                self.CharacterProp._InitSpeed * (moveSpeed / self.Tenthousand);
            // This key is set unconditionally, so the result always contains MoveSpeed, with a
            // value of 0 when the stat was missing or not positive.
            addInflus["MoveSpeed"] = initSpeed;

            return addInflus;
        }
    }
}
