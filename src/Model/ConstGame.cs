/*
 * Process-wide game values and error codes, the gift-id table, and the JSON command shape for
 * battle-server notifications. ConstGame's two static fields hold 0 and null until something
 * assigns them, so code that reads them first sees those defaults.
 */
using System.Collections.Generic;

namespace ET
{
    public static class ConstGame
    {
        public static int GameServerId;
        public static string GameServerUUID;
    }

    public static class ErrorCode
    {
        /// <summary>
        /// Success is 0, which is also the default of an unset int Error field on a response.
        /// </summary>
        public const int ERR_Success = 0;
    }

    public static class ErrorCore
    {
        /// <summary>
        /// These codes sit in the 200000 range, and 200006 is skipped.
        /// </summary>
        public const int ERR_PlayerNotFind = 200003;
        public const int ERR_Param = 200004;
        public const int ERR_GetRoomInfoFial = 200005;
        public const int ERR_MapExist = 200007;
        public const int ERR_MapNotFind = 200008;
    }

    /// <summary>The battle script command sent as notifyBattleServer's JSON.</summary>
    public class TriggerEventNotify
    {
        public string message { get; set; }
        /// <summary>
        /// Both members are strings, so any unit list travels as text inside the JSON command.
        /// </summary>
        public string TriggerUnits { get; set; }
    }
}

public static class DouyinItem
{
    /// <summary>The six gifts' ids and their gift types 1–6.</summary>
    public static readonly Dictionary<string, int> GiftHash = new()
    {
        { "n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=", 1 },
        { "28rYzVFNyXEXFC8HI+f/WG+I7a6lfl3OyZZjUS+CVuwCgYZrPrUdytGHu0c=", 2 },
        { "PJ0FFeaDzXUreuUBZH6Hs+b56Jh0tQjrq0bIrrlZmv13GSAL9Q1hf59fjGk=", 3 },
        { "IkkadLfz7O/a5UR45p/OOCCG6ewAWVbsuzR/Z+v1v76CBU+mTG/wPjqdpfg=", 4 },
        { "gx7pmjQfhBaDOG2XkWI2peZ66YFWkCWRjZXpTqb23O/epru+sxWyTV/3Ufs=", 5 },
        { "pGLo7HKNk1i4djkicmJXf6iWEyd+pfPBjbsHmd3WcX0Ierm2UdnRR7UINvI=", 6 },
    };
}
