namespace Jalnolor.Jobs.Lines
{
    /// <summary>What <see cref="LineRouter.VerdictFor"/> concluded about one line.</summary>
    internal readonly struct LineVerdict
    {
        internal LineVerdict(LineState state, LineWhy why = LineWhy.None, string detail = null)
        {
            State = state;
            Why = why;
            // A null detail becomes empty, so readers never see null.
            Detail = detail ?? string.Empty;
        }

        /// <summary>What this line is to the colony overall.</summary>
        internal LineState State { get; }

        internal LineWhy Why { get; }

        /// <summary>The name behind a verdict, where one is given.</summary>
        internal string Detail { get; }

        internal bool Wanted => State == LineState.Wanted;

        /// <summary>
        /// A fresh wanted verdict with no reason, for a work kind that has nothing against a line.
        /// </summary>
        internal static LineVerdict Go => new LineVerdict(LineState.Wanted);
    }
}
