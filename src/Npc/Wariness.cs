namespace Jalnolor.Npc
{
    /// <summary>
    /// An NPC's stance: at ease, or backing away.
    /// </summary>
    internal enum Wariness
    {
        /// <summary>
        /// AtEase is zero, so a default Wariness is at ease.
        /// </summary>
        AtEase = 0,
        Backing = 1,
    }
}
