using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// One place on a deposit a blow can land, with the piece's collider when
    /// the deposit has pieces.
    /// </summary>
    internal readonly struct MineArea
    {
        /// <summary>
        /// Part is null for a deposit without pieces. For a deposit with pieces, Index is the
        /// piece's position in its collider list.
        /// </summary>
        internal MineArea(int index, Vector3 at, Collider part = null)
        {
            Index = index;
            At = at;
            Part = part;
        }

        internal int Index { get; }

        internal Vector3 At { get; }

        internal Collider Part { get; }
    }
}
