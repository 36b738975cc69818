using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Replaces a villager's skill factor with their own share of that skill,
    /// so everything the game already does with the number it gets scales
    /// for them too, without a patch per skill. A character that is not one
    /// of ours is untouched.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetSkillFactor))]
    internal static class CharacterGetSkillFactorPatch
    {
        private static bool Prefix(Character __instance, Skills.SkillType skill, ref float __result)
        {
            // Players always keep the game's own factor.
            if (__instance == null || __instance is Player) return true;
            if (!__instance.TryGetComponent(out Villager villager)) return true;

            global::Jalnolor.Villagers.Skill? ours = VillagerSkills.ForGameSkill(skill);
            // A game skill with no villager counterpart falls through to the game's own factor.
            if (!ours.HasValue) return true;

            __result = VillagerSkills.Share(villager, ours.Value);
            // Returning false skips the original, so this share is the only factor the game sees.
            return false;
        }
    }
}
