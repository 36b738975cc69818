namespace Jalnolor.Colonies
{
    /// <summary>
    /// Stock order: one kind of item the colony keeps, and a count it brings a person to.
    /// </summary>
    /// <remarks>
    /// Not a job. A job is one finite thing that stops existing; a stock order stays for as
    /// long as the colony is there, because the question it answers ("do we have enough
    /// wood?") does not go away when the answer happens to be yes.
    /// </remarks>
    internal sealed class StructureOrder
    {
        /// <summary>
        /// Defaults to empty rather than null, so an unset order still has a string to compare and
        /// print.
        /// </summary>
        internal string Item = "";
        internal int Count;
        // Maintain is what an order has always done; Once lets a villager finish stocking
        // rather than fetch forever. Done keeps the line so it can be switched back on.
        internal OrderMode Mode = OrderMode.Maintain;
        internal bool Done;
    }
}
