/*
 * Picks game scene configs for a zone from StartSceneConfigCategory: either one chosen at random
 * or the whole list.
 */
using System.Collections.Generic;

namespace ET.Server
{
    public static class RealmGateAddressHelper
    {
        public static StartSceneConfig GetGame(int zone)
        {
            List<StartSceneConfig> zoneConfigs = StartSceneConfigCategory.Instance.Games[zone];
            // The random index selects one of the zone's game scenes.
            int n = RandomGenerator.RandomNumber(0, zoneConfigs.Count);
            return zoneConfigs[n];
        }
        
        public static List<StartSceneConfig> GetAllGame(int zone)
        {
            return StartSceneConfigCategory.Instance.Games[zone];
        }
    }
}
