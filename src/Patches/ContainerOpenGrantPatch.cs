using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Tells the carrying jobs when the game has handled another peer's
    /// request to open a container.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
    internal static class ContainerOpenGrantPatch
    {
        private static void Postfix(Container __instance, long uid)
        {
            // Requests from this peer itself are skipped; only other peers' opens are noted.
            if (__instance == null || uid == ZNet.GetUID()) return;
            // This is a postfix, so the game has already handled the request when the jobs are
            // told.
            Guarded.Watch("Container.RPC_RequestOpen", () => Carrying.NoteOpened(__instance, uid));
        }
    }
}
