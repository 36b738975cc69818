using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Packing amounts of one kind into as few stacks as its stack size allows. Pure.
    /// </summary>
    internal static class Stacking
    {
        /// <summary>
        /// The amounts as full stacks of <paramref name="max"/>, the rest last: 30, 45 and 10 at
        /// a stack size of 50 give 50 and 35. Empty when there is nothing to pack, or when the
        /// units would need more stacks than they came in, so the caller leaves them as they are.
        /// </summary>
        internal static List<int> Pack(List<int> amounts, int max)
        {
            List<int> packed = new List<int>();
            if (amounts == null || max <= 0) return packed;
            int total = 0;
            foreach (int amount in amounts) total += amount;
            while (total > 0)
            {
                int stack = total < max ? total : max;
                packed.Add(stack);
                total -= stack;
            }
            // A stack above its size cannot be laid back on the stacks it came from.
            if (packed.Count > amounts.Count) packed.Clear();
            return packed;
        }
    }
}
