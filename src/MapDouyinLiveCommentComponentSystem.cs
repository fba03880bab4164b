/*
 * Keeps a live-comment push task for the map's room in step with a remote live-data task API. The
 * awake system only logs. While the player's token flag is unset, the update system polls
 * CheckTaskStatus, stores the returned code in Status, calls StartTask when the code is 2 and
 * stops polling once Status is 3. The destroy system calls StopTask. All three request helpers
 * send the same access-token header with roomid, appid and msg_type fields, and each zeroes the
 * scene's AccessTokenTime on error 40004.
 */
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace ET.Server
{
    [FriendOf(typeof(MapDouyinLiveCommentComponent))]
    public static class MapDouyinLiveCommentComponentSystem
    {
        // 监听评论·任务-启动
        public class MapDouyinLiveCommentEventComponentAwakeSystem : AwakeSystem<MapDouyinLiveCommentComponent>
        {
            protected override void Awake(MapDouyinLiveCommentComponent self)
            {
                Log.Info("创建抖音直播评论任务组件...");
            }
        }

        // 监听评论·任务-销毁
        public class MapDouyinLiveCommentEventComponentDestroySystem : DestroySystem<MapDouyinLiveCommentComponent>
        {
            protected override void Destroy(MapDouyinLiveCommentComponent self)
            {
                Log.Info("销毁抖音直播评论任务组件"); 
                // The stop request runs inline during destroy; an empty response or error code is
                // only logged, so the component is destroyed whether or not the remote task
                // stopped.
                StopTask(self);
            }
        }

        //更新
        public class MapDouyinLiveCommentEventComponentUpdateSystem : UpdateSystem<MapDouyinLiveCommentComponent>
        {
            protected override void Update(MapDouyinLiveCommentComponent self)
            {
                //评论推送
                WNPlayer wnPlayer = self.GetParent<Map>().Player;
                // When the token flag is set the update does nothing, so no status request is sent
                // for that player.
                bool tokenIsNull = wnPlayer.GetComponent<PlayerDataComponent>().Data.TokenIsNull;
                if (tokenIsNull)
                {
                    //玩家token不存在 直接退出抖音评论监听
                }
                else
                {
                    //已停止
                    if (self.Status == 3)
                    {
                        // Status 3 is the code the check returns for a running task, so every
                        // later update returns here and no further status request is sent while
                        // Status stays 3.
                        return;
                    }

                    Log.Debug($"检查抖音直播评论任务状态...Status={self.Status}");
                    // The status request runs synchronously on each update until then, and its
                    // result overwrites Status, including -1 on failure, so the next update simply
                    // retries.
                    self.Status = CheckTaskStatus(self);
                    switch (self.Status)
                    {
                        //请求失败
                        case -1:
                            Log.Debug($"检查抖音直播评论任务状态 - 抖音接口请求出错");
                            break;
                        //任务已经被删除，可能是因为主播取消挂载/已关播
                        case 1:
                            // Code 1 is only logged; because Status is not 3 the next update
                            // checks again, and the task restarts only if a later check reports 2.
                            Log.Debug($"检查抖音直播评论任务状态 - 任务已经被删除，可能是因为主播取消挂载/已关播");
                            break;
                        //任务未检测到启动-启动任务
                        case 2:
                            Log.Debug($"检查抖音直播点赞任务状态 - 任务启动...");
                            // StartTask does not change Status; the next update's check moves it
                            // to 3 once the remote side reports the task running.
                            StartTask(self);
                            break;
                        //任务运行中
                        case 3:
                            break;

                    }
                }
            }
        }

        
        /// <summary>
        /// Posts the start request for the room's comment push and, when err_no is 0, keeps
        /// data.logid and data.task_id on the component; an empty response or nonzero err_no
        /// returns without touching LogId or TaskId.
        /// </summary>
        private static void StartTask(this MapDouyinLiveCommentComponent self)
        {
            //启动评论推送任务
            Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
            string accessToken = MapSystem.GetDouyinAccessToken(self.GetParent<Map>());
            dicHeaders.Add("access-token", accessToken);
            JObject jObjectData = new JObject();
            jObjectData.Add("roomid", self.GetParent<Map>().RoomId.ToString());
            jObjectData.Add("appid", "YOUR_DOUYIN_APP_ID");
            jObjectData.Add("msg_type", "live_comment");
            string result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/start", dicHeaders, jObjectData);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"启动评论推送任务 - StartTaskUrl 请求失败...返回为null");
                return;
            }
            JObject jObject = JObject.Parse(result);
            //返回码
            int errCode = Convert.ToInt32(jObject.SelectToken("err_no"));
            if (errCode != 0)
            {
                if (errCode == 40004)
                {
                    Log.Debug($"启动评论推送任务 - StartTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    // Zeroes AccessTokenTime on the domain scene's GameDouyinComponent; per the
                    // log text the token is then refreshed within a second, and the next update's
                    // check retries with it.
                    self.GetParent<Map>().DomainScene().GetComponent<GameDouyinComponent>().AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"启动评论推送任务 - StartTaskUrl 请求成功...返回错误:{errCode}");
                }
                return;
            }
            self.LogId = Convert.ToInt64(jObject.SelectToken("data").SelectToken("logid"));
            self.TaskId = Convert.ToInt64(jObject.SelectToken("data").SelectToken("task_id"));
        }

        
        /// <summary>
        /// Uses the same body as StartTask against the stop endpoint; on success only LogId is
        /// updated and TaskId keeps its value.
        /// </summary>
        private static void StopTask(this MapDouyinLiveCommentComponent self)
        {
            //停止评论推送任务
            Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
            string accessToken = MapSystem.GetDouyinAccessToken(self.GetParent<Map>());
            dicHeaders.Add("access-token", accessToken);
            JObject jObjectData = new JObject();
            jObjectData.Add("roomid", self.GetParent<Map>().RoomId.ToString());
            jObjectData.Add("appid", "YOUR_DOUYIN_APP_ID");
            jObjectData.Add("msg_type", "live_comment");
            string result = HttpHelper.PostRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/stop", dicHeaders, jObjectData);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"停止评论推送任务 - StopTaskUrl 请求失败...返回为null");
                return;
            }
            JObject jObject = JObject.Parse(result);
            //返回码
            int errCode = Convert.ToInt32(jObject.SelectToken("err_no"));
            if (errCode != 0)
            {
                if (errCode == 40004)
                {
                    Log.Debug($"停止评论推送任务 - StopTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    self.GetParent<Map>().DomainScene().GetComponent<GameDouyinComponent>().AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"停止评论推送任务 - StopTaskUrl 请求成功...返回错误:{errCode}");
                }
                return;
            }
            self.LogId = Convert.ToInt64(jObject.SelectToken("data").SelectToken("logid"));
        }

        /// <summary>
        /// Sends the same fields as query parameters in a GET and returns data.status on success,
        /// or -1 when the response is empty or err_no is nonzero, after the same 40004 handling as
        /// start and stop; Update stores the result directly in Status.
        /// </summary>
        private static int CheckTaskStatus(this MapDouyinLiveCommentComponent self)
        {
            //检查任务状态
            Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
            string accessToken = MapSystem.GetDouyinAccessToken(self.GetParent<Map>());
            dicHeaders.Add("access-token", accessToken);
            Dictionary<string, string> dicQuery = new Dictionary<string, string>();
            dicQuery.Add("roomid", self.GetParent<Map>().RoomId.ToString());
            dicQuery.Add("appid", "YOUR_DOUYIN_APP_ID");
            dicQuery.Add("msg_type", "live_comment");
            string result = HttpHelper.GetRequestByDouyin("https://webcast.bytedance.com/api/live_data/task/get", dicHeaders, dicQuery);
            if (string.IsNullOrEmpty(result))
            {
                Log.Error($"检查评论推送任务状态 - CheckTaskUrl 请求失败...返回为null");
                return -1;
            }
            JObject jObject = JObject.Parse(result);
            //返回码
            int errCode = Convert.ToInt32(jObject.SelectToken("err_no"));
            if (errCode != 0)
            {
                if (errCode == 40004)
                {
                    Log.Debug($"检查评论推送任务状态 - CheckTaskUrl 请求成功 - 40004 容错处理:AccessToken不合法，下一秒重新刷新");
                    self.GetParent<Map>().DomainScene().GetComponent<GameDouyinComponent>().AccessTokenTime = 0;
                }
                else
                {
                    Log.Error($"检查评论推送任务状态 - CheckTaskUrl 请求成功...返回错误:{errCode}");
                }
                //检查任务状态请求失败
                return -1;
            }
            // LogId is refreshed by each successful request of any of the three kinds, so it holds
            // the log id of the one that last succeeded.
            self.LogId = Convert.ToInt64(jObject.SelectToken("data").SelectToken("logid"));
            //返回码
            return Convert.ToInt32(jObject.SelectToken("data").SelectToken("status"));
        }
    }
}
