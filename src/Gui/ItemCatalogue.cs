using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Every item the game knows, with its prefab name and the localized name people read.
    /// Searchable by either name, and listable by kind. Built on first use and kept until
    /// the world is reset.
    /// </summary>
    internal static class ItemCatalogue
    {
        internal readonly struct Entry
        {
            internal Entry(string prefabName, string displayName, ItemDrop.ItemData.ItemType type)
            {
                PrefabName = prefabName;
                DisplayName = displayName;
                Type = type;
            }

            internal string PrefabName { get; }
            internal string DisplayName { get; }
            internal ItemDrop.ItemData.ItemType Type { get; }
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Emptied whenever world-scoped state is reset, so a new world builds its own list.
        /// </summary>
        static ItemCatalogue() { WorldScoped.OnReset(Clear); }

        /// <summary>
        /// Build the list if it is empty; otherwise leave it as it is.
        /// </summary>
        internal static void EnsureBuilt()
        {
            // An empty list doubles as "not built", so a world whose item database has no items,
            // or is not yet loaded, is rebuilt on every call.
            if (Entries.Count == 0)
                Rebuild();
        }

        /// <summary>
        /// Thrown away when the world is, so it is rebuilt against what the next world knows.
        /// </summary>
        internal static void Clear()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Everything the game knows, optionally of one kind, sorted by display name.
        /// </summary>
        internal static List<Entry> All(ItemDrop.ItemData.ItemType? type = null)
        {
            EnsureBuilt();
            List<Entry> all = new List<Entry>();
            foreach (Entry e in Entries)
                if (!type.HasValue || e.Type == type.Value)
                    all.Add(e);

            // Sorting a fresh copy each call leaves the stored list in database order and hands
            // callers a list they may change freely.
            all.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));

            return all;
        }

        /// <summary>The game's own name for a prefab, or the prefab's, where it has none.</summary>
        internal static string Label(string prefabName)
        {
            EnsureBuilt();
            // A linear scan; when two prefabs share a name, the first one in database order wins.
            foreach (Entry entry in Entries)
                if (entry.PrefabName == prefabName)
                    return entry.DisplayName;

            // Unknown prefabs, and any prefab asked for before the database exists, come back
            // under their own name.
            return prefabName;
        }

        /// <summary>Rebuild the list — call after the game's items are loaded.</summary>
        internal static void Rebuild()
        {
            Entries.Clear();

            // Before the database exists the list stays empty, so the next call to EnsureBuilt
            // tries again.
            if (ObjectDB.instance == null)
                return;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                // Entries without an ItemDrop component are skipped, so every stored entry has a
                // type and a name key.
                if (prefab == null || !prefab.TryGetComponent(out ItemDrop item))
                    continue;

                string key = item.m_itemData.m_shared.m_name;
                // With no name key the prefab name is shown, so DisplayName is never null or
                // empty.
                string display = string.IsNullOrEmpty(key) ? prefab.name : Localization.instance.Localize(key);

                Entries.Add(new Entry(prefab.name, display, item.m_itemData.m_shared.m_itemType));
            }
        }

        internal static int Count => Entries.Count;

        /// <summary>
        /// Items whose name contains the filter, ranked, up to a display cap. An empty
        /// filter returns nothing.
        /// </summary>
        internal static List<Entry> Search(string filter, int limit)
        {
            EnsureBuilt();
            List<Entry> matches = new List<Entry>();
            if (string.IsNullOrEmpty(filter))
                return matches;

            string needle = filter.ToLowerInvariant();

            // Rank rather than filter in place: exact matches first, then names that start
            // with the filter, then names that merely contain it; shorter prefab names win ties.
            List<KeyValuePair<int, Entry>> ranked = new List<KeyValuePair<int, Entry>>();
            foreach (Entry entry in Entries)
            {
                int score = Score(entry, needle);
                if (score > 0)
                    ranked.Add(new KeyValuePair<int, Entry>(score, entry));
            }

            ranked.Sort((a, b) =>
            {
                // Higher scores first; for example an exact match scoring 4 comes before a prefix
                // match scoring 3.
                int byScore = b.Key.CompareTo(a.Key);
                // Equal scores fall back to prefab name length, so "Wood" at 4 characters comes
                // before "FineWood" at 8.
                return byScore != 0 ? byScore : a.Value.PrefabName.Length.CompareTo(b.Value.PrefabName.Length);
            });

            // A zero or negative limit returns no matches.
            for (int i = 0; i < ranked.Count && matches.Count < limit; i++)
                matches.Add(ranked[i].Value);

            return matches;
        }

        private static int Score(Entry entry, string needle)
        {
            string prefab = entry.PrefabName.ToLowerInvariant();
            string display = entry.DisplayName.ToLowerInvariant();

            // Both names are lowercased with the invariant culture, the same way as the needle, so
            // case never affects the score.
            if (prefab == needle || display == needle)
                return 4;

            if (prefab.StartsWith(needle) || display.StartsWith(needle))
                return 3;

            // A contains-match scores 1 rather than 2; only the order of the values matters to the
            // sort.
            if (prefab.Contains(needle) || display.Contains(needle))
                return 1;

            return 0;
        }
    }
}
