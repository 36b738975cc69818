using System.Collections;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Every hearth this machine's world holds, player and NPC alike, loaded or not. Found by a
    /// sweep of the world that runs a slice a frame, and told of each hearth met between sweeps.
    /// </summary>
    internal static class ColonyRegistry
    {
        private const string PlayerHearth = "Jalnolor_ColonyHearth";

        /// <summary>
        /// A sweep older than this is run again, so a hearth that came into the world some other
        /// way is found within the minute.
        /// </summary>
        private const float FreshSeconds = 60f;

        private static readonly List<ZDO> Known = new List<ZDO>();

        /// <summary>
        /// The part running the sweep; while it is there, a sweep runs. Unity's null also covers a
        /// part destroyed mid-sweep, so the registry never waits on a sweep that stopped.
        /// </summary>
        private static MonoBehaviour _sweepingOn;
        private static ZDOMan _sweptFor;
        private static float _sweptAt;

        static ColonyRegistry()
        {
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Known.Clear();
            _sweepingOn = null;
            _sweptFor = null;
            Swept = false;
            // Moved, not reset, so anything watching the revision sees the world go.
            Revision++;
        }

        /// <summary>Moves whenever the set of hearths changes.</summary>
        internal static long Revision { get; private set; }

        internal static bool Sweeping => _sweepingOn != null;

        /// <summary>True once a whole sweep of this world has run.</summary>
        internal static bool Swept { get; private set; }

        /// <summary>
        /// Starts a sweep on the given part when none has run in this world, or the last is more
        /// than a minute old. Cheap to ask every frame.
        /// </summary>
        internal static void EnsureFresh(MonoBehaviour host)
        {
            if (host == null || ZDOMan.instance == null || Sweeping) return;
            if (Swept && _sweptFor == ZDOMan.instance && Time.time - _sweptAt < FreshSeconds) return;
            _sweepingOn = host;
            host.StartCoroutine(Sweep(ZDOMan.instance));
        }

        private static IEnumerator Sweep(ZDOMan world)
        {
            List<ZDO> found = new List<ZDO>();
            System.Func<bool> alive = () => ZDOMan.instance == world;
            PrefabScan players = new PrefabScan(PlayerHearth, found, alive, "[registry] hearth sweep");
            while (players.MoveNext()) yield return null;
            PrefabScan villages = new PrefabScan(LegacyVillageCleanup.HearthPrefab, found, alive, "[registry] village sweep");
            while (villages.MoveNext()) yield return null;

            // An unfinished sweep leaves what was known before, and is started again when next asked.
            if (!players.Completed || !villages.Completed)
            {
                _sweepingOn = null;
                yield break;
            }

            // A hearth noted while the sweep ran is kept even if the sweep passed its cell early.
            foreach (ZDO noted in Known)
            {
                if (Valid(noted) && !found.Contains(noted)) found.Add(noted);
            }
            bool changed = found.Count != Known.Count || !found.TrueForAll(Known.Contains);
            Known.Clear();
            foreach (ZDO zdo in found)
            {
                if (Valid(zdo) && !Known.Contains(zdo)) Known.Add(zdo);
            }
            if (changed) Revision++;
            _sweptFor = world;
            _sweptAt = Time.time;
            Swept = true;
            _sweepingOn = null;
        }

        /// <summary>Adds a hearth met outside a sweep, such as one just sorted or just loaded.</summary>
        internal static void Note(ZDO hearth)
        {
            if (!Valid(hearth) || Known.Contains(hearth)) return;
            Known.Add(hearth);
            Revision++;
        }

        /// <summary>
        /// The hearths still in the world. A copy, so the caller may note or sort while walking it.
        /// </summary>
        internal static List<ZDO> ValidColonies()
        {
            if (Known.RemoveAll(zdo => !Valid(zdo)) > 0) Revision++;
            return new List<ZDO>(Known);
        }

        internal static bool AnyValid() => Known.Exists(Valid);

        /// <summary>
        /// The ground of every NPC village as circles: x, y and z the centre, w the radius - its
        /// hearth's reach and the reach of its flags and work areas.
        /// </summary>
        internal static void CollectNpcAreas(List<Vector4> into)
        {
            List<Circle> areas = new List<Circle>();
            foreach (ZDO zdo in Known)
            {
                if (!Valid(zdo) || !new ColonyState(zdo).IsNpc) continue;
                Vector3 at = zdo.GetPosition();
                into.Add(new Vector4(at.x, at.y, at.z, Colony.ReachFromSettings));
                areas.Clear();
                KolonyReach.CollectFlagAreas(zdo, areas);
                foreach (Circle area in areas)
                {
                    into.Add(new Vector4(area.Centre.x, area.Centre.y, area.Centre.z, area.Radius));
                }
            }
        }

        /// <summary>A record still in the world, checked against the manager and not only by itself.</summary>
        private static bool Valid(ZDO zdo) => zdo != null && zdo.IsValid() && Records.Zdo(zdo.m_uid) == zdo;
    }
}
