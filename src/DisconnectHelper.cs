/*
 * Delays Session disposal through TimerComponent and guards against the session changing during
 * the wait.
 */
using System;

namespace ET.Server
{
    public static class DisconnectHelper
    {
        /// <summary>
        /// 断开Session，等1秒后再断开，这样消息能尽量发出去
        /// </summary>
        /// <param name="self"></param>
        public static async ETTask Disconnect(this Session self)
        {
            if (self == null || self.IsDisposed)
            {
                return;
            }

            long instanceId = self.InstanceId;

            await TimerComponent.Instance.WaitAsync(1000);

            // A changed InstanceId means the session is no longer the same live entity, so it is
            // left alone.
            if (self.InstanceId != instanceId)
            {
                return;
            }

            self.Dispose();
        }
    }
}
