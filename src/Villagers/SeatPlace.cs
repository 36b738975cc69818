/*
 * Names one sitting place as a seat piece's record id plus the index of a place on it, with value
 * equality so it can key dictionaries and be compared with ==.
 */
using System;

namespace Jalnolor.Villagers
{
    // One place to sit: the seat piece and which of its places.
    internal readonly struct SeatPlace : IEquatable<SeatPlace>
    {
        internal SeatPlace(ZDOID piece, int index)
        {
            Piece = piece;
            Index = index;
        }

        internal ZDOID Piece { get; }

        internal int Index { get; }

        internal static SeatPlace None => new SeatPlace(ZDOID.None, 0);

        /// <summary>
        /// Only the piece is checked, so any index paired with a none piece reads as none.
        /// </summary>
        internal bool IsNone() => Piece.IsNone();

        public bool Equals(SeatPlace other) => Piece == other.Piece && Index == other.Index;

        public override bool Equals(object obj) => obj is SeatPlace other && Equals(other);

        /// <summary>
        /// Places on the same piece hash one apart per index, so places 0 and 1 differ by 1.
        /// </summary>
        public override int GetHashCode() => Piece.GetHashCode() * 31 + Index;

        public static bool operator ==(SeatPlace a, SeatPlace b) => a.Equals(b);

        public static bool operator !=(SeatPlace a, SeatPlace b) => !a.Equals(b);

        public override string ToString() => $"{Piece}#{Index}";
    }
}
