using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CaldeVio.Core
{
    /// <summary>
    /// A game of the library. Progress is null when there is neither a schema nor a cache.
    /// </summary>
    internal class GameEntry
    {
        public uint Id;
        public string Name;
        public string Type;   // normal | demo | mod
        public GameProgress Progress;

        /// <summary>
        /// The same key and addresses as the game window's header, so both share one picture.
        /// </summary>
        public string CoverKey { get { return "header:" + Id; } }
        public string[] CoverUrls
        {
            get
            {
                return new[]
                {
                    "https://shared.cloudflare.steamstatic.com/store_item_assets/steam/apps/" + Id + "/header.jpg",
                    "https://cdn.akamai.steamstatic.com/steam/apps/" + Id + "/header.jpg",
                };
            }
        }
    }

    /// <summary>
    /// A game's counts. Only those read back from the cache, which GameSession writes after
    /// each load, are the user's own (HasUserData).
    /// </summary>
    internal class GameProgress
    {
        public int Total, Unlocked, Unlockable, ProtectedLocked, DlcLocked;
        public DateTime? LastUnlock;
        public bool HasUserData;

        public bool Complete { get { return Total > 0 && Unlocked >= Total; } }
        public float Percent { get { return Total == 0 ? 0 : (float)Unlocked / Total; } }

        private static string CachePath(uint appId)
        {
            return Path.Combine(Paths.AppData, "progresso", appId + ".txt");
        }

        /// <summary>
        /// Line: total unlocked unlockable protectedLocked dlcLocked lastUnlockUnixTime (0 = none).
        /// </summary>
        public void Save(uint appId)
        {
            long last = LastUnlock == null ? 0 : new DateTimeOffset(LastUnlock.Value).ToUnixTimeSeconds();
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath(appId)));
            File.WriteAllText(CachePath(appId), string.Join(" ", Total, Unlocked, Unlockable, ProtectedLocked, DlcLocked, last));
        }

        /// <summary>
        /// The cached counts, or null when the game was never read.
        /// </summary>
        public static GameProgress Load(uint appId)
        {
            string path = CachePath(appId);
            if (!File.Exists(path)) return null;
            long[] n = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new GameProgress
            {
                Total = (int)n[0], Unlocked = (int)n[1], Unlockable = (int)n[2],
                ProtectedLocked = (int)n[3], DlcLocked = (int)n[4],
                LastUnlock = n[5] == 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(n[5]).LocalDateTime,
                HasUserData = true,
            };
        }
    }
}
