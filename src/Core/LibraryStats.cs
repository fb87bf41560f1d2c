using System.Collections.Generic;

namespace CaldeVio.Core
{
    /// <summary>
    /// Totals over a set of games. The counts come only from games with the user's own data.
    /// </summary>
    internal class LibraryStats
    {
        public int Games, GamesWithData;
        public int Total, Unlocked, Unlockable, Protected, DlcLocked, Perfect;

        /// <summary>
        /// Includes protected and DLC-locked achievements.
        /// </summary>
        public int Locked { get { return Total - Unlocked; } }
        /// <summary>
        /// A fraction, not a percent: 4 of 10 gives 0.4. A Total of 0 gives 0 instead of NaN.
        /// </summary>
        public float Percent { get { return Total == 0 ? 0 : (float)Unlocked / Total; } }

        public static LibraryStats From(IEnumerable<GameEntry> games)
        {
            var s = new LibraryStats();
            foreach (var gm in games)
            {
                // Games counts every game given, while the sums take only games with the user's
                // own data.
                s.Games++;
                var p = gm.Progress;
                if (p == null || !p.HasUserData) continue;
                s.GamesWithData++;
                s.Total += p.Total;
                s.Unlocked += p.Unlocked;
                s.Unlockable += p.Unlockable;
                s.Protected += p.ProtectedLocked;
                s.DlcLocked += p.DlcLocked;
                if (p.Complete) s.Perfect++;
            }
            return s;
        }
    }
}
