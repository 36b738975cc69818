/*
 * Registers four terminal commands whose handlers act around the local player and report through
 * Tell, to the console when there is one and always to the log. jalnolor_village and
 * jalnolor_gotovillage reserve a Jalnolor_Village location through ZoneSystem mid-game.
 * jalnolor_npcseed replays the seeder's attempt sequence and filters without reserving anything.
 * jalnolor_disposition reads or writes the nearest loaded NPC colony's State.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Terminal commands. The first pair is for testing; the last two need cheats enabled.
    /// </summary>
    internal static class NpcCommands
    {
        internal static void Register()
        {
            // Constructing a ConsoleCommand adds it to the game's terminal, so the objects are not
            // kept.
            new Terminal.ConsoleCommand("jalnolor_village",
                "[meters] reserves an NPC village that far ahead of you (default 60); walk to it to build it",
                args => Spawn(args.Context, args.Args), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_npcseed",
                "[count] prints where a seeding pass would put that many villages, without placing them",
                args => SeedPreview(args.Context, args.Args), false, false, true);

            new Terminal.ConsoleCommand("jalnolor_gotovillage",
                "teleports you to the nearest NPC village (reserving one nearby if there is none) and builds it",
                args => GoToVillage(args.Context), true, false, true);

            new Terminal.ConsoleCommand("jalnolor_disposition",
                "reports the nearest NPC colony's disposition, or sets it: friendly | wary | hostile",
                args => Disposition(args.Context, args.Args), true, false, true);
        }

        private static void Spawn(Terminal console, string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                return;
            }

            // args[0] is the command word itself. A value that does not parse leaves distance at
            // 0, so the spot becomes the player's own position.
            float distance = 60f;
            if (args != null && args.Length > 1)
            {
                float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out distance);
            }

            // Flattened so that looking up or down moves the spot only horizontally: facing (0,
            // 0.5, 0.866) becomes (0, 0, 1), and a distance of 60 lands 60 m ahead.
            Vector3 toward = player.transform.forward;
            toward.y = 0f;
            Vector3 asked = player.transform.position + toward.normalized * distance;

            if (!ZoneSystem.instance.CanSpawnLocationMidGame(asked))
            {
                Tell(console, "that zone already holds a location - aim somewhere else or farther");
                return;
            }

            if (!ZoneSystem.instance.SpawnLocationMidGame("Jalnolor_Village", asked, out Vector3 where))
            {
                Tell(console, "the village could not be reserved - is this the server?");
                return;
            }

            Tell(console, $"a village is reserved at ({where.x:F0}, {where.z:F0}) - walk there to see it build");
        }

        private static void GoToVillage(Terminal console)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                return;
            }

            Vector3 here = player.transform.position;

            // With no village anywhere, one is reserved 80 m ahead and then looked up again, since
            // SpawnLocationMidGame hands back only a position.
            if (!ZoneSystem.instance.FindClosestLocation("Jalnolor_Village", here,
                    out ZoneSystem.LocationInstance village))
            {
                Vector3 toward = player.transform.forward;
                toward.y = 0f;
                Vector3 asked = here + toward.normalized * 80f;

                if (!ZoneSystem.instance.CanSpawnLocationMidGame(asked) ||
                    !ZoneSystem.instance.SpawnLocationMidGame("Jalnolor_Village", asked, out _) ||
                    !ZoneSystem.instance.FindClosestLocation("Jalnolor_Village", here, out village))
                {
                    Tell(console, "no village to go to, and one could not be reserved here - try " +
                        "somewhere with open Meadows, Black Forest or Plains");
                    return;
                }

                Tell(console, "no village existed, so one was reserved ahead of you");
            }

            Vector3 target = village.m_position;
            float gap = Utils.DistanceXZ(here, target);

            // Lands 20 m short of the village on the side the player came from: a player at z 100
            // and a village at z 0 give a landing at z 20, facing the village. Closer than 0.1 m
            // flat, the landing is the village centre itself.
            Vector3 landing = target;
            Vector3 from = here - target;
            from.y = 0f;

            if (from.sqrMagnitude > 0.01f)
            {
                landing = target + from.normalized * 20f;
            }

            Vector3 facing = (target - landing);
            Quaternion look = Quaternion.LookRotation(facing.normalized);

            // The last argument asks for a distant teleport only when the village is over 100 m
            // away, measured flat.
            player.TeleportTo(landing, look, gap > 100f);

            // m_placed tells a location already built from one that is still only reserved.
            Tell(console, village.m_placed
                ? $"off to {NpcVillageLocation.LocationName} at ({target.x:F0}, {target.z:F0})"
                : $"off to a village at ({target.x:F0}, {target.z:F0}) - it will build as you arrive");
        }

        /// <summary>
        /// Repeats the seeder's biome, height and band test over the same attempt numbers, but
        /// skips the zone and nearby-character checks and reserves nothing, so a listed spot can
        /// still be turned down by a real pass.
        /// </summary>
        private static void SeedPreview(Terminal console, string[] args)
        {
            if (ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                return;
            }

            int count = 6;
            if (args != null && args.Length > 1)
            {
                // An unparsable count leaves 0, so nothing is listed and the summary reports 0
                // spots.
                int.TryParse(args[1], out count);
            }

            int seed = WorldGenerator.instance.GetSeed();
            float min = ModConfig.NpcColonyMinDistance != null ? ModConfig.NpcColonyMinDistance.Value : 600f;
            float max = ModConfig.NpcColonyMaxDistance != null ? ModConfig.NpcColonyMaxDistance.Value : 9000f;
            Heightmap.Biome allowed = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest |
                                      Heightmap.Biome.Plains;

            int found = 0;

            // Capped at 400 attempts like the seeder, so the preview and a pass draw the same
            // attempt numbers.
            for (int n = 0; n < 400 && found < count; n++)
            {
                NpcSeedRules.Candidate c = NpcSeedRules.At(seed, n, min, max);
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(c.X, c.Z, 0.02f, false);

                if (!NpcSeedRules.Accepts(c.DistanceFromCentre, min, max, (biome & allowed) != 0,
                        WorldGenerator.instance.GetHeight(c.X, c.Z) > 30f))
                {
                    continue;
                }

                found++;
                Tell(console, $"#{found}: ({c.X:F0}, {c.Z:F0}) {biome}, {c.DistanceFromCentre:F0}m out");
            }

            Tell(console, found >= count
                ? $"{found} spot(s) would take a village"
                : $"only {found} of {count} spots found in 400 tries - biomes may be scarce here");
        }

        /// <summary>
        /// Picks the nearest NPC colony by squared 3D distance among loaded Colony instances; the
        /// argument is matched case-insensitively.
        /// </summary>
        private static void Disposition(Terminal console, string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Colony nearest = null;
            float best = float.MaxValue;

            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsNpc)
                {
                    continue;
                }

                float d = (colony.transform.position - player.transform.position).sqrMagnitude;

                if (d < best)
                {
                    best = d;
                    nearest = colony;
                }
            }

            if (nearest == null)
            {
                Tell(console, "no NPC colony loaded near you");
                return;
            }

            // Any second argument switches from reporting to setting.
            if (args != null && args.Length > 1)
            {
                NpcDisposition want;
                switch (args[1].ToLowerInvariant())
                {
                    case "friendly": want = NpcDisposition.Friendly; break;
                    case "wary": want = NpcDisposition.Wary; break;
                    case "hostile": want = NpcDisposition.Hostile; break;
                    default:
                        Tell(console, "say one of: friendly, wary, hostile");
                        return;
                }

                // Without a valid network view, the setting is dropped with no message.
                if (nearest.TryGetComponent(out ZNetView nview) && nview.IsValid())
                {
                    Ownership.Edit(nview);
                    nearest.State.SetDisposition(want);
                    Tell(console, $"{nearest.State.Name} is now {want}");
                }
                return;
            }

            Tell(console, $"{nearest.State.Name} is {nearest.State.Disposition}");
        }

        /// <summary>
        /// console may be null; the log line is written either way.
        /// </summary>
        private static void Tell(Terminal console, string what)
        {
            if (console != null)
            {
                console.AddString(what);
            }

            Log.Info("[npc] " + what);
        }
    }
}
