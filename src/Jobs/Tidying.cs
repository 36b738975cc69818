using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Tidying a container: each kind's units are packed into full stacks, and the
    /// stacks are laid out on the grid in reading order, sorted by name.
    /// </summary>
    internal static class Tidying
    {
        /// <summary>
        /// Order what a container holds: pack each kind's units stack by stack, and
        /// put the stacks on the grid in reading order. Only the container's owner acts.
        /// Returns whether the contents changed.
        /// </summary>
        internal static bool Organise(Container container)
        {
            Inventory inventory = container == null ? null : container.GetInventory();
            if (inventory == null) return false;
            ZNetView view = Records.View(container);
            // Only the owner writes, so the contents are not changed from two places at once.
            if (view == null || !view.IsOwner()) return false;

            // Packing first removes emptied stacks, so the layout covers only what remains.
            bool changed = Pack(inventory);
            // Arrange comes first in the expression, so it runs even when Pack already changed
            // something.
            changed = Arrange(inventory) || changed;
            // One change notice covers both passes.
            if (changed) inventory.Changed(false, false);
            return changed;
        }

        /// <summary>
        /// Repack the units of each kind into as few stacks as the kind's stack size
        /// allows, removing stacks left empty. Returns whether any stack changed or
        /// disappeared.
        /// </summary>
        private static bool Pack(Inventory inventory)
        {
            bool changed = false;
            foreach (KeyValuePair<string, List<ItemDrop.ItemData>> group in GroupByKind(inventory))
            {
                List<ItemDrop.ItemData> stacks = group.Value;
                // A kind with a single stack has nothing to merge.
                if (stacks.Count < 2) continue;

                // The item's own maximum stack size.
                int max = Mathf.Max(1, stacks[0].m_shared.m_maxStackSize);
                List<int> amounts = new List<int>();
                foreach (ItemDrop.ItemData stack in stacks) amounts.Add(stack.m_stack);

                List<int> packed = Stacking.Pack(amounts, max);
                // An empty result leaves this kind's stacks untouched.
                if (packed.Count == 0) continue;

                for (int i = 0; i < stacks.Count; i++)
                {
                    // The first stacks take the packed amounts; any beyond them are removed.
                    if (i < packed.Count) stacks[i].m_stack = packed[i];
                    else inventory.RemoveItem(stacks[i]);
                }
                // Marked changed whenever a kind had two or more stacks, even if the amounts came
                // out the same.
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Put every stack on its own cell, row by row from the corner, in order of
        /// name. Returns whether any stack changed place.
        /// </summary>
        private static bool Arrange(Inventory inventory)
        {
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            // Ordinal order does not depend on culture; stacks with the same name keep no set
            // order between them.
            stacks.Sort((a, b) => string.CompareOrdinal(Carrying.NameOf(a), Carrying.NameOf(b)));

            int width = Mathf.Max(1, inventory.GetWidth());
            bool changed = false;
            for (int i = 0; i < stacks.Count; i++)
            {
                // With a width of 8, the eleventh stack goes to cell (2, 1).
                Vector2i cell = new Vector2i(i % width, i / width);
                if (stacks[i].m_gridPos == cell) continue;
                stacks[i].m_gridPos = cell;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Stacks grouped by kind - the same prefab at the same quality and world level.
        /// </summary>
        private static Dictionary<string, List<ItemDrop.ItemData>> GroupByKind(Inventory inventory)
        {
            Dictionary<string, List<ItemDrop.ItemData>> groups =
                new Dictionary<string, List<ItemDrop.ItemData>>();
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack?.m_shared == null) continue;
                string prefab = Carrying.NameOf(stack);
                if (prefab.Length == 0) continue;

                // Quality and world level are part of the key, so stacks differing in either are
                // never merged.
                string kind = prefab + "#" + stack.m_quality.ToString() + "#" + stack.m_worldLevel.ToString();
                if (!groups.TryGetValue(kind, out List<ItemDrop.ItemData> of))
                {
                    of = new List<ItemDrop.ItemData>();
                    groups[kind] = of;
                }
                of.Add(stack);
            }
            return groups;
        }
    }
}
