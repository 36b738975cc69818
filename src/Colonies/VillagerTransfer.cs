using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // Moves a villager between Kolonies, or points them at another Kolony down the street.
    internal static class VillagerTransfer
    {
        // True when the choice was made on the spot. After MustAsk this is false even when the choice
        // is now being sent, and the despatch's result telegram is the report.
        internal static bool Move(Colony from, Colony to, ZDOID villager, out string said)
        {
            said = string.Empty;
            // A missing Kolony or villager id fails with said left empty, so the caller has
            // nothing to show.
            if (from == null || to == null || villager.IsNone()) return false;
            if (from == to) { said = "They are already there."; return false; }

            // Against a server that has it, send the move and do not build it locally. A villager of
            // another player's Kolony sits over a lease someone else holds, and they write that record
            // as their home almost every day: a move done locally would be undone the next time they were
            // told off, so the villager would be in no colony's records at all - walking the streets,
            // raidable, and with no Kolony that could say they were her own. The server changes her
            // membership and both rosters in one order; the answer comes back in a telegram.
            if (ColonyCommands.MustAsk)
            {
                // The message only says whether the order left. On this path the move itself is
                // never made.
                said = ColonyCommands.Send(Command.MoveVillager,
                    from.Id.ToString(), to.Id.ToString(), villager.ToString())
                    ? "Asking the Kolonies to move them..."
                    : "Could not reach the server.";
                return false;
            }

            // Where she sleeps is the other half of being a member. Across the street her bed, if she
            // has one, stands empty but still says she lives at the old one - a bed and a colony tag
            // are written by different things, and the first to not agree is a villager with an address
            // that is nowhere, who starts walking home for as long as she lives.
            if (Kolony.Same(from.Id, to.Id)) return SetHomeBase(to, villager, out said);

            Villager credited = Villager.ById(villager);
            ZNetView record = Records.View(credited);
            // This is checked before anything is edited, so a villager not loaded here leaves
            // rosters, bed and work list as they were.
            if (record == null) { said = "That villager is not loaded here, so it cannot be moved."; return false; }
            string cited = VillagerRoster.Name(villager);
            ZDO zdo = record.GetZDO();
            Settlement oldHome = DeathLedger.HomeOf(ColonyMembership.GetColony(zdo));
            // Her bed is sought in the Kolony her own record names, which need not be from. From
            // is searched only when that home is not valid.
            Settlement bedHome = oldHome.IsValid ? oldHome : from;
            Ownership.Edit(zdo);
            VillagerState state = new VillagerState(zdo);

            // A work list is names of jobs for the old Kolony, so it does not come along.
            List<string> queue = state.GetQueue();
            // Counted before the clear, because the report says whether a work list was dropped.
            bool hadJobs = queue.Count > 0;
            state.SetQueue(new List<string>());

            // She leaves from before joining to, so a refusal has to put her back, as below.
            from.Unregister(ColonyMemberKind.Villager, villager);
            // If the new Kolony will not take them on, everything goes back as it was.
            if (!to.Register(ColonyMemberKind.Villager, record))
            {
                // On refusal, to is cleared as well, she is registered with from again, and the
                // saved work list is restored.
                to.Unregister(ColonyMemberKind.Villager, villager);
                from.Register(ColonyMemberKind.Villager, record);
                state.SetQueue(queue);
                said = cited + " could not be taken on there.";
                return false;
            }
            // Party places and her bed are given up only after the new Kolony has taken her, so a
            // refused move keeps them.
            LeaveOldParties(from, zdo);
            string bed = FreeTheBed(bedHome, villager);

            string slept = bed.Length > 0 ? " They no longer sleep in " + bed + "." : string.Empty;
            string carried = hadJobs ? " Their work list was for the old Kolony and is empty now." : string.Empty;
            said = cited + " belongs to " + Name(to) + " now." + slept + carried;
            return true;
        }

        // A villager who lives in the old Kolony with the new one merely near. They stay on the strength
        // there and just have another home to go to, as the menu says a moment later.
        private static bool SetHomeBase(Colony to, ZDOID villager, out string said)
        {
            string cited = VillagerRoster.Name(villager);
            ZDO zdo = Records.Zdo(villager);
            ZDO into = Records.ZdoOf(to);
            if (zdo == null || into == null) { said = cited + " could not be found to move."; return false; }
            // Ids are compared, so repeating the same move reports instead of writing again.
            if (ColonyMembership.GetColony(zdo) == to.Id) { said = "They already live there."; return false; }

            Settlement oldHome = DeathLedger.HomeOf(ColonyMembership.GetColony(zdo));
            if (!KolonySorter.SetHomeBase(zdo, into))
            {
                said = cited + " could not be moved.";
                return false;
            }
            string bed = oldHome.IsValid ? FreeTheBed(oldHome, villager) : string.Empty;
            string slept = bed.Length > 0 ? " They no longer sleep in " + bed + "." : string.Empty;
            said = cited + " lives at " + to.State.BaseLabel + " now." + slept;
            return true;
        }

        // Their places in parties end with their membership.
        private static void LeaveOldParties(Colony from, ZDO villager)
        {
            string token = Core.PersistentZdoReference.Get(villager);
            // Band members are held as these tokens; with no token there is nothing to match.
            if (string.IsNullOrEmpty(token)) return;
            List<Party.BandRecord> bands = from.State.GetBands(out bool ok);
            // An unreadable band list is left as it is rather than written back.
            if (!ok) return;
            bool changed = false;
            foreach (Party.BandRecord band in bands) { if (band.Members.Remove(token)) changed = true; }
            ZNetView into = Records.View(from);
            // Written only when some band lost her and the Kolony's record could be taken for
            // editing.
            if (changed && into != null && Ownership.Edit(into)) from.State.SetBands(bands);
        }

        // A bed with its owner gone is nobody's, and the old Kolony can use it again. What name the
        // bed has is the report: it is her address, and losing it is part of what the move did.
        private static string FreeTheBed(Settlement colony, ZDOID villager)
        {
            StructureRecord bed = SettlementIndex.BedOf(colony, villager);
            // No bed gives an empty name, which the callers read as no bed line in the report.
            if (bed == null) return string.Empty;
            ColonyOperations.EditSettings(colony, bed.Id, delegate(StructureSettings settings)
            {
                // Both the sleeper id and its token are cleared, so neither still points at her.
                settings.Sleeper = ZDOID.None;
                settings.SleeperToken = string.Empty;
            });
            return bed.Name;
        }

        /// <summary>
        /// An invalid settlement and an empty name both show as 'Unnamed Kolony'.
        /// </summary>
        internal static string Name(Settlement colony) =>
            colony.IsValid && !string.IsNullOrEmpty(colony.State.Name) ? colony.State.Name : "Unnamed Kolony";
    }
}
