using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SAM.API;

namespace CaldeVio.Core
{
    /// <summary>
    /// The user's games that have achievements: every schema file in Steam's cache whose app the
    /// user owns.
    /// </summary>
    internal class GameCatalog
    {
        private readonly Client client;

        public GameCatalog(Client client)
        {
            this.client = client;
        }

        public Task<List<GameEntry>> LoadAsync(IProgress<string> progress)
        {
            // The scan runs on a pool thread, so Report on the given progress is called from that
            // thread.
            return Task.Run(() =>
            {
                progress?.Report("Procurando jogos com conquistas…");
                var list = new List<GameEntry>();
                string dir = GameSession.SchemaFolder;
                if (!Directory.Exists(dir)) return list;
                foreach (string file in Directory.GetFiles(dir, "UserGameStatsSchema_*.bin"))
                {
                    // "UserGameStatsSchema_220200.bin" leaves "220200".
                    string digits = Path.GetFileNameWithoutExtension(file).Substring("UserGameStatsSchema_".Length);
                    // NumberStyles.None takes digits only, with no sign, spaces or separators, so
                    // any other file matching the pattern is skipped rather than misread.
                    if (!uint.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out uint id) || !Owns(id)) continue;
                    // Skips -1 (the file is gone) and 0, so games whose schema has only stats are
                    // never listed.
                    if (CountAchievements(id) <= 0) continue;
                    var gm = Make(id, client.SteamApps001.GetAppData(id, "type"));
                    progress?.Report("Lendo " + gm.Name + "…");
                    RefreshProgress(gm);
                    list.Add(gm);
                }
                return list;
            });
        }

        public GameEntry Make(uint id, string type)
        {
            return new GameEntry
            {
                Id = id,
                Name = client.SteamApps001.GetAppData(id, "name") ?? "AppID " + id,
                Type = type == "demo" || type == "mod" ? type : "normal",
            };
        }

        public bool Owns(uint id)
        {
            return client.SteamApps008.IsSubscribedApp(id);
        }

        /// <summary>
        /// The cached progress when the game was read before; else only the schema's count.
        /// </summary>
        public void RefreshProgress(GameEntry gm)
        {
            var p = GameProgress.Load(gm.Id);
            if (p == null)
            {
                int total = CountAchievements(gm.Id);
                // A negative count means no schema file, and Progress stays null. A schema with no
                // achievements still gets Total 0.
                if (total >= 0) p = new GameProgress { Total = total };
            }
            gm.Progress = p;
        }

        /// <summary>
        /// -1 when the game has no schema file.
        /// </summary>
        private static int CountAchievements(uint id)
        {
            var stats = GameSession.SchemaStats(id);
            // Achievements are the children of each block's "bits"; two blocks with 3 and 2 bits
            // give 5.
            return stats == null ? -1 : stats.Where(GameSession.IsAchievementBlock).Sum(s => s["bits"].Children.Count);
        }

        public static IEnumerable<GameEntry> Sort(IEnumerable<GameEntry> games, string sort)
        {
            var byName = StringComparer.CurrentCultureIgnoreCase;
            switch (sort)
            {
                case "progress":
                    // Games with the user's own data come first, then the higher percent, then the
                    // name.
                    return games.OrderBy(g => g.Progress != null && g.Progress.HasUserData ? 0 : 1)
                        .ThenByDescending(g => g.Progress?.Percent ?? 0).ThenBy(g => g.Name, byName);
                case "count":
                    return games.OrderByDescending(g => g.Progress?.Total ?? 0).ThenBy(g => g.Name, byName);
                case "recent":
                    // Descending order puts a null LastUnlock last.
                    return games.OrderByDescending(g => g.Progress?.LastUnlock).ThenBy(g => g.Name, byName);
                default:
                    return games.OrderBy(g => g.Name, byName);
            }
        }
    }
}
