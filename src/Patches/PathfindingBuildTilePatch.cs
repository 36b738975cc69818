using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Villagers.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Pathfinding.BuildTile's call to <c>NavMeshBuilder.UpdateNavMeshDataAsync</c> is
    /// sent to <see cref="DoorlessTiles"/> instead. <see cref="DoorlessTiles.Hooked"/>
    /// says whether exactly one such call was found; with any other count BuildTile
    /// is left as it was. Every build is timed and reported to <see cref="NavDiag"/>.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
    internal static class PathfindingBuildTilePatch
    {
        private static readonly MethodInfo Real = AccessTools.Method(
            typeof(NavMeshBuilder), "UpdateNavMeshDataAsync",
            new[] { typeof(NavMeshData), typeof(NavMeshBuildSettings), typeof(List<NavMeshBuildSource>), typeof(Bounds) });

        private static readonly MethodInfo Ours = AccessTools.Method(typeof(DoorlessTiles), nameof(DoorlessTiles.UpdateAsync));

        /// <summary>
        /// Without the method or either target the patch is not applied at all.
        /// </summary>
        private static bool Prepare() =>
            AccessTools.Method(typeof(Pathfinding), "BuildTile") != null && Real != null && Ours != null;

        /// <summary>Runs for every BuildTile, so every build is reported with the time it
        /// started.</summary>
        private static void Postfix(Pathfinding.NavMeshTile tile, long __state)
        {
            // Every build is reported, hooked or not.
            if (tile != null) NavDiag.Built(tile.m_tile.z, __state);
        }

        /// <summary>Records when the build started.</summary>
        private static void Prefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            int redirected = 0;
            foreach (var ins in list)
            {
                // Both call and callvirt to the stock method match.
                if (!ins.Calls(Real)) continue;
                // The replacement is static, so it is always called with call.
                ins.opcode = OpCodes.Call;
                ins.operand = Ours;
                redirected++;
            }

            // Hooked is set on every patch pass, so it reflects this method's current body.
            DoorlessTiles.Hooked = redirected == 1;
            if (redirected == 1) Log.Info("[nav] doorless: hooked BuildTile");
            else
            {
                // With zero matches nothing was changed, so there is nothing to put back.
                Log.Warning("[nav] doorless: BuildTile has " + redirected + " navmesh build call(s), not one - left as it was, doors stay walls");
                // More than one call: put the stock calls back.
                if (redirected > 1)
                {
                    foreach (var ins in list)
                        if (ins.operand is MethodInfo m && m == Ours) ins.operand = Real;
                }
            }
            return list;
        }
    }
}
