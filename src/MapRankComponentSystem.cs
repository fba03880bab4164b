/*
 * Tracks player contribution on the parent Map and pushes the ranking to the map's Player. Each
 * Update before the game is over adds a level-based amount to every living unit player; at most
 * every 3000 ms, Sort builds the top three and sends it only when names or rankings differ from
 * LastInfoListProto. OnGameOver sends a top-50 list with contribution values once, without that
 * comparison.
 */
using System.Collections.Generic;
using System.Linq;
using Model;

namespace ET.Server
{
    [FriendOf(typeof (MapRankComponent))]
    [FriendOf(typeof (Map))]
    public static class MapRankComponentSystem
    {
        /// <summary>
        /// Adds contribution once per Update call, not per unit of time: level 1, 2 or 3 adds the
        /// same number, and any other level adds 0. A level 2 player alive through 10 Updates gains
        /// 20.
        /// </summary>
        private static void AddContributeValue(this MapRankComponent self)
        {
            var map = self.GetParent<Map>();
            foreach(var unitPlayerData in map.UnitPlayers.Values)
            {
                //玩家倒地不计算贡献
                if (unitPlayerData.DeadState == 1)
                {
                    continue;
                }
                int value = unitPlayerData.Level switch
                {
                    1 => 1,
                    2 => 2,
                    3 => 3,
                    _ => 0
                };
                MapSystem.AddContributeValue(map,unitPlayerData.OpenId,value);
            }
        }
      
        private static void Sort(this MapRankComponent self)
        {
            var map = self.GetParent<Map>();
            var unitPlayers = map.UnitPlayers.Values.Where(unitPlayer => unitPlayer != null).ToList();
            if (unitPlayers != null && unitPlayers.Count > 0)
            {
                // Sorts by ContributeValue in descending order. List.Sort is not stable, so
                // players with equal values can swap places between pushes.
                unitPlayers.Sort((r1,r2) => r2.ContributeValue.CompareTo(r1.ContributeValue));
            }
            int ranking = 1;
            List<RankInfo> infoList = new List<RankInfo>();
            // TakeWhile checks ranking before each element and the body increments it, so at most
            // three entries are taken: with five players the ranks are 1, 2 and 3.
            foreach (var unitPlayerData in unitPlayers.TakeWhile(unitPlayerData => ranking <= 3))
            {
                RankInfo rankInfo = new RankInfo();
                rankInfo.Name = unitPlayerData.Name;
                rankInfo.Url = unitPlayerData.Url;
                rankInfo.Ranking = ranking;
                infoList.Add(rankInfo);
                ranking++;
            }
            // The comparison looks only at trimmed names and rankings, so a change to Url alone
            // does not trigger a push.
            var isEqual = self.IsEqual(infoList);
            if (isEqual)
            {
                return;
            }
            if (map.Player != null)
            {
                MessageHelper.SendToClient(map.Player,new G2C_RankNotify() { InfoList = infoList});
                // LastInfoListProto is updated only when a push is sent; without a Player, the
                // next Sort compares against the older list.
                self.LastInfoListProto = infoList;
            }
        }

        /// <summary>
        /// Returns false when the counts differ. Otherwise it compares entry by entry, skipping
        /// pairs where either entry is null, so two empty lists count as equal and nothing is
        /// pushed.
        /// </summary>
        private static bool IsEqual(this MapRankComponent self, List<RankInfo> infoList)
        {
            if (self.LastInfoListProto.Count != infoList.Count)
            {
                return false;
            }
            for (int i = 0; i < infoList.Count; i++)
            {
                var info1 = infoList[i];
                var info2 = self.LastInfoListProto[i];
                if (info1 != null && info2 != null)
                {
                    if (!info1.Name.Trim().Equals(info2.Name.Trim()) || info1.Ranking != info2.Ranking)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds up to 50 entries that include Value and always sends them to an attached Player.
        /// Unlike Sort, it neither checks for changes nor updates LastInfoListProto.
        /// </summary>
        public static void OnGameOver(this MapRankComponent self)
        {
            var map = self.GetParent<Map>();
            var unitPlayers = map.UnitPlayers.Values.Where(unitPlayer => unitPlayer != null).ToList();
            if (unitPlayers != null && unitPlayers.Count > 0)
            {
                unitPlayers.Sort((r1,r2) => r2.ContributeValue.CompareTo(r1.ContributeValue));
            }
            int ranking = 1;
            List<RankInfo> infoList = new List<RankInfo>();
            foreach (var unitPlayerData in unitPlayers.TakeWhile(unitPlayerData => ranking <= 50))
            {
                RankInfo rankInfo = new RankInfo();
                rankInfo.Name = unitPlayerData.Name;
                rankInfo.Url = unitPlayerData.Url;
                rankInfo.Value = unitPlayerData.ContributeValue;
                rankInfo.Ranking = ranking;
                infoList.Add(rankInfo);
                ranking++;
            }

            if (map.Player != null)
            {
                MessageHelper.SendToClient(map.Player,new G2C_RankNotify() { InfoList = infoList});
            }
        }
        public class MapRankComponentAwakeSystem : AwakeSystem<MapRankComponent>
        {
            protected override void Awake(MapRankComponent self)
            {
                Log.Info($"创建场景贡献榜组件");
            }
        }

        public class MapRankComponentDestroySystem : DestroySystem<MapRankComponent>
        {
            protected override void Destroy(MapRankComponent self)
            {
                Log.Info($"销毁场景贡献榜组件");
            }
        }
        public class MapRankComponentUpdateSystem : UpdateSystem<MapRankComponent>
        {
            protected override void Update(MapRankComponent self)
            {
                var map = self.GetParent<Map>();
                if (MapSystem.IsGameOver(map))
                {
                    return;
                }
                // Contribution is added before the time check, so it accrues on every Update even
                // when no push is due.
                self.AddContributeValue();
                var now = TimeHelper.ClientNow();
                if (now < self.NextPushTime)
                {
                    return;
                }
                self.Sort();
                // Worked example: at now = 10000 a push is considered and NextPushTime becomes
                // 13000; Updates before 13000 only add contribution.
                self.NextPushTime =  now + 3000;
            }
        }
    }
}
