/*
 * Registry of doors for navigation, keyed by the door's instance ID. Each solid collider's ID, and
 * its GameObject's ID, also map to the same entry, so a collider found by physics can be traced
 * back to its door. Entries whose door or network view is gone are pruned during Near scans, and
 * PartOf ignores them. All maps are cleared when the world resets. Refuse marks a door as refused
 * for a time, stores that on its entry and asks for a navigation refresh around it.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    internal static class DoorIndex
    {
        private static readonly Dictionary<int, Entry> ByDoor = new Dictionary<int, Entry>();

        /// <summary>
        /// Holds both collider IDs and GameObject IDs, which do not collide because Unity instance
        /// IDs are unique across objects.
        /// </summary>
        private static readonly Dictionary<int, Entry> ByPart = new Dictionary<int, Entry>();

        /// <summary>
        /// Door kinds already logged, so each prefab is described only once per world.
        /// </summary>
        private static readonly HashSet<string> KindsSaid = new HashSet<string>();

        /// <summary>
        /// Keys of stale entries found during a scan; they are removed after the loop because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private static readonly List<int> Dead = new List<int>();

        static DoorIndex()
        {
            global::Jalnolor.Core.WorldScoped.OnReset(delegate
            {
                ByDoor.Clear();
                ByPart.Clear();
                KindsSaid.Clear();
            });
        }

        internal static void Add(Door door)
        {
            if (door == null) return;
            int key = door.GetInstanceID();
            if (ByDoor.ContainsKey(key)) return;
            ZNetView view = door.GetComponentInParent<ZNetView>();
            // Doors without a valid network view are not indexed, so they cannot be matched later.
            if (view == null || !view.IsValid()) return;

            List<int> parts = new List<int>();
            List<string> names = new List<string>();
            int solid = 0;
            // Inactive colliders are included, so parts that are currently disabled still map to
            // the door.
            foreach (Collider collider in door.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger) continue;
                parts.Add(collider.GetInstanceID());
                parts.Add(collider.gameObject.GetInstanceID());
                solid++;
                if (names.Count < 6) names.Add($"{collider.name} ({collider.GetType().Name})");
            }
            // Animators with any other culling mode stop updating when not visible, which would
            // leave an unseen door's moving parts frozen.
            if (door.m_animator != null && door.m_animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                door.m_animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            string kind = Utils.GetPrefabName(view.gameObject);
            Entry entry = new Entry { Door = door, View = view, ColliderIds = parts.ToArray(), Kind = kind };
            ByDoor[key] = entry;
            foreach (int id in entry.ColliderIds) ByPart[id] = entry;
            if (KindsSaid.Add(kind))
                global::Jalnolor.Core.Log.Info($"[nav] door {kind}: {solid} solid part(s) - {string.Join(", ", names.ToArray())}");
        }

        /// <summary>
        /// Fills into with live doors inside a square of half-width half around at, ignoring
        /// height, and drops dead entries from both maps.
        /// </summary>
        internal static void Near(Vector3 at, float half, List<Entry> into)
        {
            into.Clear();
            Dead.Clear();
            foreach (KeyValuePair<int, Entry> kv in ByDoor)
            {
                if (kv.Value.Door == null || kv.Value.View == null || !kv.Value.View.IsValid())
                {
                    Dead.Add(kv.Key);
                    continue;
                }
                Vector3 point = kv.Value.Door.transform.position;
                if (Mathf.Abs(point.x - at.x) <= half && Mathf.Abs(point.z - at.z) <= half)
                    into.Add(kv.Value);
            }
            foreach (int key in Dead)
            {
                if (ByDoor.TryGetValue(key, out Entry gone))
                {
                    foreach (int id in gone.ColliderIds) ByPart.Remove(id);
                }
                ByDoor.Remove(key);
            }
        }

        internal static Entry PartOf(Collider c)
        {
            // Returns null for stale entries without removing them; Near handles the cleanup.
            if (c == null || !ByPart.TryGetValue(c.GetInstanceID(), out Entry entry)) return null;
            return entry.Door != null && entry.View != null && entry.View.IsValid() ? entry : null;
        }

        internal static Entry Of(Door door)
        {
            return door != null && ByDoor.TryGetValue(door.GetInstanceID(), out Entry entry) ? entry : null;
        }

        internal static void Refuse(Door door, float seconds)
        {
            Entry entry = Of(door);
            if (entry == null) return;
            // Stores an absolute time, so the refusal ends once Time.time passes it.
            entry.RefusedUntil = Time.time + seconds;
            NavRefresh.Touch(door.transform.position, 2.5f, 0.1f, "door refused");
        }

        internal sealed class Entry
        {
            internal Door Door;

            internal ZNetView View;

            internal int[] ColliderIds;

            internal string Kind;

            internal float RefusedUntil;
        }
    }
}
