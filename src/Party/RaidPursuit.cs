using Jalnolor.Core;
using Jalnolor.Party.Voyages;
using UnityEngine;

namespace Jalnolor.Party;

/// <summary>
/// Keeps a raiding ship heading for the boat it has taken after. Once a beat, on the server, every hunting ship owned here gets a
/// fresh helm order that holds it off the beam of its prey, at a cruise capped by what that kind of ship can make.
/// </summary>
internal sealed class RaidPursuit : MonoBehaviour
{
    /// <summary>
    /// Last seen position and smoothed velocity per ship or prey deck, so speed comes from motion
    /// rather than the helm.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, Track> Tracks = new();
    private static readonly System.Collections.Generic.Dictionary<ZDOID, Hunt> Hunts = new();
    /// <summary>
    /// Time.time of each ship's last contact; a ship never seen close reads float.MaxValue in
    /// SinceContact.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, float> Contact = new();
    private float _next;
    private const float BeatSeconds = 1f;
    private const float RewriteMeters = 5f;
    private const float RewriteSeconds = 5f;

    /// <summary>
    /// The most a ship under way is given, by what she is built as: a longship makes more than the rest.
    /// </summary>
    internal static float CapFor(string ship)
    {
        return ship is not null && ship.StartsWith("VikingShip") ? 8.5f : 7.5f;
    }

    /// <summary>
    /// How long since a ship last had its prey within four hundred metres.
    /// </summary>
    internal static float SinceContact(ZDOID ship)
    {
        return Contact.TryGetValue(ship, out float at) ? Time.time - at : float.MaxValue;
    }

    static RaidPursuit()
    {
        // The tables are keyed by ZDOID, so they are emptied when the world resets rather than
        // carried into the next one.
        WorldScoped.OnReset(() => { Tracks.Clear(); Hunts.Clear(); Contact.Clear(); });
    }

    internal static void Register(GameObject host)
    {
        host.AddComponent<RaidPursuit>();
    }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || Raiders.Hunting.Count == 0)
        {
            return;
        }

        // Throttles the work to one Beat a second however fast frames come.
        if (Time.time < _next)
        {
            return;
        }

        _next = Time.time + BeatSeconds;
        Patches.Guarded.Watch("RaidPursuit.Beat", Beat);
    }

    private static void Beat()
    {
        double now = WorldClock.Now;
        foreach (ZDOID shipUid in Raiders.Hunting)
        {
            ZDO shipZdo = Records.Zdo(shipUid);
            if (shipZdo is null)
            {
                continue;
            }

            if (!shipZdo.IsOwner())
            {
                // Only the owner steers; keep asking for the ship so the chase can run here.
                Ownership.Keep(shipZdo);
                continue;
            }

            ZDO prey = PartyMembership.DeckOf(Raiders.PreyOf(shipZdo));
            if (prey is null)
            {
                continue;
            }

            Chase(shipZdo, prey, now);
        }

        // Entries are never removed one by one, so each table is cleared outright past 64 ships;
        // the next beat rebuilds tracks from scratch, costing one beat of zero velocity.
        if (Tracks.Count > 64)
        {
            Tracks.Clear();
        }

        if (Hunts.Count > 64)
        {
            Hunts.Clear();
        }

        if (Contact.Count > 64)
        {
            Contact.Clear();
        }
    }

    /// <summary>
    /// Read the quarry's true speed, steer to stay on its beam, and set the cruise to match. The order is re-issued when the aim or
    /// the cruise moves, or when it has stood long enough.
    /// </summary>
    private static void Chase(ZDO ship, ZDO prey, double now)
    {
        Vector3 mine = ship.GetPosition();
        Vector3 theirs = prey.GetPosition();
        Vector3 theirVelocity = VelocityOf(prey, now);
        float mineSpeed = VelocityOf(ship, now).magnitude;
        GameObject shipPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ship.GetPrefab()) : null;
        float cap = CapFor(shipPrefab != null ? shipPrefab.name : null);
        float dist = Utils.DistanceXZ(mine, theirs);
        if (dist <= 400f) Contact[ship.m_uid] = Time.time;

        // The intercept is computed on the flat plane: both boats sail the surface.
        Vector3 away = mine - theirs;
        away.y = 0f;
        // Below 0.5 m/s the prey's own heading is noise, so the line from the prey toward this
        // ship stands in for it.
        Vector3 heading = theirVelocity.sqrMagnitude > 0.25f ? theirVelocity.normalized : -away.normalized;
        // The heading turned a quarter about the vertical, 25 m long, marks one beam of the prey.
        var lead = new Vector3(heading.z, 0f, -heading.x) * 25f;
        // Picks the beam on this ship's side, so the aim never crosses the prey's bow to reach the
        // far beam.
        Vector3 look = theirs + lead * (Vector3.Dot(away, lead) >= 0f ? 1f : -1f);
        (int column, int row) = WorldChart.CellOf(look);
        // Whether the chosen beam has water deep enough for this hull's draft.
        bool theirSide = WorldChart.Depth(column, row) >= SeaDepth.KeelLine(Boats.HullOf(ship).Draft);
        var plan = PursuitRules.Hold(new Flat(mine.x, mine.z), new Flat(theirs.x, theirs.z),
            new Flat(theirVelocity.x, theirVelocity.z), Mathf.Max(mineSpeed, cap * 0.8f), cap, theirSide);
        float cruise = plan.Speed;
        var aim = new Vector3(plan.Aim.X, WorldChart.Water, plan.Aim.Z);

        if (!Hunts.TryGetValue(ship.m_uid, out Hunt last)) Hunts[ship.m_uid] = last = new Hunt();
        // Skips a rewrite while the aim has moved 5 m or less and the cruise 0.5 m/s or less, so
        // the helm is not rewritten every beat.
        bool steady = Utils.DistanceXZ(aim, last.Aimed) <= RewriteMeters
            && Mathf.Abs(cruise - last.Speed) <= 0.5f;
        // WrittenAt starts at -999, so the first beat for a ship always writes.
        bool due = Time.time - last.WrittenAt > RewriteSeconds;

        // One write that says where to and what to travel at, not one that only says where.
        if (!steady || due)
        {
            var leg = new HelmOrder { CarefulUntil = -1, Cruise = cruise };
            leg.Add(aim, false);
            if (!plan.Rest)
            {
                // A second waypoint, put well out on the heading toward the aim, gives the ship a leg to hold between rewrites.
                Vector3 onward = aim - mine;
                onward.y = 0f;
                // With the aim under a metre away, the ship's own bow direction gives the onward
                // leg.
                onward = onward.sqrMagnitude > 1f ? onward.normalized : ship.GetRotation() * Vector3.forward;
                leg.Add(aim + onward * 200f, false);
            }

            HelmOrders.Carry(ship, HelmOrders.EncodeOrder(leg));
            last.Aimed = aim;
            last.Speed = cruise;
            last.WrittenAt = Time.time;
        }

        // Logs at most once every ten seconds per ship.
        if (Time.time - last.SaidAt >= 10f)
        {
            last.SaidAt = Time.time;
            Log.Info($"[raid-chase] {ship.m_uid.ID} hunting player {Raiders.PreyOf(ship)}: {plan.Phase}, {dist:0} m apart " +
                     $"({plan.Ahead:0} ahead, {Mathf.Abs(plan.Off):0} off her {(plan.Off >= 0 ? "starboard" : "port")}), " +
                     $"her {mineSpeed:0.0} m/s for {cruise:0.0} (cap {cap:0.0}), theirs {theirVelocity.magnitude:0.0} m/s");
        }
    }

    /// <summary>
    /// How fast a ship is really moving, taken from its position rather than its helm.
    /// </summary>
    private static Vector3 VelocityOf(ZDO record, double now)
    {
        if (!Tracks.TryGetValue(record.m_uid, out Track last)) Tracks[record.m_uid] = last = new Track();
        Vector3 here = record.GetPosition();
        // Samples closer than 0.2 s are skipped so a tiny time step cannot blow up the division.
        if (last.When >= 0 && now - last.When > 0.2)
        {
            Vector3 moved = (here - last.Was) / (float)(now - last.When);
            moved.y = 0f;
            // Moves 60% of the way to the new sample each time, damping jumps from position
            // corrections.
            last.Velocity = Vector3.Lerp(last.Velocity, moved, 0.6f);
            last.Was = here;
            last.When = now;
        }
        else if (last.When < 0)
        {
            // The first sighting only records a position; velocity stays zero until a later
            // sample.
            last.Was = here;
            last.When = now;
        }

        return last.Velocity;
    }

    private sealed class Track
    {
        internal Vector3 Was;
        internal Vector3 Velocity;
        internal double When = -1;
    }

    private sealed class Hunt
    {
        internal Vector3 Aimed;
        internal float Speed;
        internal float WrittenAt = -999f;
        internal float SaidAt = -999f;
    }
}
