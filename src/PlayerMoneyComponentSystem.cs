/*
 * Awake only logs that the money component was created, and Destroy is empty, so neither step sets
 * up or releases any state.
 */
namespace ET.Server
{
    [FriendOf(typeof(PlayerMoneyComponent))]
    public static class PlayerMoneyComponentSystem
    {

        public class PlayerMoneyComponentAwakeSystem : AwakeSystem<PlayerMoneyComponent>
        {
            protected override void Awake(PlayerMoneyComponent self)
            {
                Log.Info("创建玩家货币组件...");
            }
        }

        public class PlayerMoneyComponentDestroySystem : DestroySystem<PlayerMoneyComponent>
        {
            protected override void Destroy(PlayerMoneyComponent self)
            {
            }
        }

    }
}
