/*
 * Works out a villager's maximum health and regeneration multiplier. It feeds config tuning,
 * armour and overall skill, the last meal's bonuses and whether the villager is starving into
 * VitalityRules. Armour and skill come from the villager's ZDO and bag, and are cached in
 * per-villager memory for 3 seconds. With skills disabled or no villager, it returns the
 * configured base health and a regen factor of 1.
 */
using System;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers
{
    internal static class Vitality
    {
        private const float RefreshSeconds = 3f;

        /// <summary>
        /// Built fresh from config on each call, so setting changes apply at once.
        /// </summary>
        internal static VitalityTuning Tuning() => new VitalityTuning
        {
            BaseHealth = ModConfig.VillagerMaxHealth.Value,
            HealthPerArmour = ModConfig.HealthPerArmour.Value,
            HealthPerFood = ModConfig.HealthPerFood.Value,
            HealthPerSkillLevel = ModConfig.HealthPerSkillLevel.Value,
            HealthCap = ModConfig.HealthCap.Value,
            RegenPerArmour = ModConfig.RegenPerArmour.Value,
            RegenPerFood = ModConfig.RegenPerFood.Value,
            RegenPerSkillLevel = ModConfig.RegenPerSkillLevel.Value,
            RegenCap = ModConfig.RegenCap.Value
        };

        internal static float MaxHealth(Villager villager)
        {
            if (!ModConfig.SkillsEnabled.Value || villager == null) return ModConfig.VillagerMaxHealth.Value;
            VitalityMemory memory = Read(villager);
            VillagerState state = villager.State;
            return VitalityRules.MaxHealth(Tuning(), memory.Armour, state.MealHealth, Hunger.IsStarving(state.Fed), memory.Overall);
        }

        internal static float Regen(Villager villager)
        {
            if (!ModConfig.SkillsEnabled.Value || villager == null) return 1f;
            VitalityMemory memory = Read(villager);
            VillagerState state = villager.State;
            return VitalityRules.RegenFactor(Tuning(), memory.Armour, state.MealRegen, Hunger.IsStarving(state.Fed), memory.Overall);
        }

        internal static VitalityMemory Read(Villager villager)
        {
            VitalityMemory memory = villager.Memory.Of<VitalityMemory>();
            // At starts at -1, which forces the first read; after that the cached values are
            // reused for 3 seconds.
            if (memory.At >= 0f && Time.time - memory.At < RefreshSeconds) return memory;

            ZDO zdo = Records.ZdoOf(villager);
            Container container = villager.Bag;
            // Without a ZDO, armour and overall skill read as 0, so those factors stay at 1.
            memory.Armour = zdo == null ? 0f : VillagerArmour.Of(zdo, container != null ? container.GetInventory() : null);
            memory.Overall = zdo == null ? 0 : VillagerSkills.Overall(zdo);
            memory.At = Time.time;
            return memory;
        }

        internal sealed class VitalityMemory
        {
            internal float Armour;
            internal int Overall;
            internal float At = -1f;
        }
    }
}
