using System.Collections.Generic;

namespace Jalnolor.Jobs.Lines
{
    // The rotation's decisions, on plain data only.
    internal static class PointerRules
    {
        // The item after the last one. -1 when there are no items.
        // When the last item is gone from the list, the place it held is used.
        static internal int Next(IReadOnlyList<string> items, string last, int lastIndex, int start)
        {
            int count = items != null ? items.Count : 0;
            if (count == 0) return -1;

            if (!string.IsNullOrEmpty(last))
            {
                // A name match wins over the stored index, so reordering the list keeps the
                // rotation on the item after the last one.
                for (int k = 0; k < count; k++)
                    if (items[k] == last) return (k + 1) % count;
                // With the last item removed, its old index now holds the item that followed it,
                // so that one goes next.
                if (lastIndex >= 0) return Wrap(lastIndex, count);
            }
            return Wrap(start, count);
        }

        // Where a round's turn starts, spread by the seed so a rotation does
        // not always lead with the same line. 0 when there is nothing.
        static internal int Start(int seed, int count)
        {
            if (count <= 0) return 0;
            // Multiplying by the golden-ratio constant scatters nearby seeds; unchecked lets it
            // overflow instead of throwing.
            uint h = unchecked((uint)(seed * unchecked((int)0x9E3779B1) ^ 0x5BD1E995));
            h ^= h >> 15;
            // The unsigned modulo keeps the start in 0..count-1 even for negative seeds.
            return (int)(h % (uint)count);
        }

        // The whole round, one line each, starting at from. from may be
        // anything; an empty round yields nothing.
        static internal IEnumerable<int> Lap(int from, int count)
        {
            for (int k = 0; k < count; k++) yield return Wrap(from + k, count);
        }

        // The first doable line that is not taken; failing that, the first
        // doable one; -1 when none is doable.
        static internal int Pick(int from, int count, System.Func<int, bool> doable,
            System.Func<int, bool> taken)
        {
            // The first doable but taken line is kept as a fallback, so two workers may share a
            // line rather than one idling.
            int settle = -1;
            foreach (int line in Lap(from, count))
            {
                if (!doable(line)) continue;
                if (!taken(line)) return line;
                if (settle < 0) settle = line;
            }
            return settle;
        }

        // A trip is over once it holds turnPieces (at least one), or once the
        // bag is full with something in it.
        static internal bool TurnOver(int pieces, int turnPieces, bool bagFull)
            => pieces >= System.Math.Max(1, turnPieces) || bagFull && pieces > 0;

        /// <summary>
        /// Double modulo keeps negatives in range: Wrap(-1, 3) is 2.
        /// </summary>
        static int Wrap(int i, int count) => count <= 0 ? 0 : ((i % count) + count) % count;
    }
}
