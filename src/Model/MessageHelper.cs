namespace ET.Server
{
    public static class MessageHelper
    {
        /// <summary>Runs the actor handler of the entity with that InstanceId in this process.</summary>
        public static void SendActor(long actorId, IActorMessage message)
        {
            ActorMessageDispatcherComponent.Instance.Handle(Root.Instance.Get(actorId), message);
        }

        public static void SendToClient(WNPlayer player, IMessage message)
        {
            player.Session.Send(message);
        }
    }
}
