/*
 * Describes each job kind in one fixed array, which a dictionary then indexes by kind, and answers
 * every per-kind question by looking a kind up there. Offered combines a kind's Internal,
 * NeedsCombat and NeedsPlanBuild facts with flags the caller passes in. The version constants and
 * the Upgraded, ToGather and ToMake helpers map a kind read from an older save onto the kind that
 * now does that work. WhyNotAway uses the shared CannotAway sentence when a kind gives no reason
 * of its own.
 */
using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    // One list for every kind of work a villager can do: what the board calls it,
    // how it behaves away from home, and which kind of tool it carries.
    internal static class JobKindTable
    {
        // Saves from before these changed a kind's meaning settle under the new one.
        internal const int ForageIsHauling = 17;
        internal const int GatherIsOneJob = 18;
        internal const int FarmAndCookAreLists = 20;
        internal const int TendIsList = 21;
        internal const int MakeIsOneJob = 19;
        internal const int CookIsMake = 24;

        // Why an errand is refused away from a settlement, when a kind names no reason of its own.
        internal const string CannotAway = "cannot be done away from the settlement";

        /// <summary>
        /// Kinds listed in the order All returns them; a kind missing from this array makes Of
        /// throw and Known answer false.
        /// </summary>
        private static readonly JobKindFacts[] Facts =
        {
            new JobKindFacts { Kind = JobKind.Haul, Name = "Haul", KeepsLoad = true, WhyNotAway = "nowhere out here to put things" },
            new JobKindFacts { Kind = JobKind.Chop, Name = "Chop", Internal = true, HoldsTool = true, SweepsGround = true, AllowedAway = true, Tool = KindTool.Axe },
            new JobKindFacts { Kind = JobKind.Tend, Name = "Tend", KeepsLoad = true, WhyNotAway = "no station out here to tend" },
            new JobKindFacts { Kind = JobKind.Craft, Name = "Craft", Internal = true, KeepsLoad = true, WhyNotAway = "no station out here to work at" },
            new JobKindFacts { Kind = JobKind.Mine, Name = "Mine", Internal = true, HoldsTool = true, SweepsGround = true, AllowedAway = true, Tool = KindTool.Pickaxe },
            new JobKindFacts { Kind = JobKind.Forage, Name = "Forage", Internal = true, SweepsGround = true, AllowedAway = true },
            new JobKindFacts { Kind = JobKind.Farm, Name = "Farm", WhyNotAway = "no field out here to sow or reap" },
            new JobKindFacts { Kind = JobKind.Repair, Name = "Repair", HoldsTool = true, SweepsGround = true, WhyNotAway = "no crafting station out here", Tool = KindTool.Hammer },
            new JobKindFacts { Kind = JobKind.Hunt, Name = "Hunt", Internal = true, AllowedAway = true, NeedsCombat = true, Tool = KindTool.Weapon },
            new JobKindFacts { Kind = JobKind.Cook, Name = "Cook", Internal = true, KeepsLoad = true, WhyNotAway = "no kitchen out here" },
            new JobKindFacts { Kind = JobKind.Gather, Name = "Gather", HoldsTool = true, SweepsGround = true, AllowedAway = true },
            new JobKindFacts { Kind = JobKind.Make, Name = "Make", KeepsLoad = true, WhyNotAway = "no station out here to work at" },
            new JobKindFacts { Kind = JobKind.Herd, Name = "Herd", WhyNotAway = "no herd out here" },
            new JobKindFacts { Kind = JobKind.Build, Name = "Build", KeepsLoad = true, SweepsGround = true, NeedsPlanBuild = true, WhyNotAway = "nothing planned out here", Tool = KindTool.Hammer },
        };

        internal static IReadOnlyList<JobKindFacts> All
        {
            get { return Facts; }
        }

        /// <summary>
        /// Static initialisers run in textual order, so Facts is already filled when Index reads
        /// it; moving this field above Facts would make Index read null.
        /// </summary>
        private static readonly Dictionary<JobKind, JobKindFacts> ByKind = Index();

        private static Dictionary<JobKind, JobKindFacts> Index()
        {
            var map = new Dictionary<JobKind, JobKindFacts>();
            // If a kind appeared twice, the later entry would silently replace the earlier one.
            foreach (JobKindFacts facts in Facts)
                map[facts.Kind] = facts;
            return map;
        }

        internal static JobKindFacts Of(JobKind kind)
        {
            JobKindFacts facts;
            if (ByKind.TryGetValue(kind, out facts))
                return facts;
            // An unlisted kind is an error, not a default, so every caller of Of, Offered and
            // WhyNotAway fails loudly on it.
            throw new System.InvalidOperationException("job kind " + kind + " is not in JobKindTable");
        }

        internal static bool Known(JobKind kind)
        {
            return ByKind.ContainsKey(kind);
        }

        // Whether a villager may be given this kind right now. Combat works are withheld
        // with combat settings; Build is withheld until a planning-with-cost kolony exists.
        internal static bool Offered(JobKind kind, bool combatOn, bool built = true, bool planBuild = false)
        {
            // Internal kinds are never offered, whatever the flags, so Hunt is refused even with
            // combat on. Build with built true but planBuild false gives false; Herd with built
            // true gives true.
            return built && !Of(kind).Internal && (!Of(kind).NeedsCombat || combatOn)
                && (!Of(kind).NeedsPlanBuild || planBuild);
        }

        internal static JobKind Upgraded(JobKind kind, int version, out bool forages)
        {
            // Example: Forage from a version-16 save becomes Haul with forages true; from version
            // 17 on it stays Forage with forages false.
            forages = version < ForageIsHauling && kind == JobKind.Forage;
            return forages ? JobKind.Haul : kind;
        }

        internal static JobKind ToGather(JobKind kind, int version)
        {
            // Example: Mine saved at version 17 becomes Gather; at 18 or later it is returned
            // unchanged.
            return version < GatherIsOneJob && (kind == JobKind.Mine || kind == JobKind.Chop || kind == JobKind.Hunt)
                ? JobKind.Gather : kind;
        }

        internal static JobKind ToMake(JobKind kind, int version)
        {
            // Craft and Cook each have their own cutoff. Craft at 18 becomes Make, and Cook at 23
            // becomes Make, but Cook at 24 stays Cook.
            return (version < MakeIsOneJob && kind == JobKind.Craft) || (version < CookIsMake && kind == JobKind.Cook)
                ? JobKind.Make : kind;
        }

        internal static string WhyNotAway(JobKind kind)
        {
            JobKindFacts facts = Of(kind);
            // A null or empty reason falls back to CannotAway, so Chop, Mine, Forage and the other
            // kinds with no reason of their own share that sentence.
            return string.IsNullOrEmpty(facts.WhyNotAway) ? CannotAway : facts.WhyNotAway;
        }
    }
}
