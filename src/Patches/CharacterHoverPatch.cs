/*
 * Two Harmony postfixes on Character overwrite the game's computed result after it runs. A
 * character without a Villager component keeps the game's own text.
 */
using HarmonyLib;
using Jalnolor.Villagers;

namespace Jalnolor.Patches
{
    // A villager's hover text and hover name come from the villager itself.
    internal static class CharacterHoverPatch
    {
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static class HoverText
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (__instance == null) return;
                // TryGetComponent looks only on the character's own object, so a Villager on a
                // child or parent object is not found.
                if (__instance.TryGetComponent(out Villager villager))
                    __result = villager.DescribeForHover();
            }
        }


        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class HoverName
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (__instance == null) return;
                if (__instance.TryGetComponent(out Villager villager))
                    __result = villager.DisplayName();
            }
        }
    }
}
