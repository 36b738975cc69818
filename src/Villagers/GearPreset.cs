using System.Collections.Generic;

namespace Jalnolor.Villagers
{
    internal enum GearPick { Leave, Nothing, Kind, Item }

    // One worker's preset, over the slots a person can wear. A worker whose preset
    // says nothing keeps the game's own choice: this is additive, not a takeover.
    /// <summary>One slot's pick.</summary>
    internal sealed class GearSlotPick
    {
        internal GearCategory Slot;
        internal GearPick Pick;
        internal string Item = string.Empty;
    }

    /// <summary>One preset: at most one answer per slot.</summary>
    internal sealed class GearPreset
    {
        /// <summary>
        /// The slots a preset offers.
        /// </summary>
        internal static readonly GearCategory[] Offered =
            { GearCategory.Weapon, GearCategory.Ranged, GearCategory.Shield,
                GearCategory.Head, GearCategory.Chest, GearCategory.Legs, GearCategory.Cape, GearCategory.Belt,
                GearCategory.Tool
            };

        /// <summary>
        /// Leave is never stored, so only a real answer makes a preset non-empty.
        /// </summary>
        internal bool IsEmpty => Slots.Count == 0;

        /// <summary>The picks this preset holds, one per slot at most.</summary>
        internal readonly List<GearSlotPick> Slots = new List<GearSlotPick>();

        /// <summary>The pick for a slot; a fresh Leave pick when the slot is unset.</summary>
        internal GearSlotPick For(GearCategory slot)
        {
            foreach (GearSlotPick one in Slots)
            {
                if (one.Slot == slot) return one;
            }
            // The Leave pick is new on each call and is not stored; changing it changes nothing in
            // the preset.
            return new GearSlotPick { Slot = slot, Pick = GearPick.Leave };
        }

        internal void Set(GearCategory slot, GearPick pick, string item)
        {
            // Removing first keeps at most one pick per slot, and a Leave clears the slot.
            Slots.RemoveAll(one => one.Slot == slot);
            if (pick == GearPick.Leave) return;                // No answer stored
            // An Item pick with no item name clears the slot rather than storing a blank.
            if (pick == GearPick.Item && string.IsNullOrEmpty(item)) return;

            Slots.Add(new GearSlotPick { Slot = slot, Pick = pick, Item = pick == GearPick.Item ? item : string.Empty });
        }

        internal GearPreset Copy()
        {
            GearPreset copy = new GearPreset();
            // Copying through Set builds fresh pick objects, so editing the copy's picks leaves
            // the original alone.
            foreach (GearSlotPick one in Slots) copy.Set(one.Slot, one.Pick, one.Item);
            return copy;
        }
    }
}
