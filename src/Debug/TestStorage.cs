using System;
using Jalnolor.Colonies;

namespace Jalnolor.Debug
{
    /// <summary>
    /// Item categories and chest filters the self-checks set up for themselves.
    /// </summary>
    internal static class TestStorage
    {
        /// <summary>
        /// The category of that name, made if there is none yet, with the given items put into it. Returns its id.
        /// </summary>
        internal static int Category(string name, params string[] items)
        {
            // Zero means no category of that name was found. Real ids are above zero.
            int id = 0;
            foreach (ItemCategory category in ItemCategories.All())
            {
                // Case-insensitive name match, so repeated runs reuse the category instead of
                // making another.
                if (string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    id = category.Id;
                    break;
                }
            }

            if (id <= 0)
            {
                id = ItemCategories.Create(name);
            }
            // If Create also fails, that id is returned and no items are put.
            if (id <= 0)
            {
                return id;
            }

            foreach (string item in items)
            {
                // Items are put even into a category that already existed.
                ItemCategories.Put(item, id);
            }
            return id;
        }

        internal static void HoldOnly(StructureSettings settings, params string[] items) =>
            settings.HoldOnlyKinds(new[] { Category("selftest " + string.Join(" ", items), items) });

        internal static void HoldAllBut(StructureSettings settings, params string[] items)
        {
            // Except mode driven by the exclude list alone, with the accept list emptied.
            settings.StorageMode = StorageFilterMode.Except;
            settings.AcceptsKinds.Clear();
            settings.ExcludesKinds.Clear();
            settings.ExcludesKinds.Add(Category("selftest " + string.Join(" ", items), items));
        }
    }
}
