using System;
using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What a field actually is on ground that is not level — the hoed cells the plants can
    /// really go in, and the circle that covers them.
    ///
    /// Kept off the game and the world so it can be tested on its own.
    /// </summary>
    internal static class FieldShape
    {
        // The most cells one fill gathers.
        internal const int MostCells = 4096;

        /// <summary>
        /// The centre of the cells and how far they reach from it. False when there are no cells.
        /// </summary>
        internal static bool Fit(IReadOnlyList<(float x, float z)> cells, out float x, out float z, out float radius)
        {
            // On a false return the outs are all zero.
            radius = z = x = 0f;
            if (cells == null || cells.Count == 0)
            {
                return false;
            }

            // The centre is the average of the cells.
            double sumX = 0.0;
            // Summed in double to keep precision across up to MostCells cells.
            double sumZ = 0.0;
            foreach ((float cellX, float cellZ) in cells)
            {
                sumX += cellX;
                sumZ += cellZ;
            }

            x = (float)(sumX / cells.Count);
            z = (float)(sumZ / cells.Count);

            // Cells at (0,0) and (2,0) give a centre of (1,0) and a reach of 1, so 1.5 before
            // clamping.
            float reach = 0f;
            foreach ((float cellX, float cellZ) in cells)
            {
                float dx = cellX - x;
                float dz = cellZ - z;
                float distance = (float)Math.Sqrt((dx * dx) + (dz * dz));
                if (distance > reach)
                {
                    reach = distance;
                }
            }

            // Half a cell past the farthest centre, so the farthest cell is covered too.
            radius = WorkAreaRules.ClampRadius(WorkAreaKind.Field, reach + 0.5f);
            return true;
        }

        /// <summary>
        /// The hoed cells reachable from the start, one metre apart, stepping in the four
        /// directions. Empty when the start itself is not hoed.
        /// </summary>
        internal static List<(float x, float z)> Fill(
            (float x, float z) start,
            Func<float, float, bool> hoed)
        {
            List<(float x, float z)> cells = new();
            // A null test gives no cells too.
            if (hoed == null || !hoed(start.x, start.z))
            {
                return cells;
            }

            // No further than this from the start on either axis.
            const float reach = 32f;
            // Offsets are whole metres from the start. seen holds every offset already tested, so
            // each is passed to hoed once.
            HashSet<(int, int)> seen = new() { (0, 0) };
            Queue<(int, int)> pending = new();
            pending.Enqueue((0, 0));

            // Checked before each cell is added, so the result never exceeds MostCells.
            while (pending.Count > 0 && cells.Count < MostCells)
            {
                (int x, int z) = pending.Dequeue();
                cells.Add((start.x + x, start.z + z));
                foreach ((int dx, int dz) in Steps)
                {
                    int neighbourX = x + dx;
                    int neighbourZ = z + dz;
                    // The int offsets stay within −32 to 32 on each axis.
                    if (Math.Abs(neighbourX) > reach || Math.Abs(neighbourZ) > reach ||
                        !seen.Add((neighbourX, neighbourZ)))
                    {
                        continue;
                    }

                    if (hoed(start.x + neighbourX, start.z + neighbourZ))
                    {
                        pending.Enqueue((neighbourX, neighbourZ));
                    }
                }
            }

            return cells;
        }

        private static readonly (int dx, int dz)[] Steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    }
}
