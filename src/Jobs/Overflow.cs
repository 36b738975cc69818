using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// What a villager does with a load it could not file anywhere: it goes to the settlement's
    /// overflow (<see cref="OverflowStore"/>) - <see cref="Hold"/>.
    /// </summary>
    internal static class Overflow
    {
        /// <summary>
        /// Files <paramref name="load"/> in the villager's colony's overflow and takes it off
        /// <paramref name="from"/>: <see langword="true"/> once it is held there.
        /// False when there is nothing of the load to move, no colony to hold it,
        /// or the overflow refused it - the load stays where it was.
        /// </summary>
        internal static bool Hold(Villager villager, Inventory from, ItemDrop.ItemData load)
        {
            // The load must still be in the source inventory; otherwise the overflow would hold a
            // copy of something already moved.
            if (villager == null || from == null || load == null || !from.ContainsItem(load))
                return false;
            Colony colony = Colony.FindFor(Records.ZdoOf(villager));
            if (colony == null) return false;
            // Name and stack size are read before the hand-over, so the log and chat lines still
            // hold them after the item leaves the inventory.
            string item = Carrying.NameOf(load);
            int amount = load.m_stack;
            // The item is removed from the inventory only after the overflow accepts it, so a
            // refusal leaves the load where it was.
            if (!OverflowStore.Hold(colony.State, load))
                return false;
            from.RemoveItem(load);
            Log.Info($"[overflow] {villager.DisplayName()} put {amount} {item} into the Kolony's"
                + $" overflow - no chest has room for it");
            Chatter.Say("overflow " + item,
                "No chest has room for " + Gui.ItemCatalogue.Label(item) + ": held in the Kolony's overflow.");
            return true;
        }
    }
}
