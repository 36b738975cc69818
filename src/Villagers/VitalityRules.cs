/*
 * Pure formulas for villager health and regeneration. Armour, food and skill each give a factor of
 * 1 plus amount times rate, with negative inputs treated as 0; the factors are multiplied and
 * capped. Starving turns the food factor off. Rescaled keeps the same health fraction when the
 * maximum changes.
 */
using System;

namespace Jalnolor.Villagers
{
    internal static class VitalityRules
    {
        internal static float ArmourFactor(float armour, float per) => 1f + Math.Max(0f, armour) * Math.Max(0f, per);

        internal static float FoodFactor(float meal, bool starving, float per) => starving ? 1f : 1f + Math.Max(0f, meal) * Math.Max(0f, per);

        internal static float SkillFactor(int overallSkill, float per) => 1f + Math.Max(0, overallSkill) * Math.Max(0f, per);

        internal static float MaxHealth(VitalityTuning t, float armour, float mealHealth, bool starving, int overallSkill)
        {
            // Example: base 100 with factors 1.2 for armour, 1.3 for food and 1.2 for skill gives
            // 187.2, which a cap of 150 reduces to 150.
            float raw = System.Math.Max(1f, t.BaseHealth)
                * ArmourFactor(armour, t.HealthPerArmour)
                * FoodFactor(mealHealth, starving, t.HealthPerFood)
                * SkillFactor(overallSkill, t.HealthPerSkillLevel);
            // The cap is never below 1, so neither is the result.
            return System.Math.Min(System.Math.Max(1f, t.HealthCap), raw);
        }

        internal static float RegenFactor(VitalityTuning t, float armour, float mealRegen, bool starving, int overallSkill)
        {
            float raw = ArmourFactor(armour, t.RegenPerArmour)
                * FoodFactor(mealRegen, starving, t.RegenPerFood)
                * SkillFactor(overallSkill, t.RegenPerSkillLevel);
            // No base value here; the result multiplies an existing regen rate and stays within 1
            // and the cap.
            return System.Math.Min(System.Math.Max(1f, t.RegenCap), raw);
        }

        internal static float Rescaled(float health, float oldMax, float newMax)
        {
            // A missing old maximum gives full health at the new maximum.
            if (oldMax <= 0f) return newMax;
            float fraction = Math.Min(1f, Math.Max(0f, health / oldMax));
            // Example: 50 of 100 rescaled to a maximum of 150 gives 75. Health above the old
            // maximum is held at full.
            return fraction * newMax;
        }
    }
}
