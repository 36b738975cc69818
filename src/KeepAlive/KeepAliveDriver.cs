using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    /// <summary>
    /// Works out, about once a second, which zones stay loaded while no player is near: every
    /// Kolony's ground - its hearths' circles and what their flags add - and the rings around
    /// each villager, less what the players' own ground already loads; and on every machine, the
    /// ground someone is watching. Keeps the claimed targets and the load allowlist current
    /// for the patches that read them.
    /// </summary>
    internal sealed class KeepAliveDriver : MonoBehaviour
    {
        private const float RebuildSeconds = 1f;

        /// <summary>
        /// The allowlist walks every colony's jobs to learn whether it is stale, so it is asked
        /// less often than the zones are worked out.
        /// </summary>
        private const float AllowlistSeconds = 10f;

        /// <summary>
        /// How long a server with nobody on it keeps the Kolonies' ground before it idles.
        /// </summary>
        private const float EmptyGraceSeconds = 300f;

        /// <summary>
        /// True while the server has had nobody on it for the grace period: the Kolonies' ground
        /// is let go and villagers are no longer held loaded.
        /// </summary>
        internal static bool IdleEmptyWorld { get; private set; }

        /// <summary>
        /// When a player was last seen on the server. Negative until the first look, which starts
        /// the grace period, so a world started empty gets its grace too.
        /// </summary>
        private static float _lastPlayerAt = -1f;

        private static float _nextRebuild;
        private static float _nextAllowlist;

        // Filled by each rebuild and swapped in; the set swapped out is filled next time.
        private static HashSet<Vector2s> _spare = new HashSet<Vector2s>();
        private static readonly List<Circle> Areas = new List<Circle>();
        private static readonly Dictionary<ZDOID, bool> NpcColonies = new Dictionary<ZDOID, bool>();

        static KeepAliveDriver()
        {
            WorldScoped.OnReset(Clear);
        }

        internal static void Register(GameObject host)
        {
            host.AddComponent<KeepAliveDriver>();
        }

        private static void Clear()
        {
            IdleEmptyWorld = false;
            _lastPlayerAt = -1f;
            _nextRebuild = 0f;
            _nextAllowlist = 0f;
            _spare.Clear();
            Areas.Clear();
            NpcColonies.Clear();
        }

        private void Update()
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            bool server = ZNet.instance.IsServer();
            bool keepOn = ModConfig.KeepAliveEnabled.Value;

            // The hearths are read from the registry, which sweeps the world when asked to.
            if (server && keepOn) ColonyRegistry.EnsureFresh(this);

            Idle(server, keepOn);

            if (Time.time < _nextRebuild) return;
            // Timed from now, so a long stall does not bring back-to-back rebuilds.
            _nextRebuild = Time.time + RebuildSeconds;

            bool keep = server && keepOn && !IdleEmptyWorld;
            Rebuild(keep);
            // A watched zone missing here is made now rather than on the zone system's next pass.
            WatchedGround.Poke();
            if (!keep) return;

            ClaimedTargets.Rebuild(VillagerPresence.All);
            ClaimedTargets.AddLoaded();

            if (Time.time < _nextAllowlist) return;
            _nextAllowlist = Time.time + AllowlistSeconds;
            if (!LoadAllowlist.IsReady || LoadAllowlist.Stale) LoadAllowlist.Rebuild();
        }

        private static void Idle(bool server, bool keepOn)
        {
            int players = ZNet.instance.GetNrOfPlayers();
            if (players > 0 || _lastPlayerAt < 0f) _lastPlayerAt = Time.time;
            bool idle = KeepAliveZoneRules.IdleEmptyWorld(server, keepOn, players,
                Time.time - _lastPlayerAt, EmptyGraceSeconds);
            if (idle == IdleEmptyWorld) return;
            IdleEmptyWorld = idle;
            Log.Info(idle
                ? "[KeepAlive] nobody has been on the server for " + EmptyGraceSeconds.ToString("0") + "s - the Kolonies' ground is let go until somebody comes"
                : "[KeepAlive] somebody is on the server - the Kolonies' ground is kept again");
        }

        private static void Rebuild(bool keep)
        {
            HashSet<Vector2s> zones = _spare;
            zones.Clear();
            if (keep)
            {
                Kolonies(zones);
                Villagers(zones);
            }
            // Watched ground is kept on every machine: a guest watching a far villager loads it
            // itself.
            zones.UnionWith(WatchedGround.All);
            // What the players stand on loads anyway.
            zones.RemoveWhere(PlayerGround.Contains);
            _spare = KeepAliveZones.Swap(zones);
        }

        // The keep is a circle: each zone any point of which lies within a zone's width of the
        // circle is held.
        private static void Hold(HashSet<Vector2s> zones, Circle circle)
        {
            circle.ZonesInto(zones, KeepAliveZoneRules.Reach(circle.Radius));
        }

        private static void Kolonies(HashSet<Vector2s> zones)
        {
            foreach (ZDO hearth in ColonyRegistry.ValidColonies())
            {
                bool npc = new ColonyState(hearth).IsNpc;
                if (NpcOffscreenRules.HoldsHearthCircle(npc))
                    Hold(zones, new Circle(hearth.GetPosition(), Colony.ReachFromSettings));
                if (!NpcOffscreenRules.HoldsFlagCircle(npc)) continue;
                Areas.Clear();
                KolonyReach.CollectFlagAreas(hearth, Areas);
                foreach (Circle area in Areas) Hold(zones, area);
            }
            Areas.Clear();
        }

        // Rings of zones around every villager, loaded here or not, so wherever one works the
        // ground under it is there.
        private static void Villagers(HashSet<Vector2s> zones)
        {
            int rings = Mathf.Max(0, ModConfig.VillagerHaloRings.Value);
            // The colony answers are kept for this rebuild only; a colony may change hands.
            NpcColonies.Clear();
            IReadOnlyList<ZDO> villagers = VillagerPresence.All;
            for (int i = 0; i < villagers.Count; i++)
            {
                ZDO villager = villagers[i];
                if (villager == null || !villager.IsValid()) continue;
                bool npc = NpcOwnership.IsNpc(villager, NpcColonies);
                bool loaded = ZNetScene.instance != null && ZNetScene.instance.HaveInstance(villager);
                if (loaded ? !NpcOffscreenRules.HoldsLoadedVillager(npc) : !NpcOffscreenRules.HoldsUnloadedVillager(npc)) continue;
                ZoneRings.Add(zones, villager.GetPosition(), rings);
            }
        }
    }
}
