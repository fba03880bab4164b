/*
 * Keeps WatcherComponent.Instance pointing at the live component, setting it on Awake and clearing
 * it on Destroy. Start launches one process for each configured process whose inner IP belongs to
 * this machine. Each launched process is recorded in Processes under its config Id.
 */
using System.Collections.Generic;

namespace ET.Server
{
	[FriendOf(typeof(WatcherComponent))]
	public static class WatcherComponentSystem
	{
        public class WatcherComponentAwakeSystem : AwakeSystem<WatcherComponent>
        {
            protected override void Awake(WatcherComponent self)
            {
                WatcherComponent.Instance = self;
            }
        }
        
		public class WatcherComponentDestroySystem : DestroySystem<WatcherComponent>
		{
			protected override void Destroy(WatcherComponent self)
			{
				WatcherComponent.Instance = null;
			}
		}
		
		public static void Start(this WatcherComponent self, int createScenes = 0)
		{
			string[] localIPs = NetworkHelper.GetAddressIPs();
			Dictionary<int, StartProcessConfig> processConfigs = StartProcessConfigCategory.Instance.GetAll();
			foreach (StartProcessConfig startProcessConfig in processConfigs.Values)
			{
				// Configs for processes placed on other machines are skipped, so each machine
				// starts only its own processes.
				if (!WatcherHelper.IsThisMachine(startProcessConfig.InnerIP, localIPs))
				{
					continue;
				}
				
				// createScenes is passed through unchanged to every process this machine starts.
				var process = WatcherHelper.StartProcess(startProcessConfig.Id, createScenes);
				self.Processes.Add(startProcessConfig.Id, process);
			
			}
		}
    }
}
