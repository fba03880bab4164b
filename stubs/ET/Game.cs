// Stand-in for the component framework's start, main loop, timers, options, log and small helpers.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommandLine;

namespace ET
{
    /// <summary>
    /// Starts the program and runs one main-thread loop that, about once per millisecond, drains
    /// the continuations posted to the synchronization context, updates the event system and fires
    /// due timers. Startup must parse options before loading configs, and it must register
    /// assemblies before the first event is published. Timers sit in one locked list that every
    /// update scans in full. Log lines go to the console only.
    /// </summary>
    public enum AppType
    {
        Server,
        Watcher,
        GameTool,
    }

    public enum SceneType
    {
        None,
        Main,
        Http,
        GameGate,
        Game,
        Location,
        Router,
        Robot,
        BenchmarkServer,
        BenchmarkClient,
        Benchmark,
        Gate = Game,
        Chat = Game,
        RealmGate = GameGate,
    }

    public class Options
    {
        public static Options Instance { get; set; } = new();

        [Option("AppType", Required = false, Default = AppType.Server)]
        public AppType AppType { get; set; } = AppType.Server;

        [Option("Process", Required = false, Default = 1)]
        public int Process { get; set; } = 1;

        [Option("StartConfig", Required = false, Default = "StartConfig/Localhost")]
        public string StartConfig { get; set; } = "StartConfig/Localhost";

        [Option("CreateScenes", Required = false, Default = 0)]
        public int CreateScenes { get; set; }

        [Option("Console", Required = false, Default = 0)]
        public int Console { get; set; }

        [Option("Develop", Required = false, Default = 0)]
        public int Develop { get; set; }
    }

    /// <summary>Continuations posted from any thread run on the main thread's loop.</summary>
    public class MainThreadSynchronizationContext : SynchronizationContext
    {
        public static MainThreadSynchronizationContext Instance { get; } = new();
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();

        public override void Post(SendOrPostCallback callback, object state) => this.queue.Enqueue((callback, state));

        public void Update()
        {
            while (this.queue.TryDequeue(out var item))
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }
    }

    public static class Entry
    {
        /// <summary>Parses the options, loads the configs, publishes EntryEvent2 and runs the main loop forever.</summary>
        public static void Start(Assembly assembly, string[] args)
        {
            Parser.Default.ParseArguments<Options>(args).WithParsed(o => Options.Instance = o);
            SynchronizationContext.SetSynchronizationContext(MainThreadSynchronizationContext.Instance);
            EventSystem.Instance.Add(typeof(Entry).Assembly, assembly);
            ConfigLoader.Load(EventSystem.Instance.AllTypes);
            Root.Instance.Init();
            Log.Info($"server start: {string.Join(" ", args)}");
            EventSystem.Instance.PublishAsync(new EventType.EntryEvent2()).Coroutine();
            while (true)
            {
                MainThreadSynchronizationContext.Instance.Update();
                EventSystem.Instance.Update();
                TimerComponent.Instance.Update();
                Thread.Sleep(1);
            }
        }
    }

    public class TimerComponent
    {
        public static TimerComponent Instance { get; } = new();
        private readonly List<(long Id, long Time, Action Action)> timers = new();
        private long ids;

        private long Add(long id, long time, Action action)
        {
            lock (this.timers)
            {
                this.timers.Add((id, time, action));
            }
            return id;
        }

        public ETTask WaitAsync(long time)
        {
            ETTask task = new();
            this.Add(Interlocked.Increment(ref this.ids), TimeHelper.ClientNow() + time, task.SetResult);
            return task;
        }

        /// <summary>Runs the [Invoke(type)] ATimer with args every time ms until removed; the id stays the same.</summary>
        public long NewRepeatedTimer(long time, int type, object args)
        {
            long id = Interlocked.Increment(ref this.ids);
            void Tick()
            {
                this.Add(id, TimeHelper.ClientNow() + time, Tick);
                (EventSystem.Instance.GetInvoke(type) as ITimer)?.Handle(args);
            }
            return this.Add(id, TimeHelper.ClientNow() + time, Tick);
        }

        public void Remove(ref long id)
        {
            long removed = id;
            lock (this.timers)
            {
                this.timers.RemoveAll(t => t.Id == removed);
            }
            id = 0;
        }

        public void Update()
        {
            long now = TimeHelper.ClientNow();
            List<(long Id, long Time, Action Action)> due;
            lock (this.timers)
            {
                due = this.timers.Where(t => t.Time <= now).ToList();
                this.timers.RemoveAll(t => t.Time <= now);
            }
            foreach (var t in due)
            {
                try
                {
                    t.Action();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }
    }

    public static class Log
    {
        private static void Write(string level, object msg) => System.Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}");
        public static void Debug(string msg) => Write("DEBUG", msg);
        public static void Info(string msg) => Write("INFO", msg);
        public static void Warning(string msg) => Write("WARNING", msg);
        public static void Error(string msg) => Write("ERROR", msg);
        public static void Error(Exception e) => Write("ERROR", e);
    }

    public static class TimeHelper
    {
        public static long ClientNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Server time equals the local clock here, unlike ET, which adds the server's clock offset
        /// to the client time.
        /// </summary>
        public static long ServerNow() => ClientNow();
    }

    public static class RandomGenerator
    {
        /// <summary>A number in [lower, upper).</summary>
        public static int RandomNumber(int lower, int upper) => Random.Shared.Next(lower, upper);

        public static T RandomArray<T>(this T[] array) => array[Random.Shared.Next(array.Length)];
    }

    public static class DictionaryHelper
    {
        /// <summary>Adds the value to the key's list, making the list on first use.</summary>
        public static void AddToList<K, V>(this Dictionary<K, List<V>> dictionary, K key, V value)
        {
            if (!dictionary.TryGetValue(key, out List<V> list))
            {
                dictionary[key] = list = new List<V>();
            }
            list.Add(value);
        }
    }

    public static class NetworkHelper
    {
        public static IPEndPoint ToIPEndPoint(string address)
        {
            int index = address.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(address[..index]), int.Parse(address[(index + 1)..]));
        }

        public static string[] GetAddressIPs() => Dns.GetHostAddresses(Dns.GetHostName())
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString()).Append("127.0.0.1").ToArray();
    }

    public static class WatcherHelper
    {
        public static StartMachineConfig GetThisMachineConfig()
        {
            string[] localIPs = NetworkHelper.GetAddressIPs();
            return StartMachineConfigCategory.Instance.GetAll().Values.FirstOrDefault(c => IsThisMachine(c.InnerIP, localIPs))
                    ?? throw new Exception($"not found this machine ip config: {string.Join(",", localIPs)}");
        }

        public static bool IsThisMachine(string ip, string[] localIPs) => ip == "127.0.0.1" || ip == "0.0.0.0" || localIPs.Contains(ip);

        /// <summary>Starts this same program as the server process processId, in the current directory.</summary>
        public static Process StartProcess(int processId, int createScenes = 0)
        {
            string arguments = $"Server.dll --AppType=Server --Process={processId} --StartConfig={Options.Instance.StartConfig} --CreateScenes={createScenes} --Develop={Options.Instance.Develop}";
            Log.Info($"watcher start process: dotnet {arguments}");
            return Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false });
        }
    }
}
