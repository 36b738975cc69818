using Jalnolor.Jobs;

namespace Jalnolor.Core
{
    /// <summary>
    /// Which features this build ships.
    /// </summary>
    internal static class BuildFeatures
    {
        /// <summary>
        /// These are constants, so code guarded by them is decided at compile time. Changing one
        /// needs a rebuild.
        /// </summary>
        internal const bool Patreon = false;        // H+ and membership surfaces
        internal const bool Party = false;          // each adventurer guards a worksite
        internal const bool Combat = false;         // the colony raids certain prey
        internal const bool WorkFlags = false;      // the work queue as flags on the world
        internal const bool MultiColony = false;    // a second settlement: its own board, ledger and people
        internal const bool DevGallery = false;     // the widget gallery (jalnolor_gallery)
        internal const bool Make = false;           // craft from a recipe: charcoal, bellows, tools
        internal const bool Tend = false;           // taming + breeding
        internal const bool Herd = false;           // herding + market-animals
        internal const bool Farm = true;
        internal const bool Repair = false;         // worn infrastructure: walls, floors, roofs back
        internal const bool Leisure = true;         // the evening mood
        internal const bool Life = false;           // courtship, partner bonds, course-gated matchmaking
        internal const bool SeaRaids = false;       // shipwrecks
        internal const bool Build = true;
        /// <summary>
        /// Built only from constants, so this is itself a compile-time constant. A new flag must be
        /// added here too, or the stamp will not name it.
        /// </summary>
        internal const string Stamp = "features:patreon=" + (Patreon ? "on" : "off")
                                     + ",party=" + (Party ? "on" : "off")
                                     + ",combat=" + (Combat ? "on" : "off")
                                     + ",workflags=" + (WorkFlags ? "on" : "off")
                                     + ",multicolony=" + (MultiColony ? "on" : "off")
                                     + ",devgallery=" + (DevGallery ? "on" : "off")
                                     + ",make=" + (Make ? "on" : "off")
                                     + ",tend=" + (Tend ? "on" : "off")
                                     + ",herd=" + (Herd ? "on" : "off")
                                     + ",farm=" + (Farm ? "on" : "off")
                                     + ",repair=" + (Repair ? "on" : "off")
                                     + ",leisure=" + (Leisure ? "on" : "off")
                                     + ",life=" + (Life ? "on" : "off")
                                     + ",searaids=" + (SeaRaids ? "on" : "off")
                                     + ",build=" + (Build ? "on" : "off");

        /// <summary>Whether this build ships a job kind at all.</summary>
        internal static bool Job(JobKind kind)
        {
            switch (kind)
            {
                // Craft, Cook and Make all ship only with Make.
                case JobKind.Craft:
                case JobKind.Cook:
                case JobKind.Make: return Make;
                case JobKind.Tend: return Tend;
                case JobKind.Herd: return Herd;
                case JobKind.Farm: return Farm;
                case JobKind.Repair: return Repair;
                case JobKind.Build: return Build;
                // Hunt is off whatever the Combat switch says.
                case JobKind.Hunt: return false;
                // Kinds not listed always ship.
                default: return true;
            }
        }

        /// <summary>The tier as one line, for the boot log: what this artifact can name.</summary>
        internal static string Describe() => Stamp;
    }
}
