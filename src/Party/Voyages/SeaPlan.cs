using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    // One voyage's course, charted in steps on the sea chart: on the main thread a
    // slice a frame, or whole on the chart worker. It goes straight across where
    // the water allows; otherwise it finds the way on coarse squares first and then
    // the cells inside that corridor, holding to the Kolony's lanes where it meets
    // them. A course that cannot reach the place still ends as near as the water
    // goes, with how far short it stops and what stands in the way.
    internal sealed class SeaPlan
    {
        // Cells the fine search may look at before it settles for the nearest it came.
        private const int MostCells = 200000;
        private const int MostCoarseCells = 100000;
        // Coarse squares either side of the coarse way that the fine search may use.
        private const int CorridorSquares = 2;
        // How far around where she floats, and around where she is going, open water is looked for.
        private const int StartCells = 10;
        private const int SlicePops = 256;
        private const int SliceSamples = 64;

        private enum Phase { Begin, Straight, Coarse, Fine, Done }

        private readonly Vector3 _from;
        private readonly Vector3 _to;
        private readonly bool _berth;
        private readonly float _berthX, _berthZ, _berthHeading, _berthRadius;
        private readonly float _water;
        private readonly bool _ready;
        private readonly WorldChart.ObstacleView _obstacles;
        private readonly List<List<(float x, float z)>> _lanes = new List<List<(float x, float z)>>();
        private readonly Dictionary<long, (int lane, int leg)> _laneCells = new Dictionary<long, (int lane, int leg)>();
        // The coarse squares a lane runs through, which the coarse search keeps open.
        private readonly HashSet<long> _laneSquares = new HashSet<long>();

        private Phase _phase = Phase.Begin;
        private int _sx, _sz, _gx, _gz;
        private bool _straightIn;
        private Vector3 _target;
        private int _sample, _samples;
        private SeaSearch _coarse;
        private SeaSearch _fine;
        private HashSet<long> _corridor;
        private int _expandedBefore;

        private volatile ChartState _state = ChartState.Running;
        private volatile bool _cancelled;

        // Charted from where she floats to the place; a mooring takes the place of the
        // place, and is berthed at the end. No hull is a karve's.
        internal SeaPlan(Vector3 from, Vector3 to, Hull? hull, Mooring mooring, List<Lane> lanes)
        {
            _from = from;
            _to = to;
            Hull = hull ?? HullRules.Karve;
            if (mooring != null)
            {
                _berth = true;
                _berthX = mooring.X;
                _berthZ = mooring.Z;
                _berthHeading = mooring.Heading;
                _berthRadius = mooring.Radius;
            }
            // The chart, its obstacles and the lanes are taken here, on the main thread; the
            // worker only reads what it is handed.
            _ready = WorldChart.Prepare();
            _water = WorldChart.Water;
            _obstacles = WorldChart.Snapshot();
            Generation = WorldChart.Generation;
            if (lanes == null) return;
            foreach (Lane lane in lanes)
            {
                // A lane of one mark is not a course to hold to.
                if (lane == null || lane.Points.Count < 2) continue;
                int index = _lanes.Count;
                _lanes.Add(new List<(float x, float z)>(lane.Points));
                for (int leg = 0; leg + 1 < lane.Points.Count; leg++)
                    LaneRules.LegCells(lane.Points[leg].x, lane.Points[leg].z, lane.Points[leg + 1].x, lane.Points[leg + 1].z,
                        4f, Hull.HalfBeam, _laneCells, index, leg);
            }
            foreach (long key in _laneCells.Keys)
                _laneSquares.Add(SeaChart.Key(SeaChart.CoarseOf((int)(key >> 32)), SeaChart.CoarseOf((int)(uint)key)));
        }

        internal ChartState State => _state;

        // On the chart worker; set by whoever queues it.
        internal bool Queued { get; set; }

        internal bool Cancelled => _cancelled;

        // The chart's generation the plan was made under; a reset of the chart leaves it behind.
        internal int Generation { get; }

        internal Hull Hull { get; }

        internal int Expanded { get; private set; }

        // The course, once Found.
        internal HelmOrder Order { get; private set; }

        // Metres of course, from where she floats.
        internal float Length { get; private set; }

        // How far from the place the course ends, 0 when it gets there.
        internal float ShortBy { get; private set; }

        // What the chart shows in the way, from where a short course ends.
        internal string Blocker { get; private set; } = string.Empty;

        // Whether a short course ran out of cells to look at rather than out of water.
        internal bool OutOfCells { get; private set; }

        // Why there is no course, once NoRoute.
        internal string Problem { get; private set; } = string.Empty;

        // How the course was found, in a few words.
        internal string Shape { get; private set; } = "not charted yet";

        // Legs of the course held to a lane.
        internal int LaneLegs { get; private set; }

        // Charts for about that many milliseconds, then hands the frame back.
        internal void Step(double milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (_state == ChartState.Running && !_cancelled)
            {
                Advance();
                if (clock.Elapsed.TotalMilliseconds >= milliseconds) break;
            }
        }

        // Charts to the end, or gives up once that many seconds have gone.
        internal void RunToEnd(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (_state == ChartState.Running && !_cancelled)
            {
                Advance();
                if (clock.Elapsed.TotalSeconds < seconds) continue;
                Abandon("charting took longer than " + seconds.ToString("0") + " s");
                return;
            }
        }

        // No longer wanted: whatever runs it stops at its next slice.
        internal void Cancel()
        {
            _cancelled = true;
            if (_state == ChartState.Running) Abandon("the chart was no longer wanted");
        }

        internal void Abandon(string why)
        {
            Problem = why ?? string.Empty;
            _phase = Phase.Done;
            _state = ChartState.NoRoute;
        }

        private void Advance()
        {
            switch (_phase)
            {
                case Phase.Begin: Begin(); break;
                case Phase.Straight: Straight(); break;
                case Phase.Coarse: Coarse(); break;
                case Phase.Fine: Fine(); break;
            }
        }

        // Where she starts and where she makes for, both on water her keel floats in.
        private void Begin()
        {
            if (!_ready)
            {
                Abandon("the sea chart is not ready yet");
                return;
            }
            (_sx, _sz) = WorldChart.CellOf(_from);
            if (!Passes(_sx, _sz) && !SeaChart.Nearest(_sx, _sz, Passes, StartCells, out _sx, out _sz))
            {
                Abandon("she is not near water deep enough for her keel");
                return;
            }

            // A mooring is made for at its stand-off, behind the berth on its heading.
            _target = _to;
            if (_berth)
            {
                MooringRules.Approach(_berthX, _berthZ, _berthHeading, Hull.Length, out float ax, out float az);
                _target = new Vector3(ax, _water, az);
            }
            _target.y = _water;
            (int tx, int tz) = WorldChart.CellOf(_target);
            if (Passes(tx, tz))
            {
                _gx = tx;
                _gz = tz;
                _straightIn = true;
            }
            else if (SeaChart.Nearest(tx, tz, Passes, StartCells, out _gx, out _gz))
            {
                // Open water short of the place: she goes the rest of the way straight in when
                // nothing stands on that line.
                Vector3 end = WorldChart.CentreOf(_gx, _gz);
                // The reach covers the corner of the rings Nearest looks in.
                _straightIn = SeaChart.Approach(end.x, end.z, _target.x, _target.z, DepthAt, Hazard, Hull.Draft,
                    StartCells * 4f * 1.5f, _berth ? 0f : LandingRules.Offing) >= 0f;
            }
            else
            {
                Abandon("no water deep enough for her keel within " + (StartCells * 4f).ToString("0") + " m of there");
                return;
            }

            // Her own cell and the end cell are not sampled: a start or an end in tight water is
            // still a straight course when the water between is open.
            _sample = 1;
            _samples = Math.Max(1, 4 * Math.Max(Math.Abs(_gx - _sx), Math.Abs(_gz - _sz)));
            Shape = "trying the straight line";
            _phase = Phase.Straight;
        }

        // The straight line, a few samples a slice: where it is clear all the way, that is the course.
        private void Straight()
        {
            for (int n = 0; n < SliceSamples; n++, _sample++)
            {
                if (_sample >= _samples)
                {
                    Shape = "straight across";
                    Finish(new List<(int, int)> { (_sx, _sz), (_gx, _gz) }, true);
                    return;
                }
                double fraction = (double)_sample / _samples;
                int x = (int)Math.Round(_sx + (_gx - _sx) * fraction);
                int z = (int)Math.Round(_sz + (_gz - _sz) * fraction);
                if (Open(x, z)) continue;
                _coarse = new SeaSearch(SeaChart.CoarseOf(_sx), SeaChart.CoarseOf(_sz), SeaChart.CoarseOf(_gx), SeaChart.CoarseOf(_gz),
                    CoarseCost, MostCoarseCells);
                Shape = "finding a corridor";
                _phase = Phase.Coarse;
                return;
            }
        }

        // The way on coarse squares, which bounds the fine search to a corridor around it.
        private void Coarse()
        {
            ChartState coarse = _coarse.Step(SlicePops);
            Expanded = _coarse.Expanded;
            if (coarse == ChartState.Running) return;
            // No coarse way is no corridor: the fine search then looks wherever it must.
            _corridor = coarse == ChartState.Found ? SeaChart.Corridor(_coarse.Cells, CorridorSquares) : null;
            Shape = _corridor != null ? "along a corridor of " + _coarse.Cells.Count + " squares" : "searched open water";
            _coarse = null;
            StartFine();
        }

        private void StartFine()
        {
            _expandedBefore = Expanded;
            _fine = new SeaSearch(_sx, _sz, _gx, _gz, FineCost, MostCells);
            _phase = Phase.Fine;
        }

        private void Fine()
        {
            ChartState fine = _fine.Step(SlicePops);
            Expanded = _expandedBefore + _fine.Expanded;
            if (fine == ChartState.Running) return;
            // A corridor too narrow for what the coarse squares could not see is given up for
            // the open search once, before the course settles short.
            if (fine == ChartState.NoRoute && _corridor != null && _fine.Expanded < MostCells)
            {
                _corridor = null;
                Shape = "searched open water, the corridor closed";
                StartFine();
                return;
            }
            OutOfCells = fine == ChartState.NoRoute && _fine.Expanded >= MostCells;
            Finish(_fine.Cells, fine == ChartState.Found);
        }

        // The course from the cells: the open-water stretches cut into straight legs, the lane
        // stretches along the lane's own marks, and the way in or the berth at the end.
        private void Finish(List<(int, int)> cells, bool reached)
        {
            HelmOrder order = new HelmOrder();
            // Her own cell is where she floats, not a mark to make for; open water she was
            // moved to from tight water is.
            bool aboard = WorldChart.CellOf(_from) == cells[0];
            List<LaneRules.Run> runs = LaneRules.Runs(cells, LaneOf);
            foreach (LaneRules.Run run in runs)
            {
                if (run.OnLane)
                {
                    // Onto the lane where the course meets it, along its marks, and off where it leaves.
                    if (run.From > 0 || !aboard) order.Add(Centre(cells[run.From]), true);
                    foreach ((float x, float z) mark in LaneRules.Along(_lanes[run.Lane], run.FirstLeg, run.LastLeg))
                        order.Add(new Vector3(mark.x, _water, mark.z), true);
                    order.Add(Centre(cells[run.To]), false);
                    continue;
                }
                List<(int, int)> stretch = cells.GetRange(run.From, run.To - run.From + 1);
                List<(int, int)> legs = SeaChart.Smooth(stretch, Clear);
                for (int i = 0; i < legs.Count; i++)
                {
                    if (run.From == 0 && i == 0 && aboard) continue;
                    order.Add(Centre(legs[i]), false);
                }
            }
            // Even a course that goes nowhere names where she is, so it has an end.
            if (order.Points.Count == 0) order.Add(Centre(cells[cells.Count - 1]), false);

            int open = order.Points.Count;
            bool arrives = reached && _straightIn;
            if (arrives)
            {
                // The last cell's centre gives way to the place itself.
                Vector3 end = order.Points[order.Points.Count - 1];
                if (Utils.DistanceXZ(end, _target) > 4f) order.Add(_target, false);
                else order.Points[order.Points.Count - 1] = _target;
                if (_berth)
                {
                    order.Add(new Vector3(_berthX, _water, _berthZ), false);
                    order.Berth = true;
                    order.BerthHeading = _berthHeading;
                    order.BerthRadius = _berthRadius;
                }
                // The way in from open water is taken with care; so is the berth.
                order.CarefulFrom = WorldChart.CellOf(_target) == (_gx, _gz) && !_berth ? -1 : Math.Min(open, order.Points.Count - 1);
            }
            order.CarefulUntil = Departure(order);

            ShortBy = arrives ? 0f : Utils.DistanceXZ(order.Points[order.Points.Count - 1], _target);
            if (ShortBy > 0f) Blocker = InTheWay(order.Points[order.Points.Count - 1]);
            float length = 0f;
            Vector3 at = _from;
            foreach (Vector3 point in order.Points)
            {
                length += Utils.DistanceXZ(at, point);
                at = point;
            }
            Length = length;
            int lanes = 0;
            for (int i = 0; i + 1 < order.Points.Count; i++) if (order.LaneLeg(i)) lanes++;
            LaneLegs = lanes;
            Order = order;
            _phase = Phase.Done;
            // A cancel that came while the course was made wins over it.
            if (_cancelled) return;
            _state = ChartState.Found;
        }

        // The last point she leaves for with care: none from open water; from tight water, every
        // point up to the first that lies in open water.
        private int Departure(HelmOrder order)
        {
            (int x, int z) = WorldChart.CellOf(_from);
            if (Open(x, z)) return -1;
            for (int i = 0; i < order.Points.Count; i++)
            {
                (int px, int pz) = WorldChart.CellOf(order.Points[i]);
                if (Open(px, pz)) return i;
            }
            return order.Points.Count - 1;
        }

        // What stands on the straight line from where the course ends toward the place.
        private string InTheWay(Vector3 end)
        {
            float distance = Utils.DistanceXZ(end, _target);
            for (float along = 0f; along <= distance; along += 4f)
            {
                Vector3 at = Vector3.Lerp(end, _target, distance > 0f ? along / distance : 1f);
                (int x, int z) = WorldChart.CellOf(at);
                float depth = WorldChart.Depth(x, z);
                string what = depth < 0.25f ? "land"
                    : !SeaDepth.Floats(depth, Hull.Draft) ? "shallows, " + depth.ToString("0.0") + " m deep"
                    : WorldChart.LandClearance(x, z) < Hull.HalfBeam ? "land within her beam"
                    : _obstacles.Edge(x, z) < HullRules.Required(Hull) ? "something charted in the way"
                    : null;
                if (what != null) return what + " at (" + at.x.ToString("0") + "," + at.z.ToString("0") + "), " + along.ToString("0") + " m on";
            }
            return "nothing the chart shows - too narrow for her to be charted through";
        }

        private (int lane, int leg) LaneOf(int x, int z)
            => _laneCells.TryGetValue(SeaChart.Key(x, z), out (int lane, int leg) on) ? on : (-1, -1);

        private Vector3 Centre((int, int) cell) => WorldChart.CentreOf(cell.Item1, cell.Item2);

        // What entering a cell costs her, or -1 where she cannot go at all.
        private float ChartCost(int x, int z)
            => SeaChart.Cost(WorldChart.Depth(x, z), WorldChart.Shallowest(x, z), WorldChart.LandClearance(x, z),
                _obstacles.Edge(x, z), Hull);

        private bool Passes(int x, int z) => ChartCost(x, z) >= 0f;

        // Open water a straight leg may cross without care.
        private bool Open(int x, int z)
        {
            float cost = ChartCost(x, z);
            return SeaChart.Straight(cost, WorldChart.LandClearance(x, z), _obstacles.Edge(x, z), Hull);
        }

        // A leg between two kept cells may cross any water she floats in, lane water too, but
        // never cut through a hazard the search paid to keep clear of.
        private bool Clear(int x, int z)
        {
            if (_laneCells.ContainsKey(SeaChart.Key(x, z))) return true;
            return ChartCost(x, z) >= 0f && _obstacles.Edge(x, z) >= HullRules.Required(Hull);
        }

        // A lane is sailed on trust, whatever the chart makes of the water under it.
        private float FineCost(int x, int z)
        {
            if (_laneCells.ContainsKey(SeaChart.Key(x, z))) return LaneRules.TrustedCost;
            if (_corridor != null && !SeaChart.InCorridor(_corridor, x, z) && !(x == _gx && z == _gz)) return -1f;
            return ChartCost(x, z);
        }

        // A coarse square is open where the water at its middle floats her, or a lane runs.
        private float CoarseCost(int x, int z)
        {
            if (x == SeaChart.CoarseOf(_gx) && z == SeaChart.CoarseOf(_gz)) return 0f;
            int middleX = x * SeaChart.CoarseFactor + SeaChart.CoarseFactor / 2;
            int middleZ = z * SeaChart.CoarseFactor + SeaChart.CoarseFactor / 2;
            if (SeaDepth.Floats(WorldChart.Depth(middleX, middleZ), Hull.Draft)) return 0f;
            return _laneSquares.Contains(SeaChart.Key(x, z)) ? 0f : -1f;
        }

        private static float DepthAt(float x, float z)
        {
            (int cx, int cz) = WorldChart.CellOf(new Vector3(x, 0f, z));
            return WorldChart.Depth(cx, cz);
        }

        private bool Hazard(float x, float z) => _obstacles.Edge(x, z) < Hull.HalfBeam;
    }
}
