/*
 * Invoke-102 timer callback that runs Check on an ActorLocationSenderComponent, logging any
 * exception with its Id instead of letting it escape.
 */
using System;

namespace ET.Server
{
    [Invoke(102)]
    public class ActorLocationSenderChecker: ATimer<ActorLocationSenderComponent>
    {
        protected override void Run(ActorLocationSenderComponent self)
        {
            try
            {
                self.Check();
            }
            catch (Exception e)
            {
                Log.Error($"move timer error: {self.Id}\n{e}");
            }
        }
    }
}
