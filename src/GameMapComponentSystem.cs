/*
 * Holds the maps by instance id in allMaps, with a second index from room id to map id in rooms.
 * Awake publishes the component as GameMapComponent.Instance. GetMapByRoomId resolves a room
 * through both dictionaries.
 */
using System.Linq;

namespace ET.Server
{
    [FriendOfAttribute(typeof (ET.Server.GameMapComponent))]
    public static  class GameMapComponentSystem
    {
        public class GameMapComponentAwakeSystem : AwakeSystem<GameMapComponent>
        {
            protected override void Awake(GameMapComponent self)
            {
                GameMapComponent.Instance = self;
            }
        }

        public class GameMapComponentDestroySystem: DestroySystem<GameMapComponent>
        {
            protected override void Destroy(GameMapComponent self)
            {
            }
        }

        public static void Add(this GameMapComponent self, long roomId, Map map)
        {
            // TryAdd leaves existing entries untouched, so a duplicate map id or room id keeps the
            // first value.
            self.allMaps.TryAdd(map.Id, map);
            self.rooms.TryAdd(roomId, map.Id);
        }

        public static Map Get(this GameMapComponent self, long instanceId)
        {
            self.allMaps.TryGetValue(instanceId, out Map map);
            return map;
        }
        
        public static void Remove(this GameMapComponent self, long instanceId, long roomId)
        {
            // The two ids are removed independently. Nothing checks that the room actually pointed
            // to this map.
            self.allMaps.Remove(instanceId);
            self.rooms.Remove(roomId);
        }

        public static Map[] GetAll(this GameMapComponent self)
        {
            // Returns a snapshot array, so later adds and removes do not affect the caller's copy.
            return self.allMaps.Values.ToArray();
        }
        
        public static Map GetMapByRoomId(this GameMapComponent self, long roomId)
        {
            if (!self.rooms.TryGetValue(roomId, out long mapId))
            {
                return null;
            }

            // A stored map id of 0 or below is treated as no map and yields null.
            if (mapId > 0)
            {
                return self.Get(mapId);
            }
            return null;
        }
    }
}
