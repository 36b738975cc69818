namespace Jalnolor.Villagers;

using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

/// <summary>
/// What a villager does when there is nothing to do. It can pass the evening with the others, by the
/// fire or at the hearth. It can warm itself at a fire, sit on a bench or on the grass, or stroll
/// about the colony.
///
/// Every so often the villager drops its pastime for one tick, so that its work can be looked at again
/// (<see cref="LeisureRules.PeekSeconds"/>).
/// </summary>
internal static class Leisure
{
    /// <summary>
    /// The places people meet while they have nothing to do. They are kept only in memory and are
    /// never saved. A new world starts with none.
    /// </summary>
    private sealed class Gathering
    {
        /// <summary>
        /// The point the ring is laid round: the lit fire's position when one was found, else a
        /// spot beside the colony's record.
        /// </summary>
        internal Vector3 Centre;
        internal bool AtFire;
        internal float NextChat;
        /// <summary>
        /// Ring order: a member's index here is its place round the ring, so one leaving shifts
        /// everyone after it to a new angle.
        /// </summary>
        internal readonly List<Villager> Members = new List<Villager>();
        /// <summary>
        /// Last tick each member was ticked in Gather; Of drops members not refreshed for more than
        /// five seconds.
        /// </summary>
        internal readonly Dictionary<Villager, float> Seen = new Dictionary<Villager, float>();
    }

    /// <summary>What a villager turns to when the work runs out.</summary>
    internal sealed class LeisureMemory
    {
        internal Pastime Pastime;
        /// <summary>When the current pastime runs out, and a new one is drawn.</summary>
        internal float Until;

        /// <summary>The next look at the work, while at leisure.</summary>
        internal float NextPeek;
        internal Vector3 Spot;
        internal Vector3 Face;
        internal bool HasSpot;
        /// <summary>The bench being sat on, when sitting down was chosen.</summary>
        internal SeatPlace Seat;
        internal bool Sitting;
        /// <summary>Whether the current pastime sits the villager on the ground.</summary>
        internal bool SitsDown;
        /// <summary>When the next emote may show.</summary>
        internal float NextEmote;
        /// <summary>Until when nothing is done after arriving at a stroll spot.</summary>
        internal float PauseUntil;
        /// <summary>When the ground sit was last asked for.</summary>
        internal float GroundHeldAt = -99f;
        /// <summary>
        /// Text describing what the villager is doing.
        /// </summary>
        internal string Doing = string.Empty;
    }

    /// <summary>
    /// Gatherings per colony, keyed by the colony's ZDOID, emptied whenever the world is reset.
    /// </summary>
    private static readonly Dictionary<ZDOID, List<Gathering>> Gatherings =
        new Dictionary<ZDOID, List<Gathering>>();

    static Leisure()
    {
        WorldScoped.OnReset(Gatherings.Clear);
    }

    private static LeisureMemory Mem(Villager villager) => villager.Memory.Of<LeisureMemory>();

    /// <summary>
    /// Still at leisure only while within 25 seconds of the next peek; since a peek is set 20
    /// seconds ahead, a villager that stops being ticked drops out about five seconds after its
    /// peek falls due.
    /// </summary>
    internal static bool Active(Villager villager) =>
        villager != null && Mem(villager).Pastime != Pastime.None
            && Time.time - Mem(villager).NextPeek < 25f;

    /// <summary>
    /// Lets a villager stand up again once nothing has asked it to keep sitting on the ground for
    /// more than three seconds.
    /// </summary>
    internal static void ReleaseIfLoose(Villager villager, VillagerAnimation animation)
    {
        if (villager == null) return;
        LeisureMemory mem = Mem(villager);
        // GroundHeldAt starts at -99, so a villager never asked to sit is free at once.
        if (!mem.Sitting || Time.time - mem.GroundHeldAt <= 3f) return;
        mem.Sitting = false;
        animation?.GroundSit(false);
    }

    /// <summary>
    /// One tick of leisure. False when there is nothing to pass the time with this tick, and the
    /// caller falls back to its own behaviour.
    /// </summary>
    internal static bool Tick(
        Villager villager,
        Colony colony,
        VillagerWalk walk,
        VillagerAnimation animation,
        MonsterAI ai,
        float deltaTime,
        out string activity
    )
    {
        activity = string.Empty;
        if (villager == null || colony == null || walk == null || !FeatureGates.Leisure) return false;
        LeisureMemory mem = Mem(villager);

        // Every so often a villager at leisure gives one tick back, so its work can be looked at.
        float t = Time.time;
        // The peek only happens while a pastime is on; the clock is then pushed 20 seconds ahead
        // before the tick is handed back.
        if (mem.Pastime != Pastime.None && t >= mem.NextPeek)
        {
            mem.NextPeek = t + LeisureRules.PeekSeconds;
            // A villager sitting on the ground keeps sitting through the peek.
            if (mem.Sitting) mem.GroundHeldAt = t;
            return false;
        }
        // A fresh memory has NextPeek at zero, and a villager with no pastime restarts the clock
        // every tick, so its first peek lands a full interval after leisure begins.
        if (mem.NextPeek <= 0f || mem.Pastime == Pastime.None)
            mem.NextPeek = t + LeisureRules.PeekSeconds; // start the clock now

        Vector3 home = villager.transform.position;
        // AtHearth is tested on the villager's own position, so all the pastimes below only run
        // near the hearth.
        if (!colony.AtHearth(home))
        {
            // Away from the hearth: stop whatever pastime is on and head back first.
            End(villager, animation);
            Vector3 towards = colony.transform.position;
            // Stops within half the radius, capped at 8 metres: a 10 metre radius stops 5 metres
            // out, a 30 metre one 8 metres out.
            if (walk.MoveTowards(towards, Mathf.Min(colony.EffectiveRadius * 0.5f, 8f), false, deltaTime)
                == MoveResult.PathFailed)
            {
                // A failed path hands the tick back to the caller instead of retrying the same
                // route next tick.
                walk.Forget();
                return false;
            }
            activity = "heading home to rest a while";
            return true;
        }

        // Each handler sets Until to zero when its pastime cannot go on, so the next tick draws a
        // new one here.
        if (mem.Pastime == Pastime.None || t >= mem.Until)
            Choose(villager, colony, animation, mem);

        switch (mem.Pastime)
        {
            case Pastime.Gather: return Gather(villager, colony, walk, animation, ai, deltaTime, mem, out activity);
            case Pastime.Fire: return SitAt(villager, walk, animation, ai, deltaTime, mem, "warming by the fire", out activity);
            case Pastime.Ground: return SitAt(villager, walk, animation, ai, deltaTime, mem, "sitting on the grass", out activity);
            case Pastime.Seat: return Seat(villager, colony, walk, animation, ai, deltaTime, mem, out activity);
            default: return Stroll(villager, colony, walk, deltaTime, mem, out activity);
        }
    }

    /// <summary>
    /// Draws the next pastime and the spot it is kept on.
    /// </summary>
    private static void Choose(
        Villager villager, Colony colony, VillagerAnimation animation, LeisureMemory mem)
    {
        // Leaves any ring, bench or ground sit before drawing, so no claim is kept from the old
        // pastime.
        End(villager, animation);
        Fireplace fire = LitFire(colony);
        LeisureFacts facts = new LeisureFacts
        {
            Gathering = Open(colony) != null,
            Company = Company(villager, colony),
            Fire = fire != null,
            Evening = EnvMan.instance == null || EnvMan.IsNight()
                || EnvMan.instance.GetDayFraction() > 0.7f,
            Seat = animation != null
                && !Sitting.Free(villager, colony, LeisureRules.SeatWalkMeters).IsNone(),
        };
        // A gathering with a rival in it is steered clear of.
        if (facts.Gathering && VillagerLife.RivalIn(villager, Open(colony)?.Members)) facts.Gathering = false;

        // The villager's traits lean the choice (see TraitRules).
        TraitRules.Leisure(
            VillagerLife.Traits(villager),
            out float gatherLean, out float fireLean, out float seatLean, out float strollLean);

        // Because facts.Seat is true only when a free bench was found, the bench claimed below is
        // the one that made Seat win.
        mem.Pastime = LeisureRules.Choose(
            facts, UnityEngine.Random.value, gatherLean, fireLean, seatLean, strollLean);
        mem.Until = Time.time + LeisureRules.Spell(mem.Pastime, UnityEngine.Random.value);
        mem.HasSpot = false;
        mem.Seat = SeatPlace.None;
        mem.PauseUntil = 0f;
        mem.NextEmote = Time.time + LeisureRules.EmoteGap(UnityEngine.Random.value);

        switch (mem.Pastime)
        {
            case Pastime.Gather:
                // Join may add to an open gathering or start one of its own, even when the facts
                // drew Gather only from company.
                Join(villager, colony, fire, mem);
                break;
            // Fire is drawn only when facts.Fire was true, so the fire here is not null.
            case Pastime.Fire:
            {
                // A spot a little way off, somewhere round the fire.
                Vector3 centre = fire.transform.position;
                // Two metres out (FireMeters) at a random bearing, facing the fire.
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                Place(villager, centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 2f,
                    centre, mem);
                mem.SitsDown = true;
                break;
            }
            case Pastime.Ground:
            {
                // Anywhere in the colony, not only at the hearth.
                Vector2 ring = UnityEngine.Random.insideUnitCircle
                    * Mathf.Min(colony.EffectiveRadius, 14f);
                Vector3 spot = colony.transform.position
                    + new Vector3(ring.x, 0f, ring.y);
                Place(villager, spot, spot + UnityEngine.Random.insideUnitSphere * 3f, mem);
                mem.SitsDown = true;
                break;
            }
            case Pastime.Seat:
                mem.Seat = Sitting.Free(
                    villager, colony, LeisureRules.SeatWalkMeters);
                Sitting.Claim(villager, mem.Seat);
                break;
        }
    }

    /// <summary>
    /// Sets the spot to go to and what to face there.
    /// </summary>
    private static void Place(
        Villager villager, Vector3 near, Vector3 face, LeisureMemory mem)
    {
        Vector3 spot;
        // On failure HasSpot is false and Spot is the asked-for point, which SitAt and Stroll
        // treat as no spot.
        mem.HasSpot = StandsAt(villager, near, out spot);
        mem.Spot = spot;
        mem.Face = face;
    }

    /// <summary>
    /// Whether there is open ground near this spot that the villager's body fits on.
    /// </summary>
    private static bool StandsAt(Villager villager, Vector3 near, out Vector3 spot)
    {
        spot = near;
        // When no open ground is found, `near` itself is handed back.
        if (!Standing.Near(near, 2f, VillagerNav.Agent, out Vector3 open)) return false;
        // Open ground too narrow for this villager's body is refused, not moved again.
        if (!Journey.BodyFits(open, Journey.Body.Of(villager.GetComponent<Character>()))) return false;
        spot = open;
        return true;
    }

    private static void End(Villager villager, VillagerAnimation animation)
    {
        LeisureMemory mem = Mem(villager);
        if (mem.Sitting)
        {
            mem.Sitting = false;
            animation?.GroundSit(false);
        }
        if (!mem.Seat.IsNone())
        {
            Sitting.Release(villager, mem.Seat);
            Sitting.Stand(villager, animation);
        }
        // Every colony's gatherings are searched, since a villager may have joined one at another
        // colony.
        foreach (List<Gathering> gatherings in Gatherings.Values)
        {
            foreach (Gathering g in gatherings)
            {
                g.Members.Remove(villager);
                g.Seen.Remove(villager);
            }
        }
        mem.Pastime = Pastime.None;
    }

    // ------------------------------------------------------------------ gathering

    private static List<Gathering> Of(Colony colony)
    {
        // The list is created on first use, so it is never null.
        if (!Gatherings.TryGetValue(colony.Id, out List<Gathering> gatherings))
            Gatherings[colony.Id] = gatherings = new List<Gathering>();

        // Members that are gone, never seen, or not seen for a while are dropped, and a gathering
        // nobody is at any more goes with them.
        float time = Time.time;
        foreach (Gathering g in gatherings)
        {
            for (int i = g.Members.Count - 1; i >= 0; i--)
            {
                Villager m = g.Members[i];
                if (m == null || !g.Seen.TryGetValue(m, out float seen) || time - seen > 5f)
                {
                    g.Members.RemoveAt(i);
                    // A destroyed Unity object compares equal to null but is still a key; only a
                    // true null reference is skipped.
                    if (!ReferenceEquals(m, null)) g.Seen.Remove(m);
                }
            }
        }
        // Empty gatherings go away, so a new gatherer starts a fresh one with its own centre.
        gatherings.RemoveAll(g => g.Members.Count == 0);
        return gatherings;
    }

    /// <summary>
    /// A gathering at this colony with room in it, or null when there is none.
    /// </summary>
    private static Gathering Open(Colony colony)
    {
        foreach (Gathering g in Of(colony))
            if (g.Members.Count < LeisureRules.GatheringMost) return g;
        return null;
    }

    /// <summary>
    /// Whether another villager is already at leisure at this colony's hearth.
    /// </summary>
    private static bool Company(Villager villager, Colony colony)
    {
        foreach (Villager other in Villager.Instances)
        {
            // Active is what counts here, not only a chosen pastime, so villagers that have
            // stopped ticking are not company.
            if (other == null || other == villager || !Active(other)) continue;
            if (colony.AtHearth(other.transform.position)) return true;
        }
        return false;
    }

    private static void Join(
        Villager villager, Colony colony, Fireplace fire, LeisureMemory mem)
    {
        Gathering gathering = Open(colony);
        if (gathering == null)
        {
            gathering = new Gathering
            {
                AtFire = fire != null,
                NextChat = Time.time + 4f,
            };
            // When the gathering is new, the centre is fixed at its creation and is not moved if
            // the fire goes out.
            gathering.Centre = fire != null
                ? fire.transform.position
                : Colony.Beside(Core.Records.ZdoOf(colony));
            // Of is called again and prunes first, but a gathering just made is not in it yet, so
            // it cannot be dropped before its first member joins.
            Of(colony).Add(gathering);
        }
        gathering.Members.Add(villager);
        gathering.Seen[villager] = Time.time;
        // Each member picks sitting or standing once, on joining, at even odds.
        mem.SitsDown = LeisureRules.SitsInRing(UnityEngine.Random.value);
    }

    private static Gathering Joined(Villager villager)
    {
        foreach (List<Gathering> gs in Gatherings.Values)
            foreach (Gathering g in gs)
                if (g.Members.Contains(villager)) return g;
        return null;
    }

    /// <summary>
    /// Getting to the place in the ring, then standing or sitting with the others.
    /// </summary>
    private static bool Gather(
        Villager villager,
        Colony colony,
        VillagerWalk walk,
        VillagerAnimation animation,
        MonsterAI ai,
        float deltaTime,
        LeisureMemory mem,
        out string activity)
    {
        activity = string.Empty;
        Gathering gathering = Joined(villager);
        if (gathering == null)
        {
            // Having been pruned out of the ring forces a new draw on the next tick.
            mem.Until = 0f;
            return true;
        }
        // Refreshed every tick while gathering, which keeps this member from being pruned.
        gathering.Seen[villager] = Time.time;

        int place = gathering.Members.IndexOf(villager);
        float angle = LeisureRules.RingAngle(place, gathering.Members.Count);
        Vector3 ringSpot = gathering.Centre
            + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * LeisureRules.RingMeters;
        // Within a metre of the place in the ring is still there.
        if (!mem.HasSpot || Utils.DistanceXZ(mem.Spot, ringSpot) > 1f)
            Place(villager, ringSpot, gathering.Centre, mem);

        string where = gathering.AtFire ? "by the fire" : "by the hearth";
        if (!Arrive(villager, walk, deltaTime, mem, out activity))
        {
            if (activity.Length == 0) activity = "joining the others " + where;
            return true;
        }

        // The nearest other member who is in the ring, to be faced and talked to.
        Villager partner = null;
        float nearest = float.MaxValue;
        Vector3 here = villager.transform.position;
        foreach (Villager other in gathering.Members)
        {
            if (other == null || other == villager) continue;
            // Only members standing within 1.5 metres outside the ring radius count, so those
            // still walking in are not chosen as partners.
            if (Utils.DistanceXZ(other.transform.position, gathering.Centre) >= LeisureRules.RingMeters + 1.5f) continue;
            float distance = Utils.DistanceXZ(other.transform.position, here);
            if (distance >= nearest) continue;
            nearest = distance;
            partner = other;
        }
        mem.Face = partner != null ? partner.transform.position : gathering.Centre;
        Hold(villager, ai, animation, mem, mem.SitsDown);

        // NextChat belongs to the gathering, so a chat by one member resets the wait for all of
        // them.
        if (partner != null && Time.time >= gathering.NextChat
            && SmallTalk.Converse(villager, partner))
            gathering.NextChat = Time.time + LeisureRules.ChatGap(UnityEngine.Random.value);
        // An emote now and then while standing with someone.
        if (!mem.Sitting && partner != null && Time.time >= mem.NextEmote)
        {
            Emoting.AtLeisure(villager);
            mem.NextEmote = Time.time
                + LeisureRules.EmoteGap(UnityEngine.Random.value);
        }

        activity = partner != null
            ? "chatting with " + partner.DisplayName() + " " + where
            : "waiting for company " + where;
        return true;
    }

    private static bool SitAt(
        Villager villager,
        VillagerWalk walk,
        VillagerAnimation animation,
        MonsterAI ai,
        float deltaTime,
        LeisureMemory mem,
        string doing,
        out string activity)
    {
        // Covers a Place that failed and an Arrive that cleared the spot after a failed path.
        if (!mem.HasSpot)
        {
            // Nowhere to sit here: end, and another way picked.
            mem.Until = 0f;
            activity = string.Empty;
            return true;
        }
        if (!Arrive(villager, walk, deltaTime, mem, out activity)) return true;
        Hold(villager, ai, animation, mem, mem.SitsDown);
        activity = doing;
        return true;
    }

    private static bool Seat(
        Villager villager,
        Colony colony,
        VillagerWalk walk,
        VillagerAnimation animation,
        MonsterAI ai,
        float deltaTime,
        LeisureMemory mem,
        out string activity)
    {
        activity = string.Empty;
        if (mem.Seat.IsNone() || !Sitting.SpotOf(mem.Seat, out Vector3 spot, out Quaternion rotation))
        {
            mem.Until = 0f;
            return true;
        }

        // Past this point, Until is cleared and the pastime drawn again whenever the bench is
        // gone, cannot be held, or cannot be reached.
        bool on = Sitting.IsOn(villager, spot);
        if (on)
        {
            if (!Sitting.Hold(villager, ai, mem.Seat, spot, rotation, animation))
            {
                // Taken off it: another way of passing the time is thought of at once.
                mem.Until = 0f;
            }
            activity = "sitting on a bench";
            return true;
        }
        else
        {
            if (walk.MoveTowards(spot, 1f, false, deltaTime)
                == MoveResult.PathFailed)
            {
                walk.Forget();
                mem.Until = 0f;
                return true;
            }
            activity = "off to sit down";
            return true;
        }
    }

    /// <summary>
    /// Walking the last little way to the spot.
    /// </summary>
    private static bool Arrive(
        Villager villager, VillagerWalk walk, float deltaTime, LeisureMemory mem, out string activity)
    {
        activity = string.Empty;
        // A spot within 0.9 metres counts as reached; the walker itself stops at 0.8.
        if (Journey.At(villager.transform.position, mem.Spot, 0.9f)) return true;
        // A villager already sitting on the ground counts as arrived.
        if (mem.Sitting) return true;
        switch (walk.MoveTowards(mem.Spot, 0.8f, false, deltaTime))
        {
            case MoveResult.Arrived:
                return true;
            case MoveResult.PathFailed:
                // Not this spot; tried again rather than stood about.
                walk.Forget();
                mem.HasSpot = false;
                mem.Until = 0f;
                // A failed path clears the spot and the time, so the next tick draws a new pastime
                // and spot.
                return false;
        }
        return false;
    }

    /// <summary>
    /// Held where they are and turned to what they are with, sitting down when one is wanted.
    /// </summary>
    private static void Hold(
        Villager villager, MonsterAI ai, VillagerAnimation animation, LeisureMemory mem, bool sit)
    {
        // Stopped and turned to face every tick, so the villager does not drift while held.
        if (ai != null) VillagerMovement.Stop(ai);
        villager.StandingStillOnPurpose();
        VillagerMovement.FaceTowards(ai, mem.Face, UnityEngine.Time.deltaTime);
        if (!sit) return;
        // The ground sit is asked for afresh every time; once this stops, ReleaseIfLoose lets the
        // villager stand up again after three seconds.
        mem.GroundHeldAt = Time.time;
        // GroundSit(true) is only sent when sitting starts, not every tick.
        if (mem.Sitting) return;
        mem.Sitting = true;
        animation?.GroundSit(true);
    }

    private static bool Stroll(
        Villager villager,
        Colony colony,
        VillagerWalk walk,
        float deltaTime,
        LeisureMemory mem,
        out string activity)
    {
        activity = "strolling";
        // Pausing at the place just visited.
        if (Time.time < mem.PauseUntil)
        {
            if (Time.time >= mem.NextEmote)
            {
                Emoting.Try(villager, EmoteMoment.Idle);
                mem.NextEmote = Time.time
                    + LeisureRules.EmoteGap(UnityEngine.Random.value) * 2f;
            }
            return true;
        }
        if (!mem.HasSpot)
        {
            Vector2 ring = UnityEngine.Random.insideUnitCircle
                * Mathf.Min(colony.EffectiveRadius, 18f);
            // Up to 18 metres from the colony centre; a failed Place waits two seconds before
            // trying another point.
            Place(villager, colony.transform.position + new Vector3(ring.x, 0f, ring.y), Vector3.zero, mem);
            if (!mem.HasSpot)
            {
                // A stroll spot that cannot be placed is retried after a short pause, not on the
                // very next tick.
                mem.PauseUntil = Time.time + 2f;
                return true;
            }
        }
        switch (walk.MoveTowards(mem.Spot, 1f, false, deltaTime))
        {
            case MoveResult.Arrived:
            // A failed path is handled like arriving: a pause of 6 to 18 seconds and then a new
            // spot.
            case MoveResult.PathFailed:
                walk.Forget();
                mem.HasSpot = false;
                mem.PauseUntil = Time.time + UnityEngine.Random.Range(6f, 18f);
                return true;
        }
        return true;
    }

    /// <summary>
    /// A lit fire at this colony's hearth, preferring the one nearest the colony's centre.
    /// </summary>
    private static Fireplace LitFire(Colony colony)
    {
        Fireplace best = null;
        float bestDistance = float.MaxValue;
        foreach (StructureRecord record in SettlementIndex.Processing(colony))
        {
            // Fires at the hearth are picked by their distance from the colony centre, with the
            // first found kept when two are equally near.
            if (record == null || !ProcessingOptions.IsFire(record.Prefab)) continue;
            GameObject instance = Records.Instance(record.Id);
            if (instance == null || !colony.AtHearth(instance.transform.position)) continue;
            Fireplace fire = instance.GetComponentInChildren<Fireplace>();
            if (fire == null || !fire.IsBurning()) continue;
            float distance = Utils.DistanceXZ(instance.transform.position, colony.transform.position);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = fire;
        }
        return best;
    }
}

/// <summary>
/// The chance arithmetic of <see cref="Leisure"/>, with no engine in it.
/// </summary>
internal static class LeisureRules
{
    /// <summary>How often the work of a villager already out passing the time is looked at.</summary>
    internal const float PeekSeconds = 20f;

    /// <summary>How many gather in a gathering.</summary>
    internal const int GatheringMost = 5;

    /// <summary>How far from the centre of a gathering people stand or sit.</summary>
    internal const float RingMeters = 2.2f;

    /// <summary>How far off a lit fire a villager sits down.</summary>
    internal const float FireMeters = 2f;

    /// <summary>
    /// The distance off to walk to find a bench.
    /// </summary>
    internal const float SeatWalkMeters = 30f;

    /// <summary>
    /// Equal trait leans of one, for callers with no villager.
    /// </summary>
    internal static Pastime Choose(LeisureFacts facts, float roll)
        => Choose(facts, roll, 1f, 1f, 1f, 1f);

    internal static Pastime Choose(
        LeisureFacts facts,
        float roll,
        float gatherLean,
        float fireLean,
        float seatLean,
        float strollLean)
    {
        // A weighted draw: a gathering already started is the likeliest, then a fire (more so in the
        // evening), then company that is not yet a gathering; sitting on the grass and strolling are
        // always open. The villager's traits scale each weight.
        float gather = (facts.Gathering ? LeisureRules.GatheringMost : facts.Company ? 3f : 0f) * gatherLean;
        float fire = (facts.Fire ? facts.Evening ? 4f : 1f : 0f) * fireLean;
        float seat = (facts.Seat ? 2f : 0f) * seatLean; // somewhere to put yourself down
        float stayHome = 2f * strollLean;               // strolling about
        // The wheel adds a fixed 1.5 for the grass, so Ground and Stroll always keep a share.
        // Example with leans of one: an open gathering (5), an evening fire (4), and stroll (2)
        // make 12.5 in all, and a roll of 0.5 gives 6.25, which passes the 5 and lands on the
        // fire.
        float wheel = Clamp01(roll) * (gather + fire + seat + 1.5f + stayHome);

        if ((wheel -= gather) < 0f) return Pastime.Gather;
        if ((wheel -= fire) < 0f) return Pastime.Fire;
        if ((wheel -= seat) < 0f) return Pastime.Seat;
        if ((wheel -= 1.5f) < 0f) return Pastime.Ground;
        return Pastime.Stroll;
    }

    /// <summary>
    /// How long a pastime lasts, in seconds.
    /// </summary>
    internal static float Spell(Pastime pastime, float roll)
    {
        roll = Clamp01(roll);
        switch (pastime)
        {
            // Gathering and fire each last 60 to 150 seconds.
            case Pastime.Gather: return 60f + roll * 90f;
            case Pastime.Fire: return 60f + roll * 90f;
            // SeatWalkMeters is used here as 30 seconds: a bench lasts 30 to 90 seconds, the grass
            // 30 to 80, and a stroll 30 to 60.
            case Pastime.Seat: return LeisureRules.SeatWalkMeters + roll * 60f;
            case Pastime.Ground: return LeisureRules.SeatWalkMeters + roll * 50f;
            default: return LeisureRules.SeatWalkMeters + roll * LeisureRules.SeatWalkMeters;
        }
    }

    /// <summary>
    /// A place in a ring round the centre of a gathering.
    /// </summary>
    internal static float RingAngle(int place, int count)
    {
        // Evenly round by how many there are, with room for at least three.
        int spaces = count < 3 ? 3 : count;

        return place * (Mathf.PI * 2f / spaces);
    }

    /// <summary>How long between emotes, while passing an evening.</summary>
    internal static float EmoteGap(float roll) => 6f + Clamp01(roll) * 9f;

    /// <summary>How long between two chats in the same gathering.</summary>
    internal static float ChatGap(float roll) => 10f + Clamp01(roll) * 15f;

    /// <summary>
    /// Whether a gatherer sits down in the ring rather than standing.
    /// </summary>
    internal static bool SitsInRing(float roll) => roll < 0.5f;

    /// <summary>
    /// Clamps a roll to [0, 1), so a roll of one still lands on the last share.
    /// </summary>
    private static float Clamp01(float value) => value < 0f ? 0f : (value >= 1f ? 0.9999f : value);
}
