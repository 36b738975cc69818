// Plain stand-in for the game's painted ground (Heightmap.IsCultivated, TerrainOp), written from
// the plug-in's calls: a cultivator's piece paints a patch of hoed earth where it is placed.
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap
{
    private static readonly List<(Vector3 at, float radius)> Cultivated = new List<(Vector3, float)>();

    /// <summary>Paints hoed earth in a circle.</summary>
    public static void PaintCultivated(Vector3 at, float radius) => Cultivated.Add((at, radius));

    public bool IsCultivated(Vector3 worldPos)
    {
        foreach (var (at, radius) in Cultivated)
            if (Utils.DistanceXZ(at, worldPos) <= radius) return true;
        return false;
    }
}

/// <summary>A terrain change laid by a piece (the cultivator's): it is applied, then goes.</summary>
public partial class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    public partial class Settings
    {
        public bool m_paintCultivate;
        public float m_paintRadius = 2f;
    }

    private void Awake()
    {
        if (m_settings.m_paintCultivate) Heightmap.PaintCultivated(transform.position, m_settings.m_paintRadius);
        Destroy(gameObject);
    }
}
