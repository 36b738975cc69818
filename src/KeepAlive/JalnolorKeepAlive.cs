using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Jalnolor.KeepAlive
{
    /// <summary>
    /// Decides which far-off ZDOs stay simulated, from flags gathered earlier so no game object is
    /// touched while deciding.
    /// </summary>
    internal static class AdmissionRules
    {
        internal const float InteriorFloor = 3000f;

        /// <summary>The question, from what cannot be asked about off the main thread: may this
        /// ZDO be simulated when nothing near it is being simulated at all?</summary>
        internal static bool Admits(
            bool filtering,
            bool allowlisted,
            bool claimed,
            bool creature,
            bool villager,
            bool nearPlayer,
            bool indoors = false,
            bool ownedHere = false,
            bool solid = false)
        {
            // With filtering off everything is admitted, and villagers and claimed targets are
            // always admitted whatever else holds.
            if (!filtering || villager || claimed) return true;

            // something owned here, standing near a player
            if (ownedHere && nearPlayer) return true;

            // Something solid near a player outdoors is admitted; indoors it falls to the next
            // rule, which admits it on nearPlayer alone.
            if (solid && nearPlayer && !indoors) return true;

            // indoors, only what is near a player
            if (indoors) return nearPlayer;

            // Outdoors an allowlisted ZDO is admitted anywhere, and a creature only near a player.
            return allowlisted || (creature && nearPlayer);
        }
    }

    /// <summary>
    /// The targets villagers have claimed, so they are kept while claimed.
    /// </summary>
    internal static class ClaimedTargets
    {
        private static readonly HashSet<ZDOID> Held = new HashSet<ZDOID>();
        private static readonly int VillagerPrefabHash = "Jalnolor_Villager".GetStableHashCode();

        /// <summary>Test holds, kept across rebuilds so a rebuild cannot erase a deliberately
        /// prepared target set.</summary>
        private static readonly HashSet<ZDOID> HeldByChecks = new HashSet<ZDOID>();

        static ClaimedTargets()
        {
            WorldScoped.OnReset(Clear);
        }

        /// <summary>A claim on a target kept as given - for the checks.</summary>
        internal static void HoldForTest(ZDOID id)
        {
            if (id.IsNone()) return;
            HeldByChecks.Add(id);
            Held.Add(id);
        }

        /// <inheritdoc cref="HoldForTest"/>
        internal static void ReleaseForTest(ZDOID id)
        {
            HeldByChecks.Remove(id);
            Held.Remove(id);
        }

        internal static int Count => Held.Count;

        internal static bool Contains(ZDOID id)
        {
            // The count test skips hashing when nothing is held.
            return Held.Count > 0 && Held.Contains(id);
        }

        /// <summary>Everyone's claims, read from the villagers' records - plus the test holds.</summary>
        internal static void Rebuild(IReadOnlyList<ZDO> villagers)
        {
            Held.Clear();
            // Test holds go back in first, so a rebuild always keeps them whatever the villagers'
            // records say.
            Held.UnionWith(HeldByChecks);
            if (villagers == null) return;
            for (int i = 0; i < villagers.Count; i++) {
                ZDO zdo = villagers[i];
                // Only valid ZDOs of the villager prefab are read, so a list holding other ZDOs
                // adds no targets.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != VillagerPrefabHash) continue;
                ZDOID target = new VillagerState(zdo).Target;
                if (!target.IsNone()) Held.Add(target);
            }
        }

        /// <summary>The claims of the villagers loaded right now, added to those already held.</summary>
        internal static void AddLoaded()
        {
            foreach (Villager villager in Villager.Instances) {
                if (villager == null) continue;
                VillagerState state = villager.State;
                if (!state.IsValid) continue;
                ZDOID target = state.Target;
                if (!target.IsNone()) Held.Add(target);
            }
        }

        internal static void Clear()
        {
            Held.Clear();
            HeldByChecks.Clear();
        }
    }

    /// <summary>
    /// The zones kept around far-off ground: circles held by a caller, where a hunt is and where
    /// it is heading, and around each villager whose hunting line is still fresh.
    /// </summary>
    internal static class FarGround
    {
        /// <summary>How long a held circle or a hunt's mark stays held past its last renewal.</summary>
        private const float MarkSeconds = 30f;

        /// <summary>The world time until which a villager's hunt holds the ground around it.</summary>
        internal static readonly int HuntingUntilKey = "jalnolor.hunting.until".GetStableHashCode();

        private static readonly Dictionary<ZDOID, Mark> Marks = new Dictionary<ZDOID, Mark>();
        private static readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        private static readonly List<ZDOID> Expired = new List<ZDOID>();

        /// <summary>Circles held by a caller, by its key - the caller renews one to keep it; a
        /// circle past its time no longer holds.</summary>
        private static readonly Dictionary<string, Held> Circles = new Dictionary<string, Held>();
        private static readonly List<string> GoneCircles = new List<string>();

        static FarGround()
        {
            WorldScoped.OnReset(Clear);
        }

        /// <summary>Hold a circle for <paramref name="holder"/>, until it is released or not renewed.</summary>
        internal static void Hold(string holder, Circle circle)
        {
            if (string.IsNullOrEmpty(holder) || circle.Radius <= 0f) return;
            // Past 256 keys every circle is dropped at once; callers that keep renewing get theirs
            // back on their next Hold.
            if (Circles.Count > 256) Circles.Clear();        // a key a caller never lets go of
            Circles[holder] = new Held { Circle = circle, Until = Time.time + MarkSeconds };
        }

        /// <summary>Let go of a held circle.</summary>
        internal static void Release(string holder)
        {
            if (!string.IsNullOrEmpty(holder)) Circles.Remove(holder);
        }

        /// <summary>A hunt seen this frame - where it is and where it is heading, recorded on the host.</summary>
        internal static void Hunting(ZDO hunter, Vector3 at, Vector3 heading)
        {
            if (hunter == null || !ModConfig.HuntLoadsWildlife.Value) return;
            // only the server records a hunt
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Marks[hunter.m_uid] = new Mark
            {
                At = at, Heading = heading,
                Until = Time.time + MarkSeconds,
            };

            // The owner keeps the hunter's hunting line fresh, so its ground stays held while
            // the hunt goes on.
            if (!hunter.IsOwner()) return;
            long until = (long)WorldClock.Now;
            // Written only when under 15 seconds remain, and then pushed to 30 ahead, so a hunt
            // seen every frame writes the record about once every 15 seconds rather than each
            // frame.
            if (hunter.GetLong(HuntingUntilKey) < until + 15) hunter.Set(HuntingUntilKey, until + 30);
        }

        /// <summary>Whether a place is in any held zone.</summary>
        internal static bool Contains(Vector3 point)
        {
            return Zones.Count > 0 && Zones.Contains(ZoneSystem.GetZone(point));
        }

        /// <summary>Work the held zones out again from the circles, the hunts' marks and the
        /// villagers that are hunting.</summary>
        internal static void Rebuild()
        {
            Zones.Clear();

            if (Circles.Count > 0) {
                float time = Time.time;
                GoneCircles.Clear();
                foreach (KeyValuePair<string, Held> held in Circles) {
                    // A circle not renewed within MarkSeconds of its last Hold is removed here, on
                    // the rebuild after it lapses, not at the moment it lapses.
                    if (held.Value.Until < time) {
                        GoneCircles.Add(held.Key);
                        continue;
                    }

                    held.Value.Circle.ZonesInto(Zones, held.Value.Circle.Radius);
                }

                // Removal waits until after the loop, since a dictionary cannot be changed while
                // it is walked.
                foreach (string gone in GoneCircles) Circles.Remove(gone);
            }

            if (!ModConfig.HuntLoadsWildlife.Value) {
                // the switch going off drops every hunt's mark
                Marks.Clear();
                return;
            }

            // Hunt rings are kept between 0 and the villager halo rings; for example 5 hunt rings
            // with 3 halo rings gives 3, and negative halo rings give 0.
            int rings = Mathf.Clamp(ModConfig.HuntGroundRings.Value, 0,
                Mathf.Max(0, ModConfig.VillagerHaloRings.Value));

            // A mark lives only while its hunt keeps renewing it; one past its time goes.
            float now = Time.time;
            Expired.Clear();
            foreach (KeyValuePair<ZDOID, Mark> mark in Marks) {
                if (mark.Value.Until < now) {
                    Expired.Add(mark.Key);
                    continue;
                }

                // Both where the hunt is and where it is heading are held, so ground ahead is
                // simulated before the hunt reaches it.
                Add(mark.Value.At, rings);
                Add(mark.Value.Heading, rings);
            }

            foreach (ZDOID gone in Expired) Marks.Remove(gone);

            // A villager whose hunting line is still ahead of the world clock holds the ground
            // around where it stands.
            long until = (long)WorldClock.Now;
            foreach (Villager villager in Villager.Instances) {
                if (villager == null) continue;
                ZDO zdo = Records.ZdoOf(villager);
                // This holds after the hunter's own mark has expired, for as long as the hunting
                // line in its record is ahead of the world clock.
                if (zdo != null && zdo.GetLong(HuntingUntilKey) > until) Add(villager.transform.position, rings);
            }
        }

        private static void Add(Vector3 at, int rings)
        {
            ZoneRings.Add(Zones, at, rings);
        }

        private static void Clear()
        {
            Marks.Clear();
            Circles.Clear();
            Zones.Clear();
        }

        private struct Mark
        {
            internal Vector3 At;
            internal Vector3 Heading;
            internal float Until;
        }

        /// <summary>A circle a caller is still holding, and the time it falls without being held again.</summary>
        private struct Held
        {
            internal Circle Circle;
            internal float Until;
        }
    }
}
