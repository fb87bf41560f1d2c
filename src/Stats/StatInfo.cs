namespace SAM.Game.Stats
{
    /// <summary>
    /// A stat from the schema with the user's value; OriginalValue is what Steam last gave.
    /// </summary>
    internal abstract class StatInfo
    {
        public string Id;
        public string DisplayName;
        public bool IsIncrementOnly;
        public int Permission;

        public abstract object Value { get; }
        public abstract bool IsModified { get; }
    }

    internal class IntStatInfo : StatInfo
    {
        public int OriginalValue;
        public int IntValue;

        public override object Value { get { return IntValue; } }
        /// <summary>
        /// OriginalValue is set only by a load, so a stored change still counts as modified until
        /// the game is read again.
        /// </summary>
        public override bool IsModified { get { return IntValue != OriginalValue; } }
    }

    internal class FloatStatInfo : StatInfo
    {
        public float OriginalValue;
        public float FloatValue;

        public override object Value { get { return FloatValue; } }
        /// <summary>
        /// An exact comparison: setting the value back to the original clears the change.
        /// </summary>
        public override bool IsModified { get { return FloatValue != OriginalValue; } }
    }
}
