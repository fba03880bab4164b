/*
 * Maps login tokens to user ids for a limited time. Each added token is removed 20 seconds later,
 * whether or not it was used. Get returns 0 for an unknown or expired token.
 */
using System.Collections.Generic;

namespace ET.Server
{
    [FriendOfAttribute(typeof (ET.Server.GameTokenInfoComponent))]
    public static  class GameTokenInfoComponentSystem
    {
        public static void Add(this GameTokenInfoComponent self, string token, long userId)
        {
            // Dictionary.Add throws if the token is already present, so the same token cannot be
            // added twice while it is still live.
            self.tokenInfo.Add(token, userId);
            self.TimeoutRemoveKey(token).Coroutine();
        }

        public static long Get(this GameTokenInfoComponent self, string token)
        {
            long userId = 0L;
            self.tokenInfo.TryGetValue(token, out userId);
            return userId;
        }
        
        public static void Remove(this GameTokenInfoComponent self, string token)
        {
            self.tokenInfo.Remove(token);
        }

        private static async ETTask TimeoutRemoveKey(this GameTokenInfoComponent self, string token)
        {
            // The removal runs after 20000 ms even if Remove has already been called; removing a
            // missing key does nothing.
            await TimerComponent.Instance.WaitAsync(20000);
            self.tokenInfo.Remove(token);
        }
    }
}
