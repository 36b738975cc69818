using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation.Grid
{
    /// <summary>
    /// The floors over an area, a column of cells at a time: each column lists the floors a body
    /// can stand on there, lowest first, with its height and flags. Columns are sampled the first
    /// time a search asks for them, so a search pays only for the ground it looks at.
    /// </summary>
    internal sealed class GridMap
    {
        /// <summary>A floor on a piece, not on the ground itself.</summary>
        internal const byte Built = 1;

        /// <summary>A wall stands beside the floor; a step onto it costs more.</summary>
        internal const byte NearWall = 2;

        /// <summary>Water deeper than a body wades covers the floor.</summary>
        internal const byte Wet = 4;

        /// <summary>The most a step climbs.</summary>
        private const float MostRise = 0.6f;

        /// <summary>The most a step drops.</summary>
        private const float MostDrop = 1.0f;

        /// <summary>A start or end this far above or below a floor is still on it.</summary>
        private const float SameFloorMeters = 1.2f;

        /// <summary>How far above the area's top the columns are sampled from.</summary>
        private const float SampleAbove = 6f;

        private const int MostFloors = 8;

        private sealed class Column
        {
            internal readonly List<float> Y = new List<float>();
            internal readonly List<byte> Flags = new List<byte>();
        }

        private readonly Bounds _area;
        private readonly float _wade;
        private readonly Dictionary<long, Column> _columns = new Dictionary<long, Column>();
        private readonly RaycastHit[] _hits = new RaycastHit[16];

        /// <summary>A grid over <paramref name="area"/>: nothing outside it is floor.</summary>
        internal GridMap(Bounds area, float wade)
        {
            _area = area;
            _wade = wade;
        }

        /// <summary>How many columns have been sampled.</summary>
        internal int Sampled => _columns.Count;

        /// <summary>
        /// The floor nearest <paramref name="y"/> within <paramref name="within"/> cells of the
        /// cell given, and the cell it is in; -1 when there is none there.
        /// </summary>
        internal int NearestAround(int cx, int cz, float y, int within, out int bx, out int bz)
        {
            bx = cx;
            bz = cz;
            int found = -1;
            float best = float.MaxValue;
            for (int dx = -within; dx <= within; dx++)
            {
                for (int dz = -within; dz <= within; dz++)
                {
                    Column column = At(cx + dx, cz + dz);
                    for (int level = 0; level < column.Y.Count; level++)
                    {
                        float rise = Mathf.Abs(column.Y[level] - y);
                        if (rise > SameFloorMeters) continue;
                        // Nearness across counts before nearness in height.
                        float score = dx * dx + dz * dz + rise;
                        if (score >= best) continue;
                        best = score;
                        found = level;
                        bx = cx + dx;
                        bz = cz + dz;
                    }
                }
            }
            return found;
        }

        internal float Y(int x, int z, int level)
        {
            Column column = At(x, z);
            return level >= 0 && level < column.Y.Count ? column.Y[level] : float.NaN;
        }

        internal byte Flags(int x, int z, int level)
        {
            Column column = At(x, z);
            return level >= 0 && level < column.Flags.Count ? column.Flags[level] : (byte)0;
        }

        /// <summary>
        /// The floor of the cell a step from height <paramref name="fromY"/> lands on: the one
        /// nearest in height within a climb or a drop; -1 when none can be stepped onto. Water is
        /// stepped into only from water.
        /// </summary>
        internal int StepTo(int x, int z, float fromY, byte fromFlags, bool diagonal)
        {
            Column column = At(x, z);
            // A diagonal covers more ground, and may climb that much more.
            float rise = diagonal ? MostRise * 1.4142135f : MostRise;
            int found = -1;
            float best = float.MaxValue;
            for (int level = 0; level < column.Y.Count; level++)
            {
                float step = column.Y[level] - fromY;
                if (step > rise || step < -MostDrop) continue;
                if ((column.Flags[level] & Wet) != 0 && (fromFlags & Wet) == 0) continue;
                float gap = Mathf.Abs(step);
                if (gap >= best) continue;
                best = gap;
                found = level;
            }
            return found;
        }

        /// <summary>Whether every cell around this floor can be stepped onto from it: it is not on an edge.</summary>
        internal bool Interior(int x, int z, int level)
        {
            float y = Y(x, z, level);
            if (float.IsNaN(y)) return false;
            byte flags = Flags(x, z, level);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    if (StepTo(x + dx, z + dz, y, flags, dx != 0 && dz != 0) < 0) return false;
                }
            }
            return true;
        }

        private Column At(int x, int z)
        {
            long key = GridRules.Key(x, z, 0);
            if (_columns.TryGetValue(key, out Column column)) return column;
            column = Sample(x, z);
            _columns[key] = column;
            return column;
        }

        /// <summary>
        /// Every floor in the column with a body's height of room above it, found by one ray down
        /// through the whole area.
        /// </summary>
        private Column Sample(int x, int z)
        {
            Column column = new Column();
            float cx = GridRules.CentreOf(x), cz = GridRules.CentreOf(z);
            if (cx < _area.min.x || cx > _area.max.x || cz < _area.min.z || cz > _area.max.z) return column;

            float top = _area.max.y + SampleAbove;
            float reach = top - _area.min.y + SampleAbove;
            int count = Physics.RaycastNonAlloc(new Vector3(cx, top, cz), Vector3.down, _hits, reach, GroundMasks.Stand, QueryTriggerInteraction.Ignore);
            List<float> floors = new List<float>();
            List<byte> flags = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                // Only faces turned up are floors; the underside of a roof is not.
                if (hit.normal.y <= 0.5f) continue;
                Vector3 at = hit.point;
                // Room for a body: nothing solid from a step above the floor to a head above it, a
                // wall the ray would start inside among it.
                if (Physics.Raycast(at + Vector3.up * 0.3f, Vector3.up, VillagerNav.Height - 0.3f, GroundMasks.Body, QueryTriggerInteraction.Ignore)
                    || Physics.CheckSphere(at + Vector3.up * (VillagerNav.Height * 0.5f), 0.2f, GroundMasks.Body, QueryTriggerInteraction.Ignore)) continue;
                byte flag = 0;
                if (hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null) flag |= Built;
                if (Physics.CheckSphere(at + Vector3.up * 1f, GridRules.CellMeters, GroundMasks.Wall, QueryTriggerInteraction.Ignore)) flag |= NearWall;
                if (Hazards.WaterDepth(at, at.y) > _wade) flag |= Wet;
                floors.Add(at.y);
                flags.Add(flag);
            }

            // Lowest first, and two hits of one floor kept once.
            while (floors.Count > 0 && column.Y.Count < MostFloors)
            {
                int lowest = 0;
                for (int i = 1; i < floors.Count; i++) if (floors[i] < floors[lowest]) lowest = i;
                if (column.Y.Count == 0 || floors[lowest] - column.Y[column.Y.Count - 1] > 0.1f)
                {
                    column.Y.Add(floors[lowest]);
                    column.Flags.Add(flags[lowest]);
                }
                floors.RemoveAt(lowest);
                flags.RemoveAt(lowest);
            }
            return column;
        }
    }
}
