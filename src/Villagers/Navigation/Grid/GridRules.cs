using System;

namespace Jalnolor.Villagers.Navigation.Grid
{
    /// <summary>
    /// The floor grid's arithmetic: cells, their keys, and what a step across them costs. Every
    /// input is a primitive.
    /// </summary>
    internal static class GridRules
    {
        /// <summary>The side of one cell.</summary>
        internal const float CellMeters = 0.5f;

        /// <summary>What a metre of climb or drop adds to a step, in metres walked.</summary>
        internal const float ClimbCost = 2f;

        /// <summary>What a step onto a cell beside a wall adds, in metres walked.</summary>
        internal const float WallCost = 1f;

        /// <summary>Cells are kept positive in a key: 2^27 cells either side is far past the world's edge.</summary>
        private const int Offset = 1 << 27;

        /// <summary>The cell a coordinate falls in; -0.2 is cell -1, 0.2 is cell 0.</summary>
        internal static int CellOf(float coordinate) => (int)Math.Floor(coordinate / CellMeters);

        internal static float CentreOf(int cell) => (cell + 0.5f) * CellMeters;

        /// <summary>One number for a cell and a level in it: 28 bits each across, 8 for the level.</summary>
        internal static long Key(int x, int z, int level)
            => (long)((ulong)(uint)(x + Offset) << 36 | (ulong)(uint)(z + Offset) << 8 | (uint)(level & 0xFF));

        internal static void Unkey(long key, out int x, out int z, out int level)
        {
            ulong bits = (ulong)key;
            x = (int)(bits >> 36) - Offset;
            z = (int)((bits >> 8) & 0xFFFFFFF) - Offset;
            level = (int)(bits & 0xFF);
        }

        /// <summary>
        /// The least a walk of that many cells across can cost: straight steps and diagonals, so
        /// 3 across and 4 down is 3 diagonals and one straight step.
        /// </summary>
        internal static float Estimate(int dx, int dz)
        {
            int a = Math.Abs(dx), b = Math.Abs(dz);
            int most = Math.Max(a, b), least = Math.Min(a, b);
            return (most - least + least * 1.4142135f) * CellMeters;
        }

        /// <summary>One step: its length, its climb or drop, and a wall beside it.</summary>
        internal static float StepCost(bool diagonal, float rise, bool flagged)
            => (diagonal ? 1.4142135f : 1f) * CellMeters + Math.Abs(rise) * ClimbCost + (flagged ? WallCost : 0f);
    }
}
