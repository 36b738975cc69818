namespace Jalnolor.Jobs
{
    /// <summary>How many tries in a row have gone at the same target.</summary>
    internal struct Attempts
    {
        internal const int FruitlessAllowed = 4;

        internal ZDOID On;
        internal int Count;

        /// <summary>One more try - counting on from the last if it was at the same target, from one otherwise.</summary>
        internal Attempts Spent(ZDOID on) => new Attempts { On = on, Count = On == on ? Count + 1 : 1 };
    }
}
