using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

// Which prefabs ARE ships, and which loaded ship each colonist is standing in.
//
// The set is found from the scene's own prefabs rather than a list of names, so a ship a mod or
// a later Valheim version adds is handled like everything else. It is built lazily on the
// first read: it needs ZNetScene, and this type is constructed before one exists.
internal static class Boats
{
    // World-scoped: forgotten on reset and walked afresh from the scene, together with the
    // collected ships.
    private static HashSet<int> _ships;
    private static readonly List<string> Names = new();
    private static readonly List<Ship> Loaded = new();

    // The draft a ship remembers on her own ZDO.
    internal static readonly int DraftKey;

    /// <summary>
    /// Reading the names forces the lazy scan first; before ZNetScene exists the list stays empty.
    /// </summary>
    internal static IReadOnlyList<string> PrefabNames { get { IsShip(0); return Names; } }

    static Boats()
    {
        // A stable hash is used so every peer agrees on the ZDO key.
        DraftKey = StringExtensionMethods.GetStableHashCode("jalnolor.ship.draft");
        // The set, its names and the loaded ships are all cleared together, so the next read
        // rescans the new world's scene.
        WorldScoped.OnReset(() => { _ships = null; Names.Clear(); Loaded.Clear(); });
    }

    // Every ship currently awake, compacted as it is walked.
    internal static IEnumerable<Ship> All()
    {
        // Walked backwards so RemoveAt on a destroyed ship does not skip the next entry.
        for (int i = Loaded.Count - 1; i >= 0; i--)
        {
            // A destroyed Unity object compares equal to null here and is dropped.
            if (Loaded[i] == null) { Loaded.RemoveAt(i); continue; }
            yield return Loaded[i];
        }
    }

    // Called by Ship.Awake's postfix. Also hands the ship to SeaWar.
    internal static void Woke(Ship ship)
    {
        if (ship == null) return;
        Loaded.Add(ship);
        SeaWar.Woke(ship);
    }

    // The loaded ship a colonist is aboard, or none. Checked by her id.
    internal static Ship Carrying(long playerId)
    {
        for (int i = Loaded.Count - 1; i >= 0; i--)
        {
            Ship ship = Loaded[i];
            // Destroyed ships are pruned here as well, so this walk also compacts the list.
            if (ship == null) { Loaded.RemoveAt(i); continue; }
            if (ship.IsPlayerInBoat(playerId)) return ship;
        }
        return null;
    }

    // What a ship's hull is, measured from her prefab's float collider and the draft her ZDO
    // carries, so it works for a ship that is not loaded. A karve when nothing is known.
    internal static Hull HullOf(ZDO ship)
    {
        if (ship == null || ZNetScene.instance == null) return HullRules.Karve;
        GameObject prefab = ZNetScene.instance.GetPrefab(ship.GetPrefab());
        Ship definition = prefab != null ? prefab.GetComponent<Ship>() : null;
        if (definition == null || definition.m_floatCollider == null) return HullRules.Karve;
        // The collider's local size times its world scale, so a scaled prefab measures its true
        // footprint.
        Vector3 size = Vector3.Scale(definition.m_floatCollider.size, definition.m_floatCollider.transform.lossyScale);
        // A ZDO with no draft stored passes zero.
        return HullRules.Of(size.x, size.z, ship.GetFloat(DraftKey, 0f));
    }

    internal static bool IsShip(string prefab) => !string.IsNullOrEmpty(prefab) && IsShip(StringExtensionMethods.GetStableHashCode(prefab));

    internal static bool IsShip(int prefab)
    {
        if (_ships == null)
        {
            // Without a scene nothing is cached and the answer is false, so a later call scans
            // again.
            if (ZNetScene.instance == null) return false;
            _ships = new HashSet<int>();
            Names.Clear();
            foreach (GameObject candidate in ZNetScene.instance.m_prefabs)
            {
                if (candidate == null || candidate.GetComponent<Ship>() == null) continue;
                // Hashed the same way IsShip(string) hashes, so both overloads match the same set.
                _ships.Add(StringExtensionMethods.GetStableHashCode(candidate.name));
                Names.Add(candidate.name);
            }
        }
        return _ships.Contains(prefab);
    }
}
