namespace Jalnolor.Jobs
{
    // A job's one voice. "cannot get there" is one sentence: six copies of it is six chances to
    // drift, and a job's voice is part of what it is.
    internal static class JobSays
    {
        /// <summary>
        /// Each line is the exact text a villager reports. Change the wording here so every job
        /// keeps saying the same thing.
        /// </summary>
        internal const string CannotGetThere = "cannot get there";
        internal const string WaitingForWorld = "waiting for the world";
        internal const string ItWasGone = "it was gone";
        internal const string OpeningTheChest = "opening the chest";
        internal const string BagFull = "my bag is full";
        internal const string ThatOneIsOut = "that one is out";

        // "we have enough <item>" says both what is short and what counts, so the people stop
        // asking about an item they can never have — stone out of a forest has none anywhere.
        internal const string WeHaveEnough = "we have enough";

        // The shape of every nothing-to-do-here line: a stem plus what was lacking, so a new job
        // names what it lacks and the form cannot drift.
        internal const string NothingToStem = "nothing to";

        internal static string NothingTo(string verb)
        {
            // NothingTo("chop") gives "nothing to chop". A null verb still yields the stem with
            // its trailing space.
            return NothingToStem + " " + verb;
        }
    }
}
