namespace Jalnolor.Npc
{
    /// <summary>
    /// The six biome rungs of an NPC land: Meadows -> Black Forest -> Swamp ->
    /// Mountain -> Plains -> Mistlands.
    /// </summary>
    internal enum LandTier
    {
        /// <summary>
        /// Values rise with biome progression, so tier comparisons follow this order.
        /// </summary>
        Meadows = 0,
        BlackForest = 1,
        Swamp = 2,
        Mountain = 3,
        Plains = 4,
        Mistlands = 5,
    }
}
