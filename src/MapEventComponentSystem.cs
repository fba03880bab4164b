/*
 * Reacts to battle events for the parent Map. OnMessage splits the msg field into a kind and an
 * argument: tower deaths advance CurBattleIndex and move units, while player deaths and revives
 * update each unit's DeadState and the map's DeadUnitPlayer list. OnGameOver tears the battle down
 * in a fixed order, sending the final ranking to the player while it is still attached and
 * disposing the Map last. The pick item, boss kill and battle report handlers have empty bodies.
 */
using System.Collections.Generic;
using Model;
using Newtonsoft.Json.Linq;
using Struct;
using System;

namespace ET.Server
{
    [FriendOf(typeof (MapEventComponent))]
    [FriendOf(typeof (Map))]
    public static class MapEventComponentSystem
    {
        public static void OnMessage(this MapEventComponent self, JObject msg)
        {
            // A missing msg converts to an empty string, which splits to one empty part and
            // matches no case. Examples: "Dead:Tower2" gives kind Dead with argument Tower2, and
            // "Revive:17" gives unit id 17. A Dead or Revive message without a colon makes
            // strArr[1] throw.
            var message = Convert.ToString(msg.SelectToken("msg"));
            var strArr = message.Split(":");
            var map = self.GetParent<Map>();
            switch (strArr[0])
            {
                //兵DEAD
                case "Dead":
                    //塔1死亡
                    if ("Tower1".Equals(strArr[1]))
                    {
                        Log.Debug($"塔1死亡事件...");
                        // CurBattleIndex is set before the transfer call, and the break skips the
                        // player-death branch below.
                        map.CurBattleIndex = 1;
                        MapSystem.TransferUnitsToNewTower(map);
                        break;
                    }

                    //塔2死亡
                    if ("Tower2".Equals(strArr[1]))
                    {
                        Log.Debug($"塔2死亡事件...");
                        map.CurBattleIndex = 2;
                        MapSystem.TransferUnitsToNewTower(map);
                        break;
                    }

                    //塔3死亡
                    if ("Tower3".Equals(strArr[1]))
                    {
                        // Tower3 only logs: it changes no battle index and moves no units.
                        Log.Debug($"塔3死亡事件...");
                    }
                    //玩家倒地
                    else
                    {
                        // Any argument that is neither a tower name nor an integer, such as
                        // "Dead:Boss", makes int.Parse throw.
                        var objId = int.Parse(strArr[1]);
                        //1-3 战斗动画临时塔id
                        if (objId > 0 && objId != 1 && objId != 2 && objId != 3)
                        {
                            var unitPlayerData = MapSystem.GetUnitPlayerByObjId(map, objId);
                            if (unitPlayerData != null)
                            {
                                unitPlayerData.DeadState = 1;
                                // The Exists check keeps DeadUnitPlayer free of duplicates when
                                // the same death arrives twice.
                                if (!map.DeadUnitPlayer.Exists(o => o == unitPlayerData.ObjId))
                                {
                                    map.DeadUnitPlayer.Add(unitPlayerData.ObjId);
                                }
                            }
                        }
                    }

                    break;
                //玩家复活
                case "Revive":
                    // Revive excludes only ids of 0 or below; unlike Dead, it has no exclusion for
                    // ids 1 to 3.
                    var id = int.Parse(strArr[1]);
                    if (id > 0)
                    {
                        var unitPlayerData = MapSystem.GetUnitPlayerByObjId(map, id);
                        if (unitPlayerData != null)
                        {
                            unitPlayerData.DeadState = 0;
                            if (map.DeadUnitPlayer.Exists(o => o == unitPlayerData.ObjId))
                            {
                                map.DeadUnitPlayer.Remove(unitPlayerData.ObjId);
                            }
                        }
                    }
                    break;
            }
        }
        
        public static void OnGameOver(this MapEventComponent self)
        {
            var map = self.GetParent<Map>();
            // IsGameOver is set before the Player check, so the map is flagged over even when no
            // player is attached.
            map.IsGameOver = true;
            if (map.Player == null)
            {
                return;
            }
            //贡献榜
            var mapRankComponent = map.GetComponent<MapRankComponent>();
            // The final ranking is sent here, before the player is removed, because
            // MapRankComponent.OnGameOver sends to map.Player.
            mapRankComponent.OnGameOver();
            //设置玩家已经做完战斗事情
            map.Player.GetComponent<PlayerTempDataComponent>().MapData.ready = false;
            //选手历史数据
            MapSystem.SyncPlayerHistoryData(map,map.Player);
            //发送玩家离开
            MapSystem.PlayerLeaveRequest(map,map.Player,false);
            //取消玩家绑定
            MapSystem.RemovePlayer(map,map.Player,false);
            //销毁防御塔
            MapSystem.DestroyZoneRequest(map);
            //销毁战斗服
            GameMapComponent gameMapComponent = map.DomainScene().GetComponent<GameMapComponent>();
            // The map is removed from the scene's GameMapComponent by both its Id and RoomId
            // before being disposed.
            gameMapComponent.Remove(map.Id,map.RoomId);
            map.Player.Map = null;
            //销毁战斗服
            map.Dispose();
        }

        /// <summary>
        /// These handlers accept a message but change no state.
        /// </summary>
        public static void OnPickItem(this MapEventComponent self, JObject msg)
        {
        }

        public static void OnKillBoss(this MapEventComponent self, JObject msg)
        {
        }

        public static void OnBattleReport(this MapEventComponent self, JObject msg)
        {
        }


        public class MapEventComponentAwakeSystem : AwakeSystem<MapEventComponent>
        {
            protected override void Awake(MapEventComponent self)
            {
                Log.Info($"创建战斗服事件组件...");
            }
        }

        public class MapEventComponentDestroySystem : DestroySystem<MapEventComponent>
        {
            protected override void Destroy(MapEventComponent self)
            {
                Log.Info($"销毁战斗服事件组件...");
            }
        }
    }
}
