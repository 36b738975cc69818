/*
 * Every 30 seconds of game time, on the server only, decides for each player whether raiders come
 * for them. It collects facts about the player's deck from the world generator, the raider
 * registry and the crew records, and it asks RaidRules whether a raid is barred or comes. A raid
 * picks a spawn point in open water behind the boat and has Raiders spawn a boat like the
 * player's, with kit matched to what the defenders wear. LastRaid and LastSeen are shared across
 * beats and cleared on world reset. A player within TogetherMeters of a raid spawned earlier in
 * the same beat shares that raid instead of getting one of their own.
 */
namespace Jalnolor.Party;

using System;
using System.Collections.Generic;
using Colonies;
using Core;
using Patches;
using UnityEngine;
using Villagers;
using Voyages;

/// <summary>
/// Decides when raiders come out to a player at sea. Server-only, once a beat, over every
/// player's deck. Players sailing together share one raid, and one raid is not followed by
/// another before the interval has passed.
/// </summary>
internal sealed class RaidDirector : MonoBehaviour
{
    internal const float BeatSeconds = 30f;
    const float TogetherMeters = 150f;
    const float RaidNearMeters = 600f;
    internal const float SpawnMeters = 220f;

    /// <summary>
    /// Keyed by player id, this holds the WorldClock time of the player's last raid, whether
    /// spawned for them or shared. FactsOf turns it into SinceLast.
    /// </summary>
    static readonly Dictionary<long, double> LastRaid = new();
    /// <summary>
    /// Keyed by deck, this holds the last sampled position and time, used to derive speed between
    /// beats.
    /// </summary>
    static readonly Dictionary<ZDOID, (Vector3 at, double when)> LastSeen = new();
    static readonly List<(long id, ZDO deck)> Players = new();
    static readonly System.Random Dice = new();

    /// <summary>
    /// Both dictionaries are cleared on world reset, so raid times and positions are not carried
    /// into another world.
    /// </summary>
    static RaidDirector() => WorldScoped.OnReset(() =>
    {
        LastRaid.Clear();
        LastSeen.Clear();
    });

    /// <summary>
    /// Time.time of the next beat for this component; Update returns early until it is reached.
    /// </summary>
    float _next;

    internal static void Register(GameObject host) => host.AddComponent<RaidDirector>();

    void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (Time.time < _next) return;
        _next = Time.time + BeatSeconds;
        if (!FeatureGates.SeaRaids || !ModConfig.SeaRaids.Value) return;

        Guarded.Watch("RaidDirector.Look", Look);
    }

    static void Look()
    {
        double now = WorldClock.Now;
        PartyMembership.Everyone(Players);

        // Where raids have come this beat, so that players sailing together share one.
        var together = new List<Vector3>();
        foreach (var (id, deck) in Players)
        {
            if (deck == null) continue;
            Vector3 at = PlayersNear.WhereIs(deck);

            bool someoneOut = false;
            foreach (var p in together)
                someoneOut |= Utils.DistanceXZ(p, at) <= TogetherMeters;

            // A companion sharing a raid also gets its interval restarted, so a second raid cannot
            // follow them straight away.
            if (someoneOut) { LastRaid[id] = now; continue; }

            ZDO deckNow = PartyMembership.DeckOf(id);
            var f = FactsOf(id, deckNow, now);
            string blocked = RaidRules.Barred(f, ModConfig.SeaRaidIntervalMinutes.Value * 60d);
            if (blocked != null)
            {
                string key = "[raid-diag] " + id;
                // Diagnostics are sent only when there is a deck, and Chatter.Due throttles them
                // per player key.
                if (deckNow != null && Chatter.Due(key))
                    Chatter.Say(key, $"[raid-diag] player {id} at sea, no raid: {blocked} (speed {f.Speed:0.0}, depth {f.Depth:0}, ocean {f.Ocean})");
                continue;
            }

            // The draw from Dice.NextDouble lies in [0, 1). The interval setting is in minutes and
            // is passed in seconds.
            if (!RaidRules.Comes(f, ModConfig.SeaRaidIntervalMinutes.Value * 60d,
                                 ModConfig.SeaRaidChancePerMinute.Value, BeatSeconds, Dice.NextDouble()))
                continue;
            if (!Strike(id, deckNow)) continue;

            LastRaid[id] = now;
            // A position is recorded only once a spawn has succeeded, so a failed strike does not
            // make nearby players share a raid.
            together.Add(at);
        }

        // This caps the speed cache. Clearing it costs each deck one beat with no speed, because
        // Speed needs a previous sample.
        if (LastSeen.Count > 256) LastSeen.Clear();
    }

    static RaidFacts FactsOf(long id, ZDO deck, double now)
    {
        var f = new RaidFacts
        {
            SinceLast = LastRaid.TryGetValue(id, out double t) ? now - t : double.MaxValue,
        };
        // A missing deck or a raider's own boat returns with AtSea left false. A Raft is treated
        // the same way just below.
        if (deck == null || Raiders.Is(deck)) return f;

        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(deck.GetPrefab()) : null;
        if (prefab == null || prefab.name == "Raft") return f;
        f.AtSea = true;

        Vector3 where = deck.GetPosition();
        // Speed is in metres per WorldClock second, for example 90 m over a 30 s beat gives 3. The
        // now > prev.when check avoids dividing by zero.
        if (LastSeen.TryGetValue(deck.m_uid, out var prev) && now > prev.when)
            f.Speed = Utils.DistanceXZ(prev.at, where) / (float)(now - prev.when);
        LastSeen[deck.m_uid] = (where, now);

        var gen = WorldGenerator.instance;
        if (gen == null) return f;
        // Depth is the water level minus the ground height, so it is positive over water.
        f.Depth = WorldChart.Water - gen.GetHeight(where.x, where.z);
        f.Ocean = gen.GetBiome(where) == Heightmap.Biome.Ocean;
        f.NearLand = LandWithin(where, TogetherMeters);
        f.Home = KolonyReach.AnyCovers(where);

        float full = prefab.TryGetComponent<WearNTear>(out var wear) ? wear.m_health : 1f;
        // Hull is a fraction of full health: 500 stored out of 1000 gives 0.5. A deck with no
        // stored health reads as full and gives 1.
        f.Hull = full > 0f ? deck.GetFloat(ZDOVars.s_health, full) / full : 1f;
        f.Running = Raiders.Afloat(where, RaidNearMeters, out int near);
        f.RaidNear = near > 0;
        return f;
    }

    /// <summary>Whether ground rises above the water anywhere within the given distance,
    /// sampled on twelve bearings at three ranges.</summary>
    static bool LandWithin(Vector3 at, float meters)
    {
        // There are 12 bearings 30° apart. Each is sampled at a third, two thirds and the whole
        // distance, so 150 m checks 50, 100 and 150, which makes 36 samples in all. The +0.1
        // absorbs float drift in the loop. WorldGenerator.instance must be non-null; FactsOf
        // checks it first.
        for (int i = 0; i < 12; i++)
        {
            float a = i * Mathf.PI / 6f;
            for (float d = meters / 3f; d <= meters + 0.1f; d += meters / 3f)
            {
                var g = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                if (WorldGenerator.instance.GetHeight(g.x, g.z) > WorldChart.Water) return true;
            }
        }
        return false;
    }

    static bool Strike(long playerId, ZDO deck)
    {
        // The raiders' kit is fitted to what the crew aboard his boat wears, or to what the
        // player wears when he sails alone.
        var defenders = new List<string>();
        int crew = 0;
        foreach (var v in Villager.Instances)
        {
            var z = v != null ? Core.Records.ZdoOf(v) : null;
            if (z == null || new VillagerState(z).AboardShip != deck.m_uid || Raiders.Is(z)) continue;
            crew++;
            Worn(z, defenders);
        }
        // With no crew aboard, the player's own equipment, read from their entry in Players,
        // decides the kit.
        if (crew == 0)
            foreach (var (pid, z) in Players)
                if (pid == playerId) Worn(z, defenders);

        GearTier best = RaidRules.Best(defenders);
        int party = RaidRules.Raiders(crew);
        var prefab = ZNetScene.instance.GetPrefab(deck.GetPrefab());

        if (!SpawnPoint(deck, out Vector3 at, out Quaternion facing))
        {
            Log.Info($"[raid] no open water to come from near player {playerId}");
            return false;
        }
        if (crew == 0) PartyMembership.SayTo(playerId, "A sail on the horizon - raiders, coming for you!", true);

        var made = new List<ZDOID>();
        var made_ = Raiders.Spawn(at, facing, prefab != null ? prefab.name : string.Empty,
                                  party, RaidRules.Kit(best), made, playerId);
        Log.Info($"[raid] raiders come for player {playerId}: {party} in {best} kit (their crew {crew}, best worn {best}), " +
                 $"{Utils.DistanceXZ(at, deck.GetPosition()):0} m off");
        // Success means Spawn returned a real boat id. A missing prefab gives None, so the raid
        // counts as not having happened.
        return !made_.IsNone();
    }

    static void Worn(ZDO zdo, List<string> into)
    {
        foreach (int key in new[] { ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem,
                                        ZDOVars.s_rightItem, ZDOVars.s_leftItem })
        {
            // A hash of 0 means the slot is empty.
            int h = zdo.GetInt(key);
            if (h == 0 || ObjectDB.instance == null) continue;
            var p = ObjectDB.instance.GetItemPrefab(h);
            if (p != null) into.Add(p.name);
        }
    }

    /// <summary>
    /// Somewhere in open water near the deck a party can come from, facing the deck.
    /// </summary>
    static bool SpawnPoint(ZDO deck, out Vector3 at, out Quaternion facing)
    {
        Vector3 where = deck.GetPosition();
        var toward = deck.GetRotation() * Vector3.forward;
        toward.y = 0f;
        // A deck pitched nearly vertical has almost no horizontal heading, so it falls back to
        // world forward.
        toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;

        // Behind them first, then off the quarter, and only then against them - a head-on
        // fight is the wrong start.
        foreach (float side in new[] { 180f, 150f, 210f, 120f, 240f, 90f, 270f })
        {
            // The side is measured from the deck's heading, so 180 is dead astern. No bearing
            // ahead of the beam is tried.
            var dir = Quaternion.Euler(0f, side, 0f) * toward;
            var p = where + dir * SpawnMeters;

            // The whole of their run is at sea, not just where they appear.
            bool whole = true;
            // The route is sampled every 20 m out to 220 m and must stay at least 5 m deep. The
            // spawn point itself must be at least 10 m deep.
            for (float d = 20f; d <= SpawnMeters && whole; d += 20f)
            {
                var q = where + dir * d;
                whole = WorldChart.Water - WorldGenerator.instance.GetHeight(q.x, q.z) >= 5f;
            }
            if (!whole || WorldChart.Water - WorldGenerator.instance.GetHeight(p.x, p.z) < 10f)
                continue;

            at = p;
            facing = Quaternion.LookRotation(-dir); // head for the player
            return true;
        }
        // When every bearing fails, the out values are filled only to satisfy the compiler, and
        // the caller abandons the strike.
        at = where;
        facing = Quaternion.identity;
        return false;
    }
}
