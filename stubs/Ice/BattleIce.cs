// Stand-in for the BattleIce contract types (zone manager, Xmds manager, callback) on the Ice stand-in.
namespace BattleIce;

public class GetPlayerData
{
    public float x, y, direction;
    public int hp, mp;
}

public interface ZoneManagerPrx : Ice.ObjectPrx
{
    int setCallback(Ice.Identity ident, string uuid);
    string registerGameServer(int serverId, int crossServerId);
    int createZoneRequest(string playerId, string gameServerId, int areaTemplateId, string instanceId, bool forceCreate, string data);
    void playerEnterRequest(string playerId, string instanceId, string data);
    void playerLeaveRequest(string playerId, string instanceId, bool keepObject);
    void destroyZoneRequest(string instanceId);
}

public class ZoneManagerPrxHelper : Ice.ObjectPrxHelperBase, ZoneManagerPrx
{
    /// <summary>
    /// Here a proxy whose identity has no servant answers ice_isA with false, so this gives null,
    /// where Ice throws ObjectNotExistException.
    /// </summary>
    public static ZoneManagerPrx checkedCast(Ice.ObjectPrx p) => cast<ZoneManagerPrxHelper>(p, "::BattleIce::ZoneManager");

    public int setCallback(Ice.Identity ident, string uuid) => invoke<int>("setCallback", ident, uuid);

    public string registerGameServer(int serverId, int crossServerId) => invoke<string>("registerGameServer", serverId, crossServerId);

    public int createZoneRequest(string playerId, string gameServerId, int areaTemplateId, string instanceId, bool forceCreate, string data) =>
        invoke<int>("createZoneRequest", playerId, gameServerId, areaTemplateId, instanceId, forceCreate, data);

    public void playerEnterRequest(string playerId, string instanceId, string data) => invoke<object>("playerEnterRequest", playerId, instanceId, data);

    public void playerLeaveRequest(string playerId, string instanceId, bool keepObject) => invoke<object>("playerLeaveRequest", playerId, instanceId, keepObject);

    public void destroyZoneRequest(string instanceId) => invoke<object>("destroyZoneRequest", instanceId);
}

public interface XmdsManagerPrx : Ice.ObjectPrx
{
    int refreshPlayerPKMode(string playerId, bool isLook, int mode);
    string getPlayerData(string playerId, bool changeArea);
    void playerReady(string playerId);
    void autoBattle(string instanceId, string playerId, bool enable);
    int addUnits(string instanceId, string data);
    void removePointUnit(string instanceId, int objectId);
    void transferUnit(string instanceId, int objectId, float x, float y);
    void triggrBattleFunction(string playerId, int eventId, int value1, int value2, int value3, int value4, int value5, int value6);
    void notifyBattleServer(string instanceId, string name, string data);
}

public class XmdsManagerPrxHelper : Ice.ObjectPrxHelperBase, XmdsManagerPrx
{
    public static XmdsManagerPrx checkedCast(Ice.ObjectPrx p) => cast<XmdsManagerPrxHelper>(p, "::BattleIce::XmdsManager");

    public int refreshPlayerPKMode(string playerId, bool isLook, int mode) => invoke<int>("refreshPlayerPKMode", playerId, isLook, mode);

    public string getPlayerData(string playerId, bool changeArea) => invoke<string>("getPlayerData", playerId, changeArea);

    public void playerReady(string playerId) => invoke<object>("playerReady", playerId);

    public void autoBattle(string instanceId, string playerId, bool enable) => invoke<object>("autoBattle", instanceId, playerId, enable);

    public int addUnits(string instanceId, string data) => invoke<int>("addUnits", instanceId, data);

    public void removePointUnit(string instanceId, int objectId) => invoke<object>("removePointUnit", instanceId, objectId);

    public void transferUnit(string instanceId, int objectId, float x, float y) => invoke<object>("transferUnit", instanceId, objectId, x, y);

    public void triggrBattleFunction(string playerId, int eventId, int value1, int value2, int value3, int value4, int value5, int value6) =>
        invoke<object>("triggrBattleFunction", playerId, eventId, value1, value2, value3, value4, value5, value6);

    public void notifyBattleServer(string instanceId, string name, string data) => invoke<object>("notifyBattleServer", instanceId, name, data);
}

public interface ZoneManagerCallbackPrx : Ice.ObjectPrx
{
    void eventNotify(string eventType, string msg);
}

public class ZoneManagerCallbackPrxHelper : Ice.ObjectPrxHelperBase, ZoneManagerCallbackPrx
{
    public static ZoneManagerCallbackPrx uncheckedCast(Ice.ObjectPrx p) => cast<ZoneManagerCallbackPrxHelper>(p, null);

    public void eventNotify(string eventType, string msg) => invoke<object>("eventNotify", eventType, msg);
}

public abstract class ZoneManagerCallbackDisp_ : Ice.ObjectImpl
{
    /// <summary>
    /// Ice's generated dispatch class answers ice_isA true only for its own type ids; this one adds
    /// none, so a checkedCast against it succeeds for any interface.
    /// </summary>
    public abstract void eventNotify(string eventType, string msg, Ice.Current current__);
}
