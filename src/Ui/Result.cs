namespace Jalnolor.Ui
{
    /// <summary>What running an edit gives back: what it did, and what to tell the player.</summary>
    internal readonly struct Result
    {
        internal readonly Outcome Outcome;

        /// <summary>What to tell the player.</summary>
        internal readonly string Say;

        /// <summary>
        /// Say may be null, and the dispatcher then tells the player nothing.
        /// </summary>
        internal Result(Outcome outcome, string say = null)
        {
            Outcome = outcome;
            Say = say;
        }

        internal static Result Done(string say = null) => new Result(Outcome.Done, say);
        internal static Result Refused(string why) => new Result(Outcome.Refused, why);
        /// <summary>
        /// A property, so every read builds a fresh value with no message.
        /// </summary>
        internal static Result Unchanged => new Result(Outcome.Unchanged);
        internal static Result Asked(string say = null) => new Result(Outcome.Asked, say);
    }
}
