using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// Ground that changed under the villagers' navmesh - a door swung, a piece built - has its
    /// tiles built again once the change has settled, and the walks whose routes cross it plan
    /// again. A few forced builds are let through in any window, so a busy build site does not
    /// rebuild the mesh every frame.
    /// </summary>
    internal static class NavRefresh
    {
        /// <summary>One changed area waiting to settle.</summary>
        private sealed class Change
        {
            internal Bounds Area;
            internal float FirstAt;
            internal float LastAt;
            internal float Quiet;
            internal string Why;
        }

        private static readonly List<Change> Waiting = new List<Change>();

        /// <summary>When each of the window's forced builds went out.</summary>
        private static readonly List<float> Forced = new List<float>();

        /// <summary>The builds still under way, with when they went out; each holds its slot in the window until done.</summary>
        private static readonly List<KeyValuePair<Pathfinding.NavMeshTile, float>> Building = new List<KeyValuePair<Pathfinding.NavMeshTile, float>>();

        private static readonly MethodInfo BuildTile = AccessTools.Method(typeof(Pathfinding), "BuildTile");

        static NavRefresh()
        {
            WorldScoped.OnReset(() =>
            {
                Waiting.Clear();
                Forced.Clear();
                Building.Clear();
            });
        }

        /// <summary>
        /// The ground within <paramref name="radius"/> of <paramref name="centre"/> changed; it is
        /// built again once <paramref name="quiet"/> seconds pass without another change there.
        /// </summary>
        internal static void Touch(Vector3 centre, float radius, float quiet, string why)
        {
            float now = Time.time;
            Bounds area = new Bounds(centre, new Vector3(radius * 2f, radius * 2f, radius * 2f));
            // A change beside one already waiting joins it, and the wait starts over from the last.
            foreach (Change change in Waiting)
            {
                if (!change.Area.Intersects(area)) continue;
                change.Area.Encapsulate(area);
                change.LastAt = now;
                change.Quiet = Mathf.Max(change.Quiet, quiet);
                return;
            }
            Waiting.Add(new Change { Area = area, FirstAt = now, LastAt = now, Quiet = quiet, Why = why });
        }

        /// <summary>Builds again what has settled, as far as the window allows; the driver runs it every frame.</summary>
        internal static void Step(float now)
        {
            Forced.RemoveAll(at => now - at > RefreshRules.WindowSeconds);
            // A build in flight holds its slot until it is done, or until it has held it long enough.
            Building.RemoveAll(b => b.Key.m_buildOperation == null || b.Key.m_buildOperation.isDone
                || now - b.Value > RefreshRules.AwaitSeconds);
            for (int i = 0; i < Waiting.Count; i++)
            {
                Change change = Waiting[i];
                if (!RefreshRules.Due(now, change.FirstAt, change.LastAt, change.Quiet)) continue;
                if (Forced.Count + Building.Count >= RefreshRules.ForcedPerWindow) return;
                Waiting.RemoveAt(i--);
                Rebuild(change, now);
            }
        }

        private static void Rebuild(Change change, float now)
        {
            if (Pathfinding.instance == null || BuildTile == null || !VillagerAgent.InUse) return;
            int built = 0;
            // Taken whole first, so a build never runs while the pathfinder's table is being read.
            foreach (Pathfinding.NavMeshTile tile in new List<Pathfinding.NavMeshTile>(Tiles(Pathfinding.instance)))
            {
                if (tile == null || tile.m_agentType != VillagerAgent.Type || !Overlaps(tile, change.Area)) continue;
                BuildTile.Invoke(Pathfinding.instance, new object[] { tile });
                Building.Add(new KeyValuePair<Pathfinding.NavMeshTile, float>(tile, now));
                built++;
            }
            if (built == 0) return;
            Forced.Add(now);
            NavDiag.Forced += built;
            NavDiag.Replanned += VillagerWalk.ReplanCrossing(change.Area);
            Chatter.Say("[nav-refresh] " + change.Why, $"[nav] {change.Why} at ({change.Area.center.x:0}, {change.Area.center.z:0}): {built} tile(s) built again");
        }

        /// <summary>The tiles the pathfinder has built, read from its own table.</summary>
        private static IEnumerable<Pathfinding.NavMeshTile> Tiles(Pathfinding pathfinding)
        {
            foreach (FieldInfo field in AccessTools.GetDeclaredFields(typeof(Pathfinding)))
            {
                if (!(field.GetValue(pathfinding) is IDictionary table)) continue;
                foreach (object value in table.Values)
                {
                    if (value is Pathfinding.NavMeshTile tile) yield return tile;
                }
            }
        }

        private static bool Overlaps(Pathfinding.NavMeshTile tile, Bounds area)
        {
            float half = Pathfinding.c_TileSize * 0.5f;
            return Mathf.Abs(tile.m_center.x - area.center.x) <= half + area.extents.x
                && Mathf.Abs(tile.m_center.z - area.center.z) <= half + area.extents.z;
        }
    }
}
