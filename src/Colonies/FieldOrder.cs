namespace Jalnolor.Colonies
{
    /// <summary>
    /// One thing a field is told to grow, and how much of it: as much as fits, a number kept
    /// growing, or a number sown once.
    /// </summary>
    internal sealed class FieldOrder
    {
        /// <summary>The plant piece's prefab name.</summary>
        internal string Plant = string.Empty;
        internal SowMode Mode = SowMode.Fill;

        /// <summary>How many, for Keep and Once; Fill has no use for it.</summary>
        internal int Count;

        /// <summary>How many a one-off has sown so far; editing the order starts it again.</summary>
        internal int Sown;

        internal bool IsValid => !string.IsNullOrEmpty(Plant);

        /// <summary>
        /// Whether one more is wanted, given how many are in the ground now and whether the field
        /// has room. A count of zero or less never wants any.
        /// </summary>
        internal bool WantsMore(int growing, bool room)
        {
            if (!room) return false;
            switch (Mode)
            {
                case SowMode.Keep: return growing < Count;
                case SowMode.Once: return Sown < Count;
                default: return true;
            }
        }
    }
}
