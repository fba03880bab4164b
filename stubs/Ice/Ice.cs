// Stand-in for the ZeroC Ice runtime: proxies, adapters and servants over a JSON-lines TCP wire.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ice;

public class Exception(string message = null) : System.Exception(message);

public class LocalException(string message = null) : Exception(message);

public class ConnectionRefusedException(string message = null) : LocalException(message);

public class UnknownException(string message = null) : LocalException(message);

public class InvocationTimeoutException(string message = null) : LocalException(message);

public class Identity
{
    public string name = "", category = "";

    public override string ToString() => string.IsNullOrEmpty(category) ? name : category + "/" + name;

    internal static Identity Parse(string s)
    {
        int i = s.IndexOf('/');
        return i < 0 ? new Identity { name = s } : new Identity { category = s[..i], name = s[(i + 1)..] };
    }
}

public class Current
{
    public Connection con;
    public Identity id;
}

public interface ObjectPrx
{
    Identity ice_getIdentity();
    Connection ice_getCachedConnection();
    ObjectPrx ice_invocationTimeout(int timeout);
}

// A proxy names an identity and either an endpoint (reached through the communicator's
// connection cache) or one fixed connection (made by Connection.createProxy).
public class ObjectPrxHelperBase : ObjectPrx
{
    internal Communicator com;
    internal Identity ident;
    internal string host;
    internal int port;
    internal Connection con;
    internal int timeout = -1;

    public Identity ice_getIdentity() => ident;

    /// <summary>
    /// Unlike Ice, where this returns null until the proxy already has a connection, an endpoint
    /// proxy here opens one through the communicator's cache on first call.
    /// </summary>
    public Connection ice_getCachedConnection() => con ?? (host == null ? null : com.connect(host, port));

    /// <summary>
    /// Ice returns a new proxy and leaves this one unchanged; this stub sets the timeout on the
    /// proxy itself and returns it, so everyone holding this proxy sees the change.
    /// </summary>
    public ObjectPrx ice_invocationTimeout(int timeout)
    {
        this.timeout = timeout;
        return this;
    }

    public override string ToString() => host == null ? ident.ToString() : $"{ident}:tcp -h {host} -p {port}";

    protected T invoke<T>(string op, params object[] args)
    {
        Connection c = ice_getCachedConnection() ?? throw new LocalException("proxy has no endpoint: " + this);
        JToken r = c.call(ident.ToString(), op, args, timeout);
        return r == null || r.Type == JTokenType.Null ? default : r.ToObject<T>();
    }

    protected static T cast<T>(ObjectPrx p, string typeId) where T : ObjectPrxHelperBase, new()
    {
        if (p == null)
            return null;
        var b = (ObjectPrxHelperBase)p;
        var r = new T { com = b.com, ident = b.ident, host = b.host, port = b.port, con = b.con, timeout = b.timeout };
        return typeId == null || r.invoke<bool>("ice_isA", typeId) ? r : null;
    }
}

public class Connection
{
    private readonly TcpClient client;
    private readonly StreamWriter writer;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JObject>> pending = new();
    private long nextId;
    internal volatile bool closed;
    private volatile ObjectAdapter adapter;

    internal Connection(TcpClient client, ObjectAdapter adapter)
    {
        this.client = client;
        this.adapter = adapter;
        client.NoDelay = true;
        writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        new Thread(read) { IsBackground = true }.Start();
    }

    public void setAdapter(ObjectAdapter adapter) => this.adapter = adapter;

    public ObjectPrx createProxy(Identity id) => new ObjectPrxHelperBase { ident = id, con = this };

    // Closing fails every call still waiting for its reply.
    public void close()
    {
        closed = true;
        client.Close();
        foreach (var t in pending.Values)
            t.TrySetResult(null);
    }

    internal JToken call(string identity, string op, object[] args, int timeout)
    {
        long id = Interlocked.Increment(ref nextId);
        var tcs = new TaskCompletionSource<JObject>();
        pending[id] = tcs;
        var req = new JObject { ["id"] = id, ["identity"] = identity, ["operation"] = op, ["args"] = JArray.FromObject(args) };
        if (closed || !send(req))
            tcs.TrySetResult(null);
        bool done = tcs.Task.Wait(timeout);
        pending.TryRemove(id, out _);
        if (!done)
            throw new InvocationTimeoutException($"invocation timed out: {op} after {timeout} ms");
        JObject reply = tcs.Task.Result ?? throw new LocalException("connection lost during " + op);
        if (reply["error"] != null)
            throw new UnknownException((string)reply["error"]);
        return reply["result"];
    }

    private bool send(JObject msg)
    {
        lock (writer)
        {
            try
            {
                writer.WriteLine(msg.ToString(Formatting.None));
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    private void read()
    {
        try
        {
            var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                var jr = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None };
                JObject msg = JObject.Load(jr);
                if (msg["operation"] != null)
                    ThreadPool.QueueUserWorkItem(_ => dispatch(msg));
                else if (pending.TryGetValue((long)msg["id"], out var t))
                    t.TrySetResult(msg);
            }
        }
        catch (System.Exception)
        {
        }
        close();
    }

    private void dispatch(JObject req)
    {
        var reply = new JObject { ["id"] = req["id"] };
        try
        {
            ObjectAdapter a = adapter ?? throw new LocalException("no object adapter on this connection");
            reply["result"] = a.dispatch(this, (string)req["identity"], (string)req["operation"], req["args"] as JArray ?? new JArray());
        }
        catch (System.Exception e)
        {
            System.Exception x = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
            reply["error"] = $"{x.GetType().Name}: {x.Message}";
        }
        send(reply);
    }
}

public abstract class ObjectImpl
{
    /// <summary>
    /// Answers true to any type id; Ice's servants answer true only for the ids of their own
    /// interfaces.
    /// </summary>
    public virtual bool ice_isA(string s, Current current = null) => true;
}

public class ObjectAdapter
{
    private readonly Communicator com;
    private readonly string host;
    private readonly int port;
    private readonly ConcurrentDictionary<string, ObjectImpl> servants = new();
    private TcpListener listener;

    internal ObjectAdapter(Communicator com, string host, int port)
    {
        this.com = com;
        this.host = host;
        this.port = port;
    }

    public ObjectPrx add(ObjectImpl servant, Identity id)
    {
        servants[id.ToString()] = servant;
        return new ObjectPrxHelperBase { com = com, ident = id, host = host, port = port };
    }

    // Listens only when the adapter was made with endpoints.
    public void activate()
    {
        if (host == null || listener != null)
            return;
        listener = new TcpListener(Dns.GetHostAddresses(host)[0], port);
        listener.Start();
        com.destroyed += listener.Stop;
        new Thread(() =>
        {
            try
            {
                while (true)
                    com.track(new Connection(listener.AcceptTcpClient(), this));
            }
            catch (System.Exception)
            {
            }
        }) { IsBackground = true }.Start();
    }

    // Calls the servant's public method named like the operation; a Current parameter is
    // filled in, the others come from the JSON arguments in order.
    internal JToken dispatch(Connection con, string identity, string op, JArray args)
    {
        if (!servants.TryGetValue(identity, out var s))
            return op == "ice_isA" ? false : throw new LocalException("object does not exist: " + identity);
        MethodInfo m = s.GetType().GetMethod(op);
        if (m == null || m.DeclaringType == typeof(object))
            throw new LocalException("operation does not exist: " + op);
        ParameterInfo[] ps = m.GetParameters();
        var vals = new object[ps.Length];
        for (int i = 0, j = 0; i < ps.Length; i++)
        {
            Type t = ps[i].ParameterType;
            vals[i] = t == typeof(Current) ? new Current { con = con, id = Identity.Parse(identity) } : args[j++].ToObject(t);
        }
        object r = m.Invoke(s, vals);
        return r == null ? JValue.CreateNull() : JToken.FromObject(r);
    }
}

public class Communicator : IDisposable
{
    private readonly Dictionary<string, string> props = new();
    private readonly Dictionary<string, Connection> conns = new();
    private readonly ManualResetEventSlim down = new();
    internal event Action destroyed;

    // key=value lines; '#' comments and blank lines are skipped.
    internal void load(string file)
    {
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int i = line.IndexOf('=');
            if (line.Length > 0 && line[0] != '#' && i > 0)
                props[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
    }

    public Identity stringToIdentity(string s) => Identity.Parse(s);

    public ObjectPrx propertyToProxy(string name) => props.TryGetValue(name, out var s) && s.Length > 0 ? stringToProxy(s) : null;

    // "identity:tcp -h HOST -p PORT"
    public ObjectPrx stringToProxy(string s)
    {
        int i = s.IndexOf(':');
        var (h, p) = i < 0 ? (null, 0) : endpoint(s[(i + 1)..]);
        return new ObjectPrxHelperBase { com = this, ident = Identity.Parse((i < 0 ? s : s[..i]).Trim()), host = h, port = p };
    }

    /// <summary>
    /// The name is ignored and the adapter gets no endpoint, so activate never listens; Ice would
    /// read the adapter's endpoints from the name.Endpoints property.
    /// </summary>
    public ObjectAdapter createObjectAdapter(string name) => new ObjectAdapter(this, null, 0);

    public ObjectAdapter createObjectAdapterWithEndpoints(string name, string endpoints)
    {
        var (h, p) = string.IsNullOrWhiteSpace(endpoints) ? (null, 0) : endpoint(endpoints);
        return new ObjectAdapter(this, h, p);
    }

    private static (string, int) endpoint(string e)
    {
        string[] w = e.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int h = Array.IndexOf(w, "-h"), p = Array.IndexOf(w, "-p");
        return (h < 0 ? "127.0.0.1" : w[h + 1], p < 0 ? 0 : int.Parse(w[p + 1]));
    }

    // One connection per host:port, opened on first use and again after it closed.
    internal Connection connect(string host, int port)
    {
        lock (conns)
        {
            string key = host + ":" + port;
            if (conns.TryGetValue(key, out var c) && !c.closed)
                return c;
            if (down.IsSet)
                throw new LocalException("communicator destroyed");
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(host, port);
            }
            catch (SocketException e)
            {
                tcp.Dispose();
                throw new ConnectionRefusedException($"connect to {key} failed: {e.Message}");
            }
            return conns[key] = track(new Connection(tcp, null));
        }
    }

    internal Connection track(Connection c)
    {
        destroyed += c.close;
        return c;
    }

    /// <summary>
    /// Only releases waitForShutdown; unlike Ice, adapters are not deactivated, and listeners and
    /// connections stay open until destroy.
    /// </summary>
    public void shutdown() => down.Set();

    public void waitForShutdown() => down.Wait();

    public void destroy()
    {
        down.Set();
        Interlocked.Exchange(ref destroyed, null)?.Invoke();
    }

    public void Dispose() => destroy();
}

public static class Util
{
    public static Communicator initialize(string configFile = null)
    {
        var c = new Communicator();
        if (configFile != null)
            c.load(configFile);
        return c;
    }
}

public abstract class Application
{
    private static Communicator com;

    public static Communicator communicator() => com;

    public abstract int run(string[] args);

    // Loads the config, runs, and destroys the communicator when run returns; errors give 1.
    public int main(string[] args, string configFile)
    {
        com = new Communicator();
        try
        {
            com.load(configFile);
            return run(args);
        }
        catch (System.Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
        finally
        {
            com.destroy();
        }
    }
}
