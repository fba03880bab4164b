/*
 * Links a session to its player. The awake system stores the logged-in PlayerInfo and its id, and
 * GetMyPlayer resolves that id through the scene's GamePlayerComponent, where OnLogin registered
 * the player. When the component is destroyed, it tears down the player's room and then removes
 * and disposes the player.
 */
namespace ET.Server
{
    [FriendOf(typeof(SessionPlayerComponent))]
    public static class SessionPlayerComponentSystem
    {
        /// <summary>
        /// This replaces the id set on awake, so later lookups resolve to the newly bound player.
        /// </summary>
        public static void BindPlayerId(this SessionPlayerComponent self, long playerId)
        {
            Log.Debug($"session玩家绑定组件 绑定玩家id={playerId}");
            self.PlayerId = playerId;
        }


        // ##### 获取信息
        public static WNPlayer GetMyPlayer(this SessionPlayerComponent self)
        {
            var gamePlayerComponent = self.DomainScene().GetComponent<GamePlayerComponent>();
            // Returns whatever GamePlayerComponent holds for the id, and the destroy system treats
            // null as no registered player.
            return gamePlayerComponent.Get(self.PlayerId);
        }

        #region 系统

        public class SessionPlayerComponentAwakeSystem : AwakeSystem<SessionPlayerComponent, PlayerInfo>
        {
            protected override void Awake(SessionPlayerComponent self, PlayerInfo playerInfo)
            {
                Log.Info($"创建session玩家绑定组件...");
                self.PlayerInfo = playerInfo;
                self.PlayerId = playerInfo.Id;
            }
        }

        public class SessionPlayerComponentDestroySystem : DestroySystem<SessionPlayerComponent>
        {
            protected override void Destroy(SessionPlayerComponent self)
            {
                var userPlayer = self.GetMyPlayer();
                if (userPlayer == null)
                    return;

                Log.Info($"玩家断线了, playerId={self.PlayerId}, name={userPlayer.GetName()}");
                var room = userPlayer.Map;
                if (room != null)
                {
                    // Clearing ready lets OnEndEnterScene run its battle-server calls again on the
                    // player's next scene entry.
                    userPlayer.GetComponent<PlayerTempDataComponent>().MapData.ready = false;
                    // History is synced while the player is still in the room, before the leave
                    // request and the removal.
                    room.SyncPlayerHistoryData(userPlayer);
                    room.PlayerLeaveRequest(userPlayer, false);
                    room.RemovePlayer(userPlayer, false);

                    // The room is then destroyed on the battle server, dropped from
                    // GameMapComponent by its id and room id, and disposed, so one player's
                    // disconnect ends the whole room.
                    room.DestroyZoneRequest();
                    var gameMapComponent = room.DomainScene().GetComponent<GameMapComponent>();
                    gameMapComponent.Remove(room.Id, room.RoomId);
                    room.Dispose();
                }
                // With or without a map, the disposed player leaves GamePlayerComponent.
                self.DomainScene().GetComponent<GamePlayerComponent>().Remove(userPlayer.GetId());
                userPlayer.Dispose();
            }
        }

        #endregion
    }
}
