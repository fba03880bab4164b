/*
 * Wire message types for the client-to-realm, client-to-gate and room-to-game flows. Requests
 * (C2R_, C2G_) and responses (R2C_, G2C_) share an RpcId, which pairs a reply with its request,
 * and each response also carries an Error code and a Message. PlayerBasic, Player and RankInfo are
 * payloads nested in responses and pushes. The G2C_ push and rank classes are one-way IMessages.
 * The R2G_Live classes are IActorMessages that carry a room's live-stream comments, gifts and
 * likes together with the viewer's OpenId, nickname and avatar Url.
 */
using System.Collections.Generic;

namespace ET
{
    public class C2R_Login : IRequest
    {
        public int RpcId { get; set; }
    }

    public class R2C_Login : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Address is a list of strings, so a login reply can name several addresses at once.
        /// </summary>
        public List<string> Address { get; set; }
    }

    public class C2G_Ping : IRequest
    {
        public int RpcId { get; set; }
    }

    public class G2C_Ping : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
        public long Time { get; set; }
    }

    public class C2G_Benchmark : IRequest
    {
        public int RpcId { get; set; }
    }

    public class G2C_Benchmark : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    public class C2G_LoginGame : IRequest
    {
        public int RpcId { get; set; }
        /// <summary>
        /// The token string is the only login input here; the reply returns a PlayerBasic, and
        /// C2G_BindPlayer then selects a player by id.
        /// </summary>
        public string Token { get; set; }
    }

    public class G2C_LoginGame : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
        public PlayerBasic Player { get; set; }
    }

    public class C2G_BindPlayer : IRequest
    {
        public int RpcId { get; set; }
        public long PlayerId { get; set; }
    }

    public class G2C_BindPlayer : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Player repeats every PlayerBasic field and adds stats, currency and map location.
        /// </summary>
        public Player Player { get; set; }
    }

    public class C2G_EnterMap : IRequest
    {
        public int RpcId { get; set; }
        /// <summary>
        /// Holds the instance id of the map being entered, and the reply echoes one back as
        /// MapInstanceId.
        /// </summary>
        public long InstanceId { get; set; }
    }

    public class G2C_EnterMap : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
        public long MapInstanceId { get; set; }
    }

    public class C2G_AddUnitsToMap : IRequest
    {
        public int RpcId { get; set; }
        /// <summary>
        /// UnitId, Force, Flag, X and Y line up with the id, force, flag, x and y fields of
        /// Struct.MonsterUnit.
        /// </summary>
        public int UnitId { get; set; }
        public int Force { get; set; }
        public string Flag { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class G2C_AddUnitsToMap : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    public class C2G_RemoveUnit : IRequest
    {
        public int RpcId { get; set; }
        public int UnitId { get; set; }
    }

    public class G2C_RemoveUnit : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    public class C2G_TriggrBattleFunction : IRequest
    {
        public int RpcId { get; set; }
        public int TriggerID { get; set; }
        public int Value1 { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
        public int Value4 { get; set; }
        public int Value5 { get; set; }
        public int Value6 { get; set; }
    }

    public class G2C_TriggrBattleFunction : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    public class C2G_BattleNotify : IRequest
    {
        public int RpcId { get; set; }
        /// <summary>
        /// Message is free text; TriggerEventNotify shows the JSON command shape sent on to the
        /// battle server.
        /// </summary>
        public string Message { get; set; }
    }

    public class G2C_BattleNotify : IResponse
    {
        public int RpcId { get; set; }
        public int Error { get; set; }
        public string Message { get; set; }
    }

    public class PlayerBasic : IMessage
    {
        public long id { get; set; }
        /// <summary>
        /// roomId is a string here, while the R2G_ messages carry RoomId as a long.
        /// </summary>
        public string roomId { get; set; }
        public string name { get; set; }
        public int level { get; set; }
        public long exp { get; set; }
    }

    public class Player : IMessage
    {
        public long id { get; set; }
        public string roomId { get; set; }
        public string name { get; set; }
        public int level { get; set; }
        public long exp { get; set; }
        public int vip { get; set; }
        public int hp { get; set; }
        public int mp { get; set; }
        public int fightPower { get; set; }
        public long gold { get; set; }
        public int diamond { get; set; }
        public int energy { get; set; }
        public int areaId { get; set; }
        public long instanceId { get; set; }
        public int mapId { get; set; }
    }

    public class RankInfo : IMessage
    {
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Ranking is an int position, and Value is the long score it is ranked by.
        /// </summary>
        public int Ranking { get; set; }
        public long Value { get; set; }
    }

    public class G2C_RankNotify : IMessage
    {
        public List<RankInfo> InfoList { get; set; }
    }

    public class G2C_GiftInfoPush : IMessage
    {
        public string NickName { get; set; }
        /// <summary>
        /// GiftType takes the 1 to 6 values of DouyinItem.GiftHash.
        /// </summary>
        public int GiftType { get; set; }
        public int GiftNum { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// TotalMoney and GiftNum are ints here, while R2G_LiveGift carries GiftNum and GiftValue
        /// as longs.
        /// </summary>
        public int TotalMoney { get; set; }
        public int UnitId { get; set; }
    }

    public class G2C_LikeInfoPush : IMessage
    {
        /// <summary>
        /// TotalNum is a long like Map.TotalLikeNum; ConfigNum is an int here but a long on Map.
        /// </summary>
        public long TotalNum { get; set; }
        public int ConfigNum { get; set; }
    }

    public class R2G_LiveComment : IActorMessage
    {
        public string OpenId { get; set; }
        public long RoomId { get; set; }
        public string NickName { get; set; }
        public string Url { get; set; }
        public string Content { get; set; }
    }

    public class R2G_LiveGift : IActorMessage
    {
        public string OpenId { get; set; }
        public long RoomId { get; set; }
        public string NickName { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// A gift id string that can be looked up in DouyinItem.GiftHash to get a gift type.
        /// </summary>
        public string GiftId { get; set; }
        public long GiftNum { get; set; }
        public long GiftValue { get; set; }
    }

    public class R2G_LiveLike : IActorMessage
    {
        public string OpenId { get; set; }
        public long RoomId { get; set; }
        public string NickName { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Likes is a long count carried by one like message.
        /// </summary>
        public long Likes { get; set; }
    }
}
