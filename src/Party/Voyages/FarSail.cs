using System.Collections.Generic;
using System.Text;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Party.Voyages;

// A voyage runs two ways. One is the ship loaded with her crew on her, sailed a little each
// frame. The other is her not loaded - nobody near her - and sailed by the clock instead: her
// posted helm orders run along the same timetable the loaded ship follows, and her crew is
// carried along with her.
internal static class FarSail
{
    // How far off her deck a crew member may stand and still be carried with her.
    private const float MostOffDeck = 14f;
    /// <summary>
    /// Seconds of Time.time between writes of the hearths' map texts.
    /// </summary>
    private const float MapEvery = 10f;

    /// <summary>
    /// Per-ship clock state, keyed by her ZDO id; an entry present means she was already far on an
    /// earlier step.
    /// </summary>
    private static readonly Dictionary<ZDOID, Far> Ships = new();
    // Per-hearth entries gathered by Step and written out by Publish at most every MapEvery
    // seconds. Each entry is userId:id:x:z:name.
    private static readonly Dictionary<ZDOID, List<string>> ForMap = new();
    // Hearths that had at least one far boat at the last publish, so a hearth whose last far
    // boat ended still gets one final empty text.
    private static readonly HashSet<ZDOID> HadMap = new();
    private static float _nextMap;

    static FarSail()
    {
        WorldScoped.OnReset(() => { Ships.Clear(); ForMap.Clear(); HadMap.Clear(); });
    }

    // True on the server for a boat that is not loaded here, unless another peer owns her while
    // this peer simulates her.
    internal static bool IsFar(ZDO boat)
    {
        if (boat == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return false;
        if (ZNetScene.instance.FindInstance(boat) != null) return false;
        long owner = boat.GetOwner();
        // False only when another peer owns her and this peer simulates her; an unowned boat or
        // one owned here is always far.
        return !(owner != 0 && owner != ZDOMan.GetSessionID()) || !Ownership.SimulatesShip(boat);
    }

    // One far tick: advances the ship along her order, carries her crew with her and buffers
    // her map entry for Publish. Returns whether the ship is handled by the clock.
    internal static bool Step(ZDO hearth, ZDO boat, VoyageRecord voyage)
    {
        // Removing her entry means the next time she goes far she counts as newly arrived and her
        // crew offsets are taken again.
        if (voyage.Phase != VoyagePhase.Sailing || !IsFar(boat)) { Ships.Remove(boat.m_uid); return false; }

        double now = WorldClock.Now;
        // A ship with no entry has just gone far; her height and heading are captured once and
        // kept while she sails by the clock.
        bool arrived = !Ships.TryGetValue(boat.m_uid, out Far far);
        if (arrived)
        {
            far = new Far { Last = now, Y = boat.GetPosition().y, Heading = boat.GetRotation().eulerAngles.y };
            Ships[boat.m_uid] = far;
            Log.Info($"[voyage] {Names(voyage)} sail on by the clock - nobody near her at ({boat.GetPosition().x:0},{boat.GetPosition().z:0})");
        }
        // The first step gives dt of zero, so she only starts moving on the next one.
        double dt = now - far.Last;
        far.Last = now;

        // No posted helm to keep, or not sailing, and she simply waits.
        HelmOrder order = HelmOrders.Read(boat);
        // Still returns true: the ship is clock-handled even when she has nothing to do.
        if (order == null || order.Points.Count == 0 || HelmOrders.StateOf(boat) != HelmState.Sailing) return true;

        // With voyages while empty switched off, a server with no players keeps her still, but her
        // clock still advanced, so elapsed time is dropped, not caught up later.
        if (!ModConfig.VoyagesWhileEmpty.Value && global::ZNet.instance.GetNrOfPlayers() == 0) return true;
        // Only the peer allowed to edit her moves her.
        if (!Ownership.Edit(boat)) return true;

        Vector3 from = boat.GetPosition();
        // Offsets are taken only on her first far step that moves her, at her position before
        // this step moves her.
        if (!far.Taken) { far.Taken = true; TakeCrew(far, boat, voyage, from); }

        var course = new List<(float x, float z)>(order.Points.Count);
        foreach (Vector3 mark in order.Points) course.Add((mark.x, mark.z));
        // The same timetable, at the same speeds the loaded ship would have had.
        float x = from.x, z = from.z, heading = far.Heading;
        int reached = HelmOrders.IndexOf(boat);
        int at = TimetableRules.Advance(course, reached, ref x, ref z, (float)dt, index => SpeedFor(order, index), ref heading);
        bool done = at >= course.Count;
        // On reaching the end of a berthing order she takes the berth's heading instead of her
        // last course heading.
        if (done && order.Berth) heading = order.BerthHeading;
        far.Heading = heading;

        boat.SetPosition(new Vector3(x, far.Y, z));
        boat.SetRotation(Quaternion.Euler(0f, heading, 0f));
        // The speed noted is for the point she is heading to, clamped to the last point; a
        // finished course notes zero and Arrived.
        HelmOrders.Note(boat, at, done ? 0f : SpeedFor(order, Mathf.Min(at, course.Count - 1)),
            done ? HelmState.Arrived : HelmState.Sailing);
        MoveCrew(far, boat, voyage, x, z, heading);

        if (done) Log.Info($"[voyage] {Names(voyage)} reached the end of her course by the clock at ({x:0},{z:0})");

        if (hearth != null)
        {
            if (!ForMap.TryGetValue(hearth.m_uid, out List<string> list)) ForMap[hearth.m_uid] = list = new List<string>();
            // Invariant culture keeps the decimal point a dot, so Read parses it on any locale.
            list.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}:{2:0.0}:{3:0.0}:{4}",
                boat.m_uid.UserID, boat.m_uid.ID, x, z,
                (voyage.Helmsman.IsNone() ? "A villager" : VillagerRoster.Name(voyage.Helmsman)).Replace(";", ",").Replace(":", " ")));
        }
        return true;
    }

    // Her posted cruise, cut to dead-water pace through the careful stretches at the start and
    // end of her course.
    private static float SpeedFor(HelmOrder order, int index)
    {
        // Points up to CarefulUntil, and from CarefulFrom on when that is zero or more, run at
        // 1.2; the rest at her cruise.
        return index <= order.CarefulUntil || (order.CarefulFrom >= 0 && index >= order.CarefulFrom)
            ? 1.2f : order.Cruise;
    }

    // The crew she sails with right now, kept where she found them: the offset from the ship on
    // her own heading. A colonist too far off her deck is kept at the deck's centre instead.
    private static void TakeCrew(Far far, ZDO boat, VoyageRecord voyage, Vector3 at)
    {
        foreach (ZDOID uid in voyage.Crew)
        {
            ZDO villager = Records.Zdo(uid);
            if (villager == null || new VillagerState(villager).AboardShip != boat.m_uid) continue;
            Vector3 p = villager.GetPosition();
            (float right, float ahead) = TimetableRules.DeckOf(at.x, at.z, far.Heading, p.x, p.z);
            bool onTheDeck = Mathf.Abs(right) <= MostOffDeck && Mathf.Abs(ahead) <= MostOffDeck;
            // A colonist more than fourteen metres off in either deck axis is kept at the deck's
            // centre, one metre above her.
            far.Crew[uid] = onTheDeck ? new Vector3(right, p.y - at.y, ahead) : new Vector3(0f, 1f, 0f);
        }
    }

    // Moves every crew member still aboard her along with the ship, at her kept offset.
    private static void MoveCrew(Far far, ZDO boat, VoyageRecord voyage, float x, float z, float heading)
    {
        foreach (ZDOID uid in voyage.Crew)
        {
            if (!far.Crew.TryGetValue(uid, out Vector3 off)) continue;
            ZDO villager = Records.Zdo(uid);
            // A colonist who left the ship, or whom this peer may not edit, is skipped but keeps
            // her offset.
            if (villager == null || new VillagerState(villager).AboardShip != boat.m_uid || !Ownership.Edit(villager)) continue;
            (float rx, float rz) = TimetableRules.OnDeck(x, z, heading, off.x, off.z);
            villager.SetPosition(new Vector3(rx, far.Y + off.y, rz));
        }
    }

    // Writes the gathered entries to each hearth's replicated text, at most every MapEvery real
    // seconds; between writes the gathered entries are dropped. A hearth that had entries last
    // time but none now gets an empty text.
    internal static void Publish()
    {
        // Entries gathered between writes are thrown away, so each write holds only the last
        // step's positions.
        if (Time.time < _nextMap) { ForMap.Clear(); return; }
        _nextMap = Time.time + MapEvery;

        // Last time's hearths are included so one whose far boats all ended gets one empty text,
        // then drops out of HadMap.
        HashSet<ZDOID> hearths = new(HadMap);
        hearths.UnionWith(ForMap.Keys);
        HadMap.Clear();
        foreach (ZDOID h in hearths)
        {
            ZDO z = Records.Zdo(h);
            // A hearth that is not found is dropped from HadMap and is not written again.
            if (z == null) continue;
            string text;
            if (ForMap.TryGetValue(h, out List<string> list)) text = string.Join(";", list.ToArray());
            else text = string.Empty;
            new ColonyState(z).SetFarVoyagesText(text);
            if (text.Length > 0) HadMap.Add(h);
        }
        ForMap.Clear();
    }

    // The map's list, parsed from a hearth's replicated text; malformed entries are skipped.
    internal static List<(ZDOID uid, Vector3 at, string name)> Read(ColonyState state)
    {
        var found = new List<(ZDOID uid, Vector3 at, string name)>();
        string text = state.FarVoyagesText;
        if (string.IsNullOrEmpty(text)) return found;
        foreach (string entry in text.Split(';'))
        {
            string[] f = entry.Split(':');
            // Fewer than five fields or an unparsable id skips the entry; any fields past the
            // fifth are ignored.
            if (f.Length < 5 || !long.TryParse(f[0], out long user) || !uint.TryParse(f[1], out uint id)) continue;
            if (!float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)) continue;
            if (!float.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)) continue;
            string name = f[4];
            // The height is set to the water level, since the text carries only x and z.
            found.Add((new ZDOID(user, id), new Vector3(x, WorldChart.Water, z), name));
        }
        return found;
    }

    private static string Names(VoyageRecord voyage)
    {
        var sb = new StringBuilder();
        foreach (ZDOID uid in voyage.Crew)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(VillagerRoster.Name(uid));
        }
        return sb.Length > 0 ? sb.ToString() : "her crew";
    }

    private sealed class Far
    {
        internal double Last;
        internal float Y, Heading;
        internal bool Taken;
        internal readonly Dictionary<ZDOID, Vector3> Crew = new();
    }
}
