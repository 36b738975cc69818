using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Net;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Gives every villager escrow back before the game saves the player's
    /// profile on shutdown.
    /// </summary>
    /// <remarks>
    /// Guarded so that a failure here cannot stop the save.
    /// </remarks>
    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    internal static class EscrowBeforeSavePatch
    {
        private static void Prefix()
        {
            // Only the save on shutdown returns escrow. Ordinary saves leave it in place.
            if (Game.instance == null || !Game.instance.IsShuttingDown()) return;
            // Watch contains any throw, so the save still goes ahead.
            Guarded.Watch("Game.SavePlayerProfile", VillagerRequests.GiveEverythingBack);
        }
    }
}
