/*
 * Keeps each colony's mooring berths as one text of newline-ended records with seven
 * pipe-separated fields, read back by Of and cached per colony id until its revision changes.
 * Every editing method takes a new list from Of, changes it, encodes the whole list and hands it
 * to SetMooringsText. Boats are tied to a berth by their persistent ZDO reference. MoorHere drops
 * a boat's earlier berth and SetHome unassigns it, so each boat answers to at most one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

/// <summary>
/// Height is not stored: Point always sits on WorldChart.Water. Radius starts at
/// MooringRules.Radius, but Decode sets it from the text.
/// </summary>
internal sealed class Mooring
{
    internal string Id = string.Empty;
    internal string Name = string.Empty;
    internal float X, Z;
    internal float Heading;
    internal Vector3 Point => new Vector3(X, WorldChart.Water, Z);
    internal float Radius = MooringRules.Radius;
    internal string Boat = string.Empty; // persistent ZDO reference; empty while unassigned
}

// Server-owned collection, stored as one text on the kolony.
internal static class Moorings
{
    /// <summary>
    /// Empties the cache on world reset, so a list cached under a colony id cannot be served in a
    /// later world.
    /// </summary>
    static Moorings()
    {
        global::Jalnolor.Core.WorldScoped.OnReset(Memo.Clear);
    }
    // Decoding this on every sail tick, and every draw, is a string parse per frame for
    // nothing: the text only changes when a mooring does, which bumps a counter.
    static readonly Dictionary<ZDOID, (int Revision, List<Mooring> Parsed)> Memo
        = new Dictionary<ZDOID, (int, List<Mooring>)>();

    /// <summary>
    /// An invalid colony gets a fresh empty list, never cached. A hit is handed out as the cached
    /// list itself, which is why the editors below build a new list from it before adding or
    /// removing.
    /// </summary>
    internal static List<Mooring> Of(global::Jalnolor.Colonies.ColonyState kolony)
    {
        if (!kolony.IsValid) return new List<Mooring>();
        int revision = kolony.MooringsRevision;
        var id = kolony.KolonyId;
        if (Memo.TryGetValue(id, out var hit) && hit.Revision == revision) return hit.Parsed;
        var parsed = Decode(kolony.MooringsText);
        Memo[id] = (revision, parsed);
        return parsed;
    }
    internal static Mooring Find(global::Jalnolor.Colonies.ColonyState kolony, string id)
        => string.IsNullOrEmpty(id) ? null : Of(kolony).Find(m => m.Id == id);

    /// <summary>
    /// Reads the boat's reference with Get rather than Ensure, so a boat without one simply has no
    /// home.
    /// </summary>
    internal static Mooring HomeOf(global::Jalnolor.Colonies.ColonyState kolony, ZDO boat)
    {
        string reference = boat == null ? null : global::Jalnolor.Core.PersistentZdoReference.Get(boat);
        return string.IsNullOrEmpty(reference) ? null : Of(kolony).Find(m => m.Boat == reference);
    }

    /// <summary>
    /// Nearest berth by XZ distance no farther than reach; an exact tie goes to the later one in
    /// the list, and none in reach gives null.
    /// </summary>
    internal static Mooring Near(global::Jalnolor.Colonies.ColonyState kolony, UnityEngine.Vector3 at, float reach)
    {
        Mooring best = null;
        var bestReach = reach;
        foreach (var mooring in Of(kolony))
        {
            var distance = Utils.DistanceXZ(at, mooring.Point);
            if (distance > bestReach) continue;
            bestReach = distance;
            best = mooring;
        }
        return best;
    }

    /// <summary>
    /// A point counts as covered within a berth's radius plus 15 m, e.g. 27 m for the default 12 m
    /// radius.
    /// </summary>
    internal static bool Protects(global::Jalnolor.Colonies.ColonyState kolony, UnityEngine.Vector3 at)
    {
        foreach (var mooring in Of(kolony))
            if (MooringRules.Protects(Utils.DistanceXZ(at, mooring.Point), mooring.Radius))
                return true;
        return false;
    }
    // Moor the boat here, in place: her position and heading as they are.
    // She stays where she is and sails home from there.
    // One berth per boat - remooring her reassigns the one she had.
    internal static bool MoorHere(global::Jalnolor.Colonies.Settlement colony, ZDO boat, out string said)
    {
        if (boat == null) { said = "That boat is not here."; return false; }
        // A steered boat or one above 1 m/s is refused, since the berth takes her present position
        // and heading.
        if (HelmOrders.Steering(boat)) { said = "Not while she is sailing - stop her where she should tie up first."; return false; }
        var hull = global::Jalnolor.Core.Records.Instance(boat.m_uid);
        var rigidbody = hull != null ? hull.GetComponent<Rigidbody>() : null;
        if (rigidbody != null && rigidbody.linearVelocity.magnitude > 1f)
        {
            said = "She is still moving - bring her to rest first.";
            return false;
        }
        var kolony = colony.State;
        var list = new List<Mooring>(Of(kolony));
        // Ensure may have to give the boat a reference; when it cannot yet, nothing is changed.
        string token = global::Jalnolor.Core.PersistentZdoReference.Ensure(boat);
        if (string.IsNullOrEmpty(token)) { said = "She is not ready yet - try again in a moment."; return false; }
        list.RemoveAll(m => m.Boat == token); // one berth per boat
        var at = boat.GetPosition();
        float heading = boat.GetRotation().eulerAngles.y;
        string baseName = string.IsNullOrEmpty(colony.State.BaseLabel) ? "Mooring" : colony.State.BaseLabel;
        // Takes the first free number after the base label; with 'Mooring 1' and 'Mooring 3' taken
        // it names 'Mooring 2'.
        int number = 1;
        while (list.Exists(m => m.Name == $"{baseName} {number}")) number++;
        // Ids are the first eight hex digits of a new GUID; Radius keeps its default.
        var mooring = new Mooring
        {
            Id = System.Guid.NewGuid().ToString("N").Substring(0, 8),
            Name = $"{baseName} {number}",
            X = at.x, Z = at.z, Heading = heading, Boat = token,
        };
        list.Add(mooring);
        kolony.SetMooringsText(Encode(list));
        said = $"She moors at {mooring.Name} now - Sail home brings her here.";
        return true;
    }
    /// <summary>
    /// Unlike MoorHere there is no boat and no motion check, and Boat stays empty.
    /// </summary>
    internal static bool Place(global::Jalnolor.Colonies.Settlement colony, UnityEngine.Vector3 at, float heading, out string said)
    {
        var kolony = colony.State;
        var list = new List<Mooring>(Of(kolony));
        string baseName = string.IsNullOrEmpty(colony.State.BaseLabel) ? "Mooring" : colony.State.BaseLabel;
        int number = 1;
        while (list.Exists(m => m.Name == $"{baseName} {number}")) number++;
        var mooring = new Mooring
        {
            Id = System.Guid.NewGuid().ToString("N").Substring(0, 8),
            Name = $"{baseName} {number}",
            X = at.x, Z = at.z, Heading = heading,
        };
        list.Add(mooring);
        kolony.SetMooringsText(Encode(list));
        said = $"{mooring.Name} placed - any boat may berth there.";
        return true;
    }
    // Builder-side editing: the same zone, retargeted, renamed, or given a boat home.
    // Ownership is a boat's reference, so a rename or a reposition leaves her berth
    // answering to the same ship.
    internal static bool Rename(global::Jalnolor.Colonies.ColonyState kolony, string id, string name, out string said)
    {
        var list = new List<Mooring>(Of(kolony));
        var mooring = list.Find(x => x.Id == id);
        // Pipes and newlines are the separators of the stored text, so they become spaces; a name
        // that is empty after trimming is refused.
        var clean = (name ?? string.Empty).Replace('|', ' ').Replace('\n', ' ').Trim();
        if (mooring == null || clean.Length == 0) { said = "That mooring is gone."; return false; }
        mooring.Name = clean;
        kolony.SetMooringsText(Encode(list));
        said = "Renamed to " + clean + ".";
        return true;
    }
    internal static bool Move(global::Jalnolor.Colonies.ColonyState kolony, string id, float x, float z, float heading,
        out string said)
    {
        var list = new List<Mooring>(Of(kolony));
        var mooring = list.Find(one => one.Id == id);
        if (mooring == null) { said = "That mooring is gone."; return false; }
        mooring.X = x;
        mooring.Z = z;
        // Wraps the heading into 0 to 360, e.g. -90 becomes 270.
        mooring.Heading = UnityEngine.Mathf.Repeat(heading, 360f);
        kolony.SetMooringsText(Encode(list));
        said = mooring.Name + " moved.";
        return true;
    }
    /// <summary>
    /// An empty id only clears the boat's home; an id that no longer exists fails before anything
    /// is cleared.
    /// </summary>
    internal static bool SetHome(global::Jalnolor.Colonies.ColonyState kolony, ZDO boat, string id, out string said)
    {
        if (boat == null) { said = "She is not ready yet - try again in a moment."; return false; }
        var list = new List<Mooring>(Of(kolony));
        string uid = global::Jalnolor.Core.PersistentZdoReference.Ensure(boat);
        if (string.IsNullOrEmpty(uid)) { said = "She is not ready yet - try again in a moment."; return false; }
        var mooring = string.IsNullOrEmpty(id) ? null : list.Find(one => one.Id == id);
        if (!string.IsNullOrEmpty(id) && mooring == null) { said = "That mooring is gone."; return false; }
        foreach (var one in list)
            if (one.Boat == uid) one.Boat = string.Empty; // one home each
        if (mooring != null) mooring.Boat = uid;
        kolony.SetMooringsText(Encode(list));
        said = mooring != null ? "Her home is " + mooring.Name + " now." : "She has no home mooring now.";
        return true;
    }
    /// <summary>
    /// The text is written back even when nothing matched, and the result tells whether a berth
    /// went.
    /// </summary>
    internal static bool Remove(global::Jalnolor.Colonies.ColonyState kolony, string id, out string said)
    {
        var list = new List<Mooring>(Of(kolony));
        var count = list.RemoveAll(x => x.Id == id);
        kolony.SetMooringsText(Encode(list));
        said = count > 0 ? "Mooring removed." : "That mooring is gone.";
        return count > 0;
    }
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so Decode's split and parse read it in any
    /// locale; X and Z keep two decimals, heading and radius one. Boat and Id are written as they
    /// are.
    /// </summary>
    static string Encode(List<Mooring> list)
    {
        var sb = new StringBuilder();
        foreach (var m in list)
            sb.Append(m.Id).Append('|').Append(m.Name.Replace('|', ' '))
              .Append('|').Append(m.X.ToString("0.##", CultureInfo.InvariantCulture))
              .Append('|').Append(m.Z.ToString("0.##", CultureInfo.InvariantCulture))
              .Append('|').Append(m.Heading.ToString("0.#", CultureInfo.InvariantCulture))
              .Append('|').Append(m.Radius.ToString("0.#", CultureInfo.InvariantCulture))
              .Append('|').Append(m.Boat).Append('\n');
        return sb.ToString();
    }
    static List<Mooring> Decode(string text)
    {
        var list = new List<Mooring>();
        if (string.IsNullOrEmpty(text)) return list;
        foreach (var line in text.Split('\n'))
        {
            var parts = line.Split('|');
            // Each record ends in a newline, so the last split piece is empty and is dropped here
            // along with any line short of seven fields; extra fields are ignored.
            if (parts.Length < 7) continue;
            // One unreadable number drops the whole record rather than filling a default.
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) continue;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) continue;
            if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) continue;
            if (!float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)) continue;
            list.Add(new Mooring { Id = parts[0], Name = parts[1], X = x, Z = z, Heading = h, Radius = r, Boat = parts[6] });
        }
        return list;
    }
}
