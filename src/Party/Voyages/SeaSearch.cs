using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Party.Voyages
{
    /// <summary>
    /// Incremental search over chart cells, run a budget of pops at a time through Step. What a
    /// cell costs to enter is asked of the caller, once a cell: a negative answer closes it,
    /// anything else is paid on top of the step itself, one cell straight or the diagonal.
    /// Nodes get dense ids in the order first reached; _keys, _g, _parent and _closed are
    /// parallel lists indexed by that id, and _ids maps a cell key back to its id.
    /// </summary>
    internal sealed class SeaSearch
    {
        private static readonly float Diagonal = (float)Math.Sqrt(2.0);

        /// <summary>
        /// The first four directions are straight, the last four diagonal; Step tells them apart by
        /// dir &gt;= 4, so the order must stay.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private readonly int _gx;
        private readonly int _gz;
        private readonly long _goal;
        private readonly Func<int, int, float> _cost;
        private readonly int _most;
        /// <summary>
        /// Id of the closed node nearest the goal by the estimate, so a search that runs dry or
        /// spends its cells still yields a course towards the goal.
        /// </summary>
        private int _nearest;
        private float _nearestH = float.MaxValue;
        private readonly Dictionary<long, int> _ids = new Dictionary<long, int>();
        private readonly List<long> _keys = new List<long>();
        private readonly List<(int x, int z)> _cells = new List<(int x, int z)>();
        private readonly List<float> _g = new List<float>();
        private readonly List<int> _parent = new List<int>();
        private readonly List<bool> _closed = new List<bool>();
        /// <summary>
        /// What each cell asked about costs, so a cell reached from several sides is asked once.
        /// </summary>
        private readonly Dictionary<long, float> _costs = new Dictionary<long, float>();
        private readonly OpenHeap _open = new OpenHeap();

        /// <summary>
        /// From the start cell to the goal cell, looking at no more than <paramref name="most"/>
        /// cells. The start cell is never asked its cost: she is already there.
        /// </summary>
        internal SeaSearch(int sx, int sz, int gx, int gz, Func<int, int, float> cost, int most)
        {
            _gx = gx;
            _gz = gz;
            _goal = SeaChart.Key(gx, gz);
            _cost = cost;
            _most = most;
            // The start gets id 0 with parent -1, which ends the walk back in Finish.
            int start = Open(sx, sz, 0f, -1);
            _nearest = start;
            _open.Push(start, H(sx, sz), H(sx, sz));
        }

        internal int Expanded { get; private set; }
        internal ChartState State { get; private set; } = ChartState.Running;

        /// <summary>
        /// Start to goal once Found. Once NoRoute, start to the cell that came nearest the goal.
        /// </summary>
        internal List<(int, int)> Cells { get; } = new List<(int, int)>();

        /// <summary>
        /// Octile distance in cells: never more than the cheapest way there, since no cell costs
        /// less than its step.
        /// </summary>
        private float H(int x, int z)
        {
            int dx = Math.Abs(x - _gx), dz = Math.Abs(z - _gz);
            int straight = Math.Abs(dx - dz);
            return straight + Diagonal * Math.Min(dx, dz);
        }

        /// <summary>
        /// Registers a newly reached cell and returns its id. It must be called only for cells not
        /// yet in _ids, or the older id would be orphaned.
        /// </summary>
        private int Open(int x, int z, float g, int parent)
        {
            long key = SeaChart.Key(x, z);
            int id = _keys.Count;
            _ids[key] = id;
            _keys.Add(key);
            _cells.Add((x, z));
            _g.Add(g);
            _parent.Add(parent);
            _closed.Add(false);
            return id;
        }

        private float Cost(int x, int z)
        {
            long key = SeaChart.Key(x, z);
            if (_costs.TryGetValue(key, out float known)) return known;
            float cost = _cost(x, z);
            _costs[key] = cost;
            return cost;
        }

        /// <summary>
        /// Pops at most budget nodes and returns the state. Once Found or NoRoute it does nothing
        /// more, so extra calls are harmless.
        /// </summary>
        internal ChartState Step(int budget)
        {
            while (State == ChartState.Running && budget-- > 0)
            {
                if (_open.Count == 0 || Expanded >= _most)
                {
                    Finish(_nearest, ChartState.NoRoute);
                    break;
                }
                int current = _open.Pop();
                // A node can sit in the heap several times after its cost improved; stale entries
                // are skipped here, and they do not count towards Expanded.
                if (_closed[current]) continue;
                _closed[current] = true;
                Expanded++;
                // The goal is checked when popped, not when pushed, so its cost is final.
                if (_keys[current] == _goal)
                {
                    Finish(current, ChartState.Found);
                    break;
                }
                (int x, int z) = _cells[current];
                float h = H(x, z);
                if (h < _nearestH)
                {
                    _nearestH = h;
                    _nearest = current;
                }
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + Dx[dir];
                    int nz = z + Dz[dir];
                    bool diagonal = dir >= 4;
                    float enter = Cost(nx, nz);
                    if (enter < 0f) continue;
                    // A diagonal also needs both straight cells beside it open, so a course never
                    // cuts a corner of land.
                    if (diagonal && (Cost(nx, z) < 0f || Cost(x, nz) < 0f)) continue;
                    float g = _g[current] + (diagonal ? Diagonal : 1f) + enter;
                    long key = SeaChart.Key(nx, nz);
                    if (_ids.TryGetValue(key, out int known))
                    {
                        // Only a strictly cheaper way to an open node is taken. The node is pushed
                        // again rather than updated in place.
                        if (_closed[known] || g >= _g[known]) continue;
                        _g[known] = g;
                        _parent[known] = current;
                        float kh = H(nx, nz);
                        _open.Push(known, g + kh, kh);
                    }
                    else
                    {
                        int added = Open(nx, nz, g, current);
                        float ah = H(nx, nz);
                        _open.Push(added, g + ah, ah);
                    }
                }
            }
            return State;
        }

        /// <summary>
        /// Walks parent links from last back to the start and reverses them, so Cells runs start to
        /// goal, or to the nearest cell reached.
        /// </summary>
        private void Finish(int last, ChartState state)
        {
            Cells.Clear();
            for (int id = last; id >= 0; id = _parent[id]) Cells.Add(_cells[id]);
            Cells.Reverse();
            // The cells go before the state, so whoever sees the state finished sees them too.
            State = state;
        }
    }
}
