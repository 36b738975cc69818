using System;
using Jalnolor.Jobs.Lines;

namespace Jalnolor.Jobs.Farm
{
    /// <summary>The arithmetic of a plot - a pure function all the way through.</summary>
    internal static class FarmRules
    {
        /// <summary>Seed count below which the seed plant is sown first.</summary>
        internal const int SeedReserve = 10;

        /// <summary>How long a ground that would not take is left.</summary>
        internal const float BadSeconds = 600f;

        /// <summary>Breaks at one cell before it is held back.</summary>
        internal const int BreakTries = 3;

        /// <summary>Square pitch from the cell spacing - square style only.</summary>
        internal static float Pitch(float spacing) => Math.Max(0.25f, spacing) * 1.08f;

        /// <summary>Cells across - an odd count.</summary>
        internal static int Width(float radius, float pitch) => 2 * Reach(radius, pitch) + 1;

        /// <summary>Square cells in reach of a radius, from the centre out.</summary>
        private static int Reach(float radius, float pitch) =>
            pitch <= 0f ? 0 : (int)Math.Floor(radius / pitch);

        /// <summary>Cells the square covers.</summary>
        internal static int Indices(float radius, float pitch)
        {
            // For radius 5 and pitch 1.08, reach is floor(4.63) = 4, so width is 9 and there are
            // 81 cells.
            var width = Width(radius, pitch);
            return width * width;
        }

        /// <summary>Offset of a square cell from the centre; false when it is out of range or outside the radius.</summary>
        internal static bool Square(int index, float radius, float pitch, out float x, out float z)
        {
            x = z = 0f;
            var reach = Reach(radius, pitch);
            var width = 2 * reach + 1;
            if (index < 0 || index >= width * width)
            {
                return false;
            }

            // Indices are row-major from the corner. With width 9, index 40 is the centre (0, 0),
            // and index 0 is (-4.32, -4.32), about 6.1 m out, so it is rejected for radius 5.
            var column = index % width - reach;
            var row = index / width - reach;
            x = column * pitch;
            z = row * pitch;
            // x and z are set even when the cell falls outside the radius.
            return x * x + z * z <= radius * radius;
        }

        /// <summary>The square cell nearest an offset from the centre, or -1 when none.</summary>
        internal static int IndexAt(float x, float z, float radius, float pitch)
        {
            var reach = Reach(radius, pitch);
            var width = 2 * reach + 1;
            if (pitch <= 0f)
            {
                return -1;
            }

            // Math.Round defaults to rounding halves to even. The radius is not checked here, so
            // this may name a corner cell that Square rejects.
            var column = (int)Math.Round(x / pitch) + reach;
            var row = (int)Math.Round(z / pitch) + reach;
            if (column < 0 || row < 0 || column >= width || row >= width)
            {
                return -1;
            }

            return row * width + column;
        }

        /// <summary>Whether a square beats the best so far: ready first, then nearer.</summary>
        internal static bool BetterSquare(bool ready, float distance, bool bestReady, float best) =>
            ready != bestReady ? ready : distance < best;

        /// <summary>Whether a ground marked bad is still left alone.</summary>
        internal static bool StillBad(float markedAt, float now) => now - markedAt < BadSeconds;

        /// <summary>Whether the seed plant is sown before the crop.</summary>
        internal static bool SeedFirst(int seedHeld, int reserve, bool seedPlantCanBeSown) =>
            seedHeld < reserve && seedPlantCanBeSown;

        /// <summary>Why a crop can or cannot be grown now.</summary>
        internal static LineVerdict Verdict(CropFacts facts, string seedName, string biomes)
        {
            // The first failing check decides the reason. A crop at its limit reports Enough even
            // when there is no field, and unbroken ground is reported before full fields.
            if (!facts.Plant)
            {
                return new LineVerdict(LineState.Nowhere, LineWhy.NoSource, null);
            }

            if (!facts.UnderLimit)
            {
                return new LineVerdict(LineState.Enough, LineWhy.None, null);
            }

            if (!facts.FieldTakes)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoField, null);
            }

            if (!facts.FieldGrows)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.WrongBiome, biomes);
            }

            if (!facts.Seed)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoSeed, seedName);
            }

            if (facts.OnlyUnbroken)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.GroundUnbroken, null);
            }

            if (!facts.Room)
            {
                return new LineVerdict(LineState.Waiting, LineWhy.FieldsFull, null);
            }

            return LineVerdict.Go;
        }
    }
}
