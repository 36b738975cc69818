/*
 * Throttles shadow comparisons of planned routes. While the grid driver is active, Planned
 * forwards a MonsterAI's route to GridDriver.Compare when GridChoiceRules.ShadowDue allows it,
 * given the configured mode, the seconds since that AI's last comparison and the flat distance.
 */
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Villagers.Navigation.Grid
{
    internal static class NavGrid
    {
        private static readonly Dictionary<int, float> Last = new Dictionary<int, float>();

        static NavGrid()
        {
            WorldScoped.OnReset(Last.Clear);
        }

        internal static void Planned(MonsterAI ai, Vector3 from, Vector3 to, List<Vector3> corners, bool whole)
        {
            if (ai == null || !GridDriver.Active)
            {
                return;
            }
            int id = ai.GetInstanceID();
            float last;
            // An AI with no earlier comparison gives float.MaxValue seconds.
            float since = Last.TryGetValue(id, out last) ? Time.time - last : float.MaxValue;
            if (!GridChoiceRules.ShadowDue(ModConfig.NavGridMode.Value, since, Utils.DistanceXZ(from, to)))
            {
                return;
            }
            Last[id] = Time.time;
            Villager who = ai.GetComponent<Villager>();
            GridDriver.Compare(who != null ? who.DisplayName() : ai.name, from, to, corners, whole);
        }
    }
}
