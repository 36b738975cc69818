using HarmonyLib;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Tells <see cref="NavMeshDriver"/> about every piece that wakes while it is
    /// active.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class PieceAwakePatch
    {
        private static bool Prepare() => AccessTools.Method(typeof(Piece), "Awake") != null;

        private static void Postfix(Piece __instance)
        {
            // Pieces that wake while the driver is not active are never reported.
            if (!NavMeshDriver.Active) return;
            NavMeshDriver.Woke(__instance);
        }
    }
}
