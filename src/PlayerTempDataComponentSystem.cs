/*
 * Keeps a player's map state in PlayerTempDataComponent.MapData. SyncBornData, SyncNowData and
 * SyncHistoryData copy spawn data or battle-server player data into the born, current and history
 * field sets, and InitBornData later chooses between the born and history sets.
 * GetBattleServerTempData turns the current fields into the dictionary used in the enter-scene
 * JSON, and the awake system fills defaults before any sync runs.
 */
using System.Collections.Generic;
using Model;

namespace ET.Server
{
    // 玩家临时缓存组件
    [FriendOf(typeof(PlayerTempDataComponent))]
    public static class PlayerTempDataComponentSystem
    {
        /// <summary>
        /// Only the born position and map id are written, so bornMapInstanceId keeps whatever it
        /// held before.
        /// </summary>
        public static void SyncBornData(this PlayerTempDataComponent self, float bornX, float bornY, int bornAreaId)
        {
            self.MapData.bornX = bornX;
            self.MapData.bornY = bornY;
            self.MapData.bornMapId = bornAreaId;
        }
        
        /// <summary>
        /// Besides the position, this copies hp and mp, so the next enter-scene data carries the
        /// battle server's values.
        /// </summary>
        public static void SyncNowData(this PlayerTempDataComponent self, int areaId, long instanceId, BattleIce.GetPlayerData data)
        {
            self.MapData.x = data.x;
            self.MapData.y = data.y;
            self.MapData.direction = data.direction;
            self.MapData.hp = data.hp;
            self.MapData.mp = data.mp;
            self.MapData.mapId = areaId;
            self.MapData.mapInstanceId = instanceId;
        }

        /// <summary>
        /// History keeps only position and direction, not hp or mp, and its map id comes from the
        /// MapConfig Id rather than from an area id.
        /// </summary>
        public static void SyncHistoryData(this PlayerTempDataComponent self, MapConfig prop, long instanceId,
                BattleIce.GetPlayerData data)
        {
            self.MapData.historyX = data.x;
            self.MapData.historyY = data.y;
            self.MapData.historyDirection = data.direction;
            self.MapData.historyMapId = prop.Id;
            self.MapData.historyMapInstanceId = instanceId;
        }

        #region 临时方法

        public static Dictionary<string, object> GetBattleServerTempData(this PlayerTempDataComponent self)
        {
            var result = new Dictionary<string, object>();
            result.Add("x", self.MapData.x);
            result.Add("y", self.MapData.y);
            result.Add("direction", self.MapData.direction);
            // A stored hp of zero or less falls back to the battle component's Hp total. For
            // example, MapData.hp 0 sends GetAllInflus(PlayerBtlData.Hp), while 500 is sent as is.
            result.Add("hp", self.MapData.hp > 0
                    ? self.MapData.hp
                    : self.GetParent<WNPlayer>().GetComponent<PlayerBtlComponent>().GetAllInflus(PlayerBtlData.Hp));
            result.Add("mp", self.MapData.mp);

            return result;
        }

        #endregion
        #region 系统

        public class PlayerTempDataComponentAwakeSystem : AwakeSystem<PlayerTempDataComponent>
        {
            protected override void Awake(PlayerTempDataComponent self)
            {
                Log.Info($"创建玩家临时数据组件...");

                self.MapData = new PlayerMapInfo();
                // Default position and stats, used until a sync overwrites them.
                self.MapData.mapId = 10098;
                self.MapData.x = 230;
                self.MapData.y = 100;
                self.MapData.direction = 1.57079637F;
                self.MapData.hp = 999999;
                self.MapData.mp = 999999;

                // The dictionary is built once here; ToJSON4EnterScene builds it again from the
                // current MapData.
                self.ToJson4BattleServerTempData = self.GetBattleServerTempData();
            }
        }

        public class PlayerTempDataComponentDestroySystem : DestroySystem<PlayerTempDataComponent>
        {
            protected override void Destroy(PlayerTempDataComponent self)
            {
            }
        }


        #endregion
    }
}
