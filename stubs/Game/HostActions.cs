// Plain stand-in for the host's hands in the world (the example's and the tests' actions), written for
// the host: going somewhere, looking at something and using it, building a piece through the game's own
// placing, taking items, and reading back what stands in the world and what its ZDO holds.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>The ground at x, z.</summary>
    public static Vector3 Ground(float x, float z)
    {
        var at = new Vector3(x, 0f, z);
        if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    /// <summary>The player is there, and the world around them loads.</summary>
    public static void Goto(Player player, float x, float z)
    {
        player.TeleportTo(Ground(x, z), player.transform.rotation, true);
        PlayerLoop.Frame();
    }

    /// <summary>The player turns to the point; the crosshair rests on the nearest object within 2 m of it, or on nothing.</summary>
    public static GameObject Look(Player player, float x, float z)
    {
        var at = Ground(x, z);
        var seen = Objects().Where(o => o != player.gameObject && Utils.DistanceXZ(o.transform.position, at) <= 2f)
            .OrderBy(o => Utils.DistanceXZ(o.transform.position, at)).FirstOrDefault();
        var way = at - player.transform.position;
        way.y = 0f;
        if (way.sqrMagnitude > 0.0001f)
        {
            player.transform.rotation = Quaternion.LookRotation(way);
            player.SetLookDir(way.normalized);
        }
        player.SetHoverObject(seen);
        return seen;
    }

    /// <summary>The player uses what the crosshair rests on; false when that is nothing usable.</summary>
    public static bool Use(Player player)
    {
        var hover = player.GetHoverObject();
        var usable = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        return usable != null && usable.Interact(player, false, false);
    }

    /// <summary>The player builds the piece (a prefab's name) at x, z: the placement ghost stands there, then the game's TryPlacePiece.</summary>
    public static bool Place(Player player, string piece, float x, float z)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece) : null;
        var built = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (built == null) return false;
        player.SetPlacementGhost(Ground(x, z), Quaternion.identity);
        return player.TryPlacePiece(built);
    }

    /// <summary>Items of the prefab into the player's inventory; false when the name is unknown or nothing fits.</summary>
    public static bool Give(Player player, string item, int count) =>
        player.GetInventory().AddItem(item, count, 1, 0, 0L, string.Empty) != null;

    /// <summary>The live objects of the world (those tied to a ZDO), of one prefab or all.</summary>
    public static List<GameObject> Objects(string prefab = null) =>
        Object.FindObjectsOfType<ZNetView>().Where(v => v.IsValid() && (prefab == null || v.GetPrefabName() == prefab))
            .Select(v => v.gameObject).ToList();

    /// <summary>The prefab name and position of each live object, one a line.</summary>
    public static List<string> Describe(string prefab = null) =>
        Objects(prefab).Select(o => o.GetComponent<ZNetView>().GetPrefabName() + " " + Spell(o.transform.position)).ToList();

    /// <summary>The keyed values of the ZDO of the object nearest the point, each under its key's name where it is known.</summary>
    public static List<string> ZdoValues(float x, float z)
    {
        var at = Ground(x, z);
        var nearest = Objects().OrderBy(o => Utils.DistanceXZ(o.transform.position, at)).FirstOrDefault();
        if (nearest == null) return new List<string>();
        var zdo = nearest.GetComponent<ZNetView>().GetZDO();
        var lines = new List<string> { nearest.GetComponent<ZNetView>().GetPrefabName() + " " + zdo.m_uid + " " + Spell(zdo.GetPosition()) };
        foreach (var pair in zdo.Values)
        {
            string key = StringExtensionMethods.Hashed.TryGetValue(pair.Key, out var name) ? name : pair.Key.ToString(CultureInfo.InvariantCulture);
            string value = pair.Value is byte[] bytes ? bytes.Length + " bytes" : System.Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            lines.Add("  " + key + " = " + value);
        }
        return lines;
    }

    private static string Spell(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
}
