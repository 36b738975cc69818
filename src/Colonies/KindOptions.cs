using System.Collections.Generic;
using System.Globalization;

namespace Jalnolor.Colonies
{
    // A picker's choices are strings. An item is its prefab name; a whole category is its number
    // behind a prefix no prefab name carries, so one list can hold both.
    internal static class KindOptions
    {
        private const string Prefix = "kind:";

        internal static string IdOf(int category) => Prefix + category.ToString(CultureInfo.InvariantCulture);

        // False for anything that is not a category's id, which is then an item's prefab name.
        internal static bool TryParse(string id, out int category)
        {
            category = 0;
            return id != null && id.StartsWith(Prefix, System.StringComparison.Ordinal)
                && int.TryParse(id.Substring(Prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out category);
        }

        // Categories first, then items, as the pickers list them. Either list may be null.
        internal static List<string> Merged(List<string> items, List<int> categories)
        {
            var merged = new List<string>();
            if (categories != null)
                foreach (int category in categories) merged.Add(IdOf(category));
            if (items != null)
                foreach (string item in items) if (!string.IsNullOrEmpty(item)) merged.Add(item);
            return merged;
        }

        // The reverse of Merged: the items and the categories apart, each once, in the order given.
        internal static void Split(List<string> picked, out List<string> items, out List<int> categories)
        {
            items = new List<string>();
            categories = new List<int>();
            if (picked == null) return;
            foreach (string id in picked)
            {
                if (TryParse(id, out int category)) { if (!categories.Contains(category)) categories.Add(category); }
                else if (!string.IsNullOrEmpty(id) && !items.Contains(id)) items.Add(id);
            }
        }
    }
}
