/*
 * Decides each tick whether a villager out on an expedition rests beside its party's own camp. The
 * method returns true only when it handled the villager, with doing set to the resting activity.
 * Otherwise it returns false, so other behaviour runs.
 */
namespace Jalnolor.Party;

using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

/// <summary>Resting at the party's own camp while out on an expedition.</summary>
internal static class ExpeditionRest
{
    internal static bool Tick(Villager villager, VillagerState state, VillagerWalk walk,
        VillagerAnimation animation, float deltaTime, out string doing)
    {
        doing = string.Empty;

        if (villager == null || !state.IsValid || !state.OnExpedition) return false;

        if (!state.PartyFacts.RestsAtOwnCamp) return false;

        ExpeditionRecord record = Expeditions.Of(state);

        GameObject camp = record is not null && record.Camping
            ? Records.Instance(PersistentZdoReference.Resolve(record.Camp, default))
            : null;

        // A missing or unresolvable camp wakes any resting villager before handing control back.
        if (camp == null) { Resting.Rouse(villager, state, animation); return false; }

        doing = Resting.RestBeside(villager, state, walk, animation, camp.transform, deltaTime);
        return true;
    }
}
