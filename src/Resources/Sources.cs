using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    /// <summary>Everything the Kolony's jobs can pull out of the world for one item: which job gets it, which prefabs
    /// yield it, how hard that prefab is to break, and which biomes it exists in.</summary>
    internal sealed class ItemSource
    {
        internal bool Mine, OnlyLooseRock, MineWild;
        internal bool Chop;
        internal bool Forage, ForageRegrows;
        internal bool Hunt;
        /// <summary>The tool each route needs — the cheapest one that gets this item out. Int.MaxValue when the route
        /// has no such line.</summary>
        internal int MineTier = int.MaxValue, ChopTier = int.MaxValue;
        internal Heightmap.Biome Biomes;
        internal readonly List<string> Trees = new List<string>();
        internal readonly HashSet<int> Prefabs = new HashSet<int>();

        /// <summary>Order has something to fetch this by: a Kolony can go and get it, so it is an item it can be ordered.</summary>
        internal bool Any => Mine || Chop || Forage || Hunt;
    }

    /// <summary>The item → who can gather it → where. It reads the mining, chopping, foraging and hunting indexes,
    /// plus the zone vegetation and spawn lists for biomes.</summary>
    internal static class Sources
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so Of needs the exact name. Only
        /// the listings sort ignoring case.
        /// </summary>
        private static readonly Dictionary<string, ItemSource> ByItem = new Dictionary<string, ItemSource>();

        static Sources()
        {
            // A wipe or a reconnect must not carry the last world's item->source table.
            WorldScoped.OnReset(ByItem.Clear);
        }

        /// <summary>
        /// Readiness means non-empty. If the rebuild leaves the table empty, every Of and
        /// Everything call rebuilds again.
        /// </summary>
        internal static bool IsReady => ByItem.Count > 0;

        /// <summary>The sources of one item, or null when nothing the Kolony can gather yields it. Builds the table on first use.</summary>
        internal static ItemSource Of(string item)
        {
            // A null or empty name returns null before any rebuild is triggered.
            if (string.IsNullOrEmpty(item)) return null;
            if (!IsReady) Rebuild();
            return ByItem.TryGetValue(item, out ItemSource source) ? source : null;
        }

        /// <summary>Whether the Kolony has any route to this item at all.</summary>
        internal static bool Gatherable(string item) => Of(item)?.Any == true;

        /// <summary>Every item the Kolony could gather — the universe `kk order` offers to the player: an item nothing in
        /// a Kolony's reach yields cannot come back from an order, and listing it could only end in a false ack.</summary>
        internal static void Everything(List<string> into)
        {
            if (into == null) return;
            if (!IsReady) Rebuild();
            into.AddRange(ByItem.Keys);
            // The sort covers the whole list, including whatever the caller had already put in it.
            into.Sort(StringComparer.OrdinalIgnoreCase);
        }

        internal static void Rebuild()
        {
            ByItem.Clear();
            if (ZNetScene.instance == null) return;
            // Every lookup below reads these four indexes, so each must be primed before the
            // prefab walk.
            if (!Mineable.IsReady) Mineable.Rebuild();
            if (!Choppable.IsReady) Choppable.Rebuild();
            if (!Forageable.IsReady) Forageable.Rebuild();
            if (!Huntable.IsReady) Huntable.Rebuild();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                int hash = prefab.name.GetStableHashCode();
                ForageKind foraging = Forageable.Of(hash);
                MineKind mining = Mineable.Of(hash);

                if (mining != MineKind.None)
                    foreach (string yield in Mineable.Yields(hash))
                    {
                        ItemSource done = For(yield);
                        // OnlyLooseRock stays true only while every mining prefab for the item is
                        // a boulder. The first mining prefab sets it, and later ones can only
                        // clear it. For example, a boulder then a deposit gives false, and it
                        // stays false.
                        done.OnlyLooseRock = done.Mine ? done.OnlyLooseRock && mining == MineKind.Boulder : mining == MineKind.Boulder;
                        done.Mine = true;
                        // The tier keeps the cheapest across prefabs. Because it starts at
                        // int.MaxValue, the first prefab's tier always replaces it.
                        done.MineTier = Mathf.Min(done.MineTier, Mineable.TierOf(hash));
                        done.Prefabs.Add(hash);
                    }
                if (Choppable.Of(hash) == ChopKind.Tree)
                    foreach (string yield in Choppable.Yields(hash))
                    {
                        ItemSource done = For(yield);
                        done.Chop = true;
                        done.ChopTier = Mathf.Min(done.ChopTier, Choppable.TierOf(hash));
                        // Trees is a list, so names are deduplicated by hand. Prefabs is a set and
                        // needs no check.
                        if (!done.Trees.Contains(prefab.name)) done.Trees.Add(prefab.name);
                        done.Prefabs.Add(hash);
                    }
                if (foraging != ForageKind.None)
                    foreach (string yield in Forageable.Yields(hash))
                    {
                        For(yield).Forage = true;
                        // ForageRegrows is sticky: one regrowing prefab marks the item, even if
                        // others do not regrow.
                        if (foraging == ForageKind.Regrows) For(yield).ForageRegrows = true;
                        For(yield).Prefabs.Add(hash);
                    }
                // There is no kind guard here because Yields returns an empty list for any prefab
                // Huntable did not index.
                foreach (string yield in Huntable.Yields(hash))
                {
                    For(yield).Hunt = true;
                    For(yield).Prefabs.Add(hash);
                }
            }

            // Invert once (prefab -> items), so the zone walk touches each spawn once instead of once per item.
            Dictionary<int, List<ItemSource>> itemsOf = new Dictionary<int, List<ItemSource>>();
            // Each item's prefabs map back to that item. A prefab yielding three items ends up
            // with three sources in its bag.
            foreach (ItemSource source in ByItem.Values)
                foreach (int prefab in source.Prefabs)
                {
                    if (!itemsOf.TryGetValue(prefab, out List<ItemSource> bag)) itemsOf[prefab] = bag = new List<ItemSource>();
                    bag.Add(source);
                }

            // Without a ZoneSystem there is no vegetation list to read, so every item counts as found in the wild.
            if (ZoneSystem.instance == null)
            {
                // In this case Biomes is left at None for every item.
                foreach (ItemSource source in ByItem.Values) source.MineWild = true;
            }
            else
            {
                foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation)
                {
                    if (veg == null || !veg.m_enable || veg.m_prefab == null) continue;
                    // Only prefabs that yield something are touched. Their biomes are OR'd into
                    // every item they yield, so the mask only grows.
                    if (!itemsOf.TryGetValue(veg.m_prefab.name.GetStableHashCode(), out List<ItemSource> owned)) continue;
                    foreach (ItemSource source in owned) source.Biomes |= veg.m_biome;
                    // Only vegetation marks MineWild. Spawn lists add biomes but never mark it.
                    if (Mineable.Of(veg.m_prefab.name.GetStableHashCode()) == MineKind.None) continue;
                    foreach (string yield in Mineable.Yields(veg.m_prefab.name.GetStableHashCode()))
                        if (ByItem.TryGetValue(yield, out ItemSource mine)) mine.MineWild = true;
                }
                // Spawn lists come from the SpawnSystem on the zone control prefab. Without one,
                // biomes come from vegetation alone.
                SpawnSystem zones = ZoneSystem.instance.m_zoneCtrlPrefab != null ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
                if (zones != null)
                    foreach (SpawnSystemList list in zones.m_spawnLists)
                    {
                        if (list == null) continue;
                        foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                        {
                            if (spawn?.m_prefab == null || !spawn.m_enabled) continue;
                            if (!itemsOf.TryGetValue(spawn.m_prefab.name.GetStableHashCode(), out List<ItemSource> owned)) continue;
                            foreach (ItemSource source in owned) source.Biomes |= spawn.m_biome;
                        }
                    }
            }

            // Only ever something the game can hand to the world: an item ObjectDB does not know as a drop is left out.
            List<string> unknown = new List<string>();
            // Items are collected first and removed after, because removing from a dictionary
            // while enumerating its keys throws.
            foreach (string item in ByItem.Keys)
            {
                // With no ObjectDB every item counts as unknown, which empties the table and
                // leaves it not ready.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) unknown.Add(item);
            }
            foreach (string item in unknown) ByItem.Remove(item);
            // The count is taken after pruning, so it matches the table that Of and Everything
            // serve.
            Log.Info($"[order] {ByItem.Count} item(s) the Kolony's jobs can gather in the world");
            LogTable();
        }

        /// <summary>One line per item — the catalogue the world actually yields, and which job reaches it.</summary>
        private static void LogTable()
        {
            List<string> items = new List<string>(ByItem.Keys);
            items.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder lines = new StringBuilder("[sources] item | job | mine | chop | forage | hunt");
            foreach (string item in items)
            {
                ItemSource source = ByItem[item];
                List<string> mine = new List<string>(), chop = new List<string>(), forage = new List<string>(), hunt = new List<string>();
                foreach (int hash in source.Prefabs)
                {
                    // The name falls back to the hash number when the scene no longer has the
                    // prefab.
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                    string name = prefab != null ? prefab.name : hash.ToString();
                    MineKind vein = Mineable.Of(hash);
                    if (vein != MineKind.None) mine.Add(vein == MineKind.Boulder ? name + "(loose)" : name);
                    if (Choppable.Of(hash) == ChopKind.Tree) chop.Add(name);
                    if (Forageable.Of(hash) != ForageKind.None) forage.Add(name);
                    // The mine, chop and forage columns list any prefab of that kind. The hunt
                    // column checks that this prefab's drop table actually includes this item.
                    if (Huntable.Yields(hash).Contains(item)) hunt.Add(name);
                }
                lines.Append('\n').Append("[sources] ").Append(item).Append(" | ").Append(Ways(item))
                     .Append(" | ").Append(Join(mine)).Append(" | ").Append(Join(chop))
                     .Append(" | ").Append(Join(forage)).Append(" | ").Append(Join(hunt));
            }
            Log.Info(lines.ToString());
        }

        /// <summary>The job lines OrderPlan would run for this item, best first — its own planner, one name per leg
        /// ("Stonecutting>Mining") so the log says what the line IS, and "None" for the items no line makes.</summary>
        private static string Ways(string item)
        {
            List<OrderJob> plan = new List<OrderJob>();
            OrderPlan.Ways(item, plan);
            // Legs are joined with ">", and "None" is written when the planner returns no line.
            return plan.Count == 0 ? "None" : string.Join(">", plan.ConvertAll(way => way.ToString()).ToArray());
        }

        /// <summary>The prefab names behind one job's route, shortened past six.</summary>
        private static string Join(List<string> names)
            => names.Count == 0 ? "-" : names.Count <= 6 ? string.Join(",", names.ToArray())
               : string.Join(",", names.GetRange(0, 6).ToArray()) + $",+{names.Count - 6}";

        private static ItemSource For(string item)
        {
            // An entry is created on first mention, so anything For touches stays in the table
            // until the unknown pass prunes it.
            if (!ByItem.TryGetValue(item, out ItemSource source)) ByItem[item] = source = new ItemSource();
            return source;
        }
    }
}
