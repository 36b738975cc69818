using System;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using HarmonyLib;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Before a villager takes a hit: the hit is noted for the villager's skills,
    /// its traits may lessen the damage, and the armour it carries is applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class VillagerArmourPatch
    {
        /// <summary>
        /// A cached delegate, so no new delegate is made for each hit.
        /// </summary>
        private static readonly Action<Character, HitData> SoftenHit = Soften;

        private static void Prefix(Character __instance, HitData hit) => Guarded.Watch("Character.ApplyDamage", SoftenHit, __instance, hit);

        private static void Soften(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;
            if (!__instance.TryGetComponent(out Villager villager)) return;

            // Without a valid view there is no zdo to read traits or armour from.
            if (!__instance.TryGetComponent(out ZNetView view) || !view.IsValid()) return;

            // The hit is noted before it is softened, with its full damage.
            VillagerSkills.Hurt(villager, hit);

            // Traits that lessen damage scale the hit down.
            float taken = TraitRules.DamageTaken(VillagerLife.Traits(view.GetZDO()));
            // Only factors under 1 are applied; 1 or more never raises the hit.
            if (taken < 1f) hit.ApplyModifier(taken);

            // Armour is read from the zdo and the villager's bag.
            Container bag = villager.Bag;
            float armor = VillagerArmour.Of(view.GetZDO(), bag?.GetInventory());
            // No armour, or a negative value, leaves the hit as it is.
            if (armor <= 0f) return;

            hit.ApplyArmor(armor);
        }
    }
}
