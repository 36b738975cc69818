namespace Jalnolor.Npc
{
    /// <summary>
    /// How a crewed (NPC) settlement reacts to being approached. Data-only.
    /// </summary>
    internal enum NpcDisposition
    {
        /// <summary>No disposition set.</summary>
        None,
        /// <summary>Willing to trade and talk.</summary>
        Friendly,
        /// <summary>Defends its ground.</summary>
        Wary,
        /// <summary>Won't trade or talk.</summary>
        Hostile,
    }
}
