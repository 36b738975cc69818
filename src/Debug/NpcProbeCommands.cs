using System.Collections.Generic;
using System.Globalization;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Debug
{
    /// <summary>
    /// Dev-only proof probes for the NPC-colony recon. Three of them, and the only moving part in
    /// each is something the build ENABLES - the probes only watch.
    /// </summary>
    /// <remarks>
    /// 1. Zone terrain persistence: _npcprobe_reserve jots a location reservation down, and
    ///    nothing else happens this session - no walk-up, no build. Save, relaunch, and
    ///    _npcprobe_status reports whether the reservation SURVIVED. A dropped reservation means
    ///    no persistent change can ever land there.
    /// 2. Plant state persistence: _npcprobe_plant winds the nearest plant's clock back its grow
    ///    time plus a minute; growing within ~10s means the catch-up pass progresses crops.
    /// 3. Unloaded item persistence: _npcprobe_drop lands wood on the ground - far ahead of you,
    ///    in a zone nobody is near - and after a save and relaunch _npcprobe_dropcheck reports
    ///    whether the world still holds it.
    /// </remarks>
    internal static class NpcProbeCommands
    {
        /// <summary>Jotunn registration key for the probe location - unique mod-wide.</summary>
        internal const string ProbeLocationName = "Jalnolor_ProbeSpot";

        /// <summary>Where the last drop landed - dropcheck's default answer.</summary>
        private static UnityEngine.Vector3 _lastDrop;

        /// <summary>
        /// Runs once at startup; the location itself can only be built after the vanilla locations
        /// are loaded, so that part waits on the event below.
        /// </summary>
        internal static void Register()
        {
            // The vanilla-locations event is static - safe to hook in any session, even the title menu's.
            ZoneManager.OnVanillaLocationsAvailable += RegisterProbeLocation;

            new Terminal.ConsoleCommand("jalnolor_npcprobe_reserve",
                "[meters] reserves the probe location that far ahead of you (default 400); save, relaunch, then _status",
                args => Reserve(args.Context, args.Args), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_npcprobe_status",
                "reports every probe-location reservation the world knows: position, and whether it has been built yet",
                args => Status(args.Context), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_npcprobe_plant",
                "winds the nearest plant's clock back its whole grow time; if unknown #6 is true it grows within ~10s",
                args => Plant(args.Context), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_npcprobe_drop",
                "[meters] drops wood on the ground that far ahead of you, in a zone nobody holds (default 400)",
                args => Drop(args.Context, args.Args), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_npcprobe_dropcheck",
                "[x z] counts wood item records near there (default: where _drop last dropped)",
                args => DropCheck(args.Context, args.Args), false, false, true);
        }

        /// <summary>
        /// Registers the probe location once locations are actually loaded. The wooden chest gives
        /// the location something to build; Quantity 0 means a reservation with nothing placed at
        /// world generation, which is all the probe needs.
        /// </summary>
        private static void RegisterProbeLocation()
        {
            // Unhooks first so a later load raising the event again cannot register the location a
            // second time.
            ZoneManager.OnVanillaLocationsAvailable -= RegisterProbeLocation;
            GameObject chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            if (chest == null)
            {
                Log.Warning("[npcprobe] no wooden chest prefab; probe location not registered");
                return;
            }

            GameObject container = ZoneManager.Instance.CreateLocationContainer(ProbeLocationName);
            UnityEngine.Object.Instantiate(chest, container.transform);
            // Quantity 0 keeps world generation from placing any; the probe only ever places it by
            // hand, mid-game.
            bool added = ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false,
                new LocationConfig { Quantity = 0, ExteriorRadius = 4f, ClearArea = false }));
            Log.Info(string.Format("[npcprobe] probe location registered: {0}", added));
        }

        /// <summary>
        /// Places the invisible reservation - SpawnLocationMidGame's stock path only WRITES the
        /// slot and leaves building until the player walks close - then says what to do next.
        /// </summary>
        private static void Reserve(Terminal console, string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                return;
            }
            float meters = ReadNumber(args, 1, 400f);
            Vector3 forward = player.transform.forward;
            // Flattening the forward vector keeps the target on the horizontal plane, so looking
            // up or down does not shorten the reach.
            forward.y = 0f;
            Vector3 where = player.transform.position + forward.normalized * meters;
            // A zone that is already generated and holds a location cannot take a new one, so the
            // reservation would be refused anyway.
            if (!ZoneSystem.instance.CanSpawnLocationMidGame(where))
            {
                Tell(console, "that zone is already generated and holds a location - walk on or aim farther");
                return;
            }
            if (!ZoneSystem.instance.SpawnLocationMidGame(ProbeLocationName, where, out Vector3 placed))
            {
                Tell(console, "the reservation was refused - is this the server?");
                return;
            }

            Tell(console, string.Format("reserved at ({0:F0}, {1:F0}). Now: save, quit, relaunch, run ",
                placed.x, placed.z) + "jalnolor_npcprobe_status. Present = unknown #1 branch A; gone = branch B.");
        }

        /// <summary>Reads every probe reservation back out - a true answer after the relaunch.</summary>
        private static void Status(Terminal console)
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }
            List<ZoneSystem.LocationInstance> found = new List<ZoneSystem.LocationInstance>();
            // Reads the reservations back from the zone system, so after a relaunch it shows what
            // the load actually kept.
            ZoneSystem.instance.FindLocations(ProbeLocationName, ref found);
            if (found.Count == 0)
            {
                Tell(console, "no probe reservations in this world - none made, or the load dropped them (branch B)");
                return;
            }
            foreach (ZoneSystem.LocationInstance hit in found)
            {
                Tell(console, string.Format("probe at ({0:F0}, {1:F0}) - ", hit.m_position.x, hit.m_position.z)
                    + (hit.m_placed ? "built (walk up happened)" : "reserved, not yet built"));
            }
        }

        /// <summary>
        /// The crop-progress probe. Finds the nearest plant within 20 m, claims it, reads ITS growth
        /// length off the live component, and winds the stamped planting time back past that plus a
        /// minute of margin.
        /// </summary>
        private static void Plant(Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Plant nearest = null;
            // The distance is compared squared, so 400 here stands for 20 m without taking a root.
            float best = 20f * 20f;
            foreach (Plant p in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                float d2 = (p.transform.position - player.transform.position).sqrMagnitude;
                if (d2 < best)
                {
                    best = d2;
                    nearest = p;
                }
            }
            if (nearest == null)
            {
                Tell(console, "no plant within 20 m - stand nearer a crop or sapling");
                return;
            }
            if (!nearest.TryGetComponent(out ZNetView view) || !view.IsValid())
            {
                Tell(console, "that plant has no live record");
                return;
            }
            // Taking ownership first makes the timestamp write stick instead of being overwritten
            // by the current owner.
            view.ClaimOwnership();
            ZDO zdo = view.GetZDO();
            long planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
            // Zero means the plant has not yet written its planting time; winding back from zero
            // would set a meaningless value.
            if (planted == 0L)
            {
                Tell(console, "that plant has not stamped its planting time yet - give it a second and retry");
                return;
            }
            // Read the plant's OWN growth length off the live component; the margin covers stage
            // randomization.
            float growTime = nearest.m_growTimeMax + 60f;
            // The game counts time in 100 ns ticks; for example a 3000 s grow time plus the 60 s
            // margin becomes 3060 × 10,000,000 ticks. The cast drops any fraction of a second.
            long winded = (long)growTime * 10000000L; // 1 s = 10,000,000 ticks
            zdo.Set(ZDOVars.s_plantTime, planted - winded);
            Tell(console, string.Format("wound {0} back {1:F0}s - watch it: grown within ~10s ",
                nearest.name, growTime) + "means unknown #6 is true; nothing means the catch-up pass skips crops");
        }

        /// <summary>Drops a wood item on the ground that far ahead and remembers where.</summary>
        private static void Drop(Terminal console, string[] args)
        {
            if (ZNetScene.instance == null || WorldGenerator.instance == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Wood");
            if (prefab == null)
            {
                Tell(console, "no wood prefab in this build");
                return;
            }
            float meters = ReadNumber(args, 1, 400f);
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // Same flattened aim as the reservation, so both probes land at the same reach for the
            // same distance.
            Vector3 where = player.transform.position + forward.normalized * meters;
            where.y = WorldGenerator.instance.GetHeight(where.x, where.z) + 1f;
            UnityEngine.Object.Instantiate(prefab, where, Quaternion.identity);
            _lastDrop = where;
            Tell(console, string.Format("wood dropped at ({0:F0}, {1:F0}) - run jalnolor_npcprobe_dropcheck now, ",
                where.x, where.z) + "then again after a save and relaunch; a surviving count answers unknown #5");
        }

        /// <summary>Reports how many loose wood items the world holds near a point.</summary>
        private static void DropCheck(Terminal console, string[] args)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }
            float x = ReadNumber(args, 1, _lastDrop.x);
            float z = ReadNumber(args, 2, _lastDrop.z);
            // (0, 0) doubles as "nothing dropped yet", since the remembered position starts at
            // zero, so an exact origin check is refused.
            if (x == 0f && z == 0f)
            {
                Tell(console, "nowhere to check - drop first, or give coordinates: _dropcheck x z");
                return;
            }
            List<ZDO> all = new List<ZDO>();
            int iterator = 0, guard = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Wood", all, ref iterator))
            {
                // Caps the scan at 10,000 passes so a scan that never reports finished cannot hang
                // the console.
                if (++guard > 10_000)
                {
                    Tell(console, "the record scan would not finish");
                    return;
                }
            }
            int near = 0;
            foreach (ZDO zdo in all)
            {
                Vector3 p = zdo.GetPosition();
                // Horizontal distance only, checked squared against 8 m, because a dropped item
                // may settle or roll below the point it was dropped at.
                if ((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) <= 8f * 8f)
                {
                    near++;
                }
            }
            Tell(console, string.Format("{0} wood record(s) within 8 m of ({1:F0}, {2:F0})", near, x, z));
        }

        private static float ReadNumber(string[] args, int at, float fallback)
        {
            // Reads with the invariant culture so "400.5" parses the same on every locale; a
            // missing or bad argument falls back to the default.
            return args != null && args.Length > at
                && float.TryParse(args[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? v
                    : fallback;
        }

        /// <summary>Prints to the dev terminal and the log - the log is where the SERVER's side shows.</summary>
        private static void Tell(Terminal console, string what)
        {
            // The console may be null when run from the server, so the log line is the only output
            // that always happens.
            if (console != null)
            {
                console.AddString(what);
            }
            Log.Info("[npcprobe] " + what);
        }
    }
}
