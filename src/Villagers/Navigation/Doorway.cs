using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation;

/// <summary>The measured shape of a shut door, stated in its own frame: the crossing point is the middle of the colliders and the carve is half their width.</summary>
internal static class Doorway
{
        private struct Shape
        {
                internal Vector3 Centre;
                internal float Half;
        }

        /// <summary>
        /// Keyed by prefab name and cleared on world reset; one shape serves every door of that
        /// kind.
        /// </summary>
        private static readonly Dictionary<string, Shape> Shapes = new();

        static Doorway()
        {
                WorldScoped.OnReset(Shapes.Clear);
        }

        /// <summary>Per prefab: one measured door stands for every one of the same kind.</summary>
        internal static Vector3 Centre(Door door)
        {
                if (door == null) return Vector3.zero;
                // Unknown shapes fall back to the pivot, not to a guessed centre.
                return Known(door, out Shape shape) ? door.transform.TransformPoint(shape.Centre) : door.transform.position;
        }

        /// <summary>
        /// Unmeasured doors use a 0.6 m half-width.
        /// </summary>
        internal static float HalfWidth(Door door) => Known(door, out Shape shape) ? shape.Half : DoorRules.HalfWidthFallback;

        /// <summary>True where the colliders were measured.</summary>
        internal static bool Measured(Door door) => Known(door, out _);

        private static bool Known(Door door, out Shape shape)
        {
                shape = default;
                if (door == null) return false;

                string kind = Utils.GetPrefabName(door.gameObject);
                // Only a shut door is measured, so a door open on first sight is tried again on
                // later calls until one is seen shut.
                if (Shapes.TryGetValue(kind, out shape)) return true;
                // Open, they measure the hole - centred beside it and far wider than any wall.
                if (!Shut(door) || !Measure(door, out shape)) return false;

                Shapes[kind] = shape;
                return true;
        }

        private static bool Shut(Door door)
        {
                ZNetView view = door.GetComponent<ZNetView>();
                return view != null && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
        }

        private static readonly Vector3[] Corners = new Vector3[8];

        /// <summary>The middle of the colliders' span, not the pivot, is where the door stands, so the carve is aimed at that as well as sized to the span.</summary>
        private static bool Measure(Door door, out Shape shape)
        {
                shape = default;

                bool any = false;
                // The first collider's bounds seed the union; a default Bounds would pull in the
                // world origin.
                Bounds all = new();
                float across0 = float.MaxValue;
                float across1 = float.MinValue;
                Transform frame = door.transform;

                foreach (Collider collider in door.GetComponentsInChildren<Collider>())
                {
                        // Triggers and disabled colliders are not part of the door's solid shape.
                        if (collider == null || !collider.enabled || collider.isTrigger) continue;

                        if (!any) all = collider.bounds;
                        else all.Encapsulate(collider.bounds);
                        any = true;

                        // Across is measured over all eight corners in the door's frame.
                        int count = LocalCorners(collider, frame);
                        for (int i = 0; i < count; i++)
                        {
                                // Only local x is kept: the door's width across its opening.
                                across0 = Mathf.Min(across0, Corners[i].x);
                                across1 = Mathf.Max(across1, Corners[i].x);
                        }
                }
                if (!any) return false;

                // The world centre of all colliders, moved into the door's frame so it follows the
                // door's turn and position.
                Vector3 middle = frame.InverseTransformPoint(all.center);
                middle.y = 0f; // level with the floor it carves in
                shape.Centre = middle;
                // Example: corners from -0.7 to 0.9 give a half of 0.8; halves are held to 0.3 to
                // 3 m.
                shape.Half = across1 > across0 ? Mathf.Clamp((across1 - across0) * 0.5f, 0.3f, 3f) : DoorRules.HalfWidthFallback;
                return true;
        }

        /// <summary>The collider's corners in the door's frame: a box's own eight, otherwise those of its world bounds.</summary>
        private static int LocalCorners(Collider collider, Transform frame)
        {
                // A box gives its true corners; other shapes use world-axis bounds, which can be
                // wider when the door is turned.
                if (collider is BoxCollider boxCollider)
                {
                        Vector3 half = boxCollider.size * 0.5f;
                        for (int i = 0; i < 8; i++)
                        {
                                Vector3 offset = new((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                                // Corners is shared, so its contents hold only until the next
                                // call.
                                Corners[i] = frame.InverseTransformPoint(boxCollider.transform.TransformPoint(boxCollider.center + offset));
                        }
                        return 8;
                }

                Bounds bounds = collider.bounds;
                for (int i = 0; i < 8; i++)
                {
                        Vector3 world = new((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                                            (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                                            (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                        Corners[i] = frame.InverseTransformPoint(world);
                }
                return 8;
        }
}
