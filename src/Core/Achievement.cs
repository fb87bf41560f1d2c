using System;
using SAM.Game.Stats;

namespace CaldeVio.Core
{
    /// <summary>
    /// An achievement with the user's state. Target is what Save will write; the row is Dirty
    /// while it differs from Achieved.
    /// </summary>
    internal class Achievement
    {
        public AchievementDefinition Def;
        public bool Achieved;
        public DateTime? UnlockTime;
        public float Percent = -1;
        public bool Target;
        public bool DlcMissing;

        public bool IsProtected { get { return (Def.Permission & 3) != 0; } }
        public bool Blocked { get { return IsProtected || DlcMissing; } }
        public bool Dirty { get { return Target != Achieved; } }
    }

    internal enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

    internal static class RarityOf
    {
        /// <summary>
        /// An unknown percentage (below 0) counts as Common, which draws no chip.
        /// </summary>
        public static Rarity Get(float percent)
        {
            if (percent < 0) return Rarity.Common;
            if (percent < 5) return Rarity.Legendary;
            if (percent < 10) return Rarity.Epic;
            if (percent < 20) return Rarity.Rare;
            if (percent < 50) return Rarity.Uncommon;
            return Rarity.Common;
        }
    }
}
