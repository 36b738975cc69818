using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Party;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Stops a free camp returning its recipe's ingredients when it is
    /// removed.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class FreeCampPatch
    {
        /// <summary>
        /// The 0 only fills the two-argument form of Decide. A throw allows the refund.
        /// </summary>
        private static bool Prefix(Piece __instance) =>
            Guarded.Decide("FreeCamp", Refunds, __instance, 0);

        private static bool Refunds(Piece piece, int unused)
        {
            if (piece == null) return true;
            // Returning false skips DropResources, so a free camp refunds nothing.
            return !CampPlacement.IsFree(Records.ZdoOf(piece));
        }
    }
}
