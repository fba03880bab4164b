/*
 * Creates and removes the robot scenes held as children of a RobotManagerComponent.
 */
using System.Linq;

namespace ET.Server
{
    public static class RobotManagerComponentSystem
    {
        public static async ETTask<Scene> NewRobot(this RobotManagerComponent self, int zone)
        {
            await ETTask.CompletedTask;
            return null;
        }
        
        public static void RemoveAll(this RobotManagerComponent self)
        {
            // The children are copied to an array first, so disposing an entity does not change
            // the collection being enumerated.
            foreach (Entity item in self.Children.Values.ToArray())
            {
                item.Dispose();
            }
        }

        public static void Remove(this RobotManagerComponent self, long id)
        {
            // An unknown id yields null, and then nothing is disposed.
            Scene robot = self.GetChild<Scene>(id);
            robot?.Dispose();
        }
        
        //清理所有的Robot
        public static void Clear(this RobotManagerComponent self)
        {
            foreach (Entity item in self.Children.Values.ToArray())
            {
                item.Dispose();
            }
        }
    }
}
