namespace Jalnolor.Jobs
{
    /// <summary>
    /// The bits of <see cref="JobDefinition.GatherFrom"/>: where a job saved before it was a list
    /// took its things from, kept until its upkeep has turned that into lines. A Gather job keeps
    /// 1 mine, 2 chop, 4 forage and 8 hunt; Farm 32 for the fields; Tend 128 for what the stations
    /// were fed; Make 16 for the benches' orders and 64 for what the stations cooked.
    /// </summary>
    internal static class GatherSource
    {
        /// <summary>What grows in the open: a Gather job that forages.</summary>
        internal const int OpenGround = 4;

        /// <summary>The orders on the Kolony's crafting benches: a Make job that took them up.</summary>
        internal const int Structures = 16;
    }
}
