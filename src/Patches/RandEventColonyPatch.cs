using System.Collections.Generic;
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Npc;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Stops a random event from starting inside a hamlet.
    ///
    /// `RandEventSystem.GetValidEventPoints` gathers the spots a new event may use and never
    /// looks at the hamlets' areas. This takes those points back off the list once the game has
    /// built it. A postfix only removes points, so it cannot break the game's own scan.
    ///
    /// Every hamlet's area counts, not only the one near the player.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
    internal static class RandEventColonyPatch
    {
        // Reused between calls to avoid an allocation per scan. Cleared at the top of every use.
        private static readonly List<Vector4> Circles = new List<Vector4>();

        private static void Postfix(List<Vector3> __result)
        {
            if (__result == null || __result.Count == 0) return;

            // The list is shared between calls, so leftovers from the last scan must not count.
            Circles.Clear();
            ColonyRegistry.CollectNpcAreas(Circles);
            // No hamlet areas: the game's list stands as built.
            if (Circles.Count == 0) return;

            // Reverse, so taking a point out never shifts the ones still to be checked.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                Vector3 point = __result[i];
                foreach (Vector4 circle in Circles)
                {
                    // Only x and z are compared; circle.w is the radius, so height never keeps a
                    // point in.
                    if (NpcSeedRules.InsideCircle(point.x, point.z, circle.x, circle.z, circle.w))
                    {
                        __result.RemoveAt(i);
                        // One matching circle is enough; checking the rest would try to remove the
                        // same index twice.
                        break;
                    }
                }
            }
        }
    }
}
