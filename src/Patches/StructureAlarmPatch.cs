using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;

namespace Jalnolor.Patches
{
    // Who hits one of our structures is enemy evidence no creature matcher
    // can make.
    internal static class StructureAlarmPatch
    {
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        private static class OnPieceDamage
        {
            private static void Postfix(WearNTear __instance, HitData hit)
            {
                // A postfix runs after the game has handled the damage.
                Guarded.Watch("WearNTear.RPC_Damage", () => Ring(__instance, hit));
            }

            // Raises the alarm in every colony whose reach covers the damaged piece.
            private static void Ring(WearNTear __instance, HitData hit)
            {
                if (__instance == null || hit == null) return;

                Character reason = hit.GetAttacker();
                // Damage with no attacking character raises no alarm.
                if (reason == null) return;

                foreach (Colony komo in Colony.Instances)
                {
                    if (komo == null)
                        continue;
                    // Distance is measured on the ground plane only, so height is ignored. A piece
                    // inside several colonies' reach alarms each of them.
                    if (Utils.DistanceXZ(__instance.transform.position, komo.transform.position) > komo.EffectiveRadius) continue;
                    ColonyAlarm.Raise(komo.Id, reason);
                }
            }
        }
    }
}
