using System.Collections.Generic;

namespace Jalnolor.Core
{
    // The open set of a search, kept least first in a binary heap of values:
    // pushing & taking allocates nothing once the backing store is large enough. f decides, h breaks ties,
    // & after that the earlier push comes first.
    internal sealed class OpenHeap
    {
        /// <summary>
        /// Tuples are values, so the heap holds no per-entry objects.
        /// </summary>
        private readonly List<(float f, float h, int seq, int id)> _heap = new List<(float, float, int, int)>();
        private int _seq;

        internal int Count => _heap.Count;

        internal void Clear()
        {
            _heap.Clear();
            // The push counter restarts with each search; ties are only broken within one search.
            _seq = 0;
        }

        internal void Push(int id, float f, float h)
        {
            _heap.Add((f, h, _seq++, id));
            // Sift up: the new entry swaps with its parent while it sorts before it.
            int i = _heap.Count - 1;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (!Before(_heap[i], _heap[p])) break;
                (_heap[i], _heap[p]) = (_heap[p], _heap[i]);
                i = p;
            }
        }

        internal int Pop()
        {
            // Pop on an empty heap throws; callers check Count first.
            int id = _heap[0].id;
            int last = _heap.Count - 1;
            // The last entry fills the root, then sifts down to its smaller child.
            _heap[0] = _heap[last];
            _heap.RemoveAt(last);

            int i = 0;
            while (true)
            {
                int left = 2 * i + 1, right = left + 1, best = i;
                if (left < _heap.Count && Before(_heap[left], _heap[best])) best = left;
                if (right < _heap.Count && Before(_heap[right], _heap[best])) best = right;
                if (best == i) break;
                (_heap[i], _heap[best]) = (_heap[best], _heap[i]);
                i = best;
            }
            return id;
        }

        // Least f first, then least h, then the earlier push.
        private static bool Before((float f, float h, int seq, int id) a, (float f, float h, int seq, int id) b)
        {
            // Equal f falls through to h, and equal h to the push order, so equal entries come out
            // first in, first out.
            if (a.f != b.f) return a.f < b.f;
            if (a.h != b.h) return a.h < b.h;
            return a.seq < b.seq;
        }
    }
}
