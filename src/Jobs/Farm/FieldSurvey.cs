using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Jobs.Farm
{
    /// <summary>
    /// A shared read of one sowing/harvest area. It holds every plant and ripe growth in it, the squares
    /// of its work grid that are still free, and how full it is. Every answer here is computed from ZDOs.
    /// One survey serves all farmers. It is re-read every few seconds, and squares handed out stay
    /// reserved for a while.
    /// </summary>
    internal sealed class FieldSurvey
    {
        private const float RefreshSeconds = 3f;
        private const float GivenSeconds = 20f;
        private static readonly Dictionary<ZDOID, FieldSurvey> Surveys = new Dictionary<ZDOID, FieldSurvey>();

        internal ZDOID Id;
        internal Vector3 Centre;
        internal float Radius;
        internal Heightmap.Biome Biome;
        internal float At = -100f;

        // What stands in the field, bucketed by grid cell.
        private const float Cell = 2f;
        private readonly List<(Vector3 At, float Room)> _stands = new List<(Vector3 At, float Room)>();
        private readonly Dictionary<(int X, int Z), List<int>> _cells =
            new Dictionary<(int X, int Z), List<int>>();
        internal int Plants;
        internal readonly List<(ZDOID Id, Vector3 At)> Ripe = new List<(ZDOID Id, Vector3 At)>();
        internal readonly Dictionary<string, int> Growing = new Dictionary<string, int>();

        // What a sower found unreachable, and what was given away (and when).
        private readonly Dictionary<long, float> _bad = new Dictionary<long, float>();
        private readonly Dictionary<long, (ZDOID Who, float When)> _given =
            new Dictionary<long, (ZDOID Who, float When)>();

        // The free squares per pitch, and which pitches were worked out this round.
        private readonly Dictionary<float, List<int>> _free = new Dictionary<float, List<int>>();
        private readonly HashSet<float> _freeKnown = new HashSet<float>();

        private static readonly List<long> Pruned = new List<long>();
        private readonly Dictionary<long, bool> _ready = new Dictionary<long, bool>();
        private static readonly Dictionary<int, Plantable> GrownIndex = new Dictionary<int, Plantable>();
        private static int _grownFor = -1;
        private static readonly Dictionary<int, bool> Pieces = new Dictionary<int, bool>();
        private static readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        private static readonly List<ZDO> Buffer = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Surveys hold ZDO ids and positions from one world, so they are dropped whenever the
        /// world is reset.
        /// </summary>
        static FieldSurvey() => WorldScoped.OnReset(Surveys.Clear);

        /// <summary>The survey for a field, current enough to act on; null without its record.</summary>
        internal static FieldSurvey Of(WorkAreaRecord field)
        {
            if (field == null) return null;
            var centre = WorkAreas.CentreOf(field);
            var radius = field.Radius;
            // A cached survey is replaced when the field has moved more than 0.1 in XZ or its
            // radius changed by more than 0.01, since its squares and stands no longer line up.
            if (!Surveys.TryGetValue(WorkAreas.IdOf(field), out var survey)
                || Utils.DistanceXZ(survey.Centre, centre) > 0.1f
                || Mathf.Abs(survey.Radius - radius) > 0.01f)
            {
                // Clearing everything past 256 entries keeps the cache bounded; dropped surveys
                // are rebuilt on the next request.
                if (Surveys.Count > 256) Surveys.Clear();   // fields change rarely; never grow without bound
                Surveys[WorkAreas.IdOf(field)] = survey = new FieldSurvey
                    { Id = WorkAreas.IdOf(field), Centre = centre, Radius = radius };
            }
            // A survey younger than three seconds is returned as it stands, so every farmer shares
            // one read per round.
            if (Time.time - survey.At >= RefreshSeconds) survey.Take();
            return survey;
        }

        /// <summary>The survey for a field kept as a structure, read from the ZDO's own numbers.</summary>
        internal static FieldSurvey Of(StructureRecord field)
        {
            if (field == null) return null;
            var zdo = Records.Zdo(field.Id);
            if (zdo == null) return null;
            var centre = zdo.GetPosition();
            var radius = Field.RadiusOf(zdo);
            // Same rule as for work-area records, keyed by the structure's own ZDO id.
            if (!Surveys.TryGetValue(field.Id, out var survey)
                || Utils.DistanceXZ(survey.Centre, centre) > 0.1f
                || Mathf.Abs(survey.Radius - radius) > 0.01f)
            {
                if (Surveys.Count > 256) Surveys.Clear();   // fields change rarely; never grow without bound
                Surveys[field.Id] = survey = new FieldSurvey { Id = field.Id, Centre = centre, Radius = radius };
            }
            if (Time.time - survey.At >= RefreshSeconds) survey.Take();
            return survey;
        }

        private void Take()
        {
            At = Time.time;
            _stands.Clear();
            // Cell lists are emptied but kept, so their index entries stay valid against the
            // freshly cleared stand list.
            foreach (var cell in _cells.Values) cell.Clear();
            Ripe.Clear();
            Growing.Clear();
            _ready.Clear();
            Pruned.Clear();
            // Expired unreachable marks are collected first and removed after, because a
            // dictionary cannot be changed while it is enumerated.
            foreach (var entry in _bad)
                if (!FarmRules.StillBad(entry.Value, Time.time)) Pruned.Add(entry.Key);
            foreach (var key in Pruned) _bad.Remove(key);
            Pruned.Clear();
            // Squares handed out longer than twenty seconds ago are released for anyone to take.
            foreach (var entry in _given)
                if (Time.time - entry.Value.When >= GivenSeconds) Pruned.Add(entry.Key);
            foreach (var key in Pruned) _given.Remove(key);
            // Free lists are only emptied here; _freeKnown being cleared forces each pitch to be
            // recomputed on next use.
            foreach (var entry in _free.Values) entry.Clear();
            _freeKnown.Clear();
            Plants = 0;

            var heightmap = Heightmap.FindHeightmap(Centre);
            // The biome is updated only when a heightmap is found, otherwise the last known value
            // stays.
            if (heightmap != null) Biome = heightmap.GetBiome(Centre, 0.02f, false);

            // Resetting happened above, so with no world the survey is empty but stamped as
            // current.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;   // no world to read yet

            // The plants: each sector zone the work area touches, read once.
            Zones.Clear();
            new Circle(Centre, Radius).ZonesInto(Zones, Radius);
            // One visited set across all zones stops a sector overlapping several zones from being
            // read twice.
            Visited.Clear();
            foreach (var zone in Zones)
            {
                Buffer.Clear();
                ZDOMan.instance.FindObjects(zone, Buffer, Visited);
                foreach (var record in Buffer)
                {
                    if (record == null || !record.IsValid()) continue;
                    var at = record.GetPosition();
                    // The extra metre lets plants just beyond the edge still block squares near
                    // the border.
                    if (Utils.DistanceXZ(at, Centre) > Radius + 1f) continue;
                    Note(record, at);
                }
            }
        }

        private void Note(ZDO record, Vector3 at)
        {
            var hash = record.GetPrefab();
            if (Planting.Of(hash) is Plantable plant)
            {
                Plants++;
                Stand(at, plant.Spacing);
                foreach (var item in plant.Yields) Add(item);
            }
            else if (GrownOf(hash) is Plantable grown)
            {
                // A grown form still occupies ground whether ripe or not, so it always counts as a
                // stand.
                Stand(at, grown.Spacing);                               // it stands where it grew
                if (Resources.Foraging.Harvest.RecordSaysRipe(record))
                {
                    Ripe.Add((record.m_uid, at));                       // not counted among the plants
                    foreach (var item in grown.Yields) Add(item);
                }
            }
            else if (IsPiece(hash)) Stand(at, 1f);                     // ground a build has already taken
        }

        private void Add(string item)
        {
            Growing.TryGetValue(item, out var count);
            Growing[item] = count + 1;
        }

        /// <summary>The nearest square the pitch fits in the field that this farmer may take.</summary>
        internal bool Free(float pitch, Vector3 near, ZDOID who, out int index, out Vector3 at,
            Func<Vector3, bool> ready = null, bool onlyReady = false, bool peek = false)
        {
            index = -1;
            at = Vector3.zero;
            var squares = FreeAt(pitch);
            var near2 = float.MaxValue;
            var isReady = false;
            foreach (var i in squares)
            {
                var key = Key(pitch, i);
                // Squares marked unreachable are skipped until the mark expires.
                if (_bad.TryGetValue(key, out var marked) && FarmRules.StillBad(marked, Time.time)) continue;
                // A square given to another farmer stays off limits for twenty seconds; the same
                // farmer may be handed it again.
                if (_given.TryGetValue(key, out var given) && given.Who != who
                    && Time.time - given.When < GivenSeconds) continue;
                FarmRules.Square(i, Radius, pitch, out var x, out var z);
                var point = Centre + new Vector3(x, 0f, z);
                var distance = Utils.DistanceXZ(point, near);
                // Once a ready square is held, only a strictly nearer one can replace it, so the
                // costly ground check is skipped for the rest.
                if (isReady && distance >= near2) continue;               // cannot strictly beat the answer
                var nowReady = ready != null && Ready(pitch, i, point, ready);
                if (onlyReady && !nowReady) continue;
                if (!FarmRules.BetterSquare(nowReady, distance, isReady, near2)) continue;
                near2 = distance; isReady = nowReady; index = i;
                at = point;
            }

            if (index < 0) return false;
            // A peek finds the square without reserving it or snapping it to the ground.
            if (peek) return true;
            _given[Key(pitch, index)] = (who, Time.time);
            // Height is set only after choosing, since distances are measured in XZ.
            at = Ground(at);
            return true;
        }

        /// <summary>Whether a square's ground accepts a plant, asked once per square and round.</summary>
        private bool Ready(float pitch, int square, Vector3 point, Func<Vector3, bool> ready)
        {
            var key = Key(pitch, square);
            if (_ready.TryGetValue(key, out var held)) return held;
            // The ground check runs once per square per round; its answer is cached until the next
            // Take clears _ready.
            var fits = ready(point);
            _ready[key] = fits;
            return fits;
        }

        /// <summary>How many squares of the pitch still fit, not counting what is marked unreachable.</summary>
        internal int FreeCount(float pitch)
        {
            var count = 0;
            foreach (var i in FreeAt(pitch))
            {
                if (_bad.TryGetValue(Key(pitch, i), out var marked) && FarmRules.StillBad(marked, Time.time))
                    continue;
                count++;
            }
            return count;
        }

        internal int BadCount()
        {
            var count = 0;
            foreach (var stamp in _bad.Values)
                if (FarmRules.StillBad(stamp, Time.time)) count++;
            return count;
        }

        /// <summary>Remember the square a sower could not reach.</summary>
        internal void Bad(float pitch, int index) => _bad[Key(pitch, index)] = Time.time;

        /// <summary>Record a plant just set in, and that its square is taken.</summary>
        internal void Planted(float pitch, int index, Vector3 at, float room)
        {
            Stand(at, room);
            // The square leaves the free list at once, so later callers this round do not get it
            // even though the list is not recomputed.
            if (_free.TryGetValue(pitch, out var list)) list.Remove(index);
            Plants++;
        }

        /// <summary>
        /// The squares of this pitch's work grid free of anything standing near them, worked out once per
        /// pitch and round, and at most 8192 of them.
        /// </summary>
        private List<int> FreeAt(float pitch)
        {
            // A list is reused only if it was worked out this round; older lists are recomputed
            // against the new stands.
            if (_freeKnown.Contains(pitch) && _free.TryGetValue(pitch, out var fresh)) return fresh;
            if (!_free.TryGetValue(pitch, out var list))
            {
                // More than eight pitches in use drops every list, bounding memory; each is
                // rebuilt on demand.
                if (_free.Count > 8) _free.Clear();   // never grow without bound
                _free[pitch] = list = new List<int>();
            }
            list.Clear();
            _freeKnown.Add(pitch);
            var count = FarmRules.Indices(Radius, pitch);
            for (var i = 0; i < count && list.Count < 8192; i++)
            {
                // Indices whose square falls outside the field are skipped.
                if (!FarmRules.Square(i, Radius, pitch, out var x, out var z)) continue;
                var point = Centre + new Vector3(x, 0f, z);
                if (Taken(point, pitch)) continue;
                list.Add(i);
            }
            return list;
        }

        private void Stand(Vector3 at, float room)
        {
            _stands.Add((at, room));
            // Floor keeps negative coordinates in the right cell: x of -0.5 goes to cell -1, not
            // 0.
            var key = ((int)Mathf.Floor(at.x / Cell), (int)Mathf.Floor(at.z / Cell));
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>();
            list.Add(_stands.Count - 1);
        }

        private bool Taken(Vector3 point, float pitch)
        {
            var gx = (int)Mathf.Floor(point.x / Cell);
            var gz = (int)Mathf.Floor(point.z / Cell);
            // Searching two cells each way covers 4 to 6 units from the point, so overlap is
            // missed only when half of room plus pitch exceeds that.
            for (var dx = -2; dx <= 2; dx++)
                for (var dz = -2; dz <= 2; dz++)
                {
                    if (!_cells.TryGetValue((gx + dx, gz + dz), out var list)) continue;
                    foreach (var i in list)
                    {
                        var (at, room) = _stands[i];
                        // Two things clash when nearer than 95% of their average spacing: room 2
                        // and pitch 2 clash under 1.9.
                        if (Utils.DistanceXZ(at, point) < (room + pitch) * 0.5f * 0.95f) return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Pitch in thousandths fills the high 32 bits and the index the low 32: pitch 1.5, index 7
        /// gives (1500 &lt;&lt; 32) | 7.
        /// </summary>
        private static long Key(float pitch, int index) => ((long)Mathf.RoundToInt(pitch * 1000f) << 32)
            | (uint)index;

        internal static Vector3 Ground(Vector3 at)
        {
            // Loaded zones give the real ground height; elsewhere the generated terrain height is
            // used.
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at))
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            else if (WorldGenerator.instance != null)
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
            return at;
        }

        /// <summary>The plant a prefab grows into, the ripe growth form included — null for anything else.</summary>
        internal static Plantable GrownOf(int hash)
        {
            var plants = Planting.All;
            // The index is rebuilt when the plant count changes or it is empty, so plants
            // registered later are picked up.
            if (_grownFor != plants.Count || GrownIndex.Count == 0)
            {
                GrownIndex.Clear();
                foreach (var plant in plants)
                    foreach (var form in plant.Grown) GrownIndex[form] = plant;
                _grownFor = plants.Count;
            }
            return GrownIndex.TryGetValue(hash, out var found) ? found : null;
        }

        private static bool IsPiece(int hash)
        {
            // The answer per prefab hash is cached for the process, including a false result when
            // no scene was available.
            if (Pieces.TryGetValue(hash, out var known)) return known;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            known = prefab != null && prefab.GetComponent<Piece>() != null
                                   && prefab.GetComponent<ItemDrop>() == null;
            Pieces[hash] = known;
            return known;
        }
    }
}
