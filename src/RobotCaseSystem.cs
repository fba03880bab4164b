/*
 * Batch helpers for creating robot scenes from a RobotCase. The count-based public methods start
 * one creation task per robot without awaiting each, then wait for all of them, adding each
 * produced robot to the caller's list. A failure in one creation is logged and does not stop the
 * others. NewZoneRobot gives each robot its own zone, and a single robot is named after its zone.
 */
using System;
using System.Collections.Generic;

namespace ET.Server
{
    [Invoke((long)RobotCaseType.FirstCase)]
    public class RobotCase_FirstCase: ARobotCase
    {
        protected override async ETTask Run(RobotCase robotCase)
        {
            await ETTask.CompletedTask;
        }
    }
    
    public static class RobotCaseSystem
    {
        public static async ETTask NewRobot(this RobotCase self, int count, List<Scene> scenes)
        {
            // A count of 0 gives an empty batch that completes at once, while a negative count
            // makes the array allocation throw before any robot starts.
            ETTask[] tasks = new ETTask[count];
            for (int i = 0; i < count; i++)
            {
                tasks[i] = self.NewRobot(scenes);
            }
            await ETTaskHelper.WaitAll(tasks);
        }

        private static async ETTask NewRobot(this RobotCase self, List<Scene> scenes)
        {
            try
            {
                // The robot is added only when the await completes without throwing, so scenes can
                // end up with fewer entries than count.
                Scene robot = await self.NewRobot();
                scenes.Add(robot);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public static async ETTask NewZoneRobot(this RobotCase self, int zone, int count, List<Scene> scenes)
        {
            ETTask[] tasks = new ETTask[count];
            for (int i = 0; i < count; i++)
            {
                // Zones are consecutive from the given one, so zone 5 with count 3 creates robots
                // for zones 5, 6 and 7.
                tasks[i] = self.NewZoneRobot(zone + i, scenes);
            }
            await ETTaskHelper.WaitAll(tasks);
        }
        
        private static async ETTask NewZoneRobot(this RobotCase self, int zone, List<Scene> scenes)
        {
            try
            {
                Scene robot = await self.NewRobot(zone);
                scenes.Add(robot);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public static async ETTask<Scene> NewRobot(this RobotCase self, int zone)
        {
            // The name is built from the zone, so zone 7 gives Robot_7.
            return await self.NewRobot(zone, $"Robot_{zone}");
        }
        
        public static async ETTask<Scene> NewRobot(this RobotCase self, int zone, string name)
        {
            await ETTask.CompletedTask;
            return null;
        }
        
        private static async ETTask<Scene> NewRobot(this RobotCase self)
        {
            await ETTask.CompletedTask;
            return null;
        }
    }
}
