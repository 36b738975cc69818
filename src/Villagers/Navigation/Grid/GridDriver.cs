using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation.Grid
{
    /// <summary>
    /// The grid in shadow: a route the navmesh planned is searched again over the floor grid, a
    /// budget of cells a frame, and the two are written side by side to the log. Nothing walks the
    /// grid's route; it is there to be compared.
    /// </summary>
    internal sealed class GridDriver : MonoBehaviour
    {
        /// <summary>Cells a search expands in one frame.</summary>
        private const int CellsPerFrame = 400;

        /// <summary>The most comparisons waiting; more are dropped.</summary>
        private const int MostWaiting = 4;

        /// <summary>How far around the two ends the grid is laid.</summary>
        private const float MarginMeters = 8f;

        private sealed class Comparison
        {
            internal string Who;
            internal Vector3 From;
            internal Vector3 To;
            internal List<Vector3> Corners;
            internal bool Whole;
            internal GridMap Map;
            internal GridSearch Search;
            internal float Started;
        }

        private static GridDriver _running;
        private static readonly Queue<Comparison> Waiting = new Queue<Comparison>();
        private static Comparison _now;

        static GridDriver() => WorldScoped.OnReset(() =>
        {
            Waiting.Clear();
            _now = null;
        });

        internal static void Register(GameObject host) => host.AddComponent<GridDriver>();

        /// <summary>True while the driver runs and the grid is switched on.</summary>
        internal static bool Active => _running != null && ModConfig.NavGridMode.Value != GridMode.Off;

        /// <summary>Queues the navmesh's route from one end to the other to be searched again over the grid.</summary>
        internal static void Compare(string who, Vector3 from, Vector3 to, List<Vector3> corners, bool whole)
        {
            if (!Active || Waiting.Count >= MostWaiting) return;
            Waiting.Enqueue(new Comparison
            {
                Who = who, From = from, To = to, Whole = whole,
                Corners = corners != null ? new List<Vector3>(corners) : new List<Vector3>(),
            });
        }

        private void Awake() => _running = this;

        private void OnDestroy()
        {
            if (_running == this) _running = null;
        }

        private void Update()
        {
            if (!Active)
            {
                Waiting.Clear();
                _now = null;
                return;
            }
            if (_now == null && !Start()) return;
            if (_now.Search.Step(CellsPerFrame) == GridSearchState.Running) return;
            Report(_now);
            _now = null;
        }

        private static bool Start()
        {
            while (Waiting.Count > 0)
            {
                Comparison next = Waiting.Dequeue();
                Bounds area = new Bounds(next.From, Vector3.zero);
                area.Encapsulate(next.To);
                area.Expand(new Vector3(MarginMeters * 2f, MarginMeters, MarginMeters * 2f));
                next.Map = new GridMap(area, SwimDepth());
                next.Search = GridSearch.Begin(next.Map, next.From.x, next.From.y, next.From.z,
                    next.To.x, next.To.y, next.To.z, out string why);
                if (next.Search == null)
                {
                    Log.Info($"[grid] {next.Who}: no grid search - {why}");
                    continue;
                }
                next.Started = Time.time;
                _now = next;
                return true;
            }
            return false;
        }

        /// <summary>The navmesh's route and the grid's, the length of each and how each ended.</summary>
        private static void Report(Comparison done)
        {
            List<(int, int, int)> path = done.Search.Path;
            float grid = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                grid += Mathf.Sqrt((path[i].Item1 - path[i - 1].Item1) * (path[i].Item1 - path[i - 1].Item1)
                    + (path[i].Item2 - path[i - 1].Item2) * (path[i].Item2 - path[i - 1].Item2)) * GridRules.CellMeters;
            }
            float mesh = 0f;
            for (int i = 1; i < done.Corners.Count; i++) mesh += Utils.DistanceXZ(done.Corners[i - 1], done.Corners[i]);
            int legs = GridSmooth.Corners(done.Map, path).Count - 1;
            Log.Info($"[grid] {done.Who} ({done.From.x:0}, {done.From.z:0}) to ({done.To.x:0}, {done.To.z:0}): "
                + $"navmesh {mesh:0.0} m in {Mathf.Max(0, done.Corners.Count - 1)} leg(s), {(done.Whole ? "whole" : "partial")} | "
                + $"grid {done.Search.State} {grid:0.0} m in {Mathf.Max(0, legs)} leg(s), {done.Search.Expanded} cells over "
                + $"{done.Map.Sampled} columns, {Time.time - done.Started:0.0} s");
        }

        /// <summary>How deep the villagers' agent wades, for the grid's wet floors.</summary>
        private static float SwimDepth()
        {
            Pathfinding.AgentSettings settings = Pathfinding.instance != null ? Pathfinding.instance.GetSettings(VillagerNav.Agent) : null;
            return settings != null ? settings.m_swimDepth : 0f;
        }
    }
}
