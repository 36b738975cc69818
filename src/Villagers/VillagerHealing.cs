using System;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers;

/// <summary>
/// A wounded villager mends on its own.
/// </summary>
/// <remarks>
/// Every two seconds a living, fed villager that is not fighting regains a share of its
/// maximum health, spread over the configured full-heal time (or the character's own,
/// or a fallback) and scaled by its vitality.
/// </remarks>
internal static class VillagerHealing
{
    private const float StepSeconds = 2f;

    // used when neither the config nor the character declares a full-heal time
    private const float FallbackFullSeconds = 300f;

    internal static void Tick(Villager villager, VillagerState state, Character character)
    {
        if (villager == null || character == null || character.IsDead()) return;

        // Not until it knows whose body it is.
        if (!state.IsValid) return;
        var life = villager.Memory.Of<HealMemory>();
        if (Time.time < life.NextHeal) return;
        // The next step is booked before the fighting, hunger and full-health checks, so a skipped
        // step still waits the full two seconds.
        life.NextHeal = Time.time + StepSeconds;

        if (Fighting.HandsOff(villager)) return;
        if (Hunger.IsStarving(state.Fed)) return;

        float max = character.GetMaxHealth();
        if (character.GetHealth() >= max) return;

        float full = ModConfig.HealFullSeconds.Value;
        // A config of zero or less defers to the character's own full-heal time.
        if (full <= 0f) full = character.m_regenAllHPTime;
        if (full <= 0f) full = FallbackFullSeconds;
        // Keeps the division below off a zero time.
        if (full <= 0f) return;

        // Per step: max / full × 2 × vitality; e.g. 200 max over 300 seconds at vitality 1 heals
        // about 1.33 each step.
        character.Heal(max / full * StepSeconds * Vitality.Regen(villager), false);
    }

    internal sealed class HealMemory { internal float NextHeal; }
}
