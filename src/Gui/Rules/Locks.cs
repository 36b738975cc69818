/*
 * Work-in-progress gating for features. It maps job kinds and config sections to a Locked feature,
 * and says whether that feature is locked given whether it was built. It also supplies the title
 * and blurb the UI shows for a locked feature. Locked.None means "not gated" throughout: it is
 * never locked and has empty text.
 */
using Jalnolor.Jobs;

namespace Jalnolor.Gui.Rules
{
    internal static class Locks
    {
        /// <summary>
        /// Short label for locked items; Banner and Testing are the longer forms.
        /// </summary>
        internal const string Tag = "WIP";
        internal const string Banner = "Work in progress - being tested on Patreon";
        internal const string Testing = "Work in progress - Patreon supporters are testing it now.";

        /// <summary>
        /// All lists the 12 gated features and leaves out Locked.None, so loops over it never meet
        /// the empty-text case.
        /// </summary>
        internal static readonly Locked[] All =
        {
            Locked.Farm, Locked.Repair, Locked.Tend, Locked.Make, Locked.Herd, Locked.Parties,
            Locked.Boats, Locked.Combat, Locked.WorkFlags, Locked.ManyKolonies, Locked.Settlers, Locked.Build
        };

        /// <summary>
        /// A feature is locked only when it is gated and not built. Example: (Farm, false) gives
        /// true, (Farm, true) gives false, (None, false) gives false.
        /// </summary>
        internal static bool IsLocked(Locked feature, bool built) => feature != Locked.None && !built;

        /// <summary>
        /// Several job kinds share one feature: Craft, Cook and Make all gate on Make, and Hunt
        /// gates on Combat. Kinds not listed return None and are never locked.
        /// </summary>
        internal static Locked Of(JobKind kind)
        {
            switch (kind)
            {
                case JobKind.Farm:
                    return Locked.Farm;
                case JobKind.Repair:
                    return Locked.Repair;
                case JobKind.Build:
                    return Locked.Build;
                case JobKind.Tend:
                    return Locked.Tend;
                case JobKind.Craft:
                case JobKind.Cook:
                case JobKind.Make:
                    return Locked.Make;
                case JobKind.Herd:
                    return Locked.Herd;
                case JobKind.Hunt:
                    return Locked.Combat;
                default:
                    return Locked.None;
            }
        }

        /// <summary>
        /// The match is exact and ordinal on the full section name, number prefix included.
        /// Renaming "5 - Combat" in the config would make it return None and drop the lock.
        /// </summary>
        internal static Locked ForConfigSection(string section)
        {
            switch (section)
            {
                case "5 - Combat":
                    return Locked.Combat;
                case "3 - Expeditions":
                    return Locked.Parties;
                default:
                    return Locked.None;
            }
        }

        /// <summary>
        /// Display names for the UI. None and any unlisted value give an empty string.
        /// </summary>
        internal static string Title(Locked feature)
        {
            switch (feature)
            {
                case Locked.Farm:
                    return "Farm";
                case Locked.Repair:
                    return "Repair";
                case Locked.Tend:
                    return "Tend";
                case Locked.Make:
                    return "Make";
                case Locked.Herd:
                    return "Herd";
                case Locked.Parties:
                    return "Parties";
                case Locked.Boats:
                    return "Boats";
                case Locked.Combat:
                    return "Combat";
                case Locked.WorkFlags:
                    return "Work flags";
                case Locked.ManyKolonies:
                    return "Many Kolonies";
                case Locked.Settlers:
                    return "Settlers' lives";
                case Locked.Build:
                    return "Build";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// One-sentence description per feature. It has the same empty-string fallback as Title.
        /// </summary>
        internal static string Blurb(Locked feature)
        {
            switch (feature)
            {
                case Locked.Farm:
                    return "Villagers sow, tend and reap your Kolony Fields - seeds from the chests, the harvest back into them.";
                case Locked.Repair:
                    return "Villagers walk the settlement with a hammer and mend worn walls, roofs and stations.";
                case Locked.Tend:
                    return "Villagers keep smelters, kilns, windmills, spinning wheels, fermenters and fires fuelled and emptied, and collect honey and sap.";
                case Locked.Make:
                    return "Villagers craft at the benches and the cauldron, cook at grills and ovens, mend worn gear and upgrade it to higher quality.";
                case Locked.Herd:
                    return "Villagers feed your tamed animals, collect eggs and keep herds at the size you choose.";
                case Locked.Parties:
                    return "Take villagers adventuring: recruit them, give them roles, and send parties out on routes of their own.";
                case Locked.Boats:
                    return "Villagers sail with you, crew and steer your ships, and follow lanes and moorings.";
                case Locked.Combat:
                    return "Villagers fight beside you, defend the settlement, and hunt for meat and hides.";
                case Locked.WorkFlags:
                    return "Plant Kolony Flags to claim ground far from the hearth and send jobs to work there.";
                case Locked.ManyKolonies:
                    return "Found more than one Kolony in a world, each with its own villagers and jobs.";
                case Locked.Settlers:
                    return "Villagers make friends, rivals and partners, hold feasts in their free time, and stop to remember the fallen at the hearth.";
                case Locked.Build:
                    return "With PlanBuild installed, villagers fill your Plan Totems and build your planned pieces and blueprints, foundation first.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Three lines: the blurb, the shared testing notice, then the url as given. The url is not
        /// checked, so null or empty leaves a blank last line.
        /// </summary>
        internal static string Info(Locked feature, string url) => Blurb(feature) + "\n" + Testing + "\n" + url;
    }
}
