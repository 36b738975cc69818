using Jalnolor.Gui.Rules;
using Jalnolor.Jobs;

namespace Jalnolor.Core
{
    // The per-game enable switches.
    // A gate that is off changes nothing: the mod behaves exactly as it did before the feature existed.
    internal static class FeatureGates
    {
        // Parties. The loot, raid and destiny code stays; only the way in is switched off.
        internal static bool Party => false;

        // Combat & fighting skills.
        internal static bool Combat => false;
        
        /// <summary>
        /// Per-job work switches.
        /// </summary>
        internal static bool WorkFlags => false;
        /// <summary>
        /// More than one colony per game.
        /// </summary>
        internal static bool MultiColony => false;

        // Local authoring and testing tools, kept off for the public package.
        internal static bool DevGallery => false;

        // Whether the running build ships a job.
        internal static bool Job(JobKind kind) => BuildFeatures.Job(kind);

        // Side-job quirks.
        internal static bool Leisure => true;

        // Life traits.
        internal static bool Life => false;

        // Enemy ships that land troops.
        internal static bool SeaRaids => false;

        // Whether one capability is locked, given what the running build has put in place for it.
        internal static bool Locked(Locked feature) =>
            Locks.IsLocked(feature, Built(feature));

        // What the running build has put in place for a feature.
        internal static bool Built(Locked feature)
        {
            // Each case states whether the running build ships the capability; an unlisted feature
            // counts as built.
            switch (feature)
            {
                case Gui.Rules.Locked.Farm: return true;
                case Gui.Rules.Locked.Repair: return false;
                case Gui.Rules.Locked.Build: return true;
                case Gui.Rules.Locked.Tend: return false;
                case Gui.Rules.Locked.Make: return false;
                case Gui.Rules.Locked.Herd: return false;
                case Gui.Rules.Locked.Parties:
                // Parties and boats share one answer.
                case Gui.Rules.Locked.Boats: return false;
                case Gui.Rules.Locked.Combat: return false;
                case Gui.Rules.Locked.WorkFlags: return false;
                case Gui.Rules.Locked.ManyKolonies: return false;
                case Gui.Rules.Locked.Settlers: return false;
                default: return true;
            }
        }
    }
}
