/*
 * Times the members of parties whose kind ends when the leader is gone, and sends each one home
 * once their player has stayed unlocated for the configured number of seconds. It also keeps every
 * colony's band list in order. Update runs on the server at a fixed interval. It walks
 * Villager.Instances, keeps per-member timers in static state shared by all instances of the
 * component, and then calls Tidy. Tidy removes duplicate band entries, places listed-nowhere party
 * members into a band named after their player, writes the roster if anything changed, and re-runs
 * deployment for each colony. Both a world reset and an empty server wipe the timers.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Server-side tick for parties: sends members home once their player has
    /// been gone long enough, and keeps every colony's bands tidy.
    /// </summary>
    internal sealed class PartyDriver : MonoBehaviour
    {
        /// <summary>
        /// Update's body runs at most once per this many seconds of Time.time. Because _next starts
        /// at 0, the first server frame runs it at once.
        /// </summary>
        private const float IntervalSeconds = 5f;

        // When each member's player was first noticed missing.
        private static readonly Dictionary<ZDOID, double> GoneSince
            = new Dictionary<ZDOID, double>();

        // How long after the first player shows up before an owner that has
        // never been seen counts as gone.
        private const float ReturnGraceSeconds = 600;

        // Members found on this tick.
        private static readonly List<ZDOID> Found = new List<ZDOID>();

        // Owners whose player has been located since the world loaded.
        private static readonly HashSet<long> SeenSinceLoad
            = new HashSet<long>();

        // When players were first present, or -1 while nobody is.
        private static float _playersSince = -1;

        /// <summary>
        /// Registers a reset callback that clears the same three pieces of state as the no-players
        /// branch, so a new world starts with no timers, no seen owners and no grace start.
        /// </summary>
        static PartyDriver()
        {
            WorldScoped.OnReset(() =>
            {
                GoneSince.Clear();
                SeenSinceLoad.Clear();
                _playersSince = -1;
            });
        }

        internal static void Register(GameObject host) => host.AddComponent<PartyDriver>();

        private float _next;

        private void Update()
        {
            // Clients return here, so only the server touches the shared static state.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.time < _next) return;
            _next = Time.time + IntervalSeconds;

            // Timers compare WorldClock.Now against the configured duration, while the grace
            // period and the tick interval use Unity's Time.time.
            double now = WorldClock.Now;
            double goneFor = ModConfig.PartyLeaderGoneSeconds.Value;
            Found.Clear();

            // Nobody here - forget everything.
            if (ZNet.instance.GetNrOfPlayers() == 0)
            {
                GoneSince.Clear();
                SeenSinceLoad.Clear();
                _playersSince = -1;
            }
            else
            {
                // Set only on the first tick with players present after a clear, so the grace
                // window counts from when players arrived, not from each tick.
                if (_playersSince < 0) _playersSince = Time.time;

                foreach (Villager villager in Villager.Instances)
                {
                    if (villager == null) { continue; }
                    if (!villager.TryGetComponent(out ZNetView netView) || !netView.IsValid())
                    { continue; }
                    ZDO zdo = netView.GetZDO();

                    VillagerState state = new VillagerState(zdo);
                    // Only party kinds whose table row sets EndsWhenLeaderGone are timed; the kind
                    // table sets it for WithPlayer parties alone.
                    if (!state.IsValid || !state.InAParty) { continue; }
                    if (!state.PartyFacts.EndsWhenLeaderGone) { continue; }

                    ZDOID uid = zdo.m_uid;
                    // Found collects every timed member on this tick, so that timers for members
                    // no longer present can be dropped after the loop.
                    Found.Add(uid);

                    // The player is here - the clock stops.
                    if (PartyMembership.TryLocate(state, out PartyAnchor anchor))
                    {
                        // Locating the player marks the owner as seen and resets this member's
                        // timer, so an absence must be unbroken to count.
                        SeenSinceLoad.Add(state.PartyOwner);
                        GoneSince.Remove(uid);
                        continue;
                    }

                    // An owner not seen since load gets a grace period first.
                    if (!SeenSinceLoad.Contains(state.PartyOwner)
                        && Time.time - _playersSince < ReturnGraceSeconds)
                    { continue; }

                    // The first missing tick only records the time. For example, with goneFor 300
                    // and the first miss at now = 1000, the member is sent home on the first tick
                    // where now is at least 1300.
                    if (!GoneSince.TryGetValue(uid, out double gone))
                    { GoneSince[uid] = now; continue; }
                    if (now - gone < goneFor) { continue; }
                    // The timer is removed before the ownership check. If Edit fails, a fresh wait
                    // starts on the next tick rather than a retry on every tick.
                    GoneSince.Remove(uid);

                    if (!Ownership.Edit(zdo)) { continue; }
                    PartyMembership.Leave(state);
                    Log.Info($"[party] {state.Name}'s player has been gone "
                        + $"{goneFor:0}s - going home");
                }

                // Runs on each tick while players are present, after all timers have been updated.
                Tidy();

                // Forget members that were not found on this tick.
                if (GoneSince.Count > Found.Count)
                {
                    // Reached only when there are more timers than members found, which means at
                    // least one timer key is absent from Found. Keys are collected first because
                    // removing from a Dictionary while enumerating its Keys throws.
                    List<ZDOID> shed = new List<ZDOID>();
                    foreach (ZDOID remembered in GoneSince.Keys)
                    {
                        if (!Found.Contains(remembered)) { shed.Add(remembered); }
                    }
                    foreach (ZDOID uid in shed) { GoneSince.Remove(uid); }
                }
            }
        }

        /// <summary>
        /// One band per member in each colony, and every party member listed
        /// in a band.
        /// </summary>
        private static void Tidy()
        {
            foreach (Colony colony in Kolony.EachOnce())
            {
                List<BandRecord> bands = colony.State.GetBands(out bool trusted);
                // A band list that cannot be trusted is left untouched: no dedupe, no adoption, no
                // write and no deployment.
                if (!trusted) { continue; }
                bool changed = OnePartyEach(bands);

                // Party members not listed with any band.
                foreach (Villager villager in Villager.Instances)
                {
                    if (villager == null) { continue; }
                    ZDO zdo = Records.ZdoOf(villager);

                    // Only villagers with a ZDO that this colony holds are checked against its
                    // bands.
                    if (zdo == null || !Kolony.Holds(colony.Id, zdo)) { continue; }

                    VillagerState state = new VillagerState(zdo);
                    if (!state.IsValid || !state.InAParty) { continue; }

                    // A token is created only by the ZDO's owner; if one is still missing, the
                    // villager cannot be listed and is skipped.
                    string token = PersistentZdoReference.Get(zdo);
                    if (string.IsNullOrEmpty(token)
                        && zdo.IsOwner()) { token = PersistentZdoReference.Ensure(zdo); }
                    if (string.IsNullOrEmpty(token)) { continue; }
                    if (Bands.PartyOf(bands, token) != null) { continue; }

                    if (Adopt(bands, state, token)) { changed = true; }
                }

                // The roster is written at most once per colony per tick, and only if dedupe or
                // adoption changed it.
                if (changed) { BandRoster.Write((Settlement)colony, bands); }

                // Both deployment calls run for every trusted colony on each tick, whether or not
                // the bands changed.
                BandDeployment.ReapplyOut(bands, colony.Id);
                BandDeployment.Gather(bands, colony.Id);
            }
        }

        /// <summary>
        /// Keeps only the first listing of each member across all bands, in list order. For
        /// example, bands A [x, y] and B [y, z] become A [x, y] and B [z]. Returns whether anything
        /// was removed.
        /// </summary>
        private static bool OnePartyEach(List<BandRecord> bands)
        {
            bool changed = false;
            HashSet<string> seen = new HashSet<string>();
            foreach (BandRecord band in bands)
            {
                for (int i = 0; i < band.Members.Count; i++)
                {
                    string member = band.Members[i];
                    if (seen.Add(member)) { continue; }
                    // The decrement makes the next pass re-read index i, which now holds the
                    // element that followed the removed one.
                    band.Members.RemoveAt(i--);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Returns false without changing anything when the member has no owner, the player cannot
        /// be located, no room remains for a new band, or the band already holds 64 members.
        /// </summary>
        private static bool Adopt(
            List<BandRecord> bands, VillagerState state, string token)
        {
            // Named after the player the member is with.
            if (state.PartyOwner == 0) { return false; }
            if (!PartyMembership.TryLocate(state, out PartyAnchor anchor)) { return false; }
            // Bands are matched by name without regard to case, so members of the same player
            // gather in one band.
            string name = anchor.Name + "'s party";

            BandRecord band = bands.Find(b =>
                string.Equals(b.Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (band == null)
            {
                if (!Bands.RoomForAnother(bands.Count)) { return false; }
                // A new band takes its closeness and stance from the member that caused it to be
                // created, and keeps only the PackMule bit of that member's roles.
                band = new BandRecord
                {
                    Id = System.Guid.NewGuid().ToString("N"),
                    Name = name,
                    Closeness = state.Closeness,
                    Stance = state.Stance,
                    Reflexes = state.PartyRoles & PartyRole.PackMule
                };

                bands.Add(band);
                Log.Info($"[party] made {name} for followers in no party");
            }

            // A new band may already have been added to the list before this cap returns false.
            if (band.Members.Count >= 64) { return false; }

            band.Members.Add(token);
            Log.Info($"[party] {state.Name} joined {name}");
            return true;
        }
    }
}
