using HarmonyLib;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Refreshes the villagers' navigation around a door when its state is
    /// about to change.
    /// </summary>
    [HarmonyPatch(typeof(Door), nameof(Door.SetState))]
    internal static class DoorSetStatePatch
    {
        /// <summary>
        /// If SetState cannot be found, the patch is skipped instead of failing at load.
        /// </summary>
        private static bool Prepare() => AccessTools.Method(typeof(Door), nameof(Door.SetState)) != null;

        private static void Prefix(Door __instance, int state)
        {
            // Without the nav mesh driver there is no navigation to refresh.
            if (!NavMeshDriver.Active || __instance == null) return;
            // A call that keeps the current state changes nothing.
            if (__instance.m_animator == null || __instance.m_animator.GetInteger("state") == state) return;
            Guarded.Watch("Door.SetState", door => NavRefresh.Touch(Doorway.Centre(door), 2.5f, 1.5f, "door"), __instance);
        }
    }
}
