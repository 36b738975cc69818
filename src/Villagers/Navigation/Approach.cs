/*
 * Works out how close a villager must get to a target, and picks a spot near a desired point that
 * it can actually path to. ReachOf gives loose item drops a fixed distance. When shape-based reach
 * is on, it derives a building piece's distance from how far the piece's solid colliders spread
 * from its pivot, and caches the result per prefab name. Reached accepts arrival by pivot distance
 * or by the gap to the nearest collider surface. Standing tries points in this order: same-floor
 * points, the desired point, the nearest navmesh point, then rings of samples. If none can be
 * reached, it returns the desired point with found set to false.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    internal static class Approach
    {
        internal const float ToLooseItem = 3.5f;

        internal const float ToStructure = 5f;

        internal const float ToWorkstation = 2.5f;

        private const float SearchRadius = 3f;

        /// <summary>
        /// Keyed by prefab name. A stored -1 marks a piece with no solid colliders, so later calls
        /// fall back to the caller's distance without measuring again.
        /// </summary>
        private static readonly Dictionary<string, float> Reaches = new Dictionary<string, float>();

        internal static float ReachOf(GameObject thing, float otherwise)
        {
            if (thing == null) return otherwise;
            if (thing.GetComponent<ItemDrop>() != null) return ToLooseItem;
            if (!ModConfig.VillagersReachFromShape.Value) return otherwise;

            Piece piece = thing.GetComponentInParent<Piece>();
            if (piece == null) return otherwise;

            string name = Utils.GetPrefabName(piece.gameObject);
            if (Reaches.TryGetValue(name, out float known)) return known > 0f ? known : otherwise;

            float extent = Extent(piece);
            // Example: an extent of 1.0 m gives 2.2 m, which is raised to the 2.6 m floor. 3.0 m
            // gives 4.2 m, and 5.5 m is capped at 6 m.
            float reach = extent > 0f ? ApproachRules.FromExtent(extent) : -1f;
            Reaches[name] = reach;
            if (reach > 0f) Log.Info($"[reach] {name}: reaches {extent:0.0} m from its pivot -> stood at {reach:0.0} m (was {otherwise:0.0})");
            else Log.Info($"[reach] {name}: no solid parts - stood at {otherwise:0.0} m as before");
            return reach > 0f ? reach : otherwise;
        }

        /// <summary>
        /// Returns the largest horizontal distance from the pivot to any corner of the enabled,
        /// non-trigger colliders, or 0 when there are none. Box colliders use their eight rotated
        /// corners. Other shapes use axis-aligned bounds, where corners 4 to 7 repeat the four XZ
        /// corners because height is ignored.
        /// </summary>
        private static float Extent(Piece piece)
        {
            Vector3 pivot = piece.transform.position;
            float most = 0f;
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point;
                    if (collider is BoxCollider box)
                    {
                        Vector3 half = box.size * 0.5f;
                        // Each corner bit picks the sign on one axis, so corner 5 (binary 101) is
                        // +x, -y, +z. The point is then moved from collider space to world space.
                        point = box.transform.TransformPoint(box.center + new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
                    }
                    else
                    {
                        Bounds bounds = collider.bounds;
                        point = new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x, 0f, (corner & 2) == 0 ? bounds.min.z : bounds.max.z);
                    }
                    most = Mathf.Max(most, Utils.DistanceXZ(point, pivot));
                }
            }
            return most;
        }

        /// <summary>
        /// Smallest horizontal distance from here to any solid collider of the thing, or positive
        /// infinity when there is none.
        /// </summary>
        internal static float Gap(GameObject thing, Vector3 here)
        {
            if (thing == null) return float.PositiveInfinity;
            float least = float.PositiveInfinity;
            foreach (Collider collider in thing.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                bool convex = !(collider is MeshCollider mesh) || mesh.convex;
                // Clamping the height into the collider's bounds keeps the closest point at a
                // matching height, so only horizontal separation is measured.
                Vector3 level = new Vector3(here.x, Mathf.Clamp(here.y, collider.bounds.min.y, collider.bounds.max.y), here.z);
                // Closest-point queries need convex colliders, so concave mesh colliders use their
                // bounding box instead. That gives a gap no larger than the true one.
                Vector3 nearest = convex ? collider.ClosestPoint(level) : collider.bounds.ClosestPoint(level);
                least = Mathf.Min(least, Utils.DistanceXZ(nearest, here));
            }
            return least;
        }

        internal static bool Reached(GameObject thing, Vector3 here, float stop)
        {
            if (thing == null) return false;
            float pivot = Utils.DistanceXZ(thing.transform.position, here);
            if (pivot <= stop) return true;
            // The surface test applies only to building pieces, and only with shape-based reach
            // on; otherwise pivot distance alone decides.
            if (!ModConfig.VillagersReachFromShape.Value || thing.GetComponentInParent<Piece>() == null) return false;
            return ApproachRules.Reached(pivot, stop, Gap(thing, here));
        }

        /// <summary>
        /// Scratch list reused by OnItsFloor and cleared at the start of each call.
        /// </summary>
        private static readonly List<Vector3> Candidates = new List<Vector3>();

        internal static Vector3 Standing(MonsterAI ai, Vector3 desired)
        {
            if (ai == null || Pathfinding.instance == null) return desired;
            return Standing(ai.transform.position, desired, ai.m_pathAgentType, Journey.Body.Of(ai.GetComponent<Character>()), out _);
        }

        internal static Vector3 Standing(Vector3 from, Vector3 desired, Pathfinding.AgentType agent, Journey.Body body, out bool found)
        {
            found = true;
            if (Pathfinding.instance == null) return desired;

            if (OnItsFloor(from, desired, agent, out Vector3 spot)) return spot;
            if (Pathfinding.instance.HavePath(from, desired, agent) && Journey.BodyFits(desired, body)) return desired;
            if (Navigation.Standing.Near(desired, SearchRadius, agent, out Vector3 sensible)
                && Journey.BodyFits(sensible, body)
                && Pathfinding.instance.HavePath(from, sensible, agent))
            {
                return sensible;
            }

            // Across all rings, at most 12 samples get a path check, and only samples that land on
            // the navmesh and fit the body count toward that limit.
            int tried = 0;
            foreach (float ring in StandingRules.FloorRings)
            {
                for (int step = 0; step < 8 && tried < 12; step++)
                {
                    // Eight headings 45 degrees apart. For example, step 2 is 90 degrees and
                    // offsets the target along +z by the ring distance.
                    float heading = step * 45f * Mathf.Deg2Rad;
                    Vector3 target = desired + new Vector3(Mathf.Cos(heading) * ring, 0f, Mathf.Sin(heading) * ring);
                    if (!Navigation.Standing.Sample(target, SearchRadius, agent, out Vector3 land) || !Journey.BodyFits(land, body)) continue;
                    tried++;
                    if (Pathfinding.instance.HavePath(from, land, agent)) return land;
                }
            }

            found = false;
            return desired;
        }

        /// <summary>
        /// Collects same-floor navmesh points from the nearest point and from eight headings per
        /// ring. It returns the first of the 12 closest, by horizontal distance, that has a path.
        /// </summary>
        private static bool OnItsFloor(Vector3 from, Vector3 desired, Pathfinding.AgentType agent, out Vector3 spot)
        {
            spot = desired;
            Candidates.Clear();
            if (Navigation.Standing.Near(desired, ApproachRules.SurfaceMeters, agent, out Vector3 sensible)
                && StandingRules.OnFloor(sensible.y, desired.y))
            {
                Candidates.Add(sensible);
            }
            foreach (float ring in StandingRules.FloorRings)
            {
                for (int step = 0; step < 8; step++)
                {
                    float heading = step * 45f * Mathf.Deg2Rad;
                    Vector3 target = desired + new Vector3(Mathf.Cos(heading) * ring, 0f, Mathf.Sin(heading) * ring);
                    if (!Navigation.Standing.Sample(target, ApproachRules.SurfaceMeters, agent, out Vector3 land))
                        continue;
                    if (!StandingRules.OnFloor(land.y, desired.y))
                        continue;
                    Candidates.Add(land);
                }
            }
            if (Candidates.Count == 0) return false;

            // Because the list is sorted first, the reachable spot chosen is also the nearest of
            // those checked.
            Candidates.Sort((Vector3 a, Vector3 b) => Utils.DistanceXZ(a, desired).CompareTo(Utils.DistanceXZ(b, desired)));
            for (int i = 0; i < Candidates.Count && i < 12; i++)
            {
                if (!Pathfinding.instance.HavePath(from, Candidates[i], agent)) continue;
                spot = Candidates[i];
                return true;
            }
            return false;
        }
    }
}
