using System;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>Conta de tiles: em qual o centro cai e em quais a caixa cabe.</summary>
    internal static class TileRules
    {
        /// <summary>
        /// The half-size shift puts tile 0 centred on the origin: with size 4, coords from -2 up to
        /// but not including 2 give 0, and 2 gives 1.
        /// </summary>
        internal static int Index(float coord, float size) =>
            (int)Math.Floor((coord + size / 2f) / size);

        /// <summary>
        /// The bounds may come in either order; lo and hi are always sorted, and both tiles are
        /// inclusive.
        /// </summary>
        internal static void Span(float min, float max, float size, out int lo, out int hi)
        {
            lo = Index(Math.Min(min, max), size);
            hi = Index(Math.Max(min, max), size);
        }
    }
}
