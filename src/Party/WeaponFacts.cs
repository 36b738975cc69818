using UnityEngine;
using Jalnolor.Villagers;

namespace Jalnolor.Party;

// One place for a weapon's reach, arc and cadence, shared by every system that needs it.
internal static class WeaponFacts
{
    /// <summary>
    /// Fallbacks used when a weapon, or its shared data, leaves a value unset or at zero or below:
    /// reach two metres, thrown reach eighteen, arc thirty degrees, a strike every 1.4 seconds.
    /// </summary>
    internal const float MeleeReach = 2f, ThrownReach = 18f, Arc0 = 30f, Cadence0 = 1.4f;

    // Close work reaches. A thrown weapon reaches its throw, not its shaft; without a weapon,
    // hands reach two metres. A prefab without an AI range falls back to its attack's range.
    internal static float Reach(ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
        if (shared == null) return MeleeReach;
        if (Throws(shared)) return ThrownReach;
        // An AI range above zero wins outright, even when it is shorter than two metres.
        if (shared.m_aiAttackRange > 0f) return shared.m_aiAttackRange;
        float own = shared.m_attack != null ? shared.m_attack.m_attackRange : 0f;
        // An attack range under two metres is raised to two, so a dagger with 1.5 still reaches 2.
        return Mathf.Max(own, MeleeReach);
    }

    internal static float Arc(ItemDrop.ItemData weapon)
    {
        // A missing weapon and an angle of zero or below both fall back to Arc0.
        float a = weapon?.m_shared != null ? weapon.m_shared.m_aiAttackMaxAngle : 0f;
        return a > 0f ? a : Arc0;
    }

    internal static float Cadence(ItemDrop.ItemData weapon)
    {
        float c = weapon?.m_shared != null ? weapon.m_shared.m_aiAttackInterval : 0f;
        return c > 0f ? c : Cadence0;
    }

    /// <summary>
    /// True only when the weapon itself sets both an AI range and an AI angle above zero, so
    /// neither Reach nor Arc has to fall back.
    /// </summary>
    internal static bool AiReady(ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
        return shared != null && shared.m_aiAttackRange > 0f && shared.m_aiAttackMaxAngle > 0f;
    }

    internal static bool Throws(ItemDrop.ItemData.SharedData shared) => VillagerWeapon.Throws(shared);

    // The distance a hunter shoots from. A thrown weapon uses one shared configured distance,
    // lengthened by the hunter's skill; anything else uses its own reach.
    internal static float HuntReach(ItemDrop.ItemData weapon, float skill = 0f) =>
        weapon?.m_shared == null || !Throws(weapon.m_shared)
            ? Reach(weapon)
            : ModConfig.HuntShotDistance.Value * (1f + Mathf.Clamp01(skill) * ModConfig.HuntRangeBonusAtCap.Value);
}

// Whether a colonist's own perception is recent enough to count.
internal static class WitnessRules
{
    // A fresh enough perception: the last-seen time lies within the window.
    internal static bool Fresh(float now, float seenAt, float window) => now - seenAt <= window;
}
