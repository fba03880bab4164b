using System.Diagnostics;
using ET;
using ET.Server;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary>
    /// The battle and live platform stand-ins run as processes from Bin/; the server runs in this process from the
    /// Localhost table, as `dotnet Server.dll --AppType=Server --Process=1 --StartConfig=StartConfig/Localhost --Develop=1` would.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly StandIn Battle;
        public readonly StandIn Douyin;

        public ServerFixture()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Server.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            Environment.CurrentDirectory = Path.Combine(root, "Bin");
            if (Directory.Exists("../Db"))
            {
                Directory.Delete("../Db", true);
            }
            Environment.SetEnvironmentVariable("DOUYIN_API_URL", "http://127.0.0.1:30500");
            this.Douyin = new StandIn("Douyin.dll --rooms room-a,room-b --expires 4");
            this.Battle = new StandIn("BattleServer.dll");
            this.Douyin.WaitLine("listening");
            this.Battle.WaitLine("listening");
            new Thread(() => Entry.Start(typeof(ET.Program).Assembly, new[] { "--AppType=Server", "--Process=1", "--StartConfig=StartConfig/Localhost", "--Develop=1" })) { IsBackground = true }.Start();
            Wait(() => GameScene?.GetComponent<FastStreamComponent>() != null);
        }

        public static Scene GameScene => ServerSceneManagerComponent.Instance?.GetChild<Scene>(10001);

        public static void Wait(Func<bool> condition, int timeout = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeout, "timed out waiting");
                Thread.Sleep(10);
            }
        }

        /// <summary>Runs an ETTask on the server's main thread and returns its result.</summary>
        public static T OnMain<T>(Func<ETTask<T>> run)
        {
            TaskCompletionSource<T> done = new();
            MainThreadSynchronizationContext.Instance.Post(async _ =>
            {
                try
                {
                    done.SetResult(await run());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            Assert.True(done.Task.Wait(15000), "timed out on the main thread");
            return done.Task.Result;
        }

        /// <summary>Sends an actor message to the Game scene 10001, as the program's own senders do.</summary>
        public static void SendActor(IActorMessage message) => OnMain(() =>
        {
            MessageHelper.SendActor(GameScene.InstanceId, message);
            return true;
        });

        public static T OnMain<T>(Func<T> run) => OnMain(async () =>
        {
            await ETTask.CompletedTask;
            return run();
        });

        public void Dispose()
        {
            this.Battle.Dispose();
            this.Douyin.Dispose();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>A program from Bin/ whose output lines are kept and whose input can be written.</summary>
    public class StandIn : IDisposable
    {
        public readonly Process Process;
        private readonly List<string> lines = new();

        public StandIn(string arguments)
        {
            this.Process = Process.Start(new ProcessStartInfo("dotnet", arguments)
            {
                RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false,
            });
            this.Process.OutputDataReceived += (_, e) =>
            {
                lock (this.lines)
                {
                    this.lines.Add(e.Data ?? "");
                }
            };
            this.Process.BeginOutputReadLine();
        }

        public void Send(string line) => this.Process.StandardInput.WriteLine(line);

        public int Mark
        {
            get
            {
                lock (this.lines)
                {
                    return this.lines.Count;
                }
            }
        }

        /// <summary>Waits for a line at or after index from that contains text, and returns it.</summary>
        public string WaitLine(string text, int from = 0, int timeout = 15000)
        {
            string found = null;
            ServerFixture.Wait(() =>
            {
                lock (this.lines)
                {
                    found = this.lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                }
                return found != null;
            }, timeout);
            return found;
        }

        /// <summary>Waits for a call "operation [args]" printed at or after index from whose args match.</summary>
        public JArray WaitCall(string operation, int from, Func<JArray, bool> match = null)
        {
            JArray found = null;
            ServerFixture.Wait(() => (found = this.Calls(operation, from).FirstOrDefault(a => match == null || match(a))) != null);
            return found;
        }

        /// <summary>The args of every call "operation [args]" printed at or after index from.</summary>
        public List<JArray> Calls(string operation, int from) =>
                this.Lines(operation + " [", from).Select(l => JArray.Parse(l[(operation.Length + 1)..])).ToList();

        public List<string> Lines(string text, int from = 0)
        {
            lock (this.lines)
            {
                return this.lines.Skip(from).Where(l => l.Contains(text)).ToList();
            }
        }

        public void Dispose()
        {
            this.Process.Kill(true);
            this.Process.WaitForExit();
        }
    }
}
