/*
 * Tracks, per watcher id, a position and an expiry on WorldClock, and keeps Ground as the union of
 * zone rings around every unexpired position. Hold adds or renews a watch for eight seconds and
 * Release drops it. Reads go through Forget, which removes expired watchers lazily and rebuilds
 * Ground only when something expired. Poke asks ZoneSystem to revisit every watched zone through a
 * private method bound once by reflection.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    // Holds the ground around a villager someone is watching, for as
    // long as the watcher keeps renewing the hold.
    internal static class WatchedGround
    {
        private sealed class Held
        {
            internal Vector3 Where;
            internal double Until;
        }

        private static readonly Dictionary<long, Held> Watchers =
            new Dictionary<long, Held>();

        private static readonly HashSet<Vector2s> Ground =
            new HashSet<Vector2s>();

        private static readonly List<long> Expired = new List<long>();

        /// <summary>
        /// A watch lapses eight seconds after its last Hold, which is four times RenewSeconds.
        /// </summary>
        private const double PatienceSeconds = 8.0;
        internal const float RenewSeconds = 2f;
        private const int Rings = 1;

        internal static long Me
        {
            get { return ZDOMan.GetSessionID(); }
        }

        internal static bool IsEmpty
        {
            get { Forget(); return Ground.Count == 0; }
        }

        /// <summary>
        /// Returns the live set, not a copy, so it changes on the next Hold, Release or expiry.
        /// </summary>
        internal static HashSet<Vector2s> All
        {
            get { Forget(); return Ground; }
        }

        static WatchedGround()
        {
            WorldScoped.OnReset(Clear);
        }
        internal static void Hold(long watcher, Vector3 where)
        {
            Held held;
            if (!Watchers.TryGetValue(watcher, out held))
            {
                held = new Held();
                Watchers[watcher] = held;
            }

            held.Where = where;
            // Each Hold rebuilds all of Ground, even when the position has not moved.
            held.Until = WorldClock.Now + PatienceSeconds;
            Rebuild();
        }

        internal static bool GroundOf(long watcher, HashSet<Vector2s> into)
        {
            // into is cleared first, so a false return leaves it empty.
            into.Clear();
            Forget();
            Held held;
            if (!Watchers.TryGetValue(watcher, out held)) return false;

            ZoneRings.Add(into, held.Where, Rings);
            return into.Count > 0;
        }

        /// <summary>
        /// Horizontal distance only; true when any unexpired watch lies within the given radius.
        /// </summary>
        internal static bool Watched(Vector3 at, float within)
        {
            Forget();
            foreach (Held held in Watchers.Values)
                if (Utils.DistanceXZ(held.Where, at) <= within)
                    return true;
            return false;
        }

        // Ranks the objects nearer the peer's watched villager than the
        // peer itself by that distance, less a pull for how long each has
        // gone unsent, so the watched ground is sent without starving the
        // rest.
        internal static void RankFor(long peer, List<ZDO> objects,
            Vector3 refPos, Func<ZDO, float> sinceSent,
            Comparison<ZDO> compare)
        {
            // Only objects nearer the watched position than refPos, in full 3D distance, get a new
            // m_tempSortValue, and the rest keep whatever value they had. An object 20 m from the
            // watched villager and 60 m from the peer, unsent for 10 seconds, scores 20 - 15 = 5;
            // one never sent scores 20 - 150 = -130 under the caller's 100-second cap.
            Vector3 watched;
            if (objects == null || objects.Count == 0
                || !Where(peer, out watched))
            {
                return;
            }

            bool done = false;
            foreach (ZDO zdo in objects)
            {
                Vector3 at = zdo.GetPosition();
                float nearer = Vector3.Distance(at, watched);
                if (nearer >= Vector3.Distance(at, refPos)) continue;

                zdo.m_tempSortValue = nearer - sinceSent(zdo) * 1.5f;
                done = true;
            }

            // The list is sorted only when some value changed, using the comparison the caller
            // supplies.
            if (done) objects.Sort(compare);
        }

        internal static bool Where(long watcher, out Vector3 where)
        {
            where = Vector3.zero;
            Forget();
            Held held;
            if (!Watchers.TryGetValue(watcher, out held)) return false;
            where = held.Where;
            return true;
        }

        internal static void Release(long watcher)
        {
            if (!Watchers.Remove(watcher)) return;
            Rebuild();
        }

        internal static void Clear()
        {
            Watchers.Clear();
            Ground.Clear();
            // The cached delegate is bound to one ZoneSystem instance, so it is dropped with the
            // world and looked up again afterwards.
            _poker = null;
            _lookedForPoker = false;
        }

        private static void Forget()
        {
            if (Watchers.Count == 0) return;

            double now = WorldClock.Now;
            Expired.Clear();
            foreach (KeyValuePair<long, Held> one in Watchers)
                if (one.Value.Until <= now) Expired.Add(one.Key);
            if (Expired.Count == 0) return;

            foreach (long key in Expired) Watchers.Remove(key);
            Rebuild();
        }

        private static void Rebuild()
        {
            Ground.Clear();
            // With no ZoneSystem, Ground stays empty even while watchers are held, until the next
            // Hold, Release or expiry rebuilds it.
            if (ZoneSystem.instance == null) return;

            foreach (KeyValuePair<long, Held> one in Watchers)
                ZoneRings.Add(Ground, one.Value.Where, Rings);
        }

        private static Func<Vector2s, bool> _poker;
        private static bool _lookedForPoker;

        // Asks ZoneSystem to reconsider the watched zones now rather
        // than on its next pass. PokeLocalZone is not public, so it is
        // looked up by name once.
        internal static void Poke()
        {
            // Ground is checked before All runs Forget, so expired watches are still dropped
            // before any zone is poked.
            if (ZoneSystem.instance == null || Ground.Count == 0) return;
            Func<Vector2s, bool> poke = Poker;
            if (poke == null) return;

            foreach (Vector2s zone in All) poke(zone);
        }

        private static Func<Vector2s, bool> Poker
        {
            get
            {
                // The lookup runs once per world, and a missing method or a failed bind leaves
                // null cached, so Poke then does nothing.
                if (_lookedForPoker) return _poker;
                _lookedForPoker = true;

                MethodInfo method = typeof(ZoneSystem).GetMethod(
                    "PokeLocalZone",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new Type[] { typeof(Vector2s) }, null);
                if (method == null)
                {
                    Log.Warning("[watch] this build has no "
                        + "ZoneSystem.PokeLocalZone - watching a "
                        + "distant villager will show them on bare "
                        + "ground.");
                    return null;
                }

                // throwOnBindFailure is false, so a failed bind yields null rather than an
                // exception.
                _poker = (Func<Vector2s, bool>)Delegate.CreateDelegate(
                    typeof(Func<Vector2s, bool>), ZoneSystem.instance,
                    method, false);
                if (_poker == null)
                    Log.Warning("[watch] ZoneSystem.PokeLocalZone did not bind.");
                return _poker;
            }
        }
    }
}
