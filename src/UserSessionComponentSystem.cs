/*
 * Maps user ids to session instance ids in UserSessionComponent.UserSession, with lookup,
 * insert-or-replace and removal; the destroy system empties the map.
 */
namespace ET.Server
{
    [FriendOf(typeof(UserSessionComponent))]
    public static class UserSessionComponentSystem
    {
        public static long Get(this UserSessionComponent self, long userId)
        {
            // An unknown user id gives 0, so a caller cannot tell a missing entry from a stored 0.
            if (!self.UserSession.TryGetValue(userId, out var value))
            {
                return 0;
            }
            return value;
        }

        public static void Add(this UserSessionComponent self, long userId, long instanceId)
        {
            // Adding an existing user id overwrites its instance id, so each user keeps only the
            // most recently added session.
            if (self.UserSession.ContainsKey(userId))
            {
                self.UserSession[userId] = instanceId;
            }
            else
            {
                self.UserSession.Add(userId, instanceId);
            }
        }

        public static void Remove(this UserSessionComponent self, long userId)
        {
            // Removing an id that is not present does nothing.
            if (self.UserSession.ContainsKey(userId))
            {
                self.UserSession.Remove(userId);
            }
        }

        #region 系统

        public class UserSessionComponentDestroySystem : DestroySystem<UserSessionComponent>
        {
            protected override void Destroy(UserSessionComponent self)
            {
                self.UserSession.Clear();
            }
        }

        #endregion
    }
}
