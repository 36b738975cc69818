using System;
using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Which of a field's standing orders is the one still wanting more — the planter's reading of
    /// that question, stepped out of its behaviour so the choice can be tested without the ZDOs and
    /// seeds and ground a real plot has to stand on.
    /// </summary>
    internal static class FieldOrders
    {
        /// <summary>
        /// The first order still wanting a planting, in the order the player gave them.
        /// </summary>
        /// <param name="orders">The field's orders, in the colony's own order.</param>
        /// <param name="growing">How many of an order's plantable are in the ground right now.</param>
        /// <param name="room">Whether the field can take another.</param>
        internal static FieldOrder Next(IReadOnlyList<FieldOrder> orders, Func<string, int> growing, bool room)
        {
            // Null inputs give null, the same answer as no order wanting more.
            if (orders == null || growing == null)
            {
                return null;
            }

            for (int index = 0; index < orders.Count; index++)
            {
                FieldOrder order = orders[index];
                // A null or invalid order is skipped, so it does not block the orders after it.
                if (order == null || !order.IsValid)
                {
                    continue;
                }

                // growing is called only for valid orders reached, never for those after the first
                // match.
                if (order.WantsMore(growing(order.Plant), room))
                {
                    return order;
                }
            }

            return null;
        }
    }
}
