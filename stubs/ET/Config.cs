// Stand-in for the component framework's config tables, loaded once at start from ../Config as JSON arrays.
using System.Net;
using Newtonsoft.Json;

namespace ET
{
    public interface IConfig
    {
        int Id { get; }
    }

    public abstract class ConfigSingleton<T> where T : ConfigSingleton<T>, new()
    {
        public static T Instance { get; set; }
    }

    public interface IConfigCategory
    {
        void Load();
    }

    public abstract class ConfigCategory<T, TRow> : ConfigSingleton<T>, IConfigCategory where T : ConfigCategory<T, TRow>, new() where TRow : IConfig
    {
        private readonly Dictionary<int, TRow> dict = new();

        protected virtual string FilePath => $"../Config/{typeof(TRow).Name}.json";

        /// <summary>
        /// An unknown id gives the row type's default here, which is null for these classes. ET's
        /// generated config categories throw instead.
        /// </summary>
        public TRow Get(int id) => this.dict.GetValueOrDefault(id);

        public Dictionary<int, TRow> GetAll() => this.dict;

        public void Load()
        {
            foreach (TRow row in JsonConvert.DeserializeObject<List<TRow>>(File.ReadAllText(this.FilePath)))
            {
                this.dict.Add(row.Id, row);
            }
            Instance = (T)this;
            this.AfterLoad();
        }

        protected virtual void AfterLoad()
        {
        }
    }

    public static class ConfigLoader
    {
        public static void Load(IEnumerable<Type> types)
        {
            foreach (Type type in types.Where(t => typeof(IConfigCategory).IsAssignableFrom(t)))
            {
                ((IConfigCategory)Activator.CreateInstance(type)).Load();
            }
        }
    }

    public class StartMachineConfig : IConfig
    {
        public int Id { get; set; }
        public string InnerIP { get; set; }
        public string OuterIP { get; set; }
        public int WatcherPort { get; set; }
    }

    public class StartMachineConfigCategory : ConfigCategory<StartMachineConfigCategory, StartMachineConfig>
    {
        protected override string FilePath => $"../Config/{Options.Instance.StartConfig}/StartMachineConfig.json";
    }

    public class StartProcessConfig : IConfig
    {
        public int Id { get; set; }
        public int MachineId { get; set; }
        public int InnerPort { get; set; }
        public string InnerIP => StartMachineConfigCategory.Instance.Get(this.MachineId).InnerIP;
        public string OuterIP => StartMachineConfigCategory.Instance.Get(this.MachineId).OuterIP;
        public IPEndPoint InnerIPPort => NetworkHelper.ToIPEndPoint($"{this.InnerIP}:{this.InnerPort}");
    }

    public class StartProcessConfigCategory : ConfigCategory<StartProcessConfigCategory, StartProcessConfig>
    {
        protected override string FilePath => $"../Config/{Options.Instance.StartConfig}/StartProcessConfig.json";
    }

    public class StartSceneConfig : IConfig
    {
        public int Id { get; set; }
        public int Process { get; set; }
        public int Zone { get; set; }
        public string SceneType { get; set; }
        public string Name { get; set; }
        public int OuterPort { get; set; }
        public long InstanceId => ((long)this.Process << 32) | (uint)this.Id;
        public ET.SceneType Type => Enum.Parse<ET.SceneType>(this.SceneType);
        public StartProcessConfig StartProcessConfig => StartProcessConfigCategory.Instance.Get(this.Process);
        public IPEndPoint InnerIPOutPort => NetworkHelper.ToIPEndPoint($"{this.StartProcessConfig.InnerIP}:{this.OuterPort}");
        public IPEndPoint OuterIPPort => NetworkHelper.ToIPEndPoint($"{this.StartProcessConfig.OuterIP}:{this.OuterPort}");
    }

    public class StartSceneConfigCategory : ConfigCategory<StartSceneConfigCategory, StartSceneConfig>
    {
        public List<StartSceneConfig> Realms { get; } = new();
        public List<StartSceneConfig> Routers { get; } = new();
        public Dictionary<int, List<StartSceneConfig>> Games { get; } = new();
        public StartSceneConfig BenchmarkServer { get; private set; }

        protected override string FilePath => $"../Config/{Options.Instance.StartConfig}/StartSceneConfig.json";

        public List<StartSceneConfig> GetByProcess(int process) => this.GetAll().Values.Where(c => c.Process == process).ToList();

        protected override void AfterLoad()
        {
            foreach (StartSceneConfig config in this.GetAll().Values)
            {
                switch (config.Type)
                {
                    case ET.SceneType.GameGate:
                        this.Realms.Add(config);
                        break;
                    case ET.SceneType.Router:
                        this.Routers.Add(config);
                        break;
                    case ET.SceneType.Game:
                        this.Games.AddToList(config.Zone, config);
                        break;
                    case ET.SceneType.BenchmarkServer:
                        this.BenchmarkServer = config;
                        break;
                }
            }
        }
    }
}
