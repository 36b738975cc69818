using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Debug
{
    /// <summary>Dev census harness - the step-0 recon map, from inside the game.</summary>
    /// <remarks>
    /// Real behavior, real models, and a number to stand on: every duplicate hunt ends at this listing.
    /// Dev-only; player and world effects nil.
    /// </remarks>
    internal static class CensusCommand
    {
        /// <summary>Registers the dev commands - server-only commands.</summary>
        internal static void Register()
        {
            // The trailing true marks the command as cheat-gated, so it only runs with dev
            // commands enabled; the same holds for the census command below.
            new Terminal.ConsoleCommand("jalnolor_relations",
                "reports every colony's standing toward you and toward each other",
                args => RelationsMap(args.Context), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_census",
                "reports rosters vs living villagers, flagging strays - the duplicate hunter's map",
                args => Run(args.Context), false, false, true);
        }

        /// <summary>Whole-world graph of both views - if every step kept each bond reflected both ways, the two lists match.</summary>
        private static void RelationsMap(Terminal console)
        {
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            foreach (Colony colony in Colony.Instances)
            {
                // A colony whose state record is not valid has no name or ledger to read, so it is
                // left out of the map entirely.
                if (colony == null || !colony.State.IsValid)
                {
                    continue;
                }

                // The player's standing toward this colony - the stance banner, straight.
                int toPlayer = Relations.StandingOf(colony.State, Relations.PlayerId);
                // The format {1:+0;-0;0} prints a sign on both sides, e.g. +40 or -70, and a bare
                // 0 for neutral.
                report.AppendLine(colony.State.Name + ": "
                    + string.Format("{0} toward you ({1:+0;-0;0})",
                        RelationRules.Band(toPlayer), toPlayer));

                // This colony's standing toward every other NPC colony that is loaded.
                foreach (Colony other in Colony.Instances)
                {
                    // Only NPC colonies hold their own ids in a ledger; every human-managed colony
                    // shares the player key, so listing them here would repeat the player line.
                    if (other == null || other == colony || !other.State.IsNpc)
                    {
                        continue;
                    }
                    int standing = Relations.StandingOf(colony.State,
                        Relations.IdOf(other));
                    report.AppendLine("  -> " + other.State.Name + ": "
                        + string.Format("{0} ({1:+0;-0;0})", RelationRules.Band(standing), standing));
                }
            }
            // An empty builder means no valid colony was loaded; say so instead of printing a
            // blank line.
            console.AddString(report.Length == 0 ? "no colonies loaded" : report.ToString());
        }

        /// <summary>Rosters first, then the live villagers with the home they claim, then the world's record count.</summary>
        /// <remarks>
        /// A live villager that its claimed colony's roster does not list is a STRAY - the clone
        /// pattern's exact signature.
        /// </remarks>
        private static void Run(Terminal console)
        {
            // 1) every loaded colony's roster.
            System.Text.StringBuilder report = new System.Text.StringBuilder();
            int rostered = 0;
            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null)
                {
                    continue;
                }
                // Only villager members are counted, so the roster total compares like with like
                // against the live villagers and the world records.
                List<ZDOID> roster = colony.State.GetMembers(ColonyMemberKind.Villager);
                rostered += roster.Count;
                report.AppendLine(string.Format("{0}: {1} on the roster",
                    colony.State.Name, roster.Count));
            }

            // 2) the live instances, their named claim, and whether that colony vouches for them.
            int live = 0, strays = 0;
            foreach (Villager villager in Villager.Instances)
            {
                // A villager without a valid network view has no record to check, so it is neither
                // counted live nor judged a stray.
                if (villager == null || !villager.TryGetComponent(out ZNetView view) || !view.IsValid())
                {
                    continue;
                }
                live++;
                ZDO zdo = view.GetZDO();
                ZDOID claimed = ColonyMembership.GetColony(zdo);
                Colony host = Colony.FindFor(zdo);
                // A villager is vouched for only when the colony it resolves to lists its own uid;
                // a missing host or an absent uid both count as stray.
                bool vouched = host != null
                    && host.State.GetMembers(ColonyMemberKind.Villager).Contains(zdo.m_uid);
                if (!vouched)
                {
                    strays++;
                }
                report.AppendLine(string.Format("  {0} ({1}) ", villager.State.Name, zdo.m_uid)
                    + (vouched
                        ? "- rostered at " + host.State.Name
                        : string.Format("- STRAY (claims {0})", claimed)));
            }

            // 3) every villager RECORD in the world - replicas included - counted by prefab.
            List<ZDO> records = new List<ZDO>();
            int iterator = 0;
            // The iterative scan returns false until it has walked every record, so the empty loop
            // just spins it to completion; a missing ZDOMan skips the scan and reports zero
            // records.
            while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                "Jalnolor_Villager", records, ref iterator))
            {
            }

            report.AppendLine(string.Format("live instances: {0} ({1} stray)  ",
                live, strays)
                + string.Format("rostered anywhere: {0}  ", rostered)
                + string.Format("villager records in the world: {0}", records.Count));
            // Records above the rostered total mean copies exist that no roster owns, including
            // replicas in zones nobody has loaded.
            report.Append("a stray older than a minute is reaped automatically; records > rostered means clones exist somewhere");
            console.AddString(report.ToString());
        }
    }
}
