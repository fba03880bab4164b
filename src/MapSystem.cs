/*
 * Sets up and runs one game map for a single owning player, relaying unit and player actions to a
 * remote battle server through two Ice proxies held by the scene's BattleIceAgentComponent. Awake
 * reads the area config, prepares the unit-player tables, fills three fixed spawn-slot lists and
 * adds the event and rank components, plus the live comment, gift and like components when the
 * player has a token. Joining players are tracked in UnitPlayers by openId; AddUnitPlayer spawns a
 * battle-server unit and records the returned object id. GetRandomPlayerPos consumes fixed slots
 * for the current CurBattleIndex before falling back to random points, and Reset restores all
 * per-round state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BattleIce;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    [FriendOf(typeof(Map))]
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class MapSystem
    {
        /// <summary>
        /// Runs when a Map is created with the area options and the owning player; every later
        /// method depends on the tables and spawn slots set here.
        /// </summary>
        public class MapAwakeSystem : AwakeSystem<Map, JObject, WNPlayer>
        {
            protected override void Awake(Map self, JObject opts, WNPlayer player)
            {
                Log.Debug($"创建场景实体...create area opts:{opts.ToString()}");

                // The room id comes from the owning player, and the live-gift cache below is keyed
                // by it.
                self.RoomId = PlayerSystem.GetRoomId(player);
                self.createTime = TimeHelper.ServerNow();
                // logicServerId is optional and falls back to 0, while areaId is read
                // unconditionally and selects the MapConfigCategory row whose Type the map copies.
                self.LogicServerId = opts.SelectToken("logicServerId") != null
                    ? Convert.ToInt32(opts.SelectToken("logicServerId"))
                    : 0;
                self.MapId = Convert.ToInt32(opts.SelectToken("areaId"));
                self.Prop = ConfigSingleton<MapConfigCategory>.Instance.Get(self.MapId);
                self.Type = self.Prop.Type;

                self.Player = player;

                // 通用数据
                self.UnitPlayers = new Dictionary<string, Struct.UnitPlayerData>();
                self.DeadUnits = new List<int>();
                self.DeadUnitPlayer = new List<int>();
                // Fills ConstPositions, which GetRandomPlayerPos needs before the first player is
                // placed.
                self.InitConstPositions();

                self.AddComponent<MapEventComponent>();
                self.AddComponent<MapRankComponent>();

                // When the player's token is null, Awake returns here, so the gift cache is not
                // requested and the three live comment, gift and like components are never added
                // to this map.
                if (player.GetComponent<PlayerDataComponent>().Data.TokenIsNull)
                    return;
                //热门礼物缓存
                self.DomainScene().GetComponent<GameDouyinComponent>().TopGifts(self.RoomId);
                self.AddComponent<MapDouyinLiveCommentComponent>();
                self.AddComponent<MapDouyinLiveGiftComponent>();
                self.AddComponent<MapDouyinLiveLikeComponent>();
            }
        }

        public class MapDestroySystem : DestroySystem<Map>
        {
            protected override void Destroy(Map self)
            {
                Log.Info("销毁场景");
            }
        }

        /// <summary>
        /// Rebuilds ConstPositions as three lists of 40 Vector2 slots each, one list per battle
        /// index 0 to 2. The rectangular array forces every group to the same length, and the loops
        /// copy each (x, y) pair in declared order, so slot 0 of a group is handed out first.
        /// </summary>
        private static void InitConstPositions(this Map self)
        {
            float[,,] arr = new[,,]
            {
                {
                    { 96, 216 }, { 102, 216 }, { 93, 221.5f }, { 98.6f, 224 }, { 104, 223 }, { 93, 227.5f },
                    { 97.5f, 230 }, { 102, 230 }, { 92.5f, 233 }, { 97, 235 }, { 101.5f, 236.5f }, { 105, 235 },
                    { 92.5f, 238 }, { 95, 241 }, { 99, 240 }, { 104, 241 }, { 108, 240 }, { 92, 242.5f },
                    { 94.5f, 245 }, { 98, 245 }, { 101, 244 }, { 103, 247 }, { 106, 245 }, { 109, 244.5f },
                    { 91.5f, 247 }, { 95, 249 }, { 100, 249 }, { 102, 251 }, { 106, 250 }, { 108, 249 },
                    { 91, 253 }, { 93, 250 }, { 95, 253 }, { 98, 253 }, { 101, 254 }, { 103, 255 }, { 106, 254 },
                    { 108, 254 }, { 111, 255 }, { 92, 256 }
                },
                {
                    { 195, 119 }, { 188, 120 }, { 197, 112 }, { 191, 113.7f }, { 188, 108 }, { 198, 103 },
                    { 194, 106 }, { 191, 101 }, { 185.5f, 103 }, { 198, 97 }, { 195, 98 }, { 192, 95 },
                    { 188.7f, 96.5f }, { 185, 97 }, { 200, 92 }, { 195, 92.5f }, { 192, 89 }, { 187, 91 },
                    { 202, 89 }, { 198, 89 }, { 189, 86 }, { 186, 87 }, { 184, 88 }, { 199, 85 }, { 195, 85 },
                    { 191, 83 }, { 188, 80 }, { 199, 80 }, { 195, 81 }, { 185, 83 }, { 201, 77 }, { 198, 77 },
                    { 192, 77 }, { 189, 77 }, { 185, 77 }, { 200, 74 }, { 196, 75 }, { 190, 74 }, { 195, 70 },
                    { 190, 70 }
                },
                {
                    { 94, 60 }, { 92, 67 }, { 87, 55 }, { 84, 59.5f }, { 84, 68 }, { 80, 50 }, { 76, 56 }, { 77, 62 },
                    { 72, 63 }, { 74.5f, 47 }, { 70, 51 }, { 70, 55 }, { 65, 59 }, { 69, 44.5f }, { 65, 47 },
                    { 64.5f, 51 }, { 63, 54 }, { 60, 58 }, { 64, 42 }, { 60, 40 }, { 60.5f, 44 }, { 60.5f, 47 },
                    { 60.5f, 51 }, { 58.8f, 55 }, { 55, 56 }, { 56.6f, 38 }, { 56.8f, 41 }, { 56.7f, 43 }, { 57, 45 },
                    { 57, 48 }, { 57, 51 }, { 54, 52.5f }, { 54, 36.5f }, { 53, 40 }, { 53, 42 }, { 53, 44.5f },
                    { 53, 57 }, { 53, 50 }, { 51.5f, 37 }, { 50, 43 }
                }
            };
            // A fresh array of lists is created, so calling this again from Reset restores every
            // consumed slot instead of appending to the old lists.
            self.ConstPositions = new List<Vector2>[3]
            {
                new List<Vector2>(), new List<Vector2>(), new List<Vector2>()
            };
            for (var i = 0; i < arr.GetLength(0); i++)
            {
                for (var j = 0; j < arr.GetLength(1); j++)
                {
                    self.ConstPositions[i].Add(new Vector2(arr[i, j, 0], arr[i, j, 1]));
                }
            }
        }

        /// <summary>
        /// Returns the map to a new-round state: unit players, like counters, dead lists and the
        /// game-over flag are cleared, CurBattleIndex goes back to 0, and all 120 fixed spawn slots
        /// become available again. Player, MapId and the added components are left as they are.
        /// </summary>
        public static void Reset(this Map self)
        {
            self.UnitPlayers.Clear();
            self.TotalLikeNum = 0;
            self.ConfigNum = 0;
            self.LastLike100Num = 0;
            self.DeadUnits.Clear();
            self.DeadUnitPlayer.Clear();
            self.IsGameOver = false;
            self.CurBattleIndex = 0;
            self.InitConstPositions();
        }

        public static ZoneManagerPrx GetZoneManager(this Map self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceZoneManager;
        }

        public static XmdsManagerPrx GetXmdsManager(this Map self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceXmdsManager;
        }

        /// <summary>
        /// Asks the battle server for the player's data as a JSON string; a null or empty reply
        /// yields null instead of a deserialized object.
        /// </summary>
        private static GetPlayerData GetBattleServerPlayerData(this Map self, long playerId)
        {
            var resultStr = self.GetXmdsManager().getPlayerData(playerId.ToString().Trim(), true);
            return string.IsNullOrEmpty(resultStr) ? null : JsonConvert.DeserializeObject<GetPlayerData>(resultStr);
        }

        /// <summary>
        /// Copies the battle server's current values and then its history values into the player's
        /// temp data; when the server returns nothing, the temp data is left untouched.
        /// </summary>
        public static void SyncPlayerHistoryData(this Map self, WNPlayer player)
        {
            var data = self.GetBattleServerPlayerData(player.GetId());
            if (data == null)
                return;

            player.GetComponent<PlayerTempDataComponent>().SyncNowData(self.MapId, self.InstanceId, data);
            player.GetComponent<PlayerTempDataComponent>().SyncHistoryData(self.Prop, self.InstanceId, data);
        }

        public static WNPlayer GetPlayer(this Map self, long playerId)
        {
            return self.Player;
        }

        public static void SetForce(this Map self, WNPlayer player)
        {
            player.Force = 2;
        }

        /// <summary>
        /// Clearing MapData.ready lets a later PlayerEnterRequest send a new enter request to the
        /// zone manager.
        /// </summary>
        public static void RemovePlayer(this Map self, WNPlayer player, bool keepObject)
        {
            Log.Info(
               $"removePlayer: playerId={player.GetId()}, mapId={self.MapId}, ip={player.Session.RemoteAddress}");

            var playerOnMap = self.GetPlayer(player.GetId());
            if (playerOnMap != null)
            {
            }
            player.GetComponent<PlayerTempDataComponent>().MapData.ready = false;
        }

        /// <summary>
        /// Sends an enter request only when the player's ready flag is false; if it is already true
        /// the call only logs. The enter data is built from this map and sent with the player id
        /// and map Id as trimmed strings, and any exception is logged as a warning rather than
        /// thrown to the caller.
        /// </summary>
        public static void PlayerEnterRequest(this Map self, WNPlayer player)
        {
            var ready = player.GetComponent<PlayerTempDataComponent>().MapData.ready;
            if (ready)
            {
                Log.Info(
                   $"PlayerEnterRequest: playerId={player.GetId()}, ready={ready}");
            }
            else
            {
                try
                {
                    var enterSceneData = player.ToJSON4EnterScene(self);
                    Log.Debug($"{player.GetName()}, enterSceneData:{enterSceneData}");
                    self.GetZoneManager().playerEnterRequest(player.GetId().ToString().Trim(),
                       self.Id.ToString().Trim(), enterSceneData);
                }
                catch (Exception e)
                {
                    Log.Warning(
                       $"playerEnterRequest: playerName={player.GetName()}, instanceId={self.Id}, mapName={self.Prop.Name}, serverID={self.BattleServerId}, e={e}");
                }
            }
        }

        /// <summary>
        /// Links the player and the map both ways, assigns force 2 through SetForce, and makes this
        /// player the map's single stored Player, replacing any earlier one.
        /// </summary>
        public static void AddPlayer(this Map self, WNPlayer player)
        {
            Log.Info(
               $"addPlayer: playerId={player.GetId()}, mapId={self.MapId}, ip={player.Session.RemoteAddress}");
            player.Map = self;
            self.SetForce(player);
            self.Player = player;
        }

        /// <summary>
        /// Resetting CurBattleIndex to 0 makes GetRandomPlayerPos hand out slots from the first
        /// position group again.
        /// </summary>
        public static void PlayerReady(this Map self, WNPlayer player)
        {
            self.CurBattleIndex = 0;
        }

        public static void PlayerEntered(this Map self, WNPlayer player)
        {
        }

        public static void PlayerLogin(this Map self, WNPlayer player)
        {
        }

        /// <summary>
        /// Forwards the leave to the zone manager with the keepObject flag. A failed remote call is
        /// logged and swallowed, so the debug log after it always runs.
        /// </summary>
        public static void PlayerLeaveRequest(this Map self, WNPlayer player, bool keepObject)
        {
            try
            {
                self.GetZoneManager().playerLeaveRequest(player.GetId().ToString().Trim(),
                   self.Id.ToString().Trim(),
                   keepObject);
            }
            catch (Exception e)
            {
                Log.Warning($"playerLeaveRequest: catch - {e}");
            }

            Log.Debug(
               $"playerLeaveRequest--------------------{player.GetName()} - {self.InstanceId} - {self.Prop.Name}");
        }

        public static void BindBattleServer(this Map self, WNPlayer player, string serverId)
        {
            self.BattleServerId = serverId;
        }

        /// <summary>
        /// Sends the units to the battle server as one indented JSON array; an empty list returns 0
        /// without a remote call. Both branches add the units, but only with needReturn does the
        /// server's returned object id reach the caller; otherwise the id is only logged and 0 is
        /// returned.
        /// </summary>
        private static async ETTask<int> AddUnits(this Map self, List<Struct.MonsterUnit> data, bool needReturn)
        {
            if (data.Count <= 0)
            {
                return 0;
            }

            var objId = 0;
            if (needReturn)
            {
                objId = self.GetXmdsManager()
                   .addUnits(self.Id.ToString().Trim(), JsonConvert.SerializeObject(data, Formatting.Indented));
                Log.Info(
                   $"addUnits needReturn : mapId={self.MapId}, instanceId={self.Id.ToString().Trim()}, data={data}, add units result={objId}");
            }
            else
            {
                var addedObjId = self.GetXmdsManager()
                   .addUnits(self.Id.ToString().Trim(), JsonConvert.SerializeObject(data, Formatting.Indented));
                Log.Info(
                   $"addUnits: mapId={self.MapId}, instanceId={self.Id.ToString().Trim()}, objId={addedObjId}");
            }

            await ETTask.CompletedTask;
            return objId;
        }

        /// <summary>
        /// Wraps a single unit in a list so both overloads share the same remote call and return
        /// rule.
        /// </summary>
        private static async ETTask<int> AddUnits(this Map self, Struct.MonsterUnit data, bool needReturn)
        {
            var listData = new List<Struct.MonsterUnit>();
            listData.Add(data);
            return await self.AddUnits(listData, needReturn);
        }

        public static async ETTask RemovePointUnit(this Map self, int objectId)
        {
            self.GetXmdsManager()
               .removePointUnit(self.Id.ToString().Trim(), objectId);
            await ETTask.CompletedTask;
        }

        public static void DestroyZoneRequest(this Map self)
        {
            self.GetZoneManager().destroyZoneRequest(self.Id.ToString());
        }

        public static bool IsGameOver(this Map self)
        {
            return self.IsGameOver;
        }

        /// <summary>
        /// Spawns a battle-server unit for a viewer identified by openId and records it in
        /// UnitPlayers. It returns null when the game is over, templateId is not positive, or the
        /// openId is already present. A non-empty flag places the unit by flag and x/y are ignored;
        /// otherwise x/y are used. The recorded data starts at level 1 with zero likes and x/y of
        /// 0, whatever spawn point was used.
        /// </summary>
        public static async ETTask<Struct.UnitPlayerData> AddUnitPlayer(this Map self, string openId, int templateId,
            int force, string flag, float x, float y, string name, string url)
        {
            if (IsGameOver(self))
            {
                return null;
            }

            if (templateId <= 0)
            {
                Log.Debug("illegal templateId @AddUnitPlayer");
                return null;
            }

            if (self.UnitPlayers.ContainsKey(openId))
            {
                Log.Debug("already contain unit @AddUnitPlayer");
                return null;
            }

            Struct.MonsterUnit unit = new Struct.MonsterUnit();
            unit.id = templateId;
            unit.force = force;
            if (!string.IsNullOrEmpty(flag))
            {
                unit.flag = flag;
            }
            else
            {
                unit.x = x;
                unit.y = y;
            }

            unit.autoGuard = true;
            unit.uuid = name;
            unit.alias = url;
            // needReturn is true so that ObjId holds the server object id, which
            // GetUnitPlayerByObjId and TransferUnitsToNewTower rely on.
            var objId = await self.AddUnits(unit, true);
            var unitPlayerData = new Struct.UnitPlayerData
            {
                OpenId = openId,
                TemplateId = templateId,
                ObjId = objId,
                Name = name,
                Url = url,
                Level = 1,
                Likes = 0,
                ReliveTime = 0,
                x = 0,
                y = 0,
                Map = self
            };
            // If the openId was added in the meantime, the unit just spawned is removed again so
            // no server unit exists without a matching UnitPlayers entry.
            var tryAdd = self.UnitPlayers.TryAdd(openId, unitPlayerData);
            if (!tryAdd)
            {
                Log.Debug("openid already exist");
                await self.RemovePointUnit(objId);
                return null;
            }

            return unitPlayerData;
        }

        public static Struct.UnitPlayerData GetUnitPlayerByOpenId(this Map self, string openId)
        {
            if (self.UnitPlayers.TryGetValue(openId, out var ret))
            {
                return ret;
            }

            return null;
        }

        /// <summary>
        /// Scans every unit player linearly and returns the first whose ObjId matches, or null when
        /// none does.
        /// </summary>
        public static Struct.UnitPlayerData GetUnitPlayerByObjId(this Map self, int objId)
        {
            return self.UnitPlayers.Values
               .FirstOrDefault(unitPlayer => unitPlayer != null && unitPlayer.ObjId == objId);
        }

        /// <summary>
        /// Adds to a viewer's contribution only when the openId is registered and the game is not
        /// over; in either other case the call does nothing.
        /// </summary>
        public static void AddContributeValue(this Map self, string openId, long addValue)
        {
            var unitPlayerData = self.GetUnitPlayerByOpenId(openId);
            if (unitPlayerData == null)
            {
                return;
            }

            if (IsGameOver(self))
            {
                return;
            }

            var ret = unitPlayerData.ContributeValue + addValue;
            if (ret >= long.MaxValue)
            {
                ret = long.MaxValue;
            }

            unitPlayerData.ContributeValue = ret;
        }

        //抖音ak
        public static string GetDouyinAccessToken(this Map self)
        {
            return self.DomainScene().GetComponent<GameDouyinComponent>().AccessToken;
        }

        /// <summary>
        /// Picks a spawn point for the current CurBattleIndex, which must be 0, 1 or 2 to index
        /// both ConstPositions and the three centers below. It first takes and removes the front
        /// fixed slot of that group; once all 40 are used it returns a random point around that
        /// group's center.
        /// </summary>
        public static Vector2 GetRandomPlayerPos(this Map self)
        {
            var i = self.CurBattleIndex;
            if (self.ConstPositions[i].Count > 0)
            {
                var pos = self.ConstPositions[i][0];
                self.ConstPositions[i].RemoveAt(0);
                return pos;
            }

            var constPositions = new[]
            {
                new Vector2() { X = 103, Y = 197 },
                new Vector2() { X = 190, Y = 133 },
                new Vector2() { X = 104, Y = 69 }
            };

            var constPos = constPositions[i];
            var random = new Random();

            float x;
            double rad;
            if (i == 0)
            {
                // Taking the square root of a uniform integer spreads points evenly by area rather
                // than bunching them at the center. Example for index 0: Next(3025) gives 900, so
                // the distance is 30 + 10 = 40; Next(22) gives 13, so the angle is 13 + 77 + 180 =
                // 270 degrees, and the result is (103 + 40·0, 197 − 40·(−1)) = (103, 237).
                x = (float)Math.Sqrt(random.Next(55 * 55)) + 10;
                rad = random.Next(22) / 180.0f * Math.PI + 77 / 180.0 * Math.PI + Math.PI;
            }
            else if (i == 1)
            {
                // For index 1 the distance lies in 10 to under 66 and the angle in whole degrees
                // from 76 to 95; for index 2 the distance is 10 to under 63 and the angle 148 to
                // 169.
                x = (float)Math.Sqrt(random.Next(56 * 56)) + 10;
                rad = random.Next(20) / 180.0f * Math.PI + 76 / 180.0 * Math.PI;
            }
            else
            {
                x = (float)Math.Sqrt(random.Next(53 * 53)) + 10;
                rad = random.Next(22) / 180.0f * Math.PI + 148 / 180.0 * Math.PI;
            }

            // Y is subtracted, so a positive sine moves the point toward smaller Y.
            return new Vector2(constPos.X + (float)(x * Math.Cos(rad)), constPos.Y - (float)(x * Math.Sin(rad)));
        }

        /// <summary>
        /// Moves every recorded unit player to a fresh spawn point for the current CurBattleIndex,
        /// consuming that group's fixed slots first, one per unit, in dictionary order.
        /// </summary>
        public static void TransferUnitsToNewTower(this Map self)
        {
            foreach (var value in self.UnitPlayers.Values)
            {
                var pos = self.GetRandomPlayerPos();
                self.GetXmdsManager().transferUnit(self.Id.ToString(), value.ObjId, pos.X, pos.Y);
            }

            Log.Debug($"transfer unit: {self.UnitPlayers.Count}");
        }
    }
}
