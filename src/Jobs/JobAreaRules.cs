using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The scopes a repeating job names and what their geometry falls back to. Pure, so
    /// they settle in the test suite against only the game's code and this assembly.
    /// </summary>
    internal static class JobAreaRules
    {
        /// <summary>
        /// Forget the scopes that no longer name a place. Names outlive the ward flags
        /// they came from — a removed flag must end the scope, or the job goes on with
        /// the footprint it last read. Returns how many were dropped, so the message can speak.
        /// </summary>
        internal static int DropGone(List<string> areas, ICollection<string> known)
        {
            if (areas == null || known == null) return 0;
            // Empty tokens are kept. Only names missing from the known set are removed.
            return areas.RemoveAll(token => !string.IsNullOrEmpty(token) && !known.Contains(token));
        }

        /// <summary>
        /// Whether a repeating job falls back to the kolony's own place: it names no scope
        /// here and none elsewhere.
        /// </summary>
        internal static bool FallsBackToBase(int namedHere, bool namedElsewhere)
            => namedHere == 0 && !namedElsewhere;
    }
}
