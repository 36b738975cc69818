namespace Jalnolor.Colonies
{
    // One item's row in a colony's ledger: a count per chronicle section.
    internal sealed class ItemLedger
    {
        internal const int Sections = 7;

        internal string Item = string.Empty;
        /// <summary>
        /// Indexed by the section's number, so every section must be below 7.
        /// </summary>
        internal readonly int[] Counts = new int[Sections];

        internal int Of(ChronicleSection section) => Counts[(int)section];

        // What was stored of this item less what was taken.
        internal int Net => Of(ChronicleSection.Stored) - Of(ChronicleSection.Taken);
    }
}
