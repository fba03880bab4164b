/*
 * Routes JSON events pushed from the battle server by their eventName field. Area events carry an
 * instanceId that is resolved to a Map through GameMapComponent, and the matching handler on that
 * map's MapEventComponent then receives the message. Player, task and map-notify events are
 * written to the debug log as indented JSON.
 */
using System;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    /// <summary>
    /// 战斗服事件辅助类，对应BattleServerEventCollection
    /// </summary>
    public static class BattleServerEventHelper
    {
        // 区域战斗服事件
        public static void AreaBattleServerEvent(JObject msg)
        {
            // 解析msg
            long instanceId = Convert.ToInt64(msg.SelectToken("instanceId"));
            // Convert.ToInt64 turns a missing instanceId token into 0; if no map is found, the
            // event is dropped with a warning before eventName is even read.
            var map = GameMapComponent.Instance.Get(instanceId);
            if (map == null)
            {
                Log.Warning($"areaBattleServerEvent no area: {msg}");
                return;
            }

            // A missing eventName matches no case and lands in the default branch, which logs an
            // error with the whole message.
            var eventName = Convert.ToString(msg.SelectToken("eventName"));

            switch (eventName)
            {
                // 聊天事件
                case "message":
                    map.GetComponent<MapEventComponent>().OnMessage(msg);
                    break;
                // gameOver is the one area event whose handler gets no payload.
                case "gameOver":
                    map.GetComponent<MapEventComponent>().OnGameOver();
                    break;
                // 拾取道具事件 
                case "pickItem":
                    map.GetComponent<MapEventComponent>().OnPickItem(msg);
                    break;
                case "KillBossEventB2R":
                    map.GetComponent<MapEventComponent>().OnKillBoss(msg);
                    break;
                case "BattleReportEventB2R":
                    map.GetComponent<MapEventComponent>().OnBattleReport(msg);
                    break;

                default:
                    Log.Error($"unknown area event: {msg}");
                    break;
            }
        }

        // 角色战斗服事件
        public static void PlayerBattleServerEvent(JObject msg)
        {
            // The message is serialized for the log on every call, whatever its eventName.
            Log.Debug($"PlayerBattleServerEvent msg: {JsonConvert.SerializeObject(msg, Formatting.Indented)}");
            // 解析msg
            var eventName = Convert.ToString(msg.SelectToken("eventName"));
            switch (eventName)
            {
                case "changeSceneProgress":
                    break;
                case "TransUnitEventB2R":
                    break;
                case "SummonMountEventB2R":
                    break;
                case "PlayerExceptionEventB2R":
                    break;
                case "ShowRebirthDialogueB2R":
                    break;
                case "interActiveItem":
                    break;
                case "TriggerSceneEventB2R":
                    break;
                case "ConsumeItemEventB2R":
                    break;
                default:
                    break;
            }
        }

        // 任务战斗服事件
        public static void TaskBattleServerEvent(JObject msg)
        {
            Log.Debug($"TaskBattleServerEvent msg: {JsonConvert.SerializeObject(msg, Formatting.Indented)}");
        } 

        // 区域通知
        public static void MapNotifyEvent(JObject msg)
        {
            Log.Debug($"MapNotifyEvent msg: {JsonConvert.SerializeObject(msg, Formatting.Indented)}");
        }
    }
}
