using HarmonyLib;
using Jalnolor.Party;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Two characters of the players' faction that the game does not already call
    /// enemies may still be enemies by <see cref="SeaWar.Enemies"/>.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class SeaWarEnemyPatch
    {
        private static readonly System.Func<Character, Character, bool> Deciding = SeaWar.Enemies;

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only ever turns false into true; the game's own enemies are left as they are.
            if (__result || a == null || b == null || a.m_faction != Character.Faction.Players || b.m_faction != Character.Faction.Players) return;
            // If the decision fails, false leaves the pair as non-enemies.
            if (Guarded.Decide("BaseAI.IsEnemy", Deciding, a, b, false)) __result = true;
        }
    }
}
