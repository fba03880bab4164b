/*
 * Keeps a Douyin live data push task of type live_gift running for the parent Map's room. The
 * Update system drives it: while the map player's token is present and Status is not 3, each
 * Update calls CheckTaskStatus, stores the returned code in Status and calls StartTask when that
 * code is 2. The Destroy system calls StopTask. All three requests send the same access-token
 * header and roomid, appid and msg_type fields, treat err_no the same way, and write the reply's
 * logid into LogId; StartTask also keeps task_id in TaskId.
 */
using System;
using System.Collections.Generic;
using Model;
using Newtonsoft.Json.Linq;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof (MapDouyinLiveGiftComponent))]
    public static class MapDouyinLiveGiftComponentSystem
    {
        /// <summary>
        /// Posts a start request and, when err_no is 0, copies data.logid and data.task_id onto the
        /// component. It returns nothing, so Update only learns whether the task took effect from
        /// the next CheckTaskStatus poll.
        /// </summary>
        private static void StartTask(this MapDouyinLiveGiftComponent self)
        {
            var header = new Dictionary<string, string>();
            // The token is fetched through MapSystem on every call rather than kept on the
            // component, so a token that changes between calls is used by the next request.
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            var param = new JObject();
            param.Add("roomid",self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type","live_gift");
            var result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/start",header,param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"启动礼物推送任务 - StartTaskUrl 请求失败...返回为null");
            }
            else
            {
                var jsonInfo = JObject.Parse(result);
                // If the reply has no err_no, SelectToken yields null and Convert.ToInt32 turns
                // null into 0, so such a reply is handled as a success.
                var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
                if (errorCode != 0)
                {
                    // err_no 40004 is not logged as an error: it sets AccessTokenTime on the
                    // scene's GameDouyinComponent to 0, which the log text describes as an invalid
                    // token to be refreshed in the next second. Nothing is retried inside this
                    // call.
                    if (errorCode == 40004)
                    {
                        Log.Debug($"启动礼物推送任务 - StartTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                        var scene = self.GetParent<Map>().DomainScene();
                        GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                        gameDouyinComponent.AccessTokenTime = 0;
                    }
                    else
                    {
                        Log.Error($"启动礼物推送任务 - StartTaskUrl 请求成功...返回错误:{errorCode}");
                    }
                }
                else
                {
                    self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
                    self.TaskId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("task_id"));
                }
            }
        }
        
        /// <summary>
        /// Sends the same header and fields as StartTask to the stop endpoint. On success only
        /// LogId is overwritten; TaskId keeps the value from the last start. Its only caller here
        /// is the Destroy system, so a failure is logged and not retried.
        /// </summary>
        private static void StopTask(this MapDouyinLiveGiftComponent self)
        {
            var header = new Dictionary<string, string>();
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            var param = new JObject();
            param.Add("roomid",self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type","live_gift");
            var result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/stop",header,param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"停止礼物推送任务 - StopTaskUrl 请求失败...返回为null");
            }
            else
            {
                var jsonInfo = JObject.Parse(result);
                var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
                if (errorCode != 0)
                {
                    if (errorCode == 40004)
                    {
                        Log.Debug($"停止礼物推送任务 - StopTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                        var scene = self.GetParent<Map>().DomainScene();
                        GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                        gameDouyinComponent.AccessTokenTime = 0;
                    }
                    else
                    {
                        Log.Error($"停止礼物推送任务 - StopTaskUrl 请求成功...返回错误:{errorCode}");
                    }
                }
                else
                {
                    self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
                }
            }
        }

        /// <summary>
        /// Queries the task state and returns data.status on success, or -1 when the reply is empty
        /// or err_no is non-zero, 40004 included. For example, a reply with err_no 0 and
        /// data.status 2 returns 2, and Update then calls StartTask.
        /// </summary>
        private static int CheckTaskStatus(this MapDouyinLiveGiftComponent self)
        {
            var header = new Dictionary<string, string>();
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            var param = new Dictionary<string, string>();
            param.Add("roomid", self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type", "live_gift");
            var result = HttpHelper.GetRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/get", header, param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"检查礼物推送任务状态 - CheckTaskUrl 请求失败...返回为null");
                return -1;
            }

            var jsonInfo = JObject.Parse(result);
            var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
            if (errorCode != 0)
            {
                if (errorCode == 40004)
                {
                    Log.Debug($"检查礼物推送任务状态 - CheckTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    var scene = self.GetParent<Map>().DomainScene();
                    GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                    gameDouyinComponent.AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"检查礼物推送任务状态 - CheckTaskUrl 请求成功...返回错误:{errorCode}");
                }
                // After a 40004 the next Update polls again, using whatever token
                // GetDouyinAccessToken returns by then.
                return -1;
            }
            self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
            // A missing status converts to 0, which matches no case in Update's switch, so polling
            // just continues on the next Update.
            return Convert.ToInt32(jsonInfo.SelectToken("data").SelectToken("status"));
        }

        public class MapDouyinLiveGiftComponentAwakeSystem : AwakeSystem<MapDouyinLiveGiftComponent>
        {
            protected override void Awake(MapDouyinLiveGiftComponent self)
            {
                Log.Info($"创建抖音直播礼物任务组件...");
            }
        }

        public class MapDouyinLiveGiftComponentDestroySystem : DestroySystem<MapDouyinLiveGiftComponent>
        {
            protected override void Destroy(MapDouyinLiveGiftComponent self)
            {
                Log.Info($"销毁抖音直播礼物任务组件");
                // StopTask is sent whatever Status holds, even when no start request ever
                // succeeded.
                self.StopTask();
            }
        }

        public class MapDouyinLiveGiftComponentUpdateSystem : UpdateSystem<MapDouyinLiveGiftComponent>
        {
            protected override void Update(MapDouyinLiveGiftComponent self)
            {
                var player = self.GetParent<Map>().Player;
                var tokenIsNull = player.GetComponent<PlayerDataComponent>().Data.TokenIsNull;
                if (tokenIsNull)
                {
                    return;
                }
                // Status 3 ends polling: nothing in this file moves Status away from 3, so once a
                // poll returns 3 every later Update returns here.
                if (self.Status == 3)
                {
                    return;
                }
                Log.Debug($"检查抖音直播礼物任务状态...Status={self.Status}");
                // The poll result replaces Status before the switch, so a failed poll (-1)
                // overwrites the previous code. Trace: a poll returns 2, StartTask posts, the next
                // Update polls again, and if that reply is 3 polling stops.
                self.Status = self.CheckTaskStatus();
                switch (self.Status)
                {
                    case -1:
                        Log.Debug($"检查抖音直播礼物任务状态 - 抖音接口请求出错");
                        break;
                    case 1:
                        Log.Debug($"检查抖音直播礼物任务状态 - 任务已经被删除，可能是因为主播取消挂载/已关播");
                        break;
                    case 2:
                        Log.Debug($"检查抖音直播礼物任务状态 - 任务启动...");
                        // StartTask's outcome is not checked; if the start failed, the next poll
                        // can return 2 again and another start is posted.
                        self.StartTask();
                        break;
                    case 3:
                        break;
                }
            }
        }
    }
}
