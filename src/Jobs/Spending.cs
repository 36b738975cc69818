using Jalnolor.Gui;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// What a villager holds of an item, and using it up: seed sown, fuel burnt, food fed.
    /// </summary>
    internal static class Spending
    {
        /// <summary>How many of the item, by its prefab name, the inventory holds; 0 for none.</summary>
        internal static int Held(Inventory inventory, string prefab)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab)) return 0;
            int held = 0;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                if (Carrying.NameOf(stack) == prefab) held += stack.m_stack;
            return held;
        }

        /// <summary>
        /// The same count by the item's own name (its shared name), which is what a recipe's
        /// requirement names and what the game takes out by.
        /// </summary>
        internal static int HeldByName(Inventory inventory, string name)
            => inventory == null || string.IsNullOrEmpty(name) ? 0 : inventory.CountItems(name);

        /// <summary>
        /// Takes this many of the item out of the inventory, smallest stacks first. Nothing is
        /// taken when fewer are held, and <paramref name="why"/> says so.
        /// </summary>
        internal static bool Spend(Inventory inventory, string prefab, int amount, out string why)
        {
            why = string.Empty;
            int held = Held(inventory, prefab);
            if (held < amount)
            {
                why = held == 0 ? "no " + ItemCatalogue.Label(prefab) + " in hand"
                    : "only " + held + " " + ItemCatalogue.Label(prefab) + " in hand";
                return false;
            }
            int left = amount;
            while (left > 0)
            {
                // The smallest stack goes first, so the bag keeps its full stacks.
                ItemDrop.ItemData smallest = null;
                foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                    if (Carrying.NameOf(stack) == prefab && (smallest == null || stack.m_stack < smallest.m_stack))
                        smallest = stack;
                int taken = smallest.m_stack < left ? smallest.m_stack : left;
                inventory.RemoveItem(smallest, taken);
                left -= taken;
            }
            return true;
        }
    }
}
