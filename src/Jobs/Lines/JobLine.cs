namespace Jalnolor.Jobs.Lines
{
    /// <summary>
    /// One item a job works on and how much is asked for - a target,
    /// absolute and kept, never a standing demand that follows the stock down.
    /// Nothing drops off the list when its target is met: a met line just sits
    /// until the stock falls, so the same job runs again on its own.
    /// </summary>
    internal sealed class JobLine
    {
        internal string Item = string.Empty;
        internal int Target = 1;

        /// <summary>
        /// A separate copy, so editing it leaves the job's own line as it was.
        /// </summary>
        internal JobLine Copy() => new JobLine { Item = Item, Target = Target };
    }
}
