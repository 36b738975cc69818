using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources.Foraging;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Yield;

/// <summary>
/// Picking a Pickable on the spot. The pick goes straight into the bag where that is allowed here; otherwise it goes through
/// Harvest.
/// </summary>
internal static class Picking
{
    /// <summary>
    /// Picks the pickable. The result is Gone when the pickable no longer exists, Bare when there is nothing to pick, Claiming
    /// while it may not be acted on, and Asked when the pick was handed on. Otherwise it is IntoBag or BagFull, depending on
    /// whether the whole yield fit.
    /// </summary>
    internal static Picked Take(Pickable pickable, int bonus, Inventory bag, VillagerState state, Villager who, out List<IntoBag.Taken> taken)
    {
        // Stays null for every result but IntoBag and BagFull.
        taken = null;
        ZNetView view = Harvest.ViewOf(pickable);
        if (view == null || !view.IsValid()) return Picked.Gone;
        // Checked before ownership, so a bare pickable is never claimed.
        if (!pickable.CanBePicked()) return Picked.Bare;

        // Nothing is done until the pickable may be acted on. When Ownership says so, the pick is asked for through Harvest
        // instead of being taken here.
        if (!Ownership.MayAct(view, out bool elsewhere, mayAsk: true)) return Picked.Claiming;
        // When elsewhere is set, the pick goes through Harvest with the same bonus. taken stays
        // null, and nothing enters this bag here.
        if (elsewhere)
        {
            Harvest.Take(pickable, out _, bonus);
            return Picked.Asked;
        }

        // On BagFull, taken still holds the yield that did not fit.
        if (!IntoBag.Pick(pickable, view, bonus, bag, state, who, out taken)) return Picked.BagFull;
        return Picked.IntoBag;
    }
}
