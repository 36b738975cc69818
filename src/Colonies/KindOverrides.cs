using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Player corrections to item-kind classification - the player's sorting rules: say once,
    /// manage anywhere.
    /// </summary>
    /// <remarks>
    /// The map is serialized as prefab=Kind pairs joined by ';' into one config row; every edit
    /// calls <see cref="ItemKinds.InvalidateCache"/> so the memo re-resolves through the new table.
    /// </remarks>
    internal static class KindOverrides
    {
        /// <summary>
        /// Binds the map to the config row and reloads it whenever the row changes. <c>Save</c>
        /// writes under a reentrancy guard so the handler does not re-parse its own write.
        /// </summary>
        internal static void Bind(ConfigEntry<string> store)
        {
            _store = store;
            Load();
            // Any change to the row, including a hand edit of the config file, reloads the whole
            // map.
            store.SettingChanged += (_, _) => Load();
        }

        /// <summary>Authored kind for a prefab - null when none (the caller CLASSIFIES then).</summary>
        internal static ItemKind? Of(string prefabName)
        {
            return string.IsNullOrEmpty(prefabName) || !Map.TryGetValue(prefabName, out ItemKind kind)
                ? null
                : kind;
        }

        /// <summary>True when the prefab carries an authored kind.</summary>
        internal static bool Has(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && Map.ContainsKey(prefabName);
        }

        /// <summary>The whole table, for the classification panel's list column.</summary>
        internal static IEnumerable<KeyValuePair<string, ItemKind>> Entries() => Map;

        /// <summary>Authors an override and persists.</summary>
        internal static void Set(string prefabName, ItemKind kind)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return;
            }
            Map[prefabName] = kind;
            Save();
        }

        /// <summary>Removes an override and persists.</summary>
        internal static void Clear(string prefabName)
        {
            if (!string.IsNullOrEmpty(prefabName) && Map.Remove(prefabName))
            {
                Save();
            }
        }

        private static void Load()
        {
            if (_writing)
            {
                // Save sets this flag around its own write, so the change event it raises does not
                // re-parse what was just written.
                return; // our own write - Save invalidates the memo itself
            }
            Map.Clear();
            foreach (string pair in (_store?.Value ?? string.Empty).Split(';'))
            {
                int eq = pair.IndexOf('=');
                // A pair with no '=' or with one at the start has no prefab name and is skipped;
                // empty pieces from a trailing ';' fall out the same way.
                if (eq <= 0)
                {
                    continue;
                }
                string prefab = pair.Substring(0, eq).Trim();
                string value = pair.Substring(eq + 1).Trim();
                if (prefab.Length == 0)
                {
                    continue;
                }
                // TryParse also accepts numbers, so IsDefined rejects a numeric value that is not
                // a real kind.
                if (Enum.TryParse(value, out ItemKind kind) && Enum.IsDefined(typeof(ItemKind), kind))
                {
                    Map[prefab] = kind;
                }
            }
            ItemKinds.InvalidateCache();
        }

        private static void Save()
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, ItemKind> entry in Map)
            {
                parts.Add(entry.Key + "=" + entry.Value);
            }
            _writing = true;
            try
            {
                if (_store != null)
                {
                    // Each entry is written as prefab=Kind, e.g. "Wood=Material", with ';' between
                    // pairs, the same form Load parses back.
                    _store.Value = string.Join(";", parts.ToArray());
                }
            }
            finally
            {
                _writing = false;
            }
            // The memo is cleared here because Load skipped its own clear during this write.
            ItemKinds.InvalidateCache();
        }

        private static readonly Dictionary<string, ItemKind> Map = new Dictionary<string, ItemKind>();
        private static ConfigEntry<string> _store;
        private static bool _writing;
    }
}
