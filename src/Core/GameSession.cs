using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SAM.API;
using SAM.Game.Stats;

namespace CaldeVio.Core
{
    /// <summary>
    /// One game's achievements and stats, read from Steam and its schema file. Callbacks arrive
    /// through Client.RunCallbacks, on the thread that calls it.
    /// </summary>
    internal class GameSession
    {
        public readonly Client Client;
        public readonly uint AppId;
        public readonly string Name;
        /// <summary>
        /// Raised on the thread that called the method or ran the callbacks.
        /// </summary>
        public event Action Changed;

        public List<Achievement> Achievements = new List<Achievement>();
        public List<StatInfo> Stats = new List<StatInfo>();
        /// <summary>
        /// Holds only the refusals of the last Store, which clears it first.
        /// </summary>
        public readonly List<Achievement> Rejected = new List<Achievement>();
        public bool Loading;
        public string Error;
        public bool PercentagesReady;
        /// <summary>
        /// Milliseconds from Environment.TickCount. The subtraction in Poll still gives the elapsed
        /// time across the counter's wrap, in the default unchecked context.
        /// </summary>
        private int requestedAt;

        public int Total { get { return Achievements.Count; } }
        public int Unlocked { get { return Achievements.Count(a => a.Achieved); } }
        public int UnlockableLocked { get { return Achievements.Count(a => !a.Achieved && !a.Blocked); } }
        public int PendingStats { get { return Stats.Count(s => s.IsModified); } }
        public int Pending { get { return Achievements.Count(a => a.Dirty) + PendingStats; } }

        public GameSession(Client client, uint appId)
        {
            Client = client;
            AppId = appId;
            Name = client.SteamApps001.GetAppData(appId, "name") ?? "AppID " + appId;
            // Both handlers check GameId, so a reply for another app is ignored.
            client.CreateAndRegisterCallback<SAM.API.Callbacks.UserStatsReceived>().OnRun += OnStatsReceived;
            client.CreateAndRegisterCallback<SAM.API.Callbacks.GlobalAchievementPercentagesReady>().OnRun += OnPercentages;
        }

        public void Refresh()
        {
            Loading = true;
            Error = null;
            // Cleared so percentages from the previous load are not shown as ready.
            PercentagesReady = false;
            requestedAt = Environment.TickCount;
            Client.SteamUserStats.RequestCurrentStats();
            Changed?.Invoke();
        }

        public void Poll()
        {
            // Gives up only after 10 seconds without a reply. Clearing Loading also ends the wait
            // loop in Worker.Load.
            if (!Loading || Environment.TickCount - requestedAt < 10000) return;
            Error = "A Steam não respondeu a tempo. Confira se ela está aberta e tente Recarregar.";
            Loading = false;
            Changed?.Invoke();
        }

        private void OnStatsReceived(SAM.API.Types.UserStatsReceived r)
        {
            if (r.GameId != AppId) return;
            // Steam's result 1 means OK. On any other result the previous lists stay and only
            // Error is set.
            if (r.Result != 1)
                Error = "A Steam não entregou as conquistas deste jogo (código " + r.Result + "). Confira se ele está na sua conta.";
            else
            {
                // The cache is written from the freshly loaded lists, and percentages are
                // requested only once the achievements exist for OnPercentages to fill.
                Load();
                SaveProgress();
                Client.SteamUserStats.RequestGlobalAchievementPercentages();
            }
            // Cleared on both branches, so Poll's timeout cannot fire after a reply.
            Loading = false;
            Changed?.Invoke();
        }

        private void OnPercentages(SAM.API.Types.GlobalAchievementPercentagesReady r)
        {
            if (r.GameId != AppId || r.Result != 1) return;
            foreach (var a in Achievements)
                if (Client.SteamUserStats.GetAchievementAchievedPercent(a.Def.Id, out float p)) a.Percent = p;
            PercentagesReady = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Where Steam keeps the games' UserGameStatsSchema_&lt;appid&gt;.bin files.
        /// </summary>
        internal static string SchemaFolder
        {
            get { return Path.Combine(Steam.GetInstallPath(), "appcache", "stats"); }
        }

        /// <summary>
        /// The schema's stat entries, or null when the game has no schema file.
        /// </summary>
        internal static List<KeyValue> SchemaStats(uint appId)
        {
            string path = Path.Combine(SchemaFolder, "UserGameStatsSchema_" + appId + ".bin");
            if (!File.Exists(path)) return null;
            // The schema nests its stats under the app ID as a culture-invariant decimal string,
            // e.g. "220200" then "stats".
            return KeyValue.Load(path)[appId.ToString(CultureInfo.InvariantCulture)]["stats"].Children;
        }

        internal static bool IsAchievementBlock(KeyValue stat)
        {
            int type = stat["type"].AsInt(0);
            // Types 4 and 5 hold achievements. Load reads 1 as an int stat and 2 as a float stat,
            // and skips every other type.
            return type == 4 || type == 5;
        }

        private void Load()
        {
            var achievements = new List<Achievement>();
            var stats = new List<StatInfo>();
            var us = Client.SteamUserStats;
            // A game without a schema file loads empty, with no error.
            foreach (var stat in SchemaStats(AppId) ?? new List<KeyValue>())
            {
                int type = stat["type"].AsInt(0);
                string id = stat["name"].AsString(null);
                if (type == 1 || type == 2)
                {
                    StatInfo s;
                    if (type == 1)
                    {
                        us.GetStatValue(id, out int v);
                        s = new IntStatInfo { OriginalValue = v, IntValue = v };
                    }
                    else
                    {
                        us.GetStatValue(id, out float v);
                        s = new FloatStatInfo { OriginalValue = v, FloatValue = v };
                    }
                    s.Id = id;
                    s.DisplayName = stat["display"]["name"].AsString(null);
                    s.IsIncrementOnly = stat["incrementonly"].AsInt(0) != 0;
                    s.Permission = stat["permission"].AsInt(0);
                    stats.Add(s);
                }
                else if (IsAchievementBlock(stat))
                {
                    foreach (var bit in stat["bits"].Children)
                        achievements.Add(MakeAchievement(bit));
                }
            }
            // The new lists are built in full before they replace the old ones.
            Achievements = achievements;
            Stats = stats;
        }

        private Achievement MakeAchievement(KeyValue bit)
        {
            var display = bit["display"];
            var def = new AchievementDefinition
            {
                Id = bit["name"].AsString(""),
                Description = Localized(display["desc"]),
                IconNormal = bit["icon"].AsString(null),
                IconLocked = bit["icon_gray"].AsString(null),
                IsHidden = bit["hidden"].AsInt(0) != 0,
                Permission = bit["permission"].AsInt(0),
            };
            // Falls back to the API name when the schema has no name in any language it reads.
            def.Name = Localized(display["name"]) ?? def.Id;

            Client.SteamUserStats.GetAchievementAndUnlockTime(def.Id, out bool achieved, out uint time);
            // Target starts equal to Achieved, so a fresh load has nothing pending.
            var a = new Achievement { Def = def, Achieved = achieved, Target = achieved };
            // A time of 0 leaves UnlockTime null. Unix seconds become local time.
            if (achieved && time > 0) a.UnlockTime = DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;

            // 0 means the achievement belongs to the base game.
            uint dlc = (uint)bit["dlc"].AsInt(0);
            if (dlc != 0)
            {
                def.DlcName = Client.SteamApps001.GetAppData(dlc, "name") ?? "AppID " + dlc;
                a.DlcMissing = !Client.SteamApps008.IsSubscribedApp(dlc);
            }
            return a;
        }

        /// <summary>
        /// A plain string, or a node of languages: Portuguese when the game has it, else English.
        /// </summary>
        private static string Localized(KeyValue kv)
        {
            // A node without children is a plain string. Otherwise "brazilian" wins over
            // "english", and the result is null when neither exists.
            if (kv.Children.Count == 0) return kv.AsString(null);
            return kv["brazilian"].AsString(null) ?? kv["english"].AsString(null);
        }

        private void SaveProgress()
        {
            // The latest unlock time, or null when no achievement has one.
            var last = Achievements.Where(a => a.UnlockTime != null).Select(a => a.UnlockTime).DefaultIfEmpty(null).Max();
            new GameProgress
            {
                // In the sample game: Total 10, Unlocked 4, Unlockable 4, ProtectedLocked 1,
                // DlcLocked 1.
                Total = Total,
                Unlocked = Unlocked,
                Unlockable = UnlockableLocked,
                ProtectedLocked = Achievements.Count(a => a.IsProtected && !a.Achieved),
                // Same count as the game window's chip: protection wins over a missing DLC.
                DlcLocked = Achievements.Count(a => a.DlcMissing && !a.IsProtected && !a.Achieved),
                LastUnlock = last,
            }.Save(AppId);
        }

        public void MarkAllUnlockable(bool state)
        {
            foreach (var a in Achievements)
                if (!a.Blocked) a.Target = state;
            Changed?.Invoke();
        }

        public void Discard()
        {
            // Restores what Steam last gave; Rejected is left as it is.
            foreach (var a in Achievements) a.Target = a.Achieved;
            foreach (var s in Stats)
            {
                if (s is IntStatInfo i) i.IntValue = i.OriginalValue;
                else if (s is FloatStatInfo f) f.FloatValue = f.OriginalValue;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Sends every pending change and stores it. Achievements that Steam refuses go to
        /// Rejected; the result is null, or why the store failed.
        /// </summary>
        public string Store(out int achievements, out int stats)
        {
            var us = Client.SteamUserStats;
            Rejected.Clear();
            achievements = 0;
            stats = 0;
            // An achievement counts only when SetAchievement accepts it, while every modified stat
            // counts. OriginalValue and Achieved are not updated here, so only a reload clears
            // Pending.
            foreach (var a in Achievements.Where(x => x.Dirty))
            {
                if (us.SetAchievement(a.Def.Id, a.Target)) achievements++;
                else Rejected.Add(a);
            }
            foreach (var s in Stats.Where(x => x.IsModified))
            {
                if (s is IntStatInfo i) us.SetStatValue(s.Id, i.IntValue);
                else us.SetStatValue(s.Id, ((FloatStatInfo)s).FloatValue);
                stats++;
            }
            return us.StoreStats() ? null : "A Steam não gravou as alterações. Tente de novo em instantes.";
        }

        public bool ResetAll(bool achievementsToo)
        {
            // Returns Steam's answer without reloading the lists, so callers Refresh to see the
            // reset.
            return Client.SteamUserStats.ResetAllStats(achievementsToo);
        }
    }
}
