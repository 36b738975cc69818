namespace Jalnolor.Npc
{
    /// <summary>
    /// What a cleared NPC dwelling loots as.
    /// </summary>
    internal enum LootTheme
    {
        /// <summary>
        /// Values are explicit, so reordering names keeps stored numbers stable.
        /// </summary>
        Food = 0,
        Materials = 1,
        Tools = 2,
        Valuables = 3,
    }
}
