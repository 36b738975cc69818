/*
 * Picks a work site for a gathering order around a home point. Plan first maps each source prefab
 * to the order positions it feeds. It then counts matching live objects per zone within reach and
 * scores every counted zone by the sum of its 3x3 neighbourhood and its distance, keeping the best
 * zone centre that is not at sea. When no zone scores, Unexplored samples a grid of points and
 * picks the one whose biome suits the most rungs, discounted by distance. Both paths build their
 * description from What, Words and Compass, while the static collections serve as scratch space
 * that Plan clears before use.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Where an order's party works: the zone neighbourhood within reach whose known sources
    /// best serve the order's rungs. When no such place is known, the nearest spot whose biome
    /// could grow a source is picked instead.
    /// </summary>
    internal static class OrderSite
    {
        private const float ZoneMeters = 64f;
        /// <summary>
        /// Spacing of the Unexplored sample grid, and also the least distance a sample must lie
        /// from home, so the home point itself is never picked.
        /// </summary>
        private const float BiomeStepMeters = 64f;

        /// <summary>
        /// Scratch collections shared by every call to cut allocation; Plan clears them as it
        /// starts, so two searches cannot run at the same time without trampling each other.
        /// </summary>
        private static readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        private static readonly List<ZDO> Buffer = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Returns true with a site and a description when somewhere worth going is found; on
        /// false, site stays at home and about says why nothing was found.
        /// </summary>
        internal static bool Plan(
            Vector3 home,
            List<RouteGood> order,
            out Vector3 site,
            out string about)
        {
            site = home;
            about = null;
            if (order == null || order.Count == 0 || ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                about = "There is nothing to look for.";
                return false;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The search radius is the smaller of the two configured limits, so neither the find
            // range nor the maximum expedition distance is exceeded by a chosen centre.
            float reach = Mathf.Min(ModConfig.ExpeditionFindMeters.Value, ModConfig.ExpeditionMaxDistance.Value);
            // Which order positions each live source prefab feeds.
            var feeders = new Dictionary<int, List<int>>();
            // A prefab listed by several rungs' sources gets each index once, so one object can
            // count toward more than one rung; items with no known source feed nothing.
            for (int i = 0; i < order.Count; i++)
            {
                var source = Sources.Of(order[i].Item);
                if (source == null) { continue; }
                foreach (int prefab in source.Prefabs)
                {
                    if (!feeders.TryGetValue(prefab, out var list))
                    {
                        feeders[prefab] = list = new List<int>();
                    }
                    if (!list.Contains(i)) { list.Add(i); }
                }
            }
            // What each zone holds of each rung, counted on the live objects.
            var holds = new Dictionary<Vector2s, int[]>();
            Zones.Clear();
            new Circle(home, reach).ZonesInto(Zones, reach);
            Visited.Clear();
            foreach (var zone in Zones)
            {
                Buffer.Clear();
                ZDOMan.instance.FindObjects(zone, Buffer, Visited);
                foreach (var candidate in Buffer)
                {
                    if (candidate == null || !candidate.IsValid()) { continue; }
                    if (!feeders.TryGetValue(candidate.GetPrefab(), out var gives)) { continue; }
                    var position = candidate.GetPosition();
                    if (position.y > 3000f)
                    {
                        // Objects lifted far above the world are not counted.
                        continue;
                    }
                    var cell = ZoneSystem.GetZone(position);
                    if (!holds.TryGetValue(cell, out var counts))
                    {
                        holds[cell] = counts = new int[order.Count];
                    }
                    foreach (int rung in gives)
                    {
                        counts[rung]++;
                    }
                }
            }
            // The best 3x3 neighbourhood of zones: a site inside the richest zone is still half
            // a zone from what is counted around its edge.
            float best = 0f;
            Vector3 where = home;
            var bestHere = null as int[];
            var score = new int[order.Count];
            // Only zones holding at least one matching object are tried as centres, but each also
            // sums its neighbours, so a zone between two rich ones can win. Example: counts of 2
            // and 3 for one rung in two adjacent zones give each of them a score of 5 for that
            // rung.
            foreach (var centre in holds)
            {
                Array.Clear(score, 0, score.Length);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!holds.TryGetValue(new Vector2s(centre.Key.x + dx, centre.Key.y + dy), out var around))
                        {
                            continue;
                        }
                        for (int i = 0; i < score.Length; i++) { score[i] += around[i]; }
                    }
                }
                // Reach is tested on the centre zone alone; neighbours whose counts were added may
                // lie somewhat beyond it.
                var zone = ZoneSystem.GetZonePos(centre.Key);
                float distance = Utils.DistanceXZ(home, zone);
                if (distance > reach)
                {
                    continue;
                }
                // Without a world generator the height falls back to the zone position's own y.
                float height = WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetHeight(zone.x, zone.z)
                    : zone.y;
                if (Expeditions.Sea(height))
                {
                    // Parties do not swim: a site at sea is not one they can walk to.
                    continue;
                }
                // The weighting itself is OrderRules.SiteScore.
                float value = OrderRules.SiteScore(score, distance);
                // Since best starts at zero, a centre must score above zero to be kept; on a tie
                // the centre met first stays.
                if (value <= best)
                {
                    continue;
                }
                best = value;
                site = new Vector3(zone.x, height, zone.z);
                // Cloned because score is cleared and refilled for the next centre.
                bestHere = (int[])score.Clone();
            }
            Log.Info($"[order] looked for {order.Count} item(s) in {Zones.Count} zone(s) within {reach:0} m in {watch.ElapsedMilliseconds} ms - "
                + (bestHere == null ? "none known" : $"best at ({site.x:0}, {site.z:0}), {Utils.DistanceXZ(home, site):0} m"));
            if (bestHere == null)
            {
                // No counted zone passed the reach, sea and score checks, so the site falls back
                // to biome sampling.
                return Unexplored(home, order, reach, out site, out about);
            }
            var found = new List<string>();
            for (int i = 0; i < order.Count; i++)
            {
                // Rungs with nothing in the winning neighbourhood are left out of the description.
                if (bestHere[i] > 0)
                {
                    found.Add(bestHere[i] + " " + What(order[i].Item));
                }
            }
            about = string.Join(", ", found) + " - " + $"{Utils.DistanceXZ(home, site):0} m {Compass(home, site)}";
            about = "where there are " + about;
            return true;
        }

        /// <summary>
        /// Nothing known within reach: the site is the spot, scored by how many rungs' biomes it
        /// matches and by its distance, where a source could grow.
        /// </summary>
        private static bool Unexplored(Vector3 home, List<RouteGood> order, float reach, out Vector3 site, out string about)
        {
            site = home;
            about = null;
            if (WorldGenerator.instance == null)
            {
                about = "None of that is known, and the world's shape cannot be read here.";
                return false;
            }
            var wanted = new Heightmap.Biome[order.Count];
            for (int i = 0; i < order.Count; i++)
            {
                var source = Sources.Of(order[i].Item);
                // A rung without a known source wants no biome and so never adds to fits.
                wanted[i] = source != null ? source.Biomes : 0;
            }
            float best = 0f;
            Heightmap.Biome bestHere = 0;
            // Example: a reach of 300 m gives five rings, an 11 by 11 grid of points 64 m apart,
            // trimmed to the circle by the distance check below.
            int rings = Mathf.CeilToInt(reach / BiomeStepMeters);
            for (int dx = -rings; dx <= rings; dx++)
            {
                for (int dz = -rings; dz <= rings; dz++)
                {
                    float x = home.x + dx * BiomeStepMeters;
                    float z = home.z + dz * BiomeStepMeters;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz) * BiomeStepMeters;
                    if (distance > reach || distance < BiomeStepMeters) { continue; }
                    var here = WorldGenerator.instance.GetBiome(x, z);
                    float fits = 0f;
                    for (int i = 0; i < order.Count; i++)
                    {
                        if ((wanted[i] & here) != 0) { fits++; }
                    }
                    if (fits <= 0f) { continue; }
                    float h = WorldGenerator.instance.GetHeight(x, z);
                    if (Expeditions.Sea(h)) { continue; }
                    // Each fitting rung counts one, and the sum is halved at 1000 m. Example: two
                    // fitting rungs at 500 m score 2 / 1.5, about 1.33, and beat one rung at 64 m,
                    // which scores about 0.94.
                    float value = fits / (1f + distance / 1000f);
                    if (value <= best) { continue; }
                    best = value;
                    bestHere = here;
                    site = new Vector3(x, h, z);
                }
            }
            // Best stays zero only when no sampled point on land matched any rung's biome.
            if (best <= 0f)
            {
                about = $"None of that is known or grows within {reach:0} m. Plot a route to where it is.";
                return false;
            }
            about = "unexplored " + Words(bestHere) + " " + $"{Utils.DistanceXZ(home, site):0} m {Compass(home, site)}"
                + " - they will look there";
            Log.Info($"[order] nothing known - sending to unexplored {bestHere} at ({site.x:0}, {site.z:0})");
            return true;
        }

        private static string Words(Heightmap.Biome biome)
        {
            // The biome enum's name is turned into words by NameRules.
            return NameRules.Biome(biome.ToString());
        }

        /// <summary>How a rung reads in the site's description.</summary>
        private static string What(string item)
        {
            // Any job kind other than mine, chop and forage reads as animals.
            switch (OrderPlan.JobOf(item))
            {
                case OrderJob.Mine: return "places to mine " + global::Jalnolor.Gui.ItemCatalogue.Label(item).ToLowerInvariant();
                case OrderJob.Chop: return "trees for " + global::Jalnolor.Gui.ItemCatalogue.Label(item).ToLowerInvariant();
                case OrderJob.Forage: return global::Jalnolor.Gui.ItemCatalogue.Label(item).ToLowerInvariant() + " to pick";
                default: return "animals for " + global::Jalnolor.Gui.ItemCatalogue.Label(item).ToLowerInvariant();
            }
        }

        /// <summary>Eight-point compass heading from one point to another, north first.</summary>
        internal static string Compass(Vector3 from, Vector3 to)
        {
            // Atan2 takes the x difference first, so zero degrees points along +z, named north,
            // and 90 degrees along +x, east.
            float degrees = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
            if (degrees < 0f) { degrees += 360f; }
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Rounding to the nearest 45 degrees and wrapping with % 8 folds headings near 360
            // back to north: 350 degrees gives 7.78, rounds to 8, and becomes index 0.
            return points[Mathf.RoundToInt(degrees / 45f) % 8];
        }
    }
}
