/*
 * Finds the two standing points that a navigation link joins across a stair piece or a ladder.
 * Each method returns them through out values, with a reason string on failure and null on
 * success. For a stair, Solid gathers the piece's walkable colliders and their joint bounds.
 * Profile then samples surface heights along the flattened forward and right axes,
 * StairEndpointRules.Choose picks one axis with a low end and a high end, and DropToFloor settles
 * each end onto the world floor. For a ladder, the top comes from its target transform and the
 * foot is searched for among nearby seeds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    internal static class LinkGeometry
    {
        private const int MostSamples = 48;

        /// <summary>
        /// Shared hit buffer for DropToFloor. It holds eight hits, so any hits past the eighth are
        /// not seen.
        /// </summary>
        private static readonly RaycastHit[] Floors = new RaycastHit[8];

        internal static bool Stair(Piece piece, out Vector3 low, out Vector3 high, out string why)
        {
            // Every out value is assigned before any early return.
            low = high = Vector3.zero;

            Collider[] solid = Solid(piece, out Bounds bounds);
            if (solid == null)
            {
                why = "no solid parts"; return false;
            }

            // The shape decides where the ends are, not the stairs' direction.
            Vector3 fwd = Flat(piece.transform.forward), side = Flat(piece.transform.right);
            // tFront is the offset along the axis of the profile's first sample. Choose gets it to
            // place the ends.
            float[] front = Profile(solid, bounds, fwd, out float tFront);
            float[] across = Profile(solid, bounds, side, out float tSide);
            // 0.25 is the same step Profile samples at.
            StairEndpointRules.Span ramp = StairEndpointRules.Choose(front, tFront, across, tSide, 0.25f);
            if (!ramp.Valid)
            {
                why = ramp.Why; return false;
            }

            // Axis 0 means the forward profile was chosen. Any other value means the side profile.
            Vector3 axis = ramp.Axis == 0 ? fwd : side;
            // The end offsets are horizontal. Each end's height comes from HLow or HHigh, so the
            // centre's height is dropped here.
            Vector3 flat = new Vector3(bounds.center.x, 0f, bounds.center.z);
            if (!DropToFloor(flat + axis * ramp.TLow, ramp.HLow, out low))
            {
                why = "no floor at an end"; return false;
            }

            if (!DropToFloor(flat + axis * ramp.THigh, ramp.HHigh, out high))
            {
                why = "no floor at an end"; return false;
            }

            // A reachable floor is not enough: both ends must also fit a standard body.
            if (!Journey.BodyFits(low, Journey.Body.Standard) || !Journey.BodyFits(high, Journey.Body.Standard))
            {
                why = "no room to stand at an end"; return false;
            }

            why = null;
            return true;
        }

        internal static bool Ladder(global::Ladder ladder, out Vector3 low, out Vector3 high, out string why)
        {
            high = low = Vector3.zero;
            if (ladder == null || ladder.m_targetPos == null)
            {
                why = "no top"; return false;
            }

            Vector3 top = ladder.m_targetPos.position;
            // The top's own height is the expected floor height, so only floor within half a metre
            // above it, and down to 1.2 m below it, is accepted.
            if (!DropToFloor(top, top.y, out high))
            {
                why = "no floor at the top"; return false;
            }

            // A ladder stands along a wall, so its foot is looked for away from
            // its top, or beside it; a probe into the wall finds no floor.
            Vector3 here = ladder.transform.position;
            Vector3 away = Flat(top - here);
            // When the top sits within 0.2 m of the base, the direction away comes from the
            // ladder's backward facing instead.
            if ((top - here).sqrMagnitude < 0.04f || away.sqrMagnitude < 0.01f)
            {
                away = Flat(-ladder.transform.forward);
            }

            // Rotates away a quarter turn in the horizontal plane, so (0,0,1) gives (1,0,0).
            Vector3 rungs = new Vector3(away.z, 0f, -away.x);
            // The seeds are tried in order and the first usable one wins: straight back first,
            // then to either side.
            Vector3[] seeds =
            {
                here - away * 0.6f, here - away * 1.0f, here + rungs * 0.6f, here - rungs * 0.6f,
            };
            foreach (Vector3 seed in seeds)
            {
                if (!DropToFloor(seed, here.y, out Vector3 ground))
                {
                    continue;
                }

                // The climb height is measured from this foot to the top floor, and the reach from
                // the foot to the ladder's base.
                if (!StairEndpointRules.LadderUsable(high.y - ground.y, Vector3.Distance(ground, here), ladder.m_useDistance))
                {
                    continue;
                }

                if (!Journey.BodyFits(ground, Journey.Body.Standard))
                {
                    continue;
                }

                low = ground;
                why = null;
                return true;
            }

            why = "no foot within its reach";
            return false;
        }

        // The parts the player can walk on: children count, since a hall or a
        // split roof is often a whole tree of colliders under one piece.
        private static Collider[] Solid(Piece piece, out Bounds bounds)
        {
            bounds = default;
            var parts = new List<Collider>();
            foreach (Collider c in piece.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger)
                {
                    continue;
                }

                // The first collider seeds the bounds, because encapsulating into default bounds
                // would also take in the world origin.
                if (parts.Count == 0)
                {
                    bounds = c.bounds;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }

                parts.Add(c);
            }

            return parts.Count == 0 ? null : parts.ToArray();
        }

        /// <summary>
        /// The height under the piece's own collider every step along an axis,
        /// dropped from above its top. A slab makes the line along it; a step
        /// makes two.
        /// </summary>
        private static float[] Profile(Collider[] parts, Bounds b, Vector3 axis, out float firstT)
        {
            // Half the bounds' width along the axis, less a 0.05 m margin. For extents x 2 and z 1
            // along (1,0,0), reach is 1.95, which gives 16 samples from -1.95 to 1.8.
            float reach = Mathf.Abs(b.extents.x * axis.x) + Mathf.Abs(b.extents.z * axis.z) - 0.05f;
            firstT = -reach;
            // A piece narrower than this gets an empty profile.
            if (reach < 0.3f)
            {
                return new float[0];
            }

            int n = Mathf.Min(MostSamples, Mathf.FloorToInt(reach * 2f / 0.25f) + 1);
            var heights = new float[n];
            // The ray starts 0.5 m above the top, so it must run the whole height plus a margin.
            float within = b.size.y + 1f;
            for (int i = 0; i < n; i++)
            {
                Vector3 from = new Vector3(b.center.x, b.max.y + 0.5f, b.center.z) + axis * (firstT + i * 0.25f);
                var ray = new Ray(from, Vector3.down);
                // A sample that stays NaN had no walkable surface under it. Hits whose normal.y is
                // 0.5 or less are walls or steep faces and are skipped.
                float top = float.NaN;
                foreach (Collider c in parts)
                {
                    if (!c.Raycast(ray, out RaycastHit hit, within) || hit.normal.y <= 0.5f)
                    {
                        continue;
                    }

                    if (float.IsNaN(top) || hit.point.y > top)
                    {
                        top = hit.point.y;
                    }
                }

                heights[i] = top;
            }

            return heights;
        }

        private static bool DropToFloor(Vector3 at, float expectedY, out Vector3 floor)
        {
            floor = at;
            // The ray runs from one metre above the expected height down to 1.2 m below it.
            // Triggers are ignored.
            int hits = Physics.RaycastNonAlloc(new Vector3(at.x, expectedY + 1f, at.z), Vector3.down, Floors, 2.2f, GroundMasks.Stand, QueryTriggerInteraction.Ignore);
            // Of the hits no more than half a metre above our own height that
            // agree with it, the highest is the step you stand on.
            float nearest = float.NaN;
            for (int i = 0; i < hits; i++)
            {
                float y = Floors[i].point.y;
                if (y > expectedY + 0.5f || !StairEndpointRules.FloorAgrees(y, expectedY))
                {
                    continue;
                }

                if (float.IsNaN(nearest) || y > nearest)
                {
                    nearest = y;
                }
            }

            if (float.IsNaN(nearest))
            {
                return false;
            }

            // Only the height changes; the probed x and z are kept.
            floor = new Vector3(at.x, nearest, at.z);
            return true;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vertical or zero vector becomes Vector3.forward, so callers always get a unit
            // vector.
            return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
        }
    }
}
