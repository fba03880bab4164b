/*
 * Awake stores the PlayerInfo passed at creation into Data and logs the creation; Destroy does
 * nothing, so Data stays set until the component object itself is gone.
 */
namespace ET.Server
{
    [FriendOf(typeof(PlayerDataComponent))]
    public static class PlayerDataComponentSystem
    {
        public class PlayerDataComponentAwakeSystem : AwakeSystem<PlayerDataComponent, PlayerInfo>
        {
            protected override void Awake(PlayerDataComponent self, PlayerInfo info)
            {
                Log.Info("创建玩家基础数据组件...");
                self.Data = info;
            }
        }

        public class PlayerDataComponentDestroySystem : DestroySystem<PlayerDataComponent>
        {
            protected override void Destroy(PlayerDataComponent self)
            {
            }
        }
    }
}
