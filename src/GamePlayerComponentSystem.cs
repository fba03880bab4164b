/*
 * Holds players by id in idPlayers and provides add, lookup, removal and a snapshot of all
 * players. The awake and destroy systems do nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace ET.Server
{
    [FriendOfAttribute(typeof (ET.Server.GamePlayerComponent))]
    public static  class GamePlayerComponentSystem
    {
        public class PlayerComponentAwakeSystem : AwakeSystem<GamePlayerComponent>
        {
            protected override void Awake(GamePlayerComponent self)
            {
            }
        }

        public class PlayerComponentDestroySystem: DestroySystem<GamePlayerComponent>
        {
            protected override void Destroy(GamePlayerComponent self)
            {
            }
        }

        public static void Add(this GamePlayerComponent self, long playerId, WNPlayer player)
        {
            // The indexer replaces any player already stored under the same id.
            self.idPlayers[playerId] = player;
        }

        public static WNPlayer Get(this GamePlayerComponent self, long id)
        {
            // An unknown id returns null.
            self.idPlayers.TryGetValue(id, out WNPlayer gamer);
            return gamer;
        }
        
        public static void Remove(this GamePlayerComponent self, long id)
        {
            self.idPlayers.Remove(id);
        }

        public static WNPlayer[] GetAll(this GamePlayerComponent self)
        {
            // Returns an array copy of the current players.
            return self.idPlayers.Values.ToArray();
        }
    }
}
