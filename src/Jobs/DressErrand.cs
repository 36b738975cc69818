using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Dresses a villager from their gear preset, one missing piece at a time, fetched from the colony's chests
    /// into the villager's gear locker. <see cref="GearPresets.For"/> gives the outfit, and each piece is asked for
    /// by name.
    /// </summary>
    internal static class DressErrand
    {
        /// <summary>
        /// Kept per villager between ticks, so the look delay and the reported piece carry over
        /// from one pass to the next.
        /// </summary>
        internal sealed class DressMemory
        {
            internal float NextLook;
            /// <summary>
            /// The last piece reported missing. A piece asked for always has a name, so this empty
            /// start never matches one.
            /// </summary>
            internal string Missing = string.Empty;
        }

        /// <summary>
        /// The wait after nothing was missing. The longer wait below follows a piece that could not
        /// be fetched.
        /// </summary>
        private const float LookAgainSeconds = 10f;
        private const float MissingAgainSeconds = 60f;

        /// <summary>
        /// Fetches the first piece the preset names that the gear locker does not hold. A villager with nothing
        /// missing who is in a party goes on to the gear errand. Returns true while the villager is busy.
        /// </summary>
        internal static bool Tick(Villager villager, Colony colony, VillagerState state, VillagerWalk walk,
            float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || colony == null || !state.IsValid) return false;

            // Gear is only fetched at the hearth.
            if (!colony.AtHearth(villager.transform.position)) return false;

            if (global::Jalnolor.Party.Escort.LeftBehind(villager, state, colony)) return false;

            // A dressed villager and a missing piece both wait out this look before the preset is read again.
            DressMemory memory = villager.Memory.Of<DressMemory>();
            // Until the look time passes, the villager is not busy here and no preset is read.
            if (Time.time < memory.NextLook) return false;

            GearPreset preset = GearPresets.For(villager);
            Inventory locker = villager.Gear();
            string want = FirstMissing(preset, locker);
            if (want == null)
            {
                // Every piece named is already held, so there is nothing to fetch. A party member still hands the
                // tick down to the gear errand.
                if (state.InAParty && ErrandRules.Busy(GearErrand.Tick(villager, colony, state, walk, deltaTime, out doing)))
                {
                    // No look time is set, so the gear errand runs again on the next tick.
                    return true;
                }

                memory.NextLook = Time.time + LookAgainSeconds;
                return false;
            }

            // The view is handed over so the locker is saved after the piece is fetched.
            ZNetView view = Records.View(villager);

            // A missing piece is reported once, when it is noticed: to the party leader when the villager is in a
            // party, and in the local report otherwise.
            System.Nullable<JobResult> result = Errand.FetchInto(villager, colony, locker, () => GearStore.Persist(locker, view),
                walk, state, deltaTime, (Inventory inside) => Find(inside, want, locker),
                Gui.ItemCatalogue.Label(want), out doing, 1, true);

            // Null means the piece could not be fetched this time.
            if (result == null)
            {
                memory.NextLook = Time.time + MissingAgainSeconds;
                // The same piece is not reported again every minute, but a different missing piece
                // is.
                if (memory.Missing != want)
                {
                    memory.Missing = want;

                    // A full locker gets a different sentence from no chest holding the piece.
                    string reason = locker != null && !locker.HaveEmptySlot()
                        ? state.Name + "'s gear locker is full, so " + Gui.ItemCatalogue.Label(want) +
                          " cannot be fetched."
                        : state.Name + " was told to use " + Gui.ItemCatalogue.Label(want) +
                          ", but no Kolony chest has one.";
                    if (state.InAParty) global::Jalnolor.Party.PartyMembership.SayToLeader(state, reason);
                    else Core.Report.Say(reason);
                }

                return false;
            }

            // Cleared once a fetch goes ahead, so the same piece going missing later is reported
            // again.
            memory.Missing = string.Empty;

            // One piece a pass; the next pass looks for the next missing one.
            return ErrandRules.Busy(result);
        }

        private static string FirstMissing(GearPreset preset, Inventory locker)
        {
            // No preset or no locker reads as nothing missing, so the villager is not kept busy.
            if (preset == null || preset.IsEmpty || locker == null) return null;

            foreach (GearSlotPick pick in preset.Slots)
            {
                // Only slots that name a specific item are fetched. Other picks are left alone.
                if (pick.Pick != GearPick.Item || string.IsNullOrEmpty(pick.Item)) continue;
                // Slots are checked in preset order, so the earliest missing piece is fetched
                // first. One held copy counts as held.
                if (!Holds(locker, pick.Item)) return pick.Item;
            }

            return null;
        }

        /// <summary>
        /// True when the inventory holds an item made from the given prefab, equipped or not.
        /// </summary>
        private static bool Holds(Inventory inventory, string prefab)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Matched by prefab name, so an item with no drop prefab never counts.
                if (item?.m_dropPrefab != null && PrefabNames.Of(item.m_dropPrefab) == prefab) return true;
            }

            return false;
        }

        // The first matching piece in the chest that the locker has room for.
        private static ItemDrop.ItemData Find(Inventory inside, string prefab, Inventory locker)
        {
            if (inside == null) return null;

            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                if (item?.m_dropPrefab == null || PrefabNames.Of(item.m_dropPrefab) != prefab) continue;
                // A piece the locker cannot take is passed over for a later one in the same chest.
                if (locker.CanAddItem(item)) return item;
            }

            return null;
        }
    }
}
