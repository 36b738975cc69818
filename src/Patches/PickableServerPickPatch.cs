using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Pickable.RPC_Pick reads <c>Player.m_localPlayer.GetZDOID()</c>, and a dedicated
    /// server has no local player. The first such read is replaced with one that
    /// gives <see cref="ZDOID.None"/> when there is no local player.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class PickableServerPickPatch
    {
        private static ZDOID LocalPlayerZdoidOrNone()
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var localPlayer = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var helper = AccessTools.Method(typeof(PickableServerPickPatch), nameof(LocalPlayerZdoidOrNone));
            var list = new List<CodeInstruction>(instructions);
            // Stops one short of the end, so list[i + 1] is always in range.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].LoadsField(localPlayer)
                    && (list[i + 1].opcode == OpCodes.Callvirt || list[i + 1].opcode == OpCodes.Call)
                    && list[i + 1].operand is MethodInfo m && m.Name == "GetZDOID")
                {
                    // The labels and blocks are kept so jumps to this instruction still land here.
                    list[i] = new CodeInstruction(OpCodes.Call, helper) { labels = list[i].labels, blocks = list[i].blocks };
                    // The nop keeps the count and offsets, so branches stay valid.
                    list[i + 1] = new CodeInstruction(OpCodes.Nop);
                    // Only the first match is replaced; later reads stay as they were.
                    break;
                }
            }
            return list;
        }
    }
}
