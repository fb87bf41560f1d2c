namespace SAM.Game.Stats
{
    /// <summary>
    /// An achievement as the game's schema describes it, texts already in the user's language.
    /// </summary>
    internal class AchievementDefinition
    {
        public string Id;
        public string Name;
        public string Description;
        public string IconNormal;
        public string IconLocked;
        public bool IsHidden;
        public int Permission;
        /// <summary>
        /// The name of the DLC the achievement needs, or null.
        /// </summary>
        public string DlcName;
    }
}
