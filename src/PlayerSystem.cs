/*
 * Extension methods for the WNPlayer entity. The getters read PlayerDataComponent fields or the
 * scene's BattleIceAgentComponent proxies, and the business methods drive login and scene entry.
 * OnLogin registers the player in the scene's GamePlayerComponent under its id, and InitBornData
 * picks the live position from the history or born fields. OnReady calls OnEndEnterScene, which
 * tells the battle server through the Xmds proxy that the player is ready, once per ready flag.
 * ToJSON4EnterScene builds a JSON description of the player for the battle server, and the awake
 * system creates the player from a session and attaches the components the other methods read.
 */
using System.Collections.Generic;
using System.Text.Json;
using BattleIce;
using Model;

namespace ET.Server
{
    // 玩家相关
    [FriendOf(typeof(WNPlayer))]
    [FriendOf(typeof(BattleIceAgentComponent))]
    public static class PlayerSystem
    {
        #region 静态引用

        // ##### 数据引用
        
        public static long GetId(this WNPlayer self)
        {
            // Every data getter reads PlayerDataComponent without a null check, so it must be
            // called only after the awake system has added that component.
            return self.GetComponent<PlayerDataComponent>().Data.Id;
        }
        
        public static int GetPlayerType(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.PlayerType;
        }

        public static long GetRoomId(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.RoomId;
        }
        
        public static string GetName(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Name;
        }
        
        public static int GetSex(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Sex;
        }
        
        public static int GetPro(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Pro;
        }
        
        public static long GetExp(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Exp;
        }

        public static int GetLevel(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Level;
        }
        
        public static long GetGold(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.Gold;
        }
        
        public static long GetMapInstanceId(this WNPlayer self)
        {
            // Unlike the other getters, this reads Map directly, so the player must currently be
            // in a map.
            return self.Map.InstanceId;
        }
        
        public static int GetLogicServerId(this WNPlayer self)
        {
            return self.GetComponent<PlayerDataComponent>().Data.LogicServerId;
        }
        
        public static ZoneManagerPrx GetZoneManager(this WNPlayer self)
        {
            // Both proxies come from the domain scene's BattleIceAgentComponent rather than from
            // the player, so every player in that scene uses the same proxy objects.
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceZoneManager;
        }
        
        public static XmdsManagerPrx GetXmdsManager(this WNPlayer self)
        {
            return self.DomainScene().GetComponent<BattleIceAgentComponent>().IceXmdsManager;
        }
        #endregion


        #region 业务方法

        public static void InitBornData(this WNPlayer self)
        {
            // Only Skipping and NewBorn change MapData, so a player still at Logged, the value set
            // on awake, keeps its current map id, instance id and coordinates. For example, with
            // NewBorn, bornX 12 and bornY 34 become x 12 and y 34.
            switch (self.BornType)
            {
                case PlayerBornType.Skipping:
                {
                    // Copies the saved history position into the live map fields, so the player
                    // returns to its last recorded map and coordinates.
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapId = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.historyMapId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapInstanceId = self
                            .GetComponent<PlayerTempDataComponent>().MapData.historyMapInstanceId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.x = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.historyX;
                    self.GetComponent<PlayerTempDataComponent>().MapData.y = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.historyY;
                    break;
                }
                case PlayerBornType.NewBorn:
                {
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapId = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.bornMapId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.mapInstanceId = self
                            .GetComponent<PlayerTempDataComponent>().MapData.bornMapInstanceId;
                    self.GetComponent<PlayerTempDataComponent>().MapData.x = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.bornX;
                    self.GetComponent<PlayerTempDataComponent>().MapData.y = self.GetComponent<PlayerTempDataComponent>()
                            .MapData.bornY;
                    break;
                }
            }
        }

        public static void OnReady(this WNPlayer self)
        {
            // OnEndEnterScene runs on every call, but ReadyFirst is cleared only here, so it stays
            // true only until the first OnReady after OnLogin.
            self.OnEndEnterScene();
            // 第一次OnReady
            if (self.ReadyFirst)
            {
                self.ReadyFirst = false;
            }
        }
        
        public static void OnLogin(this WNPlayer self)
        {
            // ReadyFirst is set so the next OnReady counts as the first one for this login, and
            // Add keys the player by its PlayerDataComponent id.
            self.ReadyFirst = true;
            self.DomainScene().GetComponent<GamePlayerComponent>().Add(GetId(self), self);
        }

        public static void OnEndEnterScene(this WNPlayer self)
        {
            // The ready flag makes the battle-server calls below run at most once until something
            // clears it, as the session destroy system does on disconnect.
            var playerReady = self.GetComponent<PlayerTempDataComponent>().MapData.ready;
            if (playerReady)
            {
                Log.Warning($"$OnEndEnterScene跳过 : playerId={GetId(self)}, 玩家场景:{self.Map?.MapId}, 进入场景："+(self.Map?.MapId ??-1));
                return;
            }

            self.GetComponent<PlayerTempDataComponent>().MapData.ready = true;
            // The battle server takes player and map ids as strings, so the numeric ids are
            // formatted into text.
            self.GetXmdsManager().playerReady($"{GetId(self)}");
            self.GetXmdsManager()
                    .refreshPlayerPKMode($"{GetId(self)}", false, 6); // 设置玩家攻击模式
            
            // Map must be set here, because its Id is read without a null check; this switches on
            // automatic battle for the player in that map.
            self.GetXmdsManager().autoBattle($"{self.Map.Id}", $"{GetId(self)}", true);
        }

        #endregion


        #region 临时方法
        
        private static Dictionary<string, object> GetBattleServerBasic(this WNPlayer self)
        {
            // Only name, pro, level, sex and uuid come from the player. The other entries are
            // fixed values, and serverId and logicServerId both take ConstGame.GameServerId.
            var result = new Dictionary<string, object>();
            result.Add("name", self.GetName());
            result.Add("alliesForce", 0);
            result.Add("force", 1);
            result.Add("pro", self.GetPro());
            result.Add("serverId", ConstGame.GameServerId);
            result.Add("titleId", 0);
            result.Add("level", self.GetLevel());
            result.Add("vip", 0);
            result.Add("upLevel", 1);
            result.Add("beReward", 0);
            result.Add("logicServerId", ConstGame.GameServerId);
            result.Add("sex", self.GetSex());
            result.Add("uuid", self.GetId().ToString());
            result.Add("potionAddition", 0);

            return result;
        }

        /// <summary>
        /// IncludeFields is needed because ToJson4BattleServerSkills may be a field; without it
        /// System.Text.Json skips fields and the JSON loses them.
        /// </summary>
        public static string ToJSON4EnterScene(this WNPlayer self, Map map)
        {
            // The anonymous object's property names become the JSON keys. The empty objects
            // serialize as {}, and the two dictionaries become nested objects keyed by their
            // string keys.
            var props = new
            {
                effects = self.GetComponent<PlayerBtlComponent>().GetBattleServerEffects(),
                artifactOb = new { },
                skillOb = self.GetComponent<PlayerSkillComponent>().ToJson4BattleServerSkills,
                equipOb = new { },
                petOb = new { },
                autoBattle = false,
                magicRingOb = new { },
                basic = self.GetBattleServerBasic(),
                logicServerId = $"bs-{ConstGame.GameServerId}", // 后续用于发送消息回去的逻辑服务器
                ownerId = self.GetId().ToString(),
                id = self.BasicProp.TemplateId,
                sealStatus = false,
                tempData = self.GetComponent<PlayerTempDataComponent>().GetBattleServerTempData(),
                bfPositon = new { x = 0, y = 0, z = 1 },
                openSystemId = 0,
                protectTime = new { value = 3 },
            };
            return JsonSerializer.Serialize(props, new JsonSerializerOptions { IncludeFields = true });
        }
        
        #endregion



        #region 系统

        public class PlayerAwakeSystem : AwakeSystem<WNPlayer, Session>
        {
            protected override void Awake(WNPlayer self, Session session)
            {
                Log.Info($"创建玩家实体...");
                // The session must already carry a SessionPlayerComponent, whose PlayerInfo
                // supplies the data component and the Pro value used to look up the character
                // config.
                var playerInfo = session.GetComponent<SessionPlayerComponent>().PlayerInfo;
                self.GameSessionActorId = session.InstanceId;
                self.Session = session;
                self.BasicProp = ConfigSingleton<CharacterConfigCategory>.Instance.Get(playerInfo.Pro);
                // Every new player starts as Logged and NotInMap, and InitBornData leaves a Logged
                // player's map data unchanged.
                self.BornType = PlayerBornType.Logged;
                self.EnterState = PlayerEnterState.NotInMap;
                self.AddComponent<PlayerDataComponent, PlayerInfo>(playerInfo, false);
                // PlayerTempDataComponent is added before PlayerBtlComponent; its awake can still
                // build temp data because its default hp is positive, so the battle component is
                // not consulted.
                self.AddComponent<PlayerTempDataComponent>(false);
                self.AddComponent<PlayerSkillComponent>(false);
                self.AddComponent<PlayerMoneyComponent>(false);
                self.AddComponent<PlayerBtlComponent>(false);
            }
        }

        public class PlayerDestroySystem : DestroySystem<WNPlayer>
        {
            protected override void Destroy(WNPlayer self)
            {
                Log.Info($"销毁玩家实体...");
            }
        }

        #endregion
    }
}
