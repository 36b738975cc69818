using System;
using System.Collections.Generic;

namespace Jalnolor.Party
{
    /// <summary>
    /// What a pack mule may carry, and in what order what no longer fits is taken off the player.
    /// </summary>
    /// <remarks>
    /// Equipped items and the hotbar stay with the player; only the rest of the bag can be handed over.
    /// </remarks>
    internal static class MuleRules
    {
        /// <summary>
        /// Whether one inventory object may be handed over: neither equipped nor on the hotbar.
        /// </summary>
        internal static bool Transferable(bool equipped, bool hotbar) =>
            !equipped && !hotbar;

        /// <summary>
        /// Which stacks to take off a pack to put the load back under the limit, heaviest first.
        /// </summary>
        /// <remarks>
        /// Only while the load is over; stacks are taken in order of weight until the total is at or under
        /// <paramref name="most"/>. Ties keep the bag's order.
        /// </remarks>
        internal static List<int> Shed(
            IReadOnlyList<float> weights, IReadOnlyList<bool> transferable, float total, float most)
        {
            var shed = new List<int>();
            // At or under the limit, nothing is shed.
            if (total <= most) return shed;
            var options = new List<int>(weights.Count);
            for (int index = 0; index < weights.Count; index++)
            {
                // A missing transferable flag or a zero weight excludes the stack, since shedding
                // it would not lighten the load.
                if (index < transferable.Count && transferable[index] && weights[index] > 0) options.Add(index);
            }
            options.Sort((a, b) =>
            {
                int byCount = weights[b].CompareTo(weights[a]);
                return byCount != 0 ? byCount : a.CompareTo(b);
            });
            foreach (int index in options)
            {
                // Stacks are taken until the total reaches the limit. Example: with 310 carried, a
                // limit of 300 and stacks of 8 and 5, both go, because 302 is still over.
                if (total <= most) break;
                shed.Add(index);
                total -= weights[index];
            }
            return shed;
        }

        /// <summary>
        /// The order to hand stacks over in, largest stack first; equal stacks keep the bag's order.
        /// </summary>
        internal static int[] PlanOrder(IReadOnlyList<int> stackSizes)
        {
            int count = stackSizes.Count;
            var order = new int[count];
            for (int index = 0; index < count; index++) order[index] = index;
            for (int index = 1; index < count; index++)
            {
                int held = order[index];
                int hole = index - 1;
                // This is an insertion sort with a strict less-than, so equal stack sizes keep the
                // bag's order and larger stacks move forward.
                while (hole >= 0 && stackSizes[order[hole]] < stackSizes[held])
                {
                    order[hole + 1] = order[hole];
                    hole--;
                }
                order[hole + 1] = held;
            }
            return order;
        }
    }
}
