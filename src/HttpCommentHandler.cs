/*
 * Receives live-room push callbacks on the "/tk" route, checks that they are genuine, and forwards
 * each pushed comment, gift or like to one game scene. Handle reads the request headers and the
 * body, rebuilds the signed header set, and compares the signature computed by
 * HttpHelper.Signature with the x-signature header. Only after that match does it parse the room
 * id and choose LiveComment, LiveGift or LiveLike from x-msg-type. Each of those parses the body
 * as a JSON array and sends one actor message per entry to the scene whose Id is 10001. Each then
 * writes the HTTP reply itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ET.Server
{
    /// <summary>
    /// 抖音开发平台推送数据
    /// </summary>
    [HttpHandler(SceneType.Http, "/tk")]
    public class HttpCommentHandler : IHttpHandler
    {
        /// <summary>
        /// Checks run in a fixed order: the two required headers, then a non-empty body, then the
        /// signature, then dispatch. Each early return only logs, and this method writes no HTTP
        /// reply on those paths.
        /// </summary>
        public async ETTask Handle(Entity domain, HttpListenerContext context)
        {
            // Only x-roomid and x-msg-type must be present. The nonce, timestamp and signature
            // headers may be null here.
            string? xNonceStr = context.Request.Headers["x-nonce-str"];
            string? xTimeStamp = context.Request.Headers["x-timestamp"];
            string? xSignature = context.Request.Headers["x-signature"];
            string? xRoomid = context.Request.Headers["x-roomid"];
            string? xMsgType = context.Request.Headers["x-msg-type"];

            if (string.IsNullOrEmpty(xRoomid))
            {
                Log.Error($"抖音推送数据http回调 找不到请求头:x-roomid");
                return;
            }

            if (string.IsNullOrEmpty(xMsgType))
            {
                Log.Error($"抖音推送数据http回调 找不到请求头:x-msg-type");
                return;
            }

            string body = await HttpHelper.GetBodyParameter(context);
            if (string.IsNullOrEmpty(body))
            {
                Log.Error($"抖音推送数据http回调 body为空");
                return;
            }

            // Holds the four headers that are signed together with the body. x-signature is left
            // out because it is the value being verified.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("x-nonce-str", xNonceStr);
            // The timestamp is normalised before signing. A missing header becomes "0", and
            // "1607153033" round-trips to "1607153033". A value with leading zeros such as "0012"
            // is signed as "12".
            dict.Add("x-timestamp", (string.IsNullOrEmpty(xTimeStamp) ? 0 : long.Parse(xTimeStamp)).ToString());
            dict.Add("x-roomid", xRoomid);
            dict.Add("x-msg-type", xMsgType);

            string? res = HttpHelper.Signature(dict, body, "YOUR_DOUYIN_SECRET");
            // Plain ordinal string comparison. A request with no x-signature header has a null
            // value here, which never equals a non-null computed signature.
            if (xSignature != res)
            {
                Log.Warning($"抖音推送数据http回调 验签数据不合法 xsignature={xSignature}, res={res}");
                return;
            }

            // The room id is parsed only after the signature has matched. The same value is passed
            // to every entry of the body.
            long roomId = long.Parse(xRoomid);
            // The handlers are async void and are not awaited, so each one writes its own reply.
            // Any other message type falls through, and this handler writes no reply for it.
            switch (xMsgType)
            {
                case "live_comment":
                {
                    Log.Debug("收到抖音推送http回调 评论回调...");
                    LiveComment(domain, context, body, roomId);
                    break;
                }
                case "live_gift":
                {
                    Log.Debug("收到抖音推送http回调 刷礼物回调...");
                    LiveGift(domain, context, body, roomId);
                    break;
                }
                case "live_like":
                {
                    Log.Debug("收到抖音推送http回调 点赞回调...");
                    LiveLike(domain, context, body, roomId);
                    break;
                }
                default:
                    break;
            }

            await ETTask.CompletedTask;
        }

        /// <summary>
        /// 评论回调
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="context"></param>
        /// <param name="bodyStr"></param>
        /// <param name="roomId"></param>
        static async void LiveComment(Entity domain, HttpListenerContext context, string bodyStr, long roomId)
        {
            // Starts as a default (success) response. The same object is sent either on the first
            // invalid entry or once after the loop.
            HttpDouyinApiCallbackResponse response = new HttpDouyinApiCallbackResponse();

            //[{
            //  "msg_id":"7062951363457169159",
            //  "sec_openid":" ",
            //  "content":"测试文本",
            //  "avatar_url":"https://p.qlogo.cn/gh/experiencerpm/100/100",
            //  "nickname":"mock昵称",
            //  "timestamp":1607153033
            //}]
            Log.Debug("收到抖音推送评论消息 LiveComment");
            // The body is a JSON array of comments, processed in order. The first invalid entry
            // replies with ERR_Param and skips all later entries.
            JArray jArray = JArray.Parse(bodyStr);
            foreach (var token in jArray)
            {
                // Every element of the array must be a JSON object for this cast to succeed.
                JObject jsonObj = (JObject)token;
                string msgId = (string)jsonObj["msg_id"];
                //抖音房间opernId
                string openId = (string)jsonObj["sec_openid"];
                string content = (string)jsonObj["content"];
                string avatarUrl = (string)jsonObj["avatar_url"];
                string nickName = (string)jsonObj["nickname"];
                long timestamp = (long)jsonObj["timestamp"];
                Log.Debug($"body参数: openid={openId}, roomId={roomId}, content={content}");
                // Because roomId is the same for all entries, roomId <= 0 fails on the first entry
                // and nothing is forwarded. An empty sec_openid fails at that entry, after earlier
                // entries have already been sent to the game scene.
                if (string.IsNullOrEmpty(openId) || roomId <= 0)
                {
                    response.Error = ErrorCore.ERR_Param;
                    response.Message = "参数错误";
                    // Returning here keeps the reply after the loop from being written a second
                    // time.
                    HttpHelper.Response(context, response);
                    return;
                }

                // The scene list is fetched again for every entry in the array.
                List<StartSceneConfig> gates = RealmGateAddressHelper.GetAllGame(1);
                // Only a scene with Id 10001 is used, and the break sends to the first match
                // alone. If none matches, the entry is dropped and the reply is still success.
                foreach (StartSceneConfig startSceneConfig in gates.Where(config => config is { Id: 10001 }))
                {
                    // The comment text is trimmed before forwarding, so " 666 " arrives as "666".
                    MessageHelper.SendActor(startSceneConfig.InstanceId, new R2G_LiveComment()
                    {
                        OpenId = openId, RoomId = roomId, Content = content.Trim(), NickName = nickName, Url = avatarUrl
                    });
                    break;
                }
            }

            // An empty array reaches here directly, so the reply is success with nothing
            // forwarded.
            HttpHelper.Response(context, response);
            await ETTask.CompletedTask;
        }

        /// <summary>
        /// 刷礼物回调
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="context"></param>
        /// <param name="bodyStr"></param>
        /// <param name="roomId"></param>
        static async void LiveGift(Entity domain, HttpListenerContext context, string bodyStr, long roomId)
        {
            HttpDouyinApiCallbackResponse response = new HttpDouyinApiCallbackResponse();
            //[{
            //  "msg_id":"7062951363457169159",
            //  "sec_openid":" ",
            //  "sec_gift_id":"子组件说明中定义的gift的scopeId，不是字符串",
            //  "content":"测试文本",
            //  "gift_num":3,
            //  "gift_value":9,
            //  "avatar_url":"https://p.qlogo.cn/gh/experiencerpm/100/100",
            //  "nickname":"mock昵称",
            //  "timestamp":1607153033
            //}]
            Log.Debug("收到抖音推送礼物消息 LiveGift");
            // The body is a JSON array of gift entries, handled like comments. The first invalid
            // entry replies with ERR_Param and stops the loop.
            JArray jArray = JArray.Parse(bodyStr);
            foreach (var token in jArray)
            {
                JObject jsonObj = (JObject)token;
                string msgId = (string)jsonObj["msg_id"];
                //抖音房间opernId
                string openId = (string)jsonObj["sec_openid"];
                // The gift id is read as a string and forwarded unchanged as GiftId.
                string secGiftId = (string)jsonObj["sec_gift_id"];
                long giftNum = (long)jsonObj["gift_num"];
                long giftValue = (long)jsonObj["gift_value"];
                string avatarUrl = (string)jsonObj["avatar_url"];
                string nickName = (string)jsonObj["nickname"];
                long timestamp = (long)jsonObj["timestamp"];
                Log.Debug(
                    $"body参数: openid={openId}, roomId={roomId}, secGiftId={secGiftId}, giftNum={giftNum}, giftValue={giftValue}");
                // Only the open id and the room id are checked. A gift_num or gift_value of 0 or
                // less is still forwarded.
                if (string.IsNullOrEmpty(openId) || roomId <= 0)
                {
                    response.Error = ErrorCore.ERR_Param;
                    response.Message = "参数错误";
                    HttpHelper.Response(context, response);
                    return;
                }

                List<StartSceneConfig> gates = RealmGateAddressHelper.GetAllGame(1);
                foreach (StartSceneConfig startSceneConfig in gates.Where(config => config is { Id: 10001 }))
                {
                    // Gift count and value go out as read from the entry. The comment text is not
                    // part of this message.
                    MessageHelper.SendActor(startSceneConfig.InstanceId, new R2G_LiveGift()
                    {
                        OpenId = openId,
                        RoomId = roomId,
                        NickName = nickName,
                        Url = avatarUrl,
                        GiftId = secGiftId,
                        GiftNum = giftNum,
                        GiftValue = giftValue
                    });
                    break;
                }
            }

            HttpHelper.Response(context, response);
            await ETTask.CompletedTask;
        }

        /// <summary>
        /// 点赞回调
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="context"></param>
        /// <param name="bodyStr"></param>
        /// <param name="roomId"></param>
        static async void LiveLike(Entity domain, HttpListenerContext context, string bodyStr, long roomId)
        {
            HttpDouyinApiCallbackResponse response = new HttpDouyinApiCallbackResponse();
            //[{
            //  "msg_id":"7062951363457169159",
            //  "sec_openid":" ",
            //  "like_num":10,
            //  "avatar_url":"https://p.qlogo.cn/gh/experiencerpm/100/100",
            //  "nickname":"mock昵称",
            //  "timestamp":1607153033
            //}]
            Log.Debug("收到抖音推送点赞消息 LiveLike");
            // Uses the same array-of-entries flow as the comment and gift handlers.
            JArray jArray = JArray.Parse(bodyStr);
            foreach (var token in jArray)
            {
                JObject jsonObj = (JObject)token;
                string? msgId = (string)jsonObj["msg_id"];
                string openId = (string)jsonObj["sec_openid"];
                long likes = (long)jsonObj["like_num"];
                string avatarUrl = (string)jsonObj["avatar_url"];
                string nickName = (string)jsonObj["nickname"];
                long timestamp = (long)jsonObj["timestamp"];

                Log.Debug($"body参数: openid={openId}, roomId={roomId}, likes={likes}");
                // Unlike the other two handlers, this also rejects negative like counts. A
                // like_num of -1 replies ERR_Param, while 0 is accepted and forwarded.
                if (string.IsNullOrEmpty(openId) || roomId <= 0 || likes < 0)
                {
                    response.Error = ErrorCore.ERR_Param;
                    response.Message = "参数错误";
                    HttpHelper.Response(context, response);
                    return;
                }

                List<StartSceneConfig> gates = RealmGateAddressHelper.GetAllGame(1);
                foreach (StartSceneConfig startSceneConfig in gates.Where(config => config is { Id: 10001 }))
                {
                    // Sends the like count to the first scene with Id 10001 only.
                    MessageHelper.SendActor(startSceneConfig.InstanceId, new R2G_LiveLike()
                    {
                        OpenId = openId, RoomId = roomId, NickName = nickName, Url = avatarUrl, Likes = likes
                    });
                    break;
                }
            }

            HttpHelper.Response(context, response);
            await ETTask.CompletedTask;
        }
    }
}
