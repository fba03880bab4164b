/*
 * Runs the live_like push task for the parent Map's room through the same cycle as the gift task,
 * differing only in the msg_type it sends and the log text. The Update system polls the remote
 * task state while the player's token is present, stores it in Status and posts a start when the
 * state is 2, and stops polling once the state is 3. The Destroy system posts a stop. Every
 * request reads the access token anew, and a 40004 reply zeroes AccessTokenTime on the scene's
 * GameDouyinComponent.
 */
using System;
using System.Collections.Generic;
using Model;
using Newtonsoft.Json.Linq;
using Struct;

namespace ET.Server
{
    [FriendOf(typeof (MapDouyinLiveLikeComponent))]
    public static class MapDouyinLiveLikeComponentSystem
    {
        /// <summary>
        /// On success it stores data.logid and data.task_id; an empty reply or a non-zero err_no
        /// leaves both fields as they were.
        /// </summary>
        private static void StartTask(this MapDouyinLiveLikeComponent self)
        {
            var header = new Dictionary<string, string>();
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            // Start and stop send their fields as a JSON body; CheckTaskStatus sends the same
            // three fields as a string dictionary to a GET request. roomid goes out as a string in
            // all three.
            var param = new JObject();
            param.Add("roomid",self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type","live_like");
            var result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/start",header,param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"启动点赞推送任务 - StartTaskUrl 请求失败...返回为null");
            }
            else
            {
                // A reply that is not valid JSON makes JObject.Parse throw, and nothing in this
                // method catches it, so the exception reaches the calling Update or Destroy
                // system.
                var jsonInfo = JObject.Parse(result);
                var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
                if (errorCode != 0)
                {
                    if (errorCode == 40004)
                    {
                        Log.Debug($"启动点赞推送任务 - StartTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                        var scene = self.GetParent<Map>().DomainScene();
                        GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                        gameDouyinComponent.AccessTokenTime = 0;
                    }
                    else
                    {
                        Log.Error($"启动点赞推送任务 - StartTaskUrl 请求成功...返回错误:{errorCode}");
                    }
                }
                else
                {
                    // Both ids come from the data object, so a success reply without data would
                    // throw at the chained SelectToken.
                    self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
                    self.TaskId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("task_id"));
                }
            }
        }
        
        /// <summary>
        /// Posts to the stop endpoint with the same fields as the start. Only LogId changes on
        /// success; TaskId stays as set by the last successful start.
        /// </summary>
        private static void StopTask(this MapDouyinLiveLikeComponent self)
        {
            var header = new Dictionary<string, string>();
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            var param = new JObject();
            param.Add("roomid",self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type","live_like");
            var result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/stop",header,param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"停止点赞推送任务 - StopTaskUrl 请求失败...返回为null");
            }
            else
            {
                var jsonInfo = JObject.Parse(result);
                var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
                if (errorCode != 0)
                {
                    if (errorCode == 40004)
                    {
                        Log.Debug($"停止点赞推送任务 - StopTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                        var scene = self.GetParent<Map>().DomainScene();
                        GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                        gameDouyinComponent.AccessTokenTime = 0;
                    }
                    else
                    {
                        Log.Error($"停止点赞推送任务 - StopTaskUrl 请求成功...返回错误:{errorCode}");
                    }
                }
                else
                {
                    self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
                }
            }
        }

        /// <summary>
        /// Returns data.status from a successful GET, or -1 for an empty reply or any non-zero
        /// err_no. Update logs -1 as a request error and polls again on the next call, so -1 never
        /// ends polling.
        /// </summary>
        private static int CheckTaskStatus(this MapDouyinLiveLikeComponent self)
        {
            var header = new Dictionary<string, string>();
            header.Add("access-token",MapSystem.GetDouyinAccessToken(self.GetParent<Map>()));
            var param = new Dictionary<string, string>();
            param.Add("roomid", self.GetParent<Map>().RoomId.ToString());
            param.Add("appid", "YOUR_DOUYIN_APP_ID");
            param.Add("msg_type", "live_like");
            var result = HttpHelper.GetRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/get", header, param);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"检查点赞推送任务状态 - CheckTaskUrl 请求失败...返回为null");
                return -1;
            }

            var jsonInfo = JObject.Parse(result);
            var errorCode = Convert.ToInt32(jsonInfo.SelectToken("err_no"));
            if (errorCode != 0)
            {
                if (errorCode == 40004)
                {
                    Log.Debug($"检查点赞推送任务状态 - CheckTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    var scene = self.GetParent<Map>().DomainScene();
                    GameDouyinComponent gameDouyinComponent = scene.GetComponent<GameDouyinComponent>();
                    gameDouyinComponent.AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"检查点赞推送任务状态 - CheckTaskUrl 请求成功...返回错误:{errorCode}");
                }
                return -1;
            }
            // LogId is overwritten on every successful poll, not only on start and stop.
            self.LogId = Convert.ToInt64(jsonInfo.SelectToken("data").SelectToken("logid"));
            return Convert.ToInt32(jsonInfo.SelectToken("data").SelectToken("status"));
        }

        public class MapDouyinLiveLikeComponentAwakeSystem : AwakeSystem<MapDouyinLiveLikeComponent>
        {
            protected override void Awake(MapDouyinLiveLikeComponent self)
            {
                // Creation only logs; the first request goes out on the first Update that finds
                // the player's token present.
                Log.Info($"创建抖音直播点赞任务组件...");
            }
        }

        public class MapDouyinLiveLikeComponentDestroySystem : DestroySystem<MapDouyinLiveLikeComponent>
        {
            protected override void Destroy(MapDouyinLiveLikeComponent self)
            {
                Log.Info($"销毁抖音直播点赞任务组件");
                // The stop request goes out regardless of Status.
                self.StopTask();
            }
        }

        public class MapDouyinLiveLikeComponentUpdateSystem : UpdateSystem<MapDouyinLiveLikeComponent>
        {
            protected override void Update(MapDouyinLiveLikeComponent self)
            {
                var player = self.GetParent<Map>().Player;
                // While the player's data marks the token as null, no request is sent and Status
                // is left unchanged. This reads Map.Player, so it needs the map's player and its
                // PlayerDataComponent.
                var tokenIsNull = player.GetComponent<PlayerDataComponent>().Data.TokenIsNull;
                if (tokenIsNull)
                {
                    return;
                }
                // Once a poll has returned 3, this early return skips every later request, since
                // nothing here sets Status back.
                if (self.Status == 3)
                {
                    return;
                }
                Log.Debug($"检查抖音直播点赞任务状态...Status={self.Status}");
                // Status is replaced by the poll result before the switch, so a -1 overwrites
                // whatever code was stored.
                self.Status = self.CheckTaskStatus();
                switch (self.Status)
                {
                    case -1:
                        Log.Debug($"检查抖音直播点赞任务状态 - 抖音接口请求出错");
                        break;
                    case 1:
                        Log.Debug($"检查抖音直播点赞任务状态 - 任务已经被删除，可能是因为主播取消挂载/已关播");
                        break;
                    case 2:
                        Log.Debug($"检查抖音直播点赞任务状态 - 任务启动...");
                        // StartTask is not checked here; the next poll shows whether the task is
                        // now running.
                        self.StartTask();
                        break;
                    case 3:
                        break;
                }
            }
        }
    }
}
