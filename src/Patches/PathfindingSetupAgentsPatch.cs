using HarmonyLib;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Registers the villagers' agent settings with <see cref="VillagerAgent.Register"/>
    /// each time Pathfinding sets up its agents.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
    internal static class PathfindingSetupAgentsPatch
    {
        /// <summary>
        /// Skips the patch when SetupAgents is not present.
        /// </summary>
        private static bool Prepare() => AccessTools.Method(typeof(Pathfinding), "SetupAgents") != null;

        private static void Postfix(Pathfinding __instance)
        {
            // Runs after the game's setup, so the villager agent is added to the agents it made.
            Guarded.Watch("Pathfinding.SetupAgents", new System.Action<Pathfinding>(VillagerAgent.Register), __instance);
        }
    }
}
