using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Yield;

/// <summary>
/// Taking what a source yields straight into a villager's bag: working out what a pick would yield, checking whether all of
/// it fits, and putting it there.
/// </summary>
internal static class IntoBag
{
    /// <summary>What a source yields, one entry per kind it yields, before deciding whether they fit.</summary>
    internal struct Taken
    {
        internal GameObject Prefab;
        internal int Count;
    }

    internal static List<Taken> Yields(Pickable pickable, int bonus)
    {
        List<Taken> result = new();
        if (pickable == null || pickable.m_itemPrefab == null) return result;

        // Without a running game the amount goes unscaled.
        int scaled = Game.instance != null ? Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount) : pickable.m_amount;
        // Not scaled, amount 3, scaled minimum 1, scaled 2, bonus 1: Max(1, 2) + 1 gives 3.
        int amount = YieldRules.Amount(pickable.m_dontScale, pickable.m_amount, pickable.m_minAmountScaled, scaled, bonus);
        // Nothing is added for a zero amount.
        if (amount > 0) result.Add(new() { Prefab = pickable.m_itemPrefab, Count = amount });

        // The extra drops, each with its own prefab and count.
        if (pickable.m_extraDrops != null && !pickable.m_extraDrops.IsEmpty())
        {
            foreach (var drop in pickable.m_extraDrops.GetDropListItems())
            {
                if (drop?.m_dropPrefab != null && drop.m_stack > 0)
                    result.Add(new() { Prefab = drop.m_dropPrefab, Count = drop.m_stack });
            }
        }

        return result;
    }

    /// <summary>Whether the whole of what a source would yield fits the bag, kind by kind, allowing for what it already holds.</summary>
    internal static bool Fits(Inventory bag, List<Taken> yields)
    {
        if (bag == null) return false;
        // Each kind the bag does not hold yet needs an empty slot for each stack it fills.
        int newKinds = 0;
        bool everyKindFits = true;
        // Each kind is counted once, however many entries name it.
        var seen = new HashSet<string>();
        foreach (Taken yield in yields)
        {
            string name = PrefabNames.Of(yield.Prefab);
            if (!seen.Add(name)) continue;
            // A kind the bag already holds can join its existing stacks and needs no new slot.
            if (Spending.Held(bag, name) == 0) newKinds += SlotsFor(yield.Prefab, yield.Count);
            everyKindFits &= bag.CanAddItem(yield.Prefab, yield.Count);
        }
        // Two empty slots and three new kinds do not fit, even when each kind fits on its own.
        return YieldRules.Fits(bag.GetEmptySlots(), newKinds, everyKindFits);
    }

    /// <summary>How many slots a count of a prefab takes when added in stacks no larger than the item's own.</summary>
    private static int SlotsFor(GameObject prefab, int count)
    {
        int stack = StackOf(prefab);
        return (Mathf.Max(0, count) + stack - 1) / stack;
    }

    /// <summary>The item's own stack size; a prefab without an ItemDrop stacks one at a time.</summary>
    private static int StackOf(GameObject prefab) =>
        prefab.TryGetComponent(out ItemDrop drop) && drop.m_itemData?.m_shared != null
            ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;

    /// <summary>
    /// Puts a yield into the bag one kind at a time. Each kind is marked as cargo and noted in the chronicle under the given
    /// section.
    /// </summary>
    internal static void Add(Inventory bag, List<Taken> yields, VillagerState state, Villager who, ChronicleSection section)
    {
        // Added in stacks no larger than the item's own, so a count larger than one stack takes as many slots as it needs.
        foreach (Taken yield in yields)
        {
            string name = PrefabNames.Of(yield.Prefab);
            // A prefab without an ItemDrop is added one at a time. A count of 120 with a stack of
            // 50 goes in as 50, 50 and 20.
            int stack = StackOf(yield.Prefab);
            int left = yield.Count;
            while (left > 0)
            {
                int copies = Mathf.Min(left, stack); left -= copies;
                bag.AddItem(name, copies, 1, 0, 0, string.Empty, false, false);
            }
            if (state.IsValid) state.AddCargo(name);
            // Noted for the whole count, not per stack.
            if (who != null) ChronicleLog.Note(who, section, name, yield.Count);
        }
        // Raised once, after every kind has been added.
        bag.Changed(false, false);
    }

    /// <summary>
    /// Takes the whole of a pick's yield into the bag and marks the pickable picked for everyone. Returns false when the haul
    /// does not fit, in which case nothing at all is taken rather than part of it. Whether the pickable can be picked is for
    /// the caller to check.
    /// </summary>
    internal static bool Pick(Pickable pickable, ZNetView view, int bonus, Inventory bag, VillagerState state, Villager who, out List<Taken> yields)
    {
        yields = Yields(pickable, bonus);
        // An empty yield also returns false, as if it did not fit. Fits runs first, so a haul is
        // never taken in part.
        if (yields.Count == 0 || !Fits(bag, yields)) return false;

        Add(bag, yields, state, who, ChronicleSection.Harvested);

        // The rest of what a pick does in the game: the effect, the aggravation, and marking it picked for everyone.
        Vector3 position = pickable.m_pickEffectAtSpawnPoint
            ? pickable.transform.position + pickable.GetSpawnOffset() : pickable.transform.position;
        pickable.m_pickEffector?.Create(position, Quaternion.identity);
        if (pickable.m_aggravateRange > 0f)
            BaseAI.AggravateAllInArea(pickable.transform.position, pickable.m_aggravateRange, BaseAI.AggravatedReason.Theif);
        // Sent to everyone, so every peer sees it picked, not only this one.
        view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    /// <summary>
    /// Takes the first finished item off a cooking station into the bag, in the given amount, notes it as made, and empties
    /// that slot. Returns false when nothing is done, when the item is unknown, or when it does not fit; the caller does not
    /// need to tell these cases apart.
    /// </summary>
    internal static bool TakeDone(CookingStation station, ZNetView view, int amount, Inventory bag,
        VillagerState state, Villager who, out string item)
    {
        item = string.Empty;
        if (station == null || view == null || !view.IsValid() || bag == null) return false;
        for (int i = 0; i < station.m_slots.Length; i++)
        {
            station.GetSlot(i, out string held, out _, out _, out _);
            if (string.IsNullOrEmpty(held) || !station.IsItemDone(held)) continue;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(held) : null;
            // An unknown done item stops the search, so later slots are not tried.
            if (prefab == null) return false;
            // An amount below one is taken as one.
            List<Taken> yields = new() { new() { Prefab = prefab, Count = Mathf.Max(1, amount) } };
            if (!Fits(bag, yields)) return false;
            Add(bag, yields, state, who, ChronicleSection.Made);
            // The slot is emptied here, and its visual is emptied for everyone.
            station.SetSlot(i, string.Empty, 0f, CookingStation.Status.NotDone, false);
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, string.Empty);
            item = held;
            return true;
        }
        return false;
    }
}
