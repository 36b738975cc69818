/*
 * Widens what the engine's sector walk hands back, so that kept zones, watched ground and colony
 * villagers load locally and reach peers. The CreateDestroyObjects and CreateSyncList prefixes
 * raise scope flags, and the sync one also records the peer's id and position. The
 * FindSectorObjects postfix reads those flags to pick its passes, and the finalizers lower them
 * even if the engine throws. In a pass, the engine's list seeds a set of already-listed objects.
 * Villagers and watched-zone objects are appended next, and kept-zone objects last, through a
 * per-zone cache that AddToSector invalidates. Ledger objects are stripped from local loads, claim
 * releases and each finished sync list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.KeepAlive;
using Jalnolor.Net;
using Jalnolor.Patches;
using Jalnolor.Party;
using Jalnolor.Villagers;

namespace Jalnolor.KeepAlive.Patches
{
    internal static class ZDOManKeepAlivePatch
    {
        /// <summary>
        /// Stopwatch ticks spent in the FindSectorObjects postfix, summed across calls until
        /// TakeFilterMilliseconds reads and zeroes them.
        /// </summary>
        internal static long FilterTicks;

        /// <summary>
        /// _inCreateDestroy is raised for the duration of ZNetScene.CreateDestroyObjects, and
        /// _inCreateSyncList for ZDOMan.CreateSyncList, which builds one peer's send list.
        /// </summary>
        private static bool _inCreateDestroy;
        private static bool _inCreateSyncList;
        /// <summary>
        /// Uid and reference position of the peer whose sync list is being built, set in the
        /// CreateSyncList prefix; they stay 0 and the origin when the peer could not be read.
        /// </summary>
        private static long _syncPeer;
        private static Vector3 _syncFrom;

        /// <summary>
        /// Horizontal radius in metres within which a villager counts as near a peer, measured from
        /// the peer itself or from the villager that peer watches.
        /// </summary>
        private const float VillagerSyncMeters = 250f;

        /// <summary>
        /// Converts the summed ticks to milliseconds and resets the total, so each read covers the
        /// time since the previous one; for example 25,000 ticks at a Stopwatch.Frequency of
        /// 10,000,000 give 2.5 ms.
        /// </summary>
        internal static double TakeFilterMilliseconds()
        {
            long ticks = FilterTicks;
            FilterTicks = 0L;
            return ticks * 1000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// True when some kept-zone object from this zone was appended since the latest
        /// CreateDestroyObjects pass began, because Appended is cleared only in that prefix and
        /// filled only by Append.
        /// </summary>
        internal static bool AppendedFrom(Vector2s zone)
        {
            return Appended.Contains(zone);
        }

        /// <summary>
        /// Appends run only inside one of the two scopes; any other caller of FindSectorObjects
        /// gets the engine's list with nothing added.
        /// </summary>
        private static bool Appendable
        {
            get { return _inCreateDestroy || _inCreateSyncList; }
        }

        /// <summary>
        /// Scratch list shared by Fill and AppendWatched; each clears it before walking a zone, and
        /// neither calls the other while iterating it.
        /// </summary>
        private static readonly List<ZDO> Buffer = new List<ZDO>();

        /// <summary>
        /// Objects already in the list being extended, so no pass adds one twice; it is rebuilt
        /// from the engine's list at the start of AppendKept only when villagers or kept zones are
        /// to be appended.
        /// </summary>
        private static readonly HashSet<ZDO> AlreadyListed =
            new HashSet<ZDO>();

        private static readonly HashSet<Vector2s> Appended =
            new HashSet<Vector2s>();

        private static readonly HashSet<ZoneSystem.SectorIndex> Visited =
            new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Reused holder for the sync peer's own watched zones, refilled by WatchedGround.GroundOf
        /// on each call.
        /// </summary>
        private static readonly HashSet<Vector2s> PeerWatched =
            new HashSet<Vector2s>();

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class CreateDestroyObjectsScope
        {
            /// <summary>
            /// The ground sets are rebuilt here, once per pass, so every FindSectorObjects call
            /// within the pass tests admission against the same player positions.
            /// </summary>
            private static void Prefix()
            {
                ZDOManKeepAlivePatch._inCreateDestroy = true;
                ZDOManKeepAlivePatch.Appended.Clear();
                ZDOManKeepAlivePatch.Visited.Clear();
                PlayerGround.Rebuild();
                FarGround.Rebuild();
            }

            /// <summary>
            /// A finalizer runs even when the original method throws, so the flag cannot stay
            /// raised and leak appends into unrelated calls.
            /// </summary>
            private static void Finalizer()
            {
                ZDOManKeepAlivePatch._inCreateDestroy = false;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
        private static class CreateSyncListScope
        {
            // The transport peer is read from the sync peer by field name.
            private static FieldInfo _peerField;

            /// <summary>
            /// The peer parameter is typed object, so m_peer is looked up on its runtime type,
            /// retried on each non-null peer until found and then reused.
            /// </summary>
            private static void Prefix(object peer)
            {
                ZDOManKeepAlivePatch._inCreateSyncList = true;

                if (peer != null && _peerField == null)
                    _peerField = AccessTools.Field(peer.GetType(), "m_peer");
                ZNetPeer zpeer = (peer != null && _peerField != null)
                    ? _peerField.GetValue(peer) as ZNetPeer
                    : null;

                ZDOManKeepAlivePatch._syncPeer = zpeer != null ? zpeer.m_uid : 0L;
                ZDOManKeepAlivePatch._syncFrom = zpeer != null
                    ? zpeer.GetRefPos()
                    : Vector3.zero;
            }

            private static void Finalizer()
            {
                ZDOManKeepAlivePatch._inCreateSyncList = false;
            }

            // Strips ledgers from the finished list, including anything
            // appended while it was built.
            private static void Postfix(List<ZDO> toSync)
            {
                if (toSync != null && toSync.Count > 0)
                    toSync.RemoveAll(ChronicleStore.Ledger);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        private static class AddToSectorPatch
        {
            private static void Postfix(ZDO zdo)
            {
                // A newly sectored object can change its zone's admitted set, so that zone's cache
                // is dropped and refilled on its next Append instead of waiting up to a second.
                FindSectorObjects.Invalidate(zdo);
            }
        }

        /// <summary>
        /// The load filter: strips, filters and extends the lists the
        /// engine's sector walk returns.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
        private static class FindSectorObjects
        {
            /// <summary>
            /// How long a zone's walk stays good, so several callers in
            /// a frame share one.
            /// </summary>
            private const float ZoneCacheSeconds = 1f;

            /// <summary>
            /// The objects admitted from one zone, held per zone so the
            /// filtering is not repeated while the cache stays good.
            /// </summary>
            private sealed class ZoneCache
            {
                internal float At = -1000f;
                internal readonly List<ZDO> Admitted = new List<ZDO>();
            }

            private static readonly Dictionary<Vector2s, ZoneCache> ZoneAdmitted =
                new Dictionary<Vector2s, ZoneCache>();

            private static readonly HashSet<ZoneSystem.SectorIndex> FillVisited =
                new HashSet<ZoneSystem.SectorIndex>();

            static FindSectorObjects()
            {
                // Cached ZDO references belong to one world, so every zone cache is emptied when
                // the world resets.
                WorldScoped.OnReset(ZoneAdmitted.Clear);
            }

            internal static void Invalidate(ZDO zdo)
            {
                // Nothing is looked up while no zone is cached; the zone comes from the object's
                // position at the moment it is added.
                if (ZoneAdmitted.Count == 0 || zdo == null) return;
                ZoneAdmitted.Remove(ZoneSystem.GetZone(zdo.GetPosition()));
            }

            /// <summary>
            /// A far villager of the peer's own colony is resent to that
            /// peer at most this often.
            /// </summary>
            private const float FarSendSeconds = 8f;

            /// <summary>
            /// Last send time of each (peer uid, villager id) pair for far same-colony villagers;
            /// cleared whole past 4096 entries, which lets every pair send again at once.
            /// </summary>
            private static readonly Dictionary<ValueTuple<long, ZDOID>, float>
                FarSentAt =
                    new Dictionary<ValueTuple<long, ZDOID>, float>();

            private static readonly HashSet<ZoneSystem.SectorIndex> WatchVisited =
                new HashSet<ZoneSystem.SectorIndex>();

            /// <summary>
            /// Objects already in the list during the watched pass, kept apart from AlreadyListed,
            /// which is not rebuilt on sync-list calls where villagers do not stay loaded.
            /// </summary>
            private static readonly HashSet<ZDO> WatchListed =
                new HashSet<ZDO>();

            private static void Postfix(ZDOMan __instance, Vector2s sector,
                SimulationDistance simulationDistance,
                List<ZDO> sectorObjects,
                List<ZDO> distantSectorObjects)
            {
                // Ledgers are stripped here only for local loads and claim releases; sync lists
                // lose theirs in the CreateSyncList postfix.
                if (ZDOManKeepAlivePatch._inCreateDestroy || HearthOwnershipPatch.InRelease)
                {
                    StripLedgers(sectorObjects);
                    StripLedgers(distantSectorObjects);
                }

                // Only the append and wait steps are timed, and the finally adds the elapsed ticks
                // even if a step throws.
                long started = Stopwatch.GetTimestamp();
                try
                {
                    AppendKept(__instance, sectorObjects);

                    // Objects that shape the ground wait until their
                    // ground is there.
                    if (ZDOManKeepAlivePatch._inCreateDestroy)
                    {
                        WaitForGround(sectorObjects);
                        WaitForGround(distantSectorObjects);
                    }
                }
                finally
                {
                    ZDOManKeepAlivePatch.FilterTicks +=
                        Stopwatch.GetTimestamp() - started;
                }
            }

            /// <summary>
            /// Removes ground-shaping objects that stand where no heightmap exists yet; null
            /// entries are left in place.
            /// </summary>
            private static void WaitForGround(List<ZDO> list)
            {
                if (list == null || list.Count == 0) return;
                list.RemoveAll(zdo => zdo != null
                    && LoadAllowlist.ShapesGround(zdo.GetPrefab())
                    && Heightmap.FindHeightmap(zdo.GetPosition()) == null);
            }

            private static void StripLedgers(List<ZDO> list)
            {
                if (list == null || list.Count == 0) return;
                // ChronicleStore.Any skips the scan entirely when no ledgers exist.
                if (ChronicleStore.Any)
                    list.RemoveAll(ChronicleStore.Ledger);
            }

            private static void AppendKept(ZDOMan __instance,
                List<ZDO> sectorObjects)
            {
                // During a claim release the objects the server keeps
                // are removed instead.
                if (HearthOwnershipPatch.InRelease)
                {
                    // Nothing is appended during a release; the engine's list only loses what
                    // Ownership.ServerKeeps matches.
                    sectorObjects.RemoveAll(Ownership.ServerKeeps);
                    return;
                }
                if (!Appendable) return;

                // always comes from KeepAliveZoneRules given the config switch,
                // VillagerPresence.Any and the idle-empty flag, and reading Any also advances the
                // villager walk; here means a local pass with at least one kept zone.
                bool always = KeepAliveZoneRules.VillagersStayLoaded(
                    ModConfig.VillagersAlwaysLoaded.Value,
                    VillagerPresence.Any,
                    KeepAliveDriver.IdleEmptyWorld);

                bool here = _inCreateDestroy && !KeepAliveZones.IsEmpty;
                // What the engine already listed is never appended again.
                if (always || here)
                {
                    AlreadyListed.Clear();
                    foreach (ZDO zdo in sectorObjects)
                    {
                        if (zdo != null) AlreadyListed.Add(zdo);
                    }
                }

                if (always)
                {
                    AppendVillagers(sectorObjects);
                }

                // mine marks where the watched pass begins appending, so only its additions are
                // copied into AlreadyListed below.
                int mine = sectorObjects.Count;
                AppendWatched(__instance, sectorObjects);

                // Kept zones are walked only in a local pass; a sync list can receive villagers
                // and watched objects but never kept-zone objects.
                if (!here) return;

                // The watched pass keeps its own list, so what it appended
                // is recorded here before the kept zones are walked.
                for (int i = mine; i < sectorObjects.Count; i++)
                {
                    if (sectorObjects[i] != null)
                    {
                        AlreadyListed.Add(sectorObjects[i]);
                    }
                }

                // Kept zones append after villagers and watched objects, so anything those passes
                // added is already in AlreadyListed and skipped here.
                foreach (Vector2s zone in KeepAliveZones.All)
                {
                    Append(__instance, zone, sectorObjects);
                }
            }

            private static void Append(ZDOMan zdoMan, Vector2s zone,
                List<ZDO> destination)
            {
                ZoneCache cache;
                // A zone is walked again when it has no cache or its cache is a second or more
                // old; a cache filled at t=10.2 is reused until t=11.2 and refilled by the first
                // Append from then on.
                if (!ZoneAdmitted.TryGetValue(zone, out cache) ||
                    Time.time - cache.At >= ZoneCacheSeconds)
                {
                    if (cache == null)
                    {
                        // Adding a new zone past 4096 cached zones drops every cache; a stale
                        // existing entry is refilled in place instead.
                        if (ZoneAdmitted.Count > 4096) ZoneAdmitted.Clear();
                        cache = new ZoneCache();
                        ZoneAdmitted[zone] = cache;
                    }
                    Fill(zdoMan, zone, cache);
                }

                // With no ZoneSystem, every zone counts as loaded.
                bool solid = ZoneSystem.instance == null
                    || ZoneSystem.instance.IsZoneLoaded(zone);

                foreach (ZDO zdo in cache.Admitted)
                {
                    if (zdo == null || !zdo.IsValid()) continue;

                    // The object has moved out of this zone since the walk.
                    if (ZoneSystem.GetZone(zdo.GetPosition()) != zone) continue;

                    // Ground-shaping objects only where the zone is loaded.
                    if (!solid && LoadAllowlist.ShapesGround(zdo.GetPrefab()))
                    {
                        continue;
                    }

                    // Add doubles as the duplicate test, so an object already listed by the engine
                    // or by an earlier pass is skipped.
                    if (!AlreadyListed.Add(zdo)) continue;

                    destination.Add(zdo);
                    // The zone is recorded only when it actually contributed an object.
                    ZDOManKeepAlivePatch.Appended.Add(zone);
                }
            }

            private static void Fill(ZDOMan zdoMan, Vector2s zone,
                ZoneCache cache)
            {
                // The cache is stamped and emptied before the walk, so its age counts from this
                // fill.
                cache.At = Time.time;
                cache.Admitted.Clear();

                ZDOManKeepAlivePatch.Buffer.Clear();
                FillVisited.Clear();
                // FindObjects fills Buffer with the zone's objects, and FillVisited serves as its
                // visited-sector set, cleared per walk.
                zdoMan.FindObjects(zone, ZDOManKeepAlivePatch.Buffer, FillVisited);

                // Off, the filter passes everything through.
                bool filter = ModConfig.KeepAliveFilterObjects.Value
                    && LoadAllowlist.IsReady;

                foreach (ZDO zdo in ZDOManKeepAlivePatch.Buffer)
                {
                    if (zdo == null) continue;
                    // Objects the engine had already listed when the cache is filled skip Admitted
                    // and are cached as admitted. Admitted's checks, and its creature side effect,
                    // run only when a cache is filled.
                    if (filter && !AlreadyListed.Contains(zdo) && !Admitted(zdo))
                    {
                        continue;
                    }
                    cache.Admitted.Add(zdo);
                }
            }

            /// <summary>
            /// Appends each known villager not yet listed, applying load limits in a local pass or
            /// send limits in a sync pass.
            /// </summary>
            private static void AppendVillagers(List<ZDO> sectorObjects)
            {
                if (sectorObjects == null) return;

                IReadOnlyList<ZDO> villagers = VillagerPresence.All;
                for (int i = 0; i < villagers.Count; i++)
                {
                    ZDO villager = villagers[i];
                    if (villager == null || AlreadyListed.Contains(villager))
                        continue;

                    // In a local pass a villager is skipped when BuiltHere refuses it, or when
                    // this guest is too far from a villager it does not own.
                    if (_inCreateDestroy && !BuiltHere(villager)) continue;
                    if (_inCreateDestroy && GuestTooFar(villager)) continue;

                    if (_inCreateSyncList)
                    {
                        bool sameKolony = SameKolony(villager);
                        bool near = NearPeer(villager.GetPosition());
                        // KeepAliveZoneRules decides from colony and nearness whether this peer
                        // gets the villager at all; a same-colony villager far from the peer is
                        // then limited to one send per FarSendSeconds.
                        if (!KeepAliveZoneRules.SendsVillager(sameKolony, near, false))
                            continue;
                        if (sameKolony && !near
                            && !FarSendDue(_syncPeer, villager.m_uid))
                        {
                            continue;
                        }
                    }

                    AlreadyListed.Add(villager);
                    sectorObjects.Add(villager);
                }
            }

            /// <summary>
            /// Returns true and stamps the time when the pair was never sent or its last send is at
            /// least 8 seconds old; sent at t=10, a call at t=15 returns false and one at t=18
            /// returns true and restamps 18.
            /// </summary>
            private static bool FarSendDue(long peer, ZDOID villager)
            {
                float now = Time.time;
                ValueTuple<long, ZDOID> key =
                    new ValueTuple<long, ZDOID>(peer, villager);
                float sentAt;
                if (FarSentAt.TryGetValue(key, out sentAt)
                    && now - sentAt < FarSendSeconds)
                {
                    return false;
                }

                if (FarSentAt.Count > 4096) FarSentAt.Clear();
                FarSentAt[key] = now;
                return true;
            }

            // A guest does not load a villager it does not own far from
            // itself, unless it is watching.
            private static bool GuestTooFar(ZDO villager)
            {
                // Only a non-server instance limits villagers it does not own; the server, and the
                // owner, always load them.
                if (ZNet.instance == null || ZNet.instance.IsServer()
                    || villager.IsOwner())
                {
                    return false;
                }
                if (WatchCamera.Watching) return false;
                // Horizontal distance from this instance's reference position; beyond 300 m the
                // villager is not loaded.
                return Utils.DistanceXZ(villager.GetPosition(),
                    ZNet.instance.GetReferencePosition()) > 300f;
            }

            private static bool SameKolony(ZDO villager)
            {
                // The sync peer's colony comes from ColonyBroadcast, and a peer with none shares a
                // colony with no villager.
                ZDOID kolony = ColonyBroadcast.KolonyOfPeer(_syncPeer);
                if (kolony.IsNone()) return false;
                return Kolony.IdOf(ColonyMembership.GetColony(villager)) == kolony;
            }

            private static bool NearPeer(Vector3 at)
            {
                // Horizontal only: a villager 240 m from the peer is near whatever else holds,
                // while one 400 m away is near only within 250 m of the peer's watched villager.
                if (Utils.DistanceXZ(at, _syncFrom) <= VillagerSyncMeters)
                    return true;

                Vector3 watched;
                return WatchedGround.Where(_syncPeer, out watched)
                    && Utils.DistanceXZ(at, watched) <= VillagerSyncMeters;
            }

            private static bool BuiltHere(ZDO villager)
            {
                // Without a zone system or scene, nothing is refused.
                if (ZoneSystem.instance == null || ZNetScene.instance == null)
                    return true;

                Vector3 at = villager.GetPosition();
                // Villagers in loaded zones are always built; only unloaded ones go to the rules.
                if (ZoneSystem.instance.IsZoneLoaded(at)) return true;

                bool instanced = ZNetScene.instance.HaveInstance(villager);
                bool kept = KeepAliveZones.Contains(ZoneSystem.GetZone(at));
                bool mine = villager.IsOwner();
                // travelling means an instanced villager owned here, outside kept zones, that is
                // in a party or aboard according to Sailing.IsAboard.
                bool travelling = instanced && mine && !kept
                    && WithParty(villager);
                return KeepAliveZoneRules.VillagerBuiltHere(instanced, false,
                    kept, mine, travelling);
            }

            private static bool WithParty(ZDO villager)
            {
                // The villager's state is read from its ZDO, and an invalid state counts as not
                // travelling.
                VillagerState state = new VillagerState(villager);
                return state.IsValid
                    && (state.InAParty || Sailing.IsAboard(state));
            }

            // Whether an object found in a kept zone may be loaded.
            private static bool Admitted(ZDO zdo)
            {
                // Allowlisted floor objects at or below 3000 m pass at once; everything else is
                // classified and handed to AdmissionRules.
                int prefab = zdo.GetPrefab();
                Vector3 at = zdo.GetPosition();
                bool abyss = at.y > 3000f;

                bool floor = LoadAllowlist.Contains(prefab);
                if (floor && !abyss) return true;

                bool villager = LoadAllowlist.IsVillager(prefab);
                bool creature = !villager && LoadAllowlist.IsCreature(prefab);
                bool mine = zdo.IsOwner();

                bool built = !villager && !creature && !floor
                    && LoadAllowlist.IsSolid(prefab);
                // Creatures need player or far ground under them; any other object needs a peer's
                // ground and must be above 3000 m, owned here or built.
                bool ground = creature
                    ? PlayerGround.Contains(at) || FarGround.Contains(at)
                    : (abyss || mine || built) && PlayerGround.ContainsPeer(at);

                bool admitted = AdmissionRules.Admits(true, floor,
                    !villager && !creature && ClaimedTargets.Contains(zdo.m_uid),
                    creature, villager, ground, abyss, mine, built);

                // An admitted creature is handed to Ownership.Simulate, so admission in Fill also
                // arranges its simulation.
                if (admitted && creature) Ownership.Simulate(zdo);
                return admitted;
            }

            private static void AppendWatched(ZDOMan zdoMan,
                List<ZDO> sectorObjects)
            {
                // WatchedGround.IsEmpty also expires stale watchers before answering.
                if (sectorObjects == null || WatchedGround.IsEmpty) return;

                // A dedicated host has no local watch of its own.
                if (_inCreateDestroy && ZNet.instance != null
                    && ZNet.instance.IsDedicated()) return;

                // Seeded from the current list, so nothing already in it is appended again,
                // whichever passes ran before.
                WatchListed.Clear();
                foreach (ZDO zdo in sectorObjects)
                {
                    if (zdo != null) WatchListed.Add(zdo);
                }

                // Serving a peer uses that peer's own watched ground.
                HashSet<Vector2s> watched = WatchedGround.All;
                if (_inCreateSyncList)
                {
                    // GroundOf returns false when this peer holds no watch, and then the peer gets
                    // no watched objects.
                    if (!WatchedGround.GroundOf(_syncPeer, PeerWatched))
                        return;
                    watched = PeerWatched;
                }

                foreach (Vector2s zone in watched)
                {
                    // The local pass only appends from zones loaded here.
                    if (_inCreateDestroy && !ZoneSystem.instance.IsZoneLoaded(zone))
                    {
                        continue;
                    }
                    WatchVisited.Clear();
                    Buffer.Clear();
                    zdoMan.FindObjects(zone, Buffer, WatchVisited);

                    foreach (ZDO zdo in Buffer)
                    {
                        if (zdo == null || WatchListed.Contains(zdo)) continue;

                        int prefab = zdo.GetPrefab();
                        Vector3 at = zdo.GetPosition();
                        // offGround means the position lies in neither the player ground nor the
                        // far ground built at the start of the latest local pass.
                        bool offGround = !PlayerGround.Contains(at)
                            && !FarGround.Contains(at);
                        // Off that ground, a villager always passes, a creature only when the
                        // server runs it and it is at or below 3000 m, and any other object only
                        // at or below 3000 m.
                        bool serverRuns = ServerRuns(zdo);

                        // Off the players' ground, villagers still come;
                        // creatures only when the server runs them, and
                        // nothing from interiors.
                        if (offGround && !LoadAllowlist.IsVillager(prefab)
                            && ((LoadAllowlist.IsCreature(prefab) && !serverRuns)
                                || at.y > 3000f))
                        {
                            continue;
                        }

                        // On a server's local pass, each appended creature is handed to
                        // Ownership.Simulate.
                        if (_inCreateDestroy && ZNet.instance != null
                            && ZNet.instance.IsServer()
                            && LoadAllowlist.IsCreature(prefab))
                        {
                            Ownership.Simulate(zdo);
                        }

                        sectorObjects.Add(zdo);
                        // Recorded so that the same object found again through a later zone is not
                        // appended twice.
                        WatchListed.Add(zdo);
                    }
                }
            }

            private static bool ServerRuns(ZDO zdo)
            {
                if (ZNet.instance == null || zdo == null) return false;
                // On the server, it runs what this instance owns; on a client, what the server
                // peer's uid owns.
                if (ZNet.instance.IsServer()) return zdo.IsOwner();

                ZNetPeer server = ZNet.instance.GetServerPeer();
                return server != null && zdo.GetOwner() == server.m_uid;
            }
        }
    }
}
