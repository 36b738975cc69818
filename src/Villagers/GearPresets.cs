using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// The kit a worker's current job asks them to be seen carrying.
    ///
    /// Read from the one place that says what the work wants: the villager's band if
    /// they are in one, otherwise their current queue step's job — its `Gear` if it has
    /// one, else its `Kit`.
    /// </summary>
    internal static class GearPresets
    {
        /// <summary>
        /// How often a villager's preset is worked out again.
        /// </summary>
        private const float RefreshSeconds = 2f;

        /// <summary>The empty preset.</summary>
        private static readonly GearPreset None = new GearPreset();

        internal sealed class PresetMemory
        {
            internal float Next;
            internal GearPreset Current = new GearPreset();

            /// <summary>
            /// What the preset last looked like, so the villager is told only when it
            /// changes.
            /// </summary>
            internal string Said = string.Empty;
        }

        /// <summary>What a villager should be seen carrying.</summary>
        /// <param name="villager">Any body; no villager gives the empty preset.</param>
        internal static GearPreset For(Villager villager)
        {
            if (villager == null) return None;

            PresetMemory memory = villager.Memory.Of<PresetMemory>();
            // Between refreshes the cached preset is returned as it is.
            if (Time.time < memory.Next) return memory.Current;
            // Next is set before Compute runs, so a failing compute still waits two seconds before
            // it is tried again.
            memory.Next = Time.time + RefreshSeconds;

            GearPreset fresh = Compute(villager);
            string looks = Describe(fresh);
            // Compared by description, not by object. Only Item picks appear in it, so a change
            // that touches only Kind or Nothing picks raises no GearChanged.
            if (looks != memory.Said)
            {
                memory.Said = looks;
                villager.GearChanged();
            }
            memory.Current = fresh;
            return fresh;
        }

        /// <summary>The item a villager's preset names for a slot, or null.</summary>
        internal static string Preferred(Villager villager, GearCategory slot)
        {
            GearSlotPick pick = For(villager).For(slot);
            // Leave, Nothing and Kind picks all give null; only a named item is returned.
            return pick.Pick == GearPick.Item && !string.IsNullOrEmpty(pick.Item) ? pick.Item : null;
        }

        /// <summary>
        /// What a job's kit is made of: its hand-picked gear if it has any, otherwise
        /// each prefab of its kit in the slot it classifies into.
        /// </summary>
        internal static GearPreset ForJob(global::Jalnolor.Jobs.JobDefinition job)
        {
            if (job == null) return None;
            // Hand-picked gear wins. A job with neither gear nor kit returns its empty Gear. The
            // job's own preset object is returned, not a copy.
            if (!job.Gear.IsEmpty || job.Kit == null || job.Kit.Count == 0) return job.Gear;

            // Each prefab of the kit classifies into its own slot.
            GearPreset built = new GearPreset();
            foreach (string prefab in job.Kit)
            {
                // Without ObjectDB, or for a prefab name it does not know, that kit entry is
                // skipped.
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;

                GearCategory slot = GearReader.Classify(drop.m_itemData);
                if (slot == GearCategory.None) continue;
                // Set replaces any earlier pick, so of two kit items in one slot the later one
                // wins.
                built.Set(slot, GearPick.Item, prefab);
            }
            return built;
        }

        /// <param name="villager">Any body; null until they have one.</param>
        private static GearPreset Compute(Villager villager)
        {
            ZNetView view = Records.View(villager);
            // Each missing record, state or colony gives the empty preset.
            if (view == null || !view.IsValid()) return None;
            ZDO record = view.GetZDO();
            VillagerState state = new VillagerState(record);
            if (!state.IsValid) return None;

            Colony colony = Colony.FindFor(record);
            if (colony == null) return None;

            // A villager in a band carries what the band's work wants.
            if (state.InAParty)
            {
                // A band member with no band record found gets the empty preset, not a job's kit.
                BandRecord band = Bands.PartyOf(BandRoster.Of(colony), PersistentZdoReference.Get(record));
                return band != null ? Bands.GearOf(band) : None;
            }

            List<JobDefinition> jobs = JobsIndex.Current(colony);
            return ForJob(QueueRunner.Current(state, state.ReadActiveQueue(), jobs));
        }

        /// <summary>What a preset looks like, for the signal that tells the colony about it.</summary>
        internal static string Describe(GearPreset preset)
        {
            // Null and empty give "", matching Said's starting value, so a first empty preset
            // raises no change.
            if (preset == null || preset.IsEmpty) return string.Empty;
            List<string> labels = new List<string>();
            foreach (GearSlotPick pick in preset.Slots)
            {
                if (pick.Pick == GearPick.Item) labels.Add(Gui.ItemCatalogue.Label(pick.Item));
            }
            return string.Join(", ", labels);
        }
    }
}
