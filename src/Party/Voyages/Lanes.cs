using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

/// <summary>A named course that ships prefer, drawn by a member as a chain of clicked points.</summary>
internal sealed class Lane
{
    internal string Id = string.Empty;
    internal string Name = string.Empty;
    internal long Author;                 // the member who drew it
    internal readonly List<(float x, float z)> Points = new();
    internal double LastAt;               // when the last point was marked - what tells a new lane from a long pause
    internal bool Open;                   // still being marked: the last point can be taken away and the rest followed

    internal float Length
    {
        get
        {
            float total = 0f;
            for (int i = 1; i < Points.Count; i++)
            {
                float dx = Points[i].x - Points[i - 1].x, dz = Points[i].z - Points[i - 1].z;
                total += Mathf.Sqrt(dx * dx + dz * dz);
            }
            return total;
        }
    }
}

/// <summary>
/// The lanes of a colony, stored like the quay list it stands beside: one text key of
/// <c>id|name|author|lastAt|open|x,z;x,z;...</c> records, one per line, here as floats.
/// </summary>
internal static class Lanes
{
    /// <summary>
    /// Keyed by colony and revision. The cached list is shared between callers, so every edit below
    /// works on a Copy and never on it.
    /// </summary>
    private static readonly Dictionary<ZDOID, (int rev, List<Lane> val)> Memo = new();

    /// <summary>
    /// Cleared on a world reset, so a colony id never brings back lanes from another world.
    /// </summary>
    static Lanes() => WorldScoped.OnReset(Memo.Clear);

    /// <summary>The full list, decoded once per revision - the lane is clicked and drawn from every frame.</summary>
    internal static List<Lane> Of(ColonyState kolony)
    {
        if (!kolony.IsValid) return new List<Lane>();

        int rev = kolony.LanesRevision;
        ZDOID key = kolony.KolonyId;
        if (Memo.TryGetValue(key, out var hit) && hit.rev == rev) return hit.val;

        var decoded = Decode(kolony.LanesText);
        Memo[key] = (rev, decoded);
        return decoded;
    }

    internal static Lane Find(ColonyState kolony, string id)
        => string.IsNullOrEmpty(id) ? null : Of(kolony).Find(l => l.Id == id);

    /// <summary>
    /// Marking: the next click begins a lane or carries on the one its maker has left open.
    /// <para/>
    /// Carries on only where the new point is close to the last one AND comes soon after it
    /// (<see cref="LaneRules.Links"/>); otherwise the open lane is closed and a new one begun.
    /// <para/>
    /// And carries on only the lane the same member is marking: another member's click begins
    /// or carries on a lane of his own.
    /// </summary>
    internal static bool Mark(ColonyState kolony, long player, Vector3 at, out string said)
    {
        var list = Copy(Of(kolony));
        double now = WorldClock.Now;
        var current = Drawing(list, player);

        if (current != null)
        {
            var last = current.Points[current.Points.Count - 1];
            // The gap is measured in the horizontal plane only, the same as the stored points.
            float gap = Mathf.Sqrt((at.x - last.Item1) * (at.x - last.Item1) + (at.z - last.Item2) * (at.z - last.Item2));
            // A link is refused when the lane is closed, when the click is more than 120 m away,
            // or when more than 180 s have passed. Both limits are inclusive.
            if (!LaneRules.Links(current.Open, gap, now - current.LastAt)) current.Open = false;
        }

        // Looked up again because closing the newest lane can bring up an older lane the same
        // member still has open.
        current = Drawing(list, player);
        if (current == null)
        {
            int number = 1;
            while (list.Exists(l => l.Name == $"Lane {number}")) number++;
            current = new Lane { Id = Guid.NewGuid().ToString("N").Substring(0, 8), Name = $"Lane {number}", Author = player, Open = true };
            list.Add(current);
        }
        current.Points.Add((at.x, at.z));
        current.LastAt = now;
        kolony.SetLanesText(Encode(list));

        said = current.Points.Count == 1
            ? $"{current.Name} begun - mark the way on (each mark within {LaneRules.LinkMeters:0} m)."
            : $"{current.Name}: mark {current.Points.Count}, {current.Length:0} m.";
        Log.Info($"[sail-diag] lane {current.Name} mark {current.Points.Count} at ({at.x:0},{at.z:0}) by player {player}");
        return true;
    }

    /// <summary>Takes the last, wrongly-placed, leg away - the next click then follows from the one before it.</summary>
    internal static bool Unmark(ColonyState kolony, long player, out string said)
    {
        var list = Copy(Of(kolony));

        var current = Drawing(list, player);
        // With nothing open, the member's most recently marked lane is used, even a closed one.
        if (current is null)                       // nothing open - take back the last thing of theirs closed
        {
            foreach (var l in list)
                if (l.Author == player && (current is null || l.LastAt > current.LastAt)) current = l;
        }

        if (current is null || current.Points.Count == 0)
        {
            said = "No mark of yours to take back.";
            return false;
        }

        current.Points.RemoveAt(current.Points.Count - 1);
        // Only a lane with no points left is removed here; the decoder would drop it anyway.
        if (current.Points.Count == 0) list.Remove(current);
        kolony.SetLanesText(Encode(list));
        said = current.Points.Count == 0 ? $"{current.Name} removed." : $"{current.Name}: back to {current.Points.Count} marks.";
        return true;
    }

    /// <summary>
    /// Moves one of the lane's EXISTING waypoints to a new spot. A lane or mark that is no
    /// longer there is refused.
    /// </summary>
    internal static bool MoveMark(ColonyState kolony, string id, int index, float x, float z, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = list.Find(l => l.Id == id);
        if (lane is null || index < 0 || index >= lane.Points.Count)
        {
            said = "That mark is gone.";
            return false;
        }
        lane.Points[index] = (x, z);
        kolony.SetLanesText(Encode(list));
        said = $"{lane.Name}: mark {index + 1} moved.";
        return true;
    }

    /// <summary>
    /// Takes one mark out of a lane - the course around it straightens itself (its own two
    /// legs become the one between the points that were there). A closed lane worked down
    /// below two marks is gone: a course needs two ends.
    /// </summary>
    internal static bool DeleteMark(ColonyState kolony, string id, int index, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = list.Find(l => l.Id == id);
        if (lane is null || index < 0 || index >= lane.Points.Count)
        {
            said = "That mark is gone.";
            return false;
        }

        lane.Points.RemoveAt(index);
        // An open lane may keep a single mark, and the next Mark carries on from it.
        bool gone = lane.Points.Count < 2 && !lane.Open;     // an open lane may legitimately sit on one mark
        // The same test is used for the message below, through whether the lane is still in the
        // list.
        if (lane.Points.Count == 0 || gone) list.Remove(lane);
        kolony.SetLanesText(Encode(list));

        said = list.Contains(lane)
            ? $"{lane.Name}: mark taken out, {lane.Points.Count} left."
            : $"{lane.Name} removed - too few marks left.";
        return true;
    }

    /// <summary>
    /// Adds ONE mark to an existing lane, between waypoint <c>after</c> and the one
    /// following it. Open lanes are continued by <see cref="Mark"/>, not by this.
    /// </summary>
    internal static bool InsertMark(ColonyState kolony, string id, int after, float x, float z, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = list.Find(l => l.Id == id);
        // When after is the last index, the new mark goes on the end.
        if (lane is null || after < 0 || after >= lane.Points.Count)
        {
            said = "That lane is gone.";
            return false;
        }
        lane.Points.Insert(after + 1, (x, z));
        kolony.SetLanesText(Encode(list));
        said = $"{lane.Name}: mark added, {lane.Points.Count} now.";
        return true;
    }

    /// <summary>
    /// Marking ON from a chosen END - the last mark, or, reversed, the first (marking
    /// backwards: nothing else changes). The member takes the lane over, any other lane
    /// of his that is open is closed, and the next click is measured from the END it
    /// carries on from (<see cref="Mark"/>).
    /// </summary>
    internal static bool Extend(ColonyState kolony, long player, string id, bool fromStart, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = list.Find(l => l.Id == id);
        if (lane is null)
        {
            said = "That lane is gone.";
            return false;
        }
        // This keeps Drawing from finding another of his lanes newer than the one being extended.
        foreach (var other in list)      // only ONE lane of his is open at a time
            if (other != lane && other.Author == player) other.Open = false;
        if (fromStart)
        {
            var open = LaneRules.Reversed(lane.Points);   // marking backwards IS a lane marked the other way
            lane.Points.Clear();
            lane.Points.AddRange(open);
        }
        lane.Open = true;
        // The lane passes to whoever extends it, and so only that member's Mark and End carry it
        // on.
        lane.Author = player;
        // The clock restarts, so the first new mark is measured against Links from now.
        lane.LastAt = WorldClock.Now;
        kolony.SetLanesText(Encode(list));
        said = $"{lane.Name}: marking on from its {(fromStart ? "start" : "end")} - each mark within {LaneRules.LinkMeters:0} m.";
        return true;
    }

    /// <summary>Finishing a lane closes it to marking on - a closed lane may still be REMOVED.</summary>
    internal static bool End(ColonyState kolony, long player, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = Drawing(list, player);
        if (lane is null)
        {
            said = "You are not drawing a lane.";
            return false;
        }
        lane.Open = false;
        bool ok = lane.Points.Count >= 2;
        // true is still returned, because the end was done; only the message tells whether the
        // lane was kept.
        if (!ok) list.Remove(lane);           // a lane of one point is not a lane - do not keep it as one
        kolony.SetLanesText(Encode(list));
        said = ok ? $"{lane.Name} done: {lane.Points.Count} marks, {lane.Length:0} m." : $"A lane needs two marks - that one is dropped.";
        return true;
    }

    /// <summary>Takes a lane off the colony's list.</summary>
    internal static bool Remove(ColonyState kolony, string id, out string said)
    {
        var list = Copy(Of(kolony));
        int removed = list.RemoveAll(l => l.Id == id);
        // The text is written even when nothing matched.
        kolony.SetLanesText(Encode(list));
        said = removed > 0 ? "Lane removed." : "That lane is gone.";
        return removed > 0;
    }

    /// <summary>Renames a lane, with the characters the stored text uses as separators taken out.</summary>
    internal static bool Rename(ColonyState kolony, string id, string name, out string said)
    {
        var list = Copy(Of(kolony));
        var lane = list.Find(l => l.Id == id);
        // Each separator becomes a space, and a name that is empty after trimming is refused.
        string clean = (name ?? string.Empty).Replace('|', ' ').Replace(';', ' ').Replace('\n', ' ').Trim();
        if (lane is null || clean.Length == 0)
        {
            said = "That lane is gone.";
            return false;
        }
        lane.Name = clean;
        kolony.SetLanesText(Encode(list));
        said = $"Renamed to {clean}.";
        return true;
    }

    private static Lane Drawing(List<Lane> list, long player)
    {
        Lane best = null;
        // Lanes with no points are never taken as being drawn. On equal LastAt, the first in the
        // list wins.
        foreach (var lane in list)
            if (lane.Author == player && lane.Open && lane.Points.Count > 0 && (best is null || lane.LastAt > best.LastAt)) best = lane;
        return best;
    }

    /// <summary>Full copies for editing, so a failed check changes nothing.</summary>
    private static List<Lane> Copy(List<Lane> list) => Decode(Encode(list));

    private static string Encode(List<Lane> list)
    {
        var sb = new StringBuilder();
        foreach (var lane in list)
        {
            // The name is the only free text field; the other fields cannot contain '|'.
            sb.Append(lane.Id).Append('|').Append(lane.Name.Replace('|', ' '))
              .Append('|').Append(lane.Author.ToString(CultureInfo.InvariantCulture))
              .Append('|').Append(lane.LastAt.ToString("0.#", CultureInfo.InvariantCulture))
              .Append('|').Append(lane.Open ? '1' : '0').Append('|');
            for (int i = 0; i < lane.Points.Count; i++)
            {
                if (i > 0) sb.Append(';');
                // Coordinates are written with "0.#" in the invariant culture, keeping one decimal
                // and a '.' point whatever the machine's locale.
                sb.Append(lane.Points[i].x.ToString("0.#", CultureInfo.InvariantCulture)).Append(',')
                  .Append(lane.Points[i].z.ToString("0.#", CultureInfo.InvariantCulture));
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    private static List<Lane> Decode(string text)
    {
        var list = new List<Lane>();
        if (string.IsNullOrEmpty(text)) return list;

        // The trailing newline leaves an empty last chunk; it has fewer than six fields and is
        // skipped.
        foreach (var chunk in text.Split('\n'))
        {
            var f = chunk.Split('|');
            // Fields past the sixth are ignored. A record with a bad author or time is dropped
            // whole.
            if (f.Length < 6) continue;
            if (!long.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long author)) continue;
            if (!double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double lastAt)) continue;
            var lane = new Lane { Id = f[0], Name = f[1], Author = author, LastAt = lastAt, Open = f[4] == "1" };
            // Malformed pairs are skipped one at a time, so a lane keeps the points that parse.
            foreach (var pair in f[5].Split(';'))
            {
                var xz = pair.Split(',');
                if (xz.Length != 2) continue;
                if (float.TryParse(xz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) lane.Points.Add((x, z));
            }
            // A record with no usable point is not kept as a lane.
            if (lane.Points.Count > 0) list.Add(lane);
        }
        return list;
    }
}
