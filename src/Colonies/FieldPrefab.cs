using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The field stake's one rule about the ground: it stands only in hoed earth.
    /// </summary>
    internal static class FieldPrefab
    {
        /// <summary>Whether the ground at the point is cultivated; ground not loaded is not.</summary>
        internal static bool GroundOk(Vector3 point)
        {
            Heightmap map = Heightmap.FindHeightmap(point);
            return map != null && map.IsCultivated(point);
        }
    }
}
