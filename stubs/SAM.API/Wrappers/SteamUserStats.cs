// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace SAM.API.Wrappers
{
    /// <summary>
    /// Achievements and stats of the app given to Client.Initialize, kept in standin/&lt;appid&gt;.txt.
    /// Nothing is known until RequestCurrentStats; changes stay in memory until StoreStats.
    /// </summary>
    public class SteamUserStats
    {
        private readonly Client client;
        private readonly AppList apps;
        private readonly string path;
        private readonly uint appId;

        private StatsFile current;
        private Dictionary<string, float> percents;

        internal SteamUserStats(Client client, AppList apps, string standin, uint appId)
        {
            this.client = client;
            this.apps = apps;
            this.appId = appId;
            path = Path.Combine(standin, appId + ".txt");
        }

        /// <summary>
        /// Rereads the file, dropping unstored changes, and queues UserStatsReceived: Result 1
        /// when the app is owned, else 2 (also 2 when the file exists but can't be read).
        /// </summary>
        public bool RequestCurrentStats()
        {
            int result = apps.Owns(appId) ? 1 : 2;
            current = TryRead();
            if (current == null)
            {
                result = 2;
            }
            client.Enqueue(new Types.UserStatsReceived { GameId = appId, Result = result });
            return true;
        }

        public bool GetAchievementAndUnlockTime(string id, out bool achieved, out uint unlockTime)
        {
            achieved = false;
            unlockTime = 0;
            StatsFile.Achievement a = FindAchievement(id);
            if (a == null)
            {
                return false;
            }
            achieved = a.Achieved;
            unlockTime = a.UnlockTime;
            return true;
        }

        /// <summary>
        /// False for an unknown id or one marked refuse. Setting an achievement to the state it
        /// already has keeps its unlock time.
        /// </summary>
        public bool SetAchievement(string id, bool state)
        {
            StatsFile.Achievement a = FindAchievement(id);
            if (a == null || a.Refuse)
            {
                return false;
            }
            if (a.Achieved != state)
            {
                a.Achieved = state;
                a.UnlockTime = state ? (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
            }
            return true;
        }

        public bool GetStatValue(string id, out int value)
        {
            StatsFile.Stat s = FindStat(id);
            value = s != null && !s.IsFloat ? s.IntValue : 0;
            return s != null && !s.IsFloat;
        }

        public bool GetStatValue(string id, out float value)
        {
            StatsFile.Stat s = FindStat(id);
            value = s != null && s.IsFloat ? s.FloatValue : 0;
            return s != null && s.IsFloat;
        }

        public bool SetStatValue(string id, int value)
        {
            StatsFile.Stat s = FindStat(id);
            if (s == null || s.IsFloat)
            {
                return false;
            }
            s.IntValue = value;
            return true;
        }

        public bool SetStatValue(string id, float value)
        {
            StatsFile.Stat s = FindStat(id);
            if (s == null || !s.IsFloat)
            {
                return false;
            }
            s.FloatValue = value;
            return true;
        }

        /// <summary>
        /// Writes the in-memory state back to the file; false before RequestCurrentStats or when
        /// the file can't be written.
        /// </summary>
        public bool StoreStats()
        {
            if (current == null)
            {
                return false;
            }
            try
            {
                current.Write(path, "Stands in for Steam's record of this user's achievements and stats for AppID " + appId + ".");
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public bool ResetAllStats(bool achievementsToo)
        {
            if (current == null)
            {
                return false;
            }
            foreach (StatsFile.Stat s in current.Stats.Values)
            {
                s.IntValue = 0;
                s.FloatValue = 0;
            }
            if (achievementsToo)
            {
                foreach (StatsFile.Achievement a in current.Achievements.Values)
                {
                    a.Achieved = false;
                    a.UnlockTime = 0;
                }
            }
            return StoreStats();
        }

        /// <summary>
        /// Reads the percentages from the file and queues GlobalAchievementPercentagesReady:
        /// Result 1 when any is 0 or more, else 2.
        /// </summary>
        public bool RequestGlobalAchievementPercentages()
        {
            StatsFile file = TryRead();
            percents = new Dictionary<string, float>(StringComparer.Ordinal);
            if (file != null)
            {
                foreach (StatsFile.Achievement a in file.Achievements.Values)
                {
                    if (a.Percent >= 0)
                    {
                        percents[a.Id] = a.Percent;
                    }
                }
            }
            int result = percents.Count > 0 ? 1 : 2;
            client.Enqueue(new Types.GlobalAchievementPercentagesReady { GameId = appId, Result = result });
            return true;
        }

        /// <summary>
        /// False, with -1, for an unknown id, one without a percentage, or before
        /// RequestGlobalAchievementPercentages.
        /// </summary>
        public bool GetAchievementAchievedPercent(string id, out float percent)
        {
            if (percents != null && id != null && percents.TryGetValue(id, out percent))
            {
                return true;
            }
            percent = -1;
            return false;
        }

        private StatsFile TryRead()
        {
            try
            {
                return StatsFile.Read(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private StatsFile.Achievement FindAchievement(string id)
        {
            return current != null && id != null && current.Achievements.TryGetValue(id, out var a) ? a : null;
        }

        private StatsFile.Stat FindStat(string id)
        {
            return current != null && id != null && current.Stats.TryGetValue(id, out var s) ? s : null;
        }
    }
}
