/*
 * Finds walkable paths over a layered grid map, whose cells are keyed by x, z and level, using an
 * A* search that runs in slices. Begin snaps the start and goal points to nearby floor and builds
 * the search. Each Step call then expands nodes up to a budget until the goal is found, the open
 * set empties or the expansion cap is hit. Finish then walks the parent links back from the goal,
 * or from the node nearest to it, to fill Path. GridSmooth.Corners reduces that cell path to
 * turning points. Line checks each straight leg with the same stepping rules the search used.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Villagers.Navigation.Grid
{
    internal sealed class GridSearch
    {
        private readonly GridMap _map;
        private readonly int _gx;
        private readonly int _gz;
        private readonly int _gl;
        /// <summary>
        /// The goal cell's position is kept for the heuristic, and its key for the arrival check.
        /// </summary>
        private readonly long _goal;
        private readonly int _cap;
        /// <summary>
        /// The expanded node with the lowest heuristic, so a failed or capped search still returns
        /// a path toward the goal.
        /// </summary>
        private int _nearest;
        private float _nearestH = float.MaxValue;
        /// <summary>
        /// Nodes are stored as parallel lists indexed by node id; _ids maps a cell key to its id so
        /// each cell gets one node.
        /// </summary>
        private readonly Dictionary<long, int> _ids = new Dictionary<long, int>();
        private readonly List<long> _keys = new List<long>();
        private readonly List<float> _g = new List<float>();
        private readonly List<int> _parent = new List<int>();
        private readonly List<bool> _closed = new List<bool>();
        /// <summary>
        /// Entries in the open heap can be stale, since an improved node is pushed again; closed
        /// nodes are skipped when popped.
        /// </summary>
        private readonly OpenHeap _open = new OpenHeap();

        /// <summary>
        /// The first four directions are straight and the last four diagonal; Step relies on this
        /// order through dir &gt;= 4.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>How many cells around a point are searched for floor to start or end on.</summary>
        internal const int SnapCells = 2;

        private GridSearch(GridMap map, int sx, int sz, int sl, int gx, int gz, int gl, int cap)
        {
            _map = map;
            _gx = gx;
            _gz = gz;
            _gl = gl;
            _goal = GridRules.Key(gx, gz, gl);
            _cap = cap;
            // The start becomes node 0 with parent -1, which is where Finish's walk back stops.
            int start = Open(GridRules.Key(sx, sz, sl), 0f, -1);
            _nearest = start;
            _open.Push(start, H(sx, sz), H(sx, sz));
        }

        internal static GridSearch Begin(GridMap map, float sx, float sy, float sz, float gx, float gy, float gz,
                                         out string why, int cap = 40000)
        {
            int v, bx, bz;
            // NearestAround gives a negative level when there is no floor within SnapCells of the
            // point; otherwise it gives the snapped cell through bx and bz.
            v = map.NearestAround(GridRules.CellOf(sx), GridRules.CellOf(sz), sy, SnapCells, out bx, out bz);
            int goalCell, gbx, gbz;
            goalCell = map.NearestAround(GridRules.CellOf(gx), GridRules.CellOf(gz), gy, SnapCells, out gbx, out gbz);
            // On failure the reason comes back and no search is made; on success why is null.
            why = v < 0 ? "no floor where it starts" : goalCell < 0 ? "no floor where it is going" : null;
            return why == null ? new GridSearch(map, bx, bz, v, gbx, gbz, goalCell, cap) : null;
        }

        internal int Expanded { get; private set; }
        internal GridSearchState State { get; private set; } = GridSearchState.Running;
        /// <summary>
        /// Filled only by Finish, from start to end.
        /// </summary>
        internal List<(int, int, int)> Path { get; } = new List<(int, int, int)>();

        private float H(int x, int z)
        {
            return GridRules.Estimate(x - _gx, z - _gz);
        }

        /// <summary>
        /// Appends a new node; callers check _ids first, so a key is opened once.
        /// </summary>
        private int Open(long key, float g, int parent)
        {
            int id = _keys.Count;
            _ids[key] = id;
            _keys.Add(key);
            _g.Add(g);
            _parent.Add(parent);
            _closed.Add(false);
            return id;
        }

        internal GridSearchState Step(int budget)
        {
            // The budget counts every pop, stale entries included, so a small budget may expand
            // fewer nodes.
            while (State == GridSearchState.Running && budget-- > 0)
            {
                if (_open.Count == 0)
                {
                    Finish(_nearest, GridSearchState.NoWay);
                    break;
                }
                // The cap counts expanded nodes over the whole search, 40000 by default.
                if (Expanded >= _cap)
                {
                    Finish(_nearest, GridSearchState.Capped);
                    break;
                }
                int current = _open.Pop();
                if (_closed[current])
                {
                    continue;
                }
                _closed[current] = true;
                Expanded++;
                long key = _keys[current];
                // The goal is tested when popped rather than when first reached, so a cheaper
                // route found later can still win.
                if (key == _goal)
                {
                    Finish(current, GridSearchState.Found);
                    break;
                }
                int x, z, level;
                GridRules.Unkey(key, out x, out z, out level);
                float h = H(x, z);
                // The goal itself never becomes _nearest, since reaching it finishes the search
                // first.
                if (h < _nearestH)
                {
                    _nearestH = h;
                    _nearest = current;
                }
                float y = _map.Y(x, z, level);
                byte flags = _map.Flags(x, z, level);
                for (int dir = 0; dir < 8; dir++)
                {
                    int nx = x + Dx[dir];
                    int nz = z + Dz[dir];
                    bool diagonal = dir >= 4;
                    // StepTo gives the level reachable at the neighbour from this height and
                    // flags, or negative when it can't be stepped onto.
                    int nl = _map.StepTo(nx, nz, y, flags, diagonal);
                    if (nl < 0)
                    {
                        continue;
                    }
                    // A diagonal also needs both side cells steppable, so paths don't cut across
                    // blocked corners.
                    if (diagonal && (_map.StepTo(nx, z, y, flags, false) < 0 || _map.StepTo(x, nz, y, flags, false) < 0))
                    {
                        continue;
                    }
                    float ny = _map.Y(nx, nz, nl);
                    // Whether the neighbour has the flag bit of value 2 is passed into the step
                    // cost along with the height change.
                    bool flagged = (_map.Flags(nx, nz, nl) & 2) != 0;
                    float cost = _g[current] + GridRules.StepCost(diagonal, ny - y, flagged);
                    long nkey = GridRules.Key(nx, nz, nl);
                    int known;
                    if (_ids.TryGetValue(nkey, out known))
                    {
                        // Closed nodes are never reopened, and a neighbour is kept only when the
                        // new cost beats its stored one.
                        if (_closed[known] || cost >= _g[known])
                        {
                            continue;
                        }
                        _g[known] = cost;
                        _parent[known] = current;
                        float kh = H(nx, nz);
                        // The improved node is pushed again rather than updated in place; the
                        // older entry is skipped later as closed.
                        _open.Push(known, cost + kh, kh);
                    }
                    else
                    {
                        int added = Open(nkey, cost, current);
                        float ah = H(nx, nz);
                        _open.Push(added, cost + ah, ah);
                    }
                }
            }
            return State;
        }

        private void Finish(int last, GridSearchState state)
        {
            State = state;
            Path.Clear();
            // Follows parents back to -1, then reverses. E.g. goal id 7 with parent 3 with parent
            // 0 collects 7, 3, 0 and gives the path 0, 3, 7.
            for (int id = last; id >= 0; id = _parent[id])
            {
                int x, z, level;
                GridRules.Unkey(_keys[id], out x, out z, out level);
                Path.Add((x, z, level));
            }
            Path.Reverse();
        }
    }

    internal static class GridSmooth
    {
        /// <summary>
        /// Farthest a single leg may reach along the path, in path cells.
        /// </summary>
        internal const int LookAhead = 48;

        /// <summary>Indices into the path where it turns: each leg reaches as far ahead as a straight line can walk.</summary>
        internal static List<int> Corners(GridMap map, List<(int, int, int)> path)
        {
            List<int> corners = new List<int>();
            if (path.Count == 0)
            {
                return corners;
            }
            corners.Add(0);
            int at = 0;
            // Each leg starts 48 cells ahead, or at the end, and backs off until Line passes. The
            // next > at + 1 guard always advances at least one cell, so the loop ends even where
            // no line passes.
            while (at < path.Count - 1)
            {
                int next = Math.Min(path.Count - 1, at + LookAhead);
                while (next > at + 1 && !Line(map, path[at], path[next]))
                {
                    next--;
                }
                corners.Add(next);
                at = next;
            }
            return corners;
        }

        /// <summary>Can a straight line be walked from one cell to the other, step by step over floor?</summary>
        internal static bool Line(GridMap map, (int, int, int) from, (int, int, int) to)
        {
            float x0 = GridRules.CentreOf(from.Item1);
            float z0 = GridRules.CentreOf(from.Item2);
            float x1 = GridRules.CentreOf(to.Item1);
            float z1 = GridRules.CentreOf(to.Item2);
            float length = (float)Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            // The line is sampled every 0.25 units of CentreOf's scale, at least once; e.g. a
            // length of 2 gives 8 samples.
            int steps = Math.Max(1, (int)Math.Ceiling(length / 0.25f));
            int cx = from.Item1;
            int cz = from.Item2;
            int cl = from.Item3;
            float y = map.Y(cx, cz, cl);
            byte flags = map.Flags(cx, cz, cl);
            for (int n = 1; n <= steps; n++)
            {
                float t = (float)n / steps;
                int px = GridRules.CellOf(x0 + (x1 - x0) * t);
                int pz = GridRules.CellOf(z0 + (z1 - z0) * t);
                if (px == cx && pz == cz)
                {
                    continue;
                }
                bool diagonal = px != cx && pz != cz;
                // A sample that skips a whole cell fails the line rather than stepping over
                // unchecked ground.
                if (Math.Abs(px - cx) > 1 || Math.Abs(pz - cz) > 1)
                {
                    return false;
                }
                int level = map.StepTo(px, pz, y, flags, diagonal);
                if (level < 0)
                {
                    return false;
                }
                if (diagonal && (map.StepTo(px, cz, y, flags, false) < 0 || map.StepTo(cx, pz, y, flags, false) < 0))
                {
                    return false;
                }
                // Every cell crossed before the target must be interior; the target cell itself is
                // exempt.
                if (!(px == to.Item1 && pz == to.Item2) && !map.Interior(px, pz, level))
                {
                    return false;
                }
                cx = px;
                cz = pz;
                cl = level;
                y = map.Y(cx, cz, cl);
                flags = map.Flags(cx, cz, cl);
            }
            // The walk must end on the target cell and on its level, not only at its x and z.
            return cx == to.Item1 && cz == to.Item2 && cl == to.Item3;
        }
    }
}
