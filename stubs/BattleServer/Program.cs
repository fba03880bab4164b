// Stand-in for the separate battle server: serves the zone and Xmds managers over the Ice stand-in.
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Zone
{
    public readonly Dictionary<string, string> Players = new();
    public readonly Dictionary<int, JToken> Units = new();
}

// Shared state and call printing for both managers; every method locks Gate.
abstract class Servant : Ice.ObjectImpl
{
    public static readonly object Gate = new();
    protected static readonly Dictionary<string, Zone> Zones = new();
    public static readonly Dictionary<string, BattleIce.ZoneManagerCallbackPrx> Callbacks = new();

    public static void Print(string line)
    {
        lock (Console.Out)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    protected static void Log(object[] args, [CallerMemberName] string op = "") => Print(op + " " + JsonConvert.SerializeObject(args));

    protected static Zone Find(string instanceId) =>
        Zones.TryGetValue(instanceId, out var z) ? z : throw new InvalidOperationException("unknown zone " + instanceId);

    /// <summary>
    /// Answers true for every type id, whereas Ice's own ObjectImpl.ice_isA is true only for the
    /// type ids the servant implements, so a checked cast to either manager's proxy type succeeds
    /// here.
    /// </summary>
    public override bool ice_isA(string s, Ice.Current current = null)
    {
        Log([s]);
        return true;
    }
}

class ZoneManager : Servant
{
    public int setCallback(Ice.Identity ident, string uuid, Ice.Current current)
    {
        Log([ident, uuid]);
        var prx = BattleIce.ZoneManagerCallbackPrxHelper.uncheckedCast(current.con.createProxy(ident));
        prx.ice_invocationTimeout(15000);
        lock (Gate)
            Callbacks[ident.ToString()] = prx;
        return 0;
    }

    public string registerGameServer(int serverId, int crossServerId)
    {
        Log([serverId, crossServerId]);
        return "battle-stand-in 1.0";
    }

    public int createZoneRequest(string playerId, string gameServerId, int areaTemplateId, string instanceId, bool forceCreate, string data)
    {
        Log([playerId, gameServerId, areaTemplateId, instanceId, forceCreate, data]);
        lock (Gate)
            if (forceCreate || !Zones.ContainsKey(instanceId))
                Zones[instanceId] = new Zone();
        return 0;
    }

    public void playerEnterRequest(string playerId, string instanceId, string data)
    {
        Log([playerId, instanceId, data]);
        lock (Gate)
            Find(instanceId).Players[playerId] = data;
    }

    public void playerLeaveRequest(string playerId, string instanceId, bool keepObject)
    {
        Log([playerId, instanceId, keepObject]);
        lock (Gate)
            Find(instanceId).Players.Remove(playerId);
    }

    public void destroyZoneRequest(string instanceId)
    {
        Log([instanceId]);
        lock (Gate)
        {
            Find(instanceId);
            Zones.Remove(instanceId);
        }
    }
}

class XmdsManager : Servant
{
    private static int nextObjectId = 1000;

    public int refreshPlayerPKMode(string playerId, bool isLook, int mode)
    {
        Log([playerId, isLook, mode]);
        return 0;
    }

    // Position and hp/mp come from the tempData object of the player's enter data.
    public string getPlayerData(string playerId, bool changeArea)
    {
        Log([playerId, changeArea]);
        string data;
        lock (Gate)
            data = Zones.Values.Select(z => z.Players.GetValueOrDefault(playerId)).FirstOrDefault(d => d != null);
        if (data == null)
            return "";
        var t = (data.TrimStart().StartsWith('{') ? JObject.Parse(data)["tempData"] : null) as JObject;
        float F(string k) => (float?)t?[k] ?? 0;
        int I(string k) => (int?)t?[k] ?? 0;
        return JsonConvert.SerializeObject(new { x = F("x"), y = F("y"), direction = F("direction"), hp = I("hp"), mp = I("mp") });
    }

    public void playerReady(string playerId) => Log([playerId]);

    public void triggrBattleFunction(string playerId, int eventId, int value1, int value2, int value3, int value4, int value5, int value6) =>
        Log([playerId, eventId, value1, value2, value3, value4, value5, value6]);

    public void autoBattle(string instanceId, string playerId, bool enable)
    {
        Log([instanceId, playerId, enable]);
        lock (Gate)
            Find(instanceId);
    }

    public void notifyBattleServer(string instanceId, string name, string data)
    {
        Log([instanceId, name, data]);
        lock (Gate)
            Find(instanceId);
    }

    // Object ids start at 1000; the game keeps 1-3 for towers.
    public int addUnits(string instanceId, string data)
    {
        Log([instanceId, data]);
        lock (Gate)
        {
            Zone z = Find(instanceId);
            int last = 0;
            foreach (JToken unit in JArray.Parse(data))
                z.Units[last = nextObjectId++] = unit;
            return last;
        }
    }

    public void removePointUnit(string instanceId, int objectId)
    {
        Log([instanceId, objectId]);
        lock (Gate)
            Find(instanceId).Units.Remove(objectId);
    }

    public void transferUnit(string instanceId, int objectId, float x, float y)
    {
        Log([instanceId, objectId, x, y]);
        lock (Gate)
            if (Find(instanceId).Units.GetValueOrDefault(objectId) is JObject u)
            {
                u["x"] = x;
                u["y"] = y;
            }
    }
}

static class Program
{
    static void Main()
    {
        Ice.Communicator com = Ice.Util.initialize("../Config/ice.config");
        Ice.ObjectPrx zone = com.propertyToProxy("zoneManager.Proxy"), xmds = com.propertyToProxy("XmdsManager.Proxy");
        string[] w = zone.ToString().Split(' ');
        string port = w[Array.IndexOf(w, "-p") + 1];
        Ice.ObjectAdapter adapter = com.createObjectAdapterWithEndpoints("BattleServer", "tcp -h 127.0.0.1 -p " + port);
        adapter.add(new ZoneManager(), zone.ice_getIdentity());
        adapter.add(new XmdsManager(), xmds.ice_getIdentity());
        adapter.activate();
        Servant.Print("listening on " + port);

        // "EVENTTYPE JSON" lines go to every callback; one whose connection is gone is dropped.
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] ev = line.Trim().Split(' ', 2);
            if (ev[0].Length == 0)
                continue;
            KeyValuePair<string, BattleIce.ZoneManagerCallbackPrx>[] targets;
            lock (Servant.Gate)
                targets = Servant.Callbacks.ToArray();
            foreach (var (key, cb) in targets)
            {
                try
                {
                    cb.eventNotify(ev[0], ev.Length > 1 ? ev[1] : "");
                }
                catch (Ice.Exception e)
                {
                    Console.Error.WriteLine($"eventNotify to {key}: {e.Message}");
                    if (e is not (Ice.UnknownException or Ice.InvocationTimeoutException))
                        lock (Servant.Gate)
                            if (Servant.Callbacks.GetValueOrDefault(key) == cb)
                                Servant.Callbacks.Remove(key);
                }
            }
        }
        // EOF on stdin: keep serving until killed.
        com.waitForShutdown();
    }
}
