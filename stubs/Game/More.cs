// Plain stand-in for game members the plug-in calls beyond the rest of the stand-in (animation
// values, max health, food regen, plant and piece settings, the picked flag, the terrain record),
// written from its calls.
using System.Collections.Generic;
using UnityEngine;

public partial class Attack
{
    public string m_attackAnimation = string.Empty;
}

public partial class ZSyncAnimation
{
    /// <summary>The animation values last set, for the host to read.</summary>
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void SetInt(string name, int value) => m_values[name] = value;
    public void SetBool(string name, bool value) => m_values[name] = value;
}

public partial class Bed
{
    public Transform m_spawnPoint;
}

public partial class Character
{
    public void SetMaxHealth(float health) => m_health = health;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_foodRegen;
        }
    }
}

public partial class Plant
{
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public float m_growRadius = 1f;
}

public partial class Piece
{
    public CraftingStation m_craftingStation;
}

public static partial class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public partial class TerrainComp
{
    private static readonly List<TerrainComp> Instances = new List<TerrainComp>();

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    /// <summary>The record of ground changes of the zone that holds the point; none until the host lays one.</summary>
    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        return Instances.Find(t => t != null && ZoneSystem.GetZone(t.transform.position) == zone);
    }
}

public partial class CraftingStation
{
    public bool m_craftRequireRoof;
    public bool m_showBasicRecipies;
    public float m_inUseTime;

    /// <summary>The station's level: one, and one more for each extension that stands by it.</summary>
    public int GetLevel()
    {
        int level = 1;
        foreach (var extension in StationExtension.Instances)
            if (extension != null && extension.m_craftingStation != null
                && extension.m_craftingStation.m_name == m_name
                && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance) level++;
        return level;
    }

    /// <summary>Marks the station as being used now.</summary>
    public void PokeInUse() => m_inUseTime = Time.time;
}

/// <summary>A piece that raises the level of the station of its kind that it stands by.</summary>
public partial class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> Instances = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
}

public partial class Piece
{
    public partial class Requirement
    {
        public int m_amountPerLevel;
    }
}

public partial class ObjectDB
{
    public List<Recipe> m_recipes = new List<Recipe>();
}

public partial class Player
{
    /// <summary>The recipes this player has learnt, by the item's name.</summary>
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
}

public partial class ItemDrop
{
    public void SetStack(int stack) => m_itemData.m_stack = stack;
}
