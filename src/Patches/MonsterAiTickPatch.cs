using System.Diagnostics;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Debug;
using Jalnolor.Party;
using Jalnolor.Villagers;

namespace Jalnolor.Patches
{
    /// <summary>
    /// A villager's own thinking takes over MonsterAI.UpdateAI: when it handles the
    /// frame the base tick is skipped. Released probes and villagers whose fighting
    /// keeps hands off run the base tick as usual. Only handled frames are counted
    /// in the frame budget.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAiTickPatch
    {
        private static readonly System.Func<MonsterAI, float, bool> Thinking = Think;

        /// <summary>
        /// If thinking fails, true lets the base tick run.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt) => Guarded.Decide("MonsterAI.UpdateAI", Thinking, __instance, dt, true);

        private static bool Think(MonsterAI __instance, float dt)
        {
            if (__instance == null) return true;
            if (!__instance.TryGetComponent(out Villager villager)) return true;
            // Released probes and hands-off fighters fall through to the base tick.
            if (FightProbe.Released(villager)) return true;

            // Combat thinking stays with MonsterAI.UpdateAI.
            if (Fighting.HandsOff(villager)) return true;

            long start = Stopwatch.GetTimestamp();
            bool handled = villager.TryTakeOver(dt);
            // Frames left to the base tick are not counted in the budget.
            if (handled) FrameBudget.Ticked(start);
            // Handled means the base tick is skipped.
            return !handled;
        }
    }
}
