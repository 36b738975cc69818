using System.Collections.Generic;

namespace Jalnolor.Party.Voyages
{
    // The bodies of water on the board: each open cell labelled with the body it
    // belongs to, so two places can be known to share no water without charting
    // a course between them. Cells are side by side across (i) and down (j) from
    // the board's corner cell (min, min); a label of 0 is not water, and bodies
    // count from 1.
    internal sealed class SeaReach
    {
        private readonly int _size;
        private readonly int[] _labels;

        // Labels the open cells: a body is every open cell a boat can reach from
        // another across a shared side.
        internal SeaReach(int min, int size, bool[] open)
        {
            _size = size;
            _labels = new int[size * size];
            Stack<int> waiting = new Stack<int>();
            int bodies = 0;
            for (int start = 0; start < _labels.Length; start++)
            {
                if (!open[start] || _labels[start] != 0) continue;
                bodies++;
                _labels[start] = bodies;
                waiting.Push(start);
                while (waiting.Count > 0)
                {
                    int cell = waiting.Pop();
                    int i = cell % size, j = cell / size;
                    // A corner is not a passage: only the four sides join.
                    Join(open, i - 1, j, bodies, waiting);
                    Join(open, i + 1, j, bodies, waiting);
                    Join(open, i, j - 1, bodies, waiting);
                    Join(open, i, j + 1, bodies, waiting);
                }
            }
            Bodies = bodies;
        }

        // As kept: the labels and how many bodies they count.
        internal SeaReach(int min, int size, int[] labels, int bodies)
        {
            _size = size;
            _labels = labels;
            Bodies = bodies;
        }

        internal int Bodies { get; }

        internal int[] Labels => _labels;

        private void Join(bool[] open, int i, int j, int body, Stack<int> waiting)
        {
            if (i < 0 || j < 0 || i >= _size || j >= _size) return;
            int cell = j * _size + i;
            if (!open[cell] || _labels[cell] != 0) return;
            _labels[cell] = body;
            waiting.Push(cell);
        }
    }
}
