/*
 * Handles a live gift message for a room. It finds the room's map, creates a unit for the sender
 * if none exists, adds the gift value to that unit's GiftMoney and pushes a gift summary to the
 * map's player client when one is attached. Two gift ids are revive gifts: they build one
 * comma-separated list of units and send a single trigger event to the battle server. Other ids
 * are handled once per gift unit, each recognized id sending its own trigger event with short
 * waits in between; unrecognized ids send no event.
 */
using System.Text.Json;
using static DouyinItem;
using BattleIce;
using System.Numerics;
using Struct;

namespace ET.Server
{
    [ActorMessageHandler(SceneType.Chat)]
    public class R2G_LiveGiftHandler : AMActorHandler<Scene, R2G_LiveGift>
    {
        protected override async ETTask Run(Scene scene, R2G_LiveGift request)
        {
            Map map = scene.GetComponent<GameMapComponent>().GetMapByRoomId(request.RoomId);
            if (map == null)
            {
                Log.Error($"未找到房间...roomId={request.RoomId}");
                return;
            }

            UnitPlayerData unitPlayerData = MapSystem.GetUnitPlayerByOpenId(map, request.OpenId);
            if (unitPlayerData == null)
            {
                Log.Debug($"未找到单位玩家数据...openId={request.OpenId}, to create");

                // A newly seen sender gets a character id picked from these four values, a random
                // position on the map, and its nickname and avatar url; the unit is awaited before
                // the gift is applied, so the gift counts for first-time senders too.
                int[] cIds = { 101, 121, 111, 131 };
                int randomId = RandomGenerator.RandomArray(cIds);
                Vector2 randomPosition = MapSystem.GetRandomPlayerPos(map);
                unitPlayerData = await MapSystem.AddUnitPlayer(map, request.OpenId, randomId, 1, "", randomPosition.X, randomPosition.Y, request.NickName, request.Url);
            }
            // GiftValue is cast to int before it is added, and the pushed TotalMoney is this
            // running sum, not the value of this gift alone.
            unitPlayerData.GiftMoney += (int)request.GiftValue;

            if (map.Player != null)
            {//推送游戏端
                MessageHelper.SendToClient(map.Player, new G2C_GiftInfoPush()
                {
                    NickName = request.NickName,
                    GiftType = DouyinItem.GiftHash[request.GiftId],
                    GiftNum = (int)request.GiftNum,
                    Url = request.Url,
                    TotalMoney = unitPlayerData.GiftMoney,
                    UnitId = unitPlayerData.ObjId
                });
            }


            TriggerEventNotify triggerEventNotify = null;
            if (request.GiftId.Equals("n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=") || request.GiftId.Equals("28rYzVFNyXEXFC8HI+f/WG+I7a6lfl3OyZZjUS+CVuwCgYZrPrUdytGHu0c="))
            {
                List<int> reviveUnitGids = new List<int>();
                triggerEventNotify = new TriggerEventNotify();

                // Each unit of the first revive gift revives one unit and each unit of the second
                // revives three; for example GiftNum 2 of the second gives reviveNum 6.
                long reviveNum = request.GiftNum * (request.GiftId.Equals("n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=") ? 1 : 3);
                //优先复活赠送者
                if(unitPlayerData.DeadState == 1)
                {
                    // A dead sender takes the first revive slot and is marked alive here; with
                    // reviveNum 6 this leaves 5 slots for others.
                    reviveUnitGids.Add(unitPlayerData.ObjId);
                    unitPlayerData.DeadState = 0;
                    reviveNum--;
                }
                //复活死亡角色
                if (reviveNum > 0)
                {
                    // Dead units are taken from map.DeadUnitPlayer in list order, skipping the
                    // sender, non-positive ids and ids already chosen; each chosen id is removed
                    // from the list, so i is decremented to revisit the index the next entry
                    // shifts into.
                    for (int i = 0; i < map.DeadUnitPlayer.Count; i++)
                    {
                        int objId = map.DeadUnitPlayer[i];
                        if (objId > 0 && objId != unitPlayerData.ObjId && !reviveUnitGids.Exists(o => o == objId))
                        {
                            reviveUnitGids.Add(objId);
                            map.DeadUnitPlayer.Remove(objId);
                            i--;
                            reviveNum--;
                        }
                        if (reviveNum <= 0)
                        {
                            break;
                        }
                    }
                }
                //复活非死亡角色
                if (reviveNum > 0)
                {
                    // Slots still left after the dead list go to other units in UnitPlayers that
                    // are not already chosen, in dictionary order; for example with 5 slots and
                    // two dead units found, three more are taken here.
                    foreach (UnitPlayerData unitPlayer in map.UnitPlayers.Values)
                    {
                        if (unitPlayer != null && unitPlayer.ObjId != unitPlayerData.ObjId && !reviveUnitGids.Exists(o => o == unitPlayer.ObjId))
                        {
                            reviveUnitGids.Add(unitPlayer.ObjId);
                            reviveNum--;
                        }
                        if (reviveNum <= 0)
                        {
                            break;
                        }
                    }
                }
                triggerEventNotify.message = request.GiftId.Equals("n1/Dg1905sj1FyoBlQBvmbaDZFBNaKuKZH6zxHkv8Lg5x2cRfrKUTb8gzMs=") ? BattleNotify.GIFT_REVIVE_1.ToString() : BattleNotify.GIFT_REVIVE_2.ToString();
                triggerEventNotify.TriggerUnits = "";
                // TriggerUnits joins the chosen ids with commas, for example "12,7,30"; ids of
                // zero or below are left out of the text.
                for (int i = 0; i < reviveUnitGids.Count; i++)
                {
                    int objId = reviveUnitGids[i];
                    if (objId > 0)
                    {
                        triggerEventNotify.TriggerUnits += objId.ToString();
                        if (i < reviveUnitGids.Count - 1)
                        {
                            triggerEventNotify.TriggerUnits += ",";
                        }
                    }
                }
                //发送给战斗服  触发复活
                map.GetXmdsManager().notifyBattleServer(map.Id.ToString(), "TriggerEventR2B", JsonSerializer.Serialize(triggerEventNotify));
            }
            else
            {
                // Non-revive gifts loop once per unit of GiftNum, so a gift of 5 runs the matching
                // case five times, and each pass sends its own event and adds its contribution
                // again.
                for(int index = 0; index < request.GiftNum; index++)
                {
                    switch (request.GiftId)
                    {
                        //再来一局
                        case "PJ0FFeaDzXUreuUBZH6Hs+b56Jh0tQjrq0bIrrlZmv13GSAL9Q1hf59fjGk=":
                            triggerEventNotify = new TriggerEventNotify();
                            // Level rises by one per gift unit up to 3, after which the event
                            // reports the excess instead; for example a level 2 sender giving 3
                            // units reaches 3 and then gets two excess events.
                            if (unitPlayerData.Level < 3)
                            {
                                unitPlayerData.Level++;
                                triggerEventNotify.message = BattleNotify.GIFT_LEVEL_UP.ToString();
                            }
                            else
                            {
                                triggerEventNotify.message = BattleNotify.GIFT_LEVEL_UP_EXCESS.ToString();
                            }
                            triggerEventNotify.TriggerUnits = unitPlayerData.ObjId.ToString();
                            if (index > 0)
                            {
                                // From the second unit on, these two gift kinds wait 2 seconds
                                // before sending, which spaces their repeated events; the other
                                // two kinds only get the 30 ms wait below.
                                await TimerComponent.Instance.WaitAsync(2000);
                            }
                            break;
                        //追随之意
                        case "IkkadLfz7O/a5UR45p/OOCCG6ewAWVbsuzR/Z+v1v76CBU+mTG/wPjqdpfg=":
                            triggerEventNotify = new TriggerEventNotify();
                            triggerEventNotify.message = BattleNotify.GIFT_BUFF_TYPE_1.ToString();
                            triggerEventNotify.TriggerUnits = unitPlayerData.ObjId.ToString();
                            // Each unit adds a fixed contribution: 99 here, 199 for the recover
                            // gift and 520 for the revive-limit gift.
                            MapSystem.AddContributeValue(map, request.OpenId, 99);
                            if (index > 0)
                            {
                                await TimerComponent.Instance.WaitAsync(2000);
                            }
                            break;
                        //治愈
                        case "gx7pmjQfhBaDOG2XkWI2peZ66YFWkCWRjZXpTqb23O/epru+sxWyTV/3Ufs=":
                            triggerEventNotify = new TriggerEventNotify();
                            triggerEventNotify.message = BattleNotify.GIFT_RECOVER.ToString();
                            triggerEventNotify.TriggerUnits = unitPlayerData.ObjId.ToString();
                            MapSystem.AddContributeValue(map, request.OpenId, 199);
                            break;
                        //点赞才能复活
                        case "pGLo7HKNk1i4djkicmJXf6iWEyd+pfPBjbsHmd3WcX0Ierm2UdnRR7UINvI=":
                            triggerEventNotify = new TriggerEventNotify();
                            triggerEventNotify.message = BattleNotify.GIFT_REVIVE_LIMIT.ToString();
                            triggerEventNotify.TriggerUnits = unitPlayerData.ObjId.ToString();
                            MapSystem.AddContributeValue(map, request.OpenId, 520);
                            break;
                        default:
                            // Unrecognized gift ids skip both the battle server notification and
                            // the 30 ms wait, so they only affect GiftMoney and the client push.
                            continue;
                    }

                    //发送给战斗服
                    map.GetXmdsManager().notifyBattleServer(map.Id.ToString(), "TriggerEventR2B", JsonSerializer.Serialize(triggerEventNotify));
                    // Every sent event is followed by a 30 ms wait, so a multi-unit gift reaches
                    // the battle server as a spaced sequence.
                    await TimerComponent.Instance.WaitAsync(30);
                }
                
            }
        }
    }
}
