/*
 * Entity components for the game scene. They hold players, maps, tokens, sessions and Douyin token
 * state in dictionaries and fields, plus the Ice proxies to the battle server's zone and Xmds
 * managers. GameMapComponent and BattleIceAgentComponent expose a static Instance, which stays
 * null until it is assigned.
 */
using System.Collections.Generic;
using BattleIce;

namespace ET.Server
{
    public class GamePlayerComponent : Entity
    {
        public readonly Dictionary<long, WNPlayer> idPlayers = new();
    }

    /// <summary>Maps by Id, and map Ids by room.</summary>
    public class GameMapComponent : Entity
    {
        public static GameMapComponent Instance;
        public readonly Dictionary<long, Map> allMaps = new();
        /// <summary>
        /// Maps a room id to a map Id, which is in turn a key of allMaps; both must be updated
        /// together or a room lookup finds no map.
        /// </summary>
        public readonly Dictionary<long, long> rooms = new();
    }

    public class GameTokenInfoComponent : Entity
    {
        public readonly Dictionary<string, long> tokenInfo = new();
    }

    public class GameDouyinComponent : Entity
    {
        public string AccessToken;
        /// <summary>
        /// AccessTokenTime is a long time stamp kept beside the token, and it is 0 until first set.
        /// </summary>
        public long AccessTokenTime;
    }

    public class BattleIceAgentComponent : Entity
    {
        public static BattleIceAgentComponent Instance;
        public ZoneManagerPrx IceZoneManager;
        public XmdsManagerPrx IceXmdsManager;
        public string StrBattleServerVersion;
    }

    public class FastStreamComponent : Entity
    {
    }

    public class UserSessionComponent : Entity
    {
        public readonly Dictionary<long, long> UserSession = new();
    }

    public class SessionPlayerComponent : Entity
    {
        public PlayerInfo PlayerInfo;
        public long PlayerId;
    }

    public class SessionLockComponent : Entity
    {
    }
}
