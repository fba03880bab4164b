/*
 * Per-room battle map state and the target position of an area change. Also map-level components
 * that track ranking pushes and the status, log id and task id of the comment, gift and like
 * live-data tasks. A Map ties a room to its streamer's WNPlayer and to its viewers' units, which
 * are keyed by string.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ET.Server
{
    /// <summary>One room's battle map; its Id is also the battle server's zone id.</summary>
    public class Map : Entity
    {
        public long RoomId;
        public long createTime;
        public int LogicServerId;
        public int MapId;
        public MapConfig Prop;
        public int Type;
        public WNPlayer Player;
        public string BattleServerId;
        public Dictionary<string, Struct.UnitPlayerData> UnitPlayers;
        public List<int> DeadUnits;
        public List<int> DeadUnitPlayer;
        /// <summary>
        /// An array of position lists; it is null until assigned, and so are UnitPlayers, DeadUnits
        /// and DeadUnitPlayer.
        /// </summary>
        public List<Vector2>[] ConstPositions;
        public int CurBattleIndex;
        /// <summary>
        /// TotalLikeNum, ConfigNum and LastLike100Num are longs that start at 0 on a new map.
        /// </summary>
        public long TotalLikeNum;
        public long ConfigNum;
        public long LastLike100Num;
        public bool IsGameOver;
    }

    public class AreaData
    {
        public int areaId;
        public long instanceId;
        public float targetX;
        public float targetY;

        /// <summary>
        /// targetX and targetY are not set here and stay 0 until assigned.
        /// </summary>
        public AreaData(int areaId, long instanceId)
        {
            this.areaId = areaId;
            this.instanceId = instanceId;
        }
    }

    public class MapEventComponent : Entity
    {
    }

    public class MapRankComponent : Entity
    {
        public List<RankInfo> LastInfoListProto = new();
        /// <summary>
        /// Starts at 0, so a check of the current time against it passes on first use.
        /// </summary>
        public long NextPushTime;
    }

    public class MapDouyinLiveCommentComponent : Entity
    {
        /// <summary>
        /// Each of the three live-data components keeps the same Status, LogId and TaskId trio for
        /// its own message type.
        /// </summary>
        public int Status;
        public long LogId;
        public long TaskId;
    }

    public class MapDouyinLiveGiftComponent : Entity
    {
        public int Status;
        public long LogId;
        public long TaskId;
    }

    public class MapDouyinLiveLikeComponent : Entity
    {
        public int Status;
        public long LogId;
        public long TaskId;
    }
}
