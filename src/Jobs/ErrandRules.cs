namespace Jalnolor.Jobs
{
    /// <summary>
    /// The rules of the things a villager fetches and carries. Pure, so they can answer
    /// the test suite, which has only the game's code and this assembly to stand on.
    /// </summary>
    internal static class ErrandRules
    {
        /// <summary>
        /// The mid-errand states: a villager on the way or settling something down.
        /// </summary>
        internal static bool Busy(JobResult? errand)
            => errand == JobResult.Running || errand == JobResult.Completed;
    }
}
