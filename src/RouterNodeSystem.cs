/*
 * Rate-limits outer messages per router node and sets up or clears a node's state. CheckOuterCount
 * counts messages in a window of about one second and refuses those beyond 1000. Awake and Destroy
 * set the node's times, endpoints and counters.
 */
namespace ET.Server
{
    [FriendOfAttribute(typeof (ET.Server.RouterNode))]
    public static  class RouterNodeSystem
    {
        public static bool CheckOuterCount(this ET.Server.RouterNode self, long timeNow)
        {
            // A LastCheckTime of 0 means no window has started yet, so the first call opens one.
            if (self.LastCheckTime == 0)
            {
                self.LastCheckTime = timeNow;
            }

            // The window resets only when more than 1000 ms have passed. A call exactly 1000 ms
            // later still counts toward the old window.
            if (timeNow - self.LastCheckTime > 1 * 1000)
            {
                // 超出1秒，则消息数置为0
                self.LimitCountPerSecond = 0;
                self.LastCheckTime = timeNow;
            }

            // For example, with a window opened at t=5000, the 1001st call up to t=6000 returns
            // false. A call at t=6001 resets the count to 1.
            if (++self.LimitCountPerSecond > 1000)
            {
                // 每个连接超出1秒钟发送1000个消息
                return false;
            }
            return true;
        }
     
        [ObjectSystem]
        public class RouterNodeAwakeSystem: AwakeSystem<RouterNode>
        {
            protected override void Awake(RouterNode self)
            {
                // Both receive times start at the current server time, so the node is treated as
                // freshly active.
                long timeNow = TimeHelper.ServerNow();
                self.LastRecvInnerTime = timeNow;
                self.LastRecvOuterTime = timeNow;
                self.OuterIpEndPoint = null;
                self.InnerIpEndPoint = null;
                self.RouterSyncCount = 0;
                self.OuterConn = 0;
                self.InnerConn = 0;
            }
        }

        [ObjectSystem]
        public class RouterNodeDestroySystem: DestroySystem<RouterNode>
        {
            protected override void Destroy(RouterNode self)
            {
                // Destroy also clears InnerAddress and SyncCount, which Awake does not set.
                self.OuterConn = 0;
                self.LastRecvInnerTime = 0;
                self.LastRecvOuterTime = 0;
                self.InnerConn = 0;
                self.OuterIpEndPoint = null;
                self.InnerIpEndPoint = null;
                self.InnerAddress = null;
                self.RouterSyncCount = 0;
                self.SyncCount = 0;
            }
        }
    }
}
