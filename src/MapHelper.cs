/*
 * Creates battle maps and moves players between them. CreateMap asks the battle server, through
 * the zone manager, to create a zone for a configured area, then CreateLocalMap adds a Map with
 * the same instance id under GameMapComponent and registers it by room id. BindPlayerDispatch
 * reuses the room's map or creates area 10098 and changes into it. ChangeArea checks PK mode and
 * sets spawn data before PlayerEnterAreaServer moves the player into the new map.
 */
using System;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    /// <summary>
    /// 地图帮助类
    /// </summary>
    public static class MapHelper
    {
        // 切换区域
        public static Map ChangeArea(WNPlayer player, AreaData areaData, bool forceChange)
        {
            var map = player.Map;
            if (map != null)
            {
                // Asking for the map the player is already on returns it and skips the history
                // sync, PK refresh and spawn updates.
                if (map.Id == areaData.instanceId)
                {
                    Log.Info($"changeArea1已在场景：{map.Prop.Name}, playerId={player.GetId()}, playerName={player.GetName()}");
                    return map;
                }

                // The old map receives the player's history data before the target is looked up,
                // so it is synced even when the change then fails.
                map.SyncPlayerHistoryData(player);
            }

            var curMap = player.DomainScene().GetComponent<GameMapComponent>().Get(areaData.instanceId);
            if (curMap == null)
            {
                Log.Debug($"目标场景为空");
                return null;
            }

            // Unless the change is forced, a nonzero result from refreshPlayerPKMode aborts it
            // with null and the player stays on the current map.
            if (!forceChange)
            {
                var pkRes = player.GetXmdsManager().refreshPlayerPKMode(player.GetId().ToString().Trim(), true, 0);
                if (pkRes != 0)
                {
                    Log.Warning($"refreshPlayerPKMode resCode={pkRes}, playerId={player.GetId()}, 当前场景={player.GetComponent<PlayerTempDataComponent>().MapData.mapId}, 传送场景={areaData.areaId}");
                    return null;
                }
            }

            player.GetComponent<PlayerTempDataComponent>()?.SyncBornData(areaData.targetX, areaData.targetY, areaData.areaId);
            player.BornType = PlayerBornType.NewBorn;
            player.EnterState = 1;
            map = PlayerEnterAreaServer(player, areaData.instanceId);

            return map;
        }

        // 玩家进入指定场景服务器服务器
        public static Map PlayerEnterAreaServer(WNPlayer player, long instanceId)
        {
            var map = player.DomainScene().GetComponent<GameMapComponent>().Get(instanceId);
            if (map != null)
            {
                var curMap = player.Map;
                if (curMap != null)
                {
                    // Removal from the current map comes before InitBornData and AddPlayer, so the
                    // player is not added to the new map while still on the old one.
                    curMap.RemovePlayer(player, false);
                }

                player.InitBornData();
                map.AddPlayer(player);
            }
            else
            {
                // A missing target leaves the player where it was and returns null.
                Log.Warning($"playerEnterAreaServer场景不存在: playerId={player.GetId()}, instanceId={instanceId}");
            }
            
            return map;
        }

        // 绑定玩家的分线
        public static Map BindPlayerDispatch(WNPlayer player)
        {
            GameMapComponent mapManager = player.DomainScene().GetComponent<GameMapComponent>();
            Map map = mapManager.GetMapByRoomId(player.GetRoomId());
            if (map != null)
            {
                // An existing room map that reports game over is reset and reused rather than
                // replaced.
                if (map.IsGameOver()) {
                    map.Reset();
                }
                return map;
            }
            else
            {
                JObject requestMap = new JObject();
                requestMap.Add("id", player.GetId());
                requestMap.Add("logicServerId", player.GetLogicServerId());
                requestMap.Add("areaId", 10098);
                // With no map for the room yet, CreateMap reads only areaId from requestMap, and a
                // created map is entered right away through ChangeArea without forcing.
                map = CreateMap(player, requestMap, false);
                if (map != null)
                {
                    map = ChangeArea(player, new AreaData(10098, map.Id), false);
                }
                return map;
            }
            
        }
        
        // 创建地图
        public static Map CreateMap(WNPlayer player, JObject jObject, bool forceCreate) {
            Log.Debug($"createArea areaData:{JsonConvert.SerializeObject(jObject, Formatting.Indented)}");
            // A missing areaId converts to 0; an area with no MapConfig gives null without
            // contacting the battle server.
            var areaId = Convert.ToInt32(jObject.SelectToken("areaId"));
            var prop = MapConfigCategory.Instance.Get(areaId);
            if (prop == null)
            {
                return null;
            }
            long instanceId = IdGenerater.Instance.GenerateInstanceId();
            var isSingleTerm = prop.Type == 1;
            JObject areaSvrData = new JObject();
            areaSvrData.Add("monsterHard", prop.MonsterHard);
            areaSvrData.Add("calPKValue", prop.ignorePkRule == 0);  //ignorePkRule 0计算pk值 1不计算pk值
            areaSvrData.Add("allowAutoGuard", prop.AutoFight);
            areaSvrData.Add("usespaceDiv", isSingleTerm);
            areaSvrData.Add("sceneType", prop.Type);
            areaSvrData.Add("areaType", prop.AreaType);
            areaSvrData.Add("canRiding", prop.RideMount == 1);
            areaSvrData.Add("killInterval", prop.killInterval); //击杀间隔
            areaSvrData.Add("killFullNum", prop.killFullNum); //击杀怪物数量
            areaSvrData.Add("killFullCollSec", prop.killFullCollSec); //清怪时间，从第一只怪物开始计算，走到下一个区域后区域内还存在怪物的情况
            areaSvrData.Add("averageLevel", 0);//平均等级
            // These settings go to the battle server as an indented JSON string; instanceId and
            // areaId are added to the same object only after success, for the local Map.
            var areaSvrDataStr = JsonConvert.SerializeObject(areaSvrData, Formatting.Indented);
            Log.Info($"createArea instanceId:{instanceId}, templateId:{prop.TemplateID}, bs:{player.GetZoneManager()}");

            // The battle server id is formed from ConstGame.GameServerId, which SceneFactory sets
            // when a Game scene is created.
            var createRes = player.GetZoneManager().createZoneRequest(player.GetId().ToString(), $"bs-{ConstGame.GameServerId}", prop.TemplateID, instanceId.ToString(), forceCreate, areaSvrDataStr);
            if (createRes == ErrorCode.ERR_Success)
            {
                areaSvrData.Add("instanceId", instanceId);
                areaSvrData.Add("areaId", areaId);
                return CreateLocalMap(player, prop, areaSvrData, instanceId, areaId, $"bs-{ConstGame.GameServerId}");
            }
            Log.Warning($"createZoneRequest resCode={createRes}, mapID={prop.Id}, playerId={player.GetId()}");
            return null;
        }
        
        public static Map CreateLocalMap(WNPlayer player, MapConfig prop, JObject data, long instanceId, int mapId, string bsServerId) {
            Scene scene = player.DomainScene();
            // The Map child takes the same instanceId that was sent to the battle server.
            Map map = scene.GetComponent<GameMapComponent>().AddChildWithId<Map, JObject, WNPlayer>(instanceId, data, player);
            if (map != null) {
                Log.Info($"创建Area场景:{map.MapId}, instanceId:{instanceId}, srvId:{map.LogicServerId}");
                map.BindBattleServer(player, bsServerId);
                // The map is also added under its RoomId, the key BindPlayerDispatch looks maps up
                // by.
                scene.GetComponent<GameMapComponent>().Add(map.RoomId, map);
            }
            else {
                Log.Error($"createZone:{mapId} fail! there is no area type of this,type:{prop.Type}");
            }
            return map;
        }
    }
}
