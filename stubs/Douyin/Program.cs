// Stand-in for the Douyin live-stream platform web API (token, room info, top gift, live data tasks).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

class Room
{
    public long Id;
    public string Token;
    public int Index;
    public ConcurrentDictionary<string, int> Tasks = new ConcurrentDictionary<string, int>();
}

static class Program
{
    const string AppId = "YOUR_APP_ID", AppSecret = "YOUR_APP_SECRET", TaskAppId = "YOUR_DOUYIN_APP_ID";
    static readonly string[] MsgTypes = { "live_comment", "live_gift", "live_like" };
    static readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
    static readonly ConcurrentDictionary<string, Room> roomsByToken = new ConcurrentDictionary<string, Room>();
    static readonly ConcurrentDictionary<long, Room> roomsById = new ConcurrentDictionary<long, Room>();
    static readonly object roomLock = new object();
    static readonly object outLock = new object();
    static HashSet<string> roomTokens = new HashSet<string>();
    static long nextRoomId = 7000000001, nextLogId = 1000, nextTaskId = 500000;
    static int expires = 7200, roomCount;

    static void Main(string[] args)
    {
        int port = 30500;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--expires": expires = int.Parse(args[++i]); break;
                case "--rooms": roomTokens = new HashSet<string>(args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
            }
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Print($"listening on {port}");
        while (true)
        {
            var ctx = listener.GetContext();
            Task.Run(() => Handle(ctx));
        }
    }

    static void Print(string line)
    {
        lock (outLock)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        string path = req.Url.AbsolutePath;
        Print($"{req.HttpMethod} {path} {(req.HttpMethod == "GET" ? req.Url.Query.TrimStart('?') : body).Replace("\r", "").Replace("\n", " ")}");
        JObject res = null;
        try
        {
            JObject b = req.HttpMethod == "POST" && body.Length > 0 ? JObject.Parse(body) : new JObject();
            res = (req.HttpMethod, path) switch
            {
                ("POST", "/api/apps/v2/token") => Token(b),
                ("POST", "/api/webcastmate/info") => Info(req.Headers["X-Token"], b),
                ("POST", "/api/gift/top_gift") => TopGift(req.Headers["x-token"], b),
                ("POST", "/api/live_data/task/start") => LiveTask(req.Headers["access-token"], (string)b["roomid"], (string)b["appid"], (string)b["msg_type"], 3),
                ("POST", "/api/live_data/task/stop") => LiveTask(req.Headers["access-token"], (string)b["roomid"], (string)b["appid"], (string)b["msg_type"], 2),
                ("GET", "/api/live_data/task/get") => LiveTask(req.Headers["access-token"], req.QueryString["roomid"], req.QueryString["appid"], req.QueryString["msg_type"], 0),
                _ => null,
            };
        }
        catch (Exception e)
        {
            res = new JObject { ["err_no"] = 40000, ["err_msg"] = "bad request: " + e.Message, ["errcode"] = 40000, ["errmsg"] = "bad request" };
        }
        ctx.Response.StatusCode = res == null ? 404 : 200;
        byte[] data = Encoding.UTF8.GetBytes(res == null ? "{\"error\":\"not found\"}" : res.ToString(Newtonsoft.Json.Formatting.None));
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
    }

    // A token is still taken for one second past its expiry, as the caller counts expires_in from when it got the answer.
    static bool ValidToken(string t)
    {
        return t != null && tokens.TryGetValue(t, out DateTime exp) && exp.AddSeconds(1) > DateTime.UtcNow;
    }

    static JObject Token(JObject b)
    {
        if ((string)b["appid"] != AppId || (string)b["secret"] != AppSecret || (string)b["grant_type"] != "client_credential")
        {
            return new JObject { ["err_no"] = 40001, ["err_tips"] = "invalid appid, secret or grant_type" };
        }
        string t = Guid.NewGuid().ToString("N");
        tokens[t] = DateTime.UtcNow.AddSeconds(expires);
        return new JObject { ["err_no"] = 0, ["err_tips"] = "success", ["data"] = new JObject { ["access_token"] = t, ["expires_in"] = expires } };
    }

    static JObject Err(int code, string msg)
    {
        return new JObject { ["errcode"] = code, ["errmsg"] = msg };
    }

    static JObject Info(string access, JObject b)
    {
        if (!ValidToken(access))
        {
            return Err(40004, "access token invalid or expired");
        }
        string t = (string)b["token"];
        if (t == null || !roomTokens.Contains(t))
        {
            return Err(40007, "unknown room token");
        }
        Room r;
        lock (roomLock)
        {
            if (!roomsByToken.TryGetValue(t, out r))
            {
                r = new Room { Id = nextRoomId++, Token = t, Index = ++roomCount };
                roomsById[r.Id] = r;
                roomsByToken[t] = r;
            }
        }
        var info = new JObject
        {
            ["room_id"] = r.Id,
            ["anchor_open_id"] = $"open-{r.Token}",
            ["avatar_url"] = $"http://127.0.0.1/avatar/{r.Index}.png",
            ["nick_name"] = $"anchor-{r.Index}",
        };
        return new JObject { ["errcode"] = 0, ["errmsg"] = "", ["data"] = new JObject { ["info"] = info } };
    }

    static Room FindRoom(string id)
    {
        return long.TryParse(id, out long n) && roomsById.TryGetValue(n, out Room r) ? r : null;
    }

    static JObject TopGift(string access, JObject b)
    {
        if (!ValidToken(access))
        {
            return Err(40004, "access token invalid or expired");
        }
        if ((string)b["app_id"] != AppId)
        {
            return Err(40001, "invalid app_id");
        }
        if (FindRoom((string)b["room_id"]) == null)
        {
            return Err(40002, "unknown room");
        }
        var ids = b["sec_gift_id_list"] as JArray ?? new JArray();
        return new JObject { ["errcode"] = 0, ["errmsg"] = "", ["data"] = new JObject { ["success_top_gift_id_list"] = ids } };
    }

    // newStatus: 3 start, 2 stop, 0 query.
    static JObject LiveTask(string access, string roomId, string appId, string msgType, int newStatus)
    {
        JObject Fail(int code, string msg) => new JObject { ["err_no"] = code, ["err_msg"] = msg };
        if (!ValidToken(access))
        {
            return Fail(40004, "access token invalid or expired");
        }
        if (appId != TaskAppId)
        {
            return Fail(40001, "invalid appid");
        }
        if (!MsgTypes.Contains(msgType))
        {
            return Fail(40003, "invalid msg_type");
        }
        Room r = FindRoom(roomId);
        var data = new JObject { ["logid"] = Interlocked.Increment(ref nextLogId) };
        if (newStatus == 0)
        {
            data["status"] = r == null ? 1 : r.Tasks.GetValueOrDefault(msgType, 2);
        }
        else if (r == null)
        {
            return Fail(40002, "unknown room");
        }
        else
        {
            r.Tasks[msgType] = newStatus;
            if (newStatus == 3)
            {
                data["task_id"] = Interlocked.Increment(ref nextTaskId);
            }
        }
        return new JObject { ["err_no"] = 0, ["err_msg"] = "", ["data"] = data };
    }
}
