using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The world's item categories: named sets of items a chest can be told to keep. There is one
    /// table for the whole world. The server keeps it in a record of its own and sends it to its
    /// guests whole; a guest's edit is made on its own copy at once and asked of the server, whose
    /// table then comes back over it.
    /// </summary>
    internal static class ItemCategories
    {
        private const int Format = 1;
        private const int MostCategories = 256;
        private const int MostItems = 4096;

        /// <summary>
        /// The record holding the table is found by this key, and holds the text under it.
        /// </summary>
        private static readonly int TableKey = "jalnolor.categories.v1".GetStableHashCode();

        private static readonly List<ItemCategory> Categories = new List<ItemCategory>();
        private static readonly Dictionary<int, List<string>> Items = new Dictionary<int, List<string>>();

        /// <summary>The number the next category is given at least, so a deleted number is not handed out again.</summary>
        private static int _next = CategoryRules.FirstId;

        /// <summary>The table as text, made again only after a change.</summary>
        private static string _text;

        /// <summary>The server's text last taken, so the same text arriving again is not read again.</summary>
        private static string _heard;

        /// <summary>The world whose record the table was read from.</summary>
        private static ZDOMan _loadedFor;

        static ItemCategories()
        {
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Categories.Clear();
            Items.Clear();
            _next = CategoryRules.FirstId;
            _text = null;
            _heard = null;
            _loadedFor = null;
        }

        private static bool Decides => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>On the deciding side, the table is read from its record once per world.</summary>
        private static void Load()
        {
            if (!Decides || ZDOMan.instance == null || _loadedFor == ZDOMan.instance) return;
            _loadedFor = ZDOMan.instance;
            ZDO record = Record(false);
            Decode(record != null ? record.GetString(TableKey, string.Empty) : string.Empty);
        }

        private static ZDO Record(bool make)
        {
            if (ZDOMan.instance == null) return null;
            foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, TableKey))
            {
                ZDO found = ZDOMan.instance.GetZDO(id);
                if (found != null && found.IsValid()) return found;
            }
            if (!make) return null;
            // Like the chronicle's records, a record of prefab 0 kept far below the world.
            ZDO made = ZDOMan.instance.CreateNewZDO(new Vector3(0f, -1000f, 0f), 0);
            if (made != null) made.Persistent = true;
            return made;
        }

        /// <summary>After every change: the deciding side writes the table back, and the filters are swept again.</summary>
        private static void Changed()
        {
            _text = null;
            CategoryCleanup.Due();
            if (!Decides) return;
            ZDO record = Record(true);
            if (record == null || !Ownership.Edit(record)) return;
            record.Set(TableKey, Text());
        }

        private static void Ask(string verb, int id, string name)
        {
            ColonyCommands.Send(Command.EditCategory, verb, id.ToString(System.Globalization.CultureInfo.InvariantCulture), name ?? string.Empty);
        }

        // ---- Reading -----------------------------------------------------------------

        internal static IEnumerable<ItemCategory> All()
        {
            Load();
            return Categories;
        }

        internal static bool Exists(int id)
        {
            Load();
            return Categories.Exists(c => c.Id == id);
        }

        /// <summary>A category that is gone is named as one.</summary>
        internal static string Label(int id)
        {
            Load();
            ItemCategory category = Categories.Find(c => c.Id == id);
            return category != null ? category.Name : "a category that is gone";
        }

        internal static IEnumerable<string> ItemsIn(int id)
        {
            Load();
            return Items.TryGetValue(id, out List<string> items) ? items : new List<string>();
        }

        internal static int CountIn(int id)
        {
            Load();
            return Items.TryGetValue(id, out List<string> items) ? items.Count : 0;
        }

        internal static bool IsIn(string prefab, int id)
        {
            Load();
            return !string.IsNullOrEmpty(prefab) && Items.TryGetValue(id, out List<string> items) && items.Contains(prefab);
        }

        /// <summary>The categories an item is in, in the order they were made.</summary>
        internal static List<int> Of(string prefab)
        {
            Load();
            List<int> found = new List<int>();
            if (string.IsNullOrEmpty(prefab)) return found;
            foreach (ItemCategory category in Categories)
            {
                if (Items.TryGetValue(category.Id, out List<string> items) && items.Contains(prefab)) found.Add(category.Id);
            }
            return found;
        }

        internal static bool InAny(string prefab) => Of(prefab).Count > 0;

        // ---- Changing ----------------------------------------------------------------

        /// <summary>
        /// Makes a category. Returns its number; 0 when a category of that name is there already,
        /// and -1 when the name will not do or there are too many. The number asked for is given
        /// where it is free; a guest asks for the one its own copy gave, so both agree.
        /// </summary>
        internal static int Create(string name, int id = 0)
        {
            Load();
            string wanted = (name ?? string.Empty).Trim();
            if (wanted.Length == 0 || wanted.Length > 40 || Categories.Count >= MostCategories) return -1;
            if (Categories.Exists(c => string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase))) return 0;
            List<int> used = Categories.ConvertAll(c => c.Id);
            int given = id >= CategoryRules.FirstId && !used.Contains(id) ? id : CategoryRules.NextId(used, _next);
            Categories.Add(new ItemCategory(given, wanted));
            Items[given] = new List<string>();
            _next = Mathf.Max(_next, given + 1);
            if (!Decides) Ask("create", given, wanted);
            Changed();
            return given;
        }

        internal static void Rename(int id, string name)
        {
            Load();
            string wanted = (name ?? string.Empty).Trim();
            ItemCategory category = Categories.Find(c => c.Id == id);
            if (category == null || wanted.Length == 0 || wanted.Length > 40 || category.Name == wanted) return;
            // Two categories never share a name.
            if (Categories.Exists(c => c.Id != id && string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase))) return;
            category.Name = wanted;
            if (!Decides) Ask("rename", id, wanted);
            Changed();
        }

        internal static bool Delete(int id)
        {
            Load();
            if (Categories.RemoveAll(c => c.Id == id) == 0) return false;
            Items.Remove(id);
            if (!Decides) Ask("delete", id, string.Empty);
            Changed();
            return true;
        }

        /// <summary>Puts an item in a category; one already in it stays once.</summary>
        internal static void Put(string prefab, int id)
        {
            Load();
            if (string.IsNullOrEmpty(prefab) || !Items.TryGetValue(id, out List<string> items)
                || items.Contains(prefab) || items.Count >= MostItems) return;
            items.Add(prefab);
            if (!Decides) Ask("put", id, prefab);
            Changed();
        }

        internal static void Take(string prefab, int id)
        {
            Load();
            if (string.IsNullOrEmpty(prefab) || !Items.TryGetValue(id, out List<string> items) || !items.Remove(prefab)) return;
            if (!Decides) Ask("take", id, prefab);
            Changed();
        }

        // ---- The stored and sent form --------------------------------------------------

        /// <summary>The whole table as one text; Decode reads it back.</summary>
        internal static string Text()
        {
            Load();
            if (_text != null) return _text;
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(_next);
            pkg.Write(Categories.Count);
            foreach (ItemCategory category in Categories)
            {
                pkg.Write(category.Id);
                pkg.Write(category.Name ?? string.Empty);
                List<string> items = Items.TryGetValue(category.Id, out List<string> held) ? held : new List<string>();
                pkg.Write(items.Count);
                foreach (string item in items) pkg.Write(item ?? string.Empty);
            }
            _text = pkg.GetBase64();
            return _text;
        }

        /// <summary>A guest takes the server's table over its own, whole.</summary>
        internal static void FromServerText(string text)
        {
            if (Decides || string.IsNullOrEmpty(text) || text == _heard) return;
            _heard = text;
            if (Decode(text)) CategoryCleanup.Due();
        }

        /// <summary>
        /// Replaces the table with the one the text holds. A text that does not read leaves the
        /// table as it was and says false; an empty one is an empty table.
        /// </summary>
        private static bool Decode(string text)
        {
            List<ItemCategory> categories = new List<ItemCategory>();
            Dictionary<int, List<string>> items = new Dictionary<int, List<string>>();
            int next = CategoryRules.FirstId;
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    ZPackage pkg = new ZPackage(text);
                    int format = pkg.ReadInt();
                    if (format < 1 || format > Format) return false;
                    next = pkg.ReadInt();
                    int count = pkg.ReadInt();
                    if (count < 0 || count > MostCategories) return false;
                    for (int i = 0; i < count; i++)
                    {
                        int id = pkg.ReadInt();
                        string name = pkg.ReadString();
                        int held = pkg.ReadInt();
                        if (held < 0 || held > MostItems) return false;
                        List<string> list = new List<string>(held);
                        for (int j = 0; j < held; j++)
                        {
                            string item = pkg.ReadString();
                            if (item.Length > 0 && !list.Contains(item)) list.Add(item);
                        }
                        // A number given twice keeps its first category.
                        if (items.ContainsKey(id)) continue;
                        categories.Add(new ItemCategory(id, name));
                        items[id] = list;
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("[categories] unreadable category table: " + e.Message);
                    return false;
                }
            }
            Categories.Clear();
            Categories.AddRange(categories);
            Items.Clear();
            foreach (KeyValuePair<int, List<string>> pair in items) Items[pair.Key] = pair.Value;
            _next = next;
            _text = null;
            return true;
        }
    }
}
