/*
 * Runs the colony's gatherings at the hearth: feasts, and remembrances for a villager who has
 * fallen. Tick works at most every five seconds, and only for colonies whose network record this
 * peer owns. It turns pending requests from Remembrance and Call into a Gathering kept in Now
 * under the colony id, and passes the Gathering to End once its time is up. While a Gathering is
 * in Now, Holds walks each villager to a spot on a ring around the colony's position, marks them
 * as come, and has them emote and speak. WantsMeal and Ate track who has eaten at a feast. End
 * turns attendance into memories and bonds.
 */
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Party;

namespace Jalnolor.Villagers.Life
{
    internal static class Feast
    {
        /// <summary>Right now: a gathering under way, with who has come so far and who has eaten (feasts).</summary>
        private sealed class Gathering
        {
            /// <summary>
            /// Feast or remembrance; it picks the memory, emotes, topic and duration used for the
            /// whole gathering.
            /// </summary>
            internal Kind Kind;
            /// <summary>
            /// For a remembrance, the fallen villager's name, used in chronicle, log, memories and
            /// speech; empty for a feast.
            /// </summary>
            internal string About = string.Empty;
            /// <summary>
            /// End time in Time.time seconds, set by Start; Tick ends the gathering once the time
            /// it is given reaches this.
            /// </summary>
            internal float Until;
            /// <summary>
            /// The colony's position when the gathering started; ring spots are laid out around it,
            /// and villagers face it.
            /// </summary>
            internal Vector3 Centre;
            /// <summary>
            /// Villager ids that have eaten at this gathering, so WantsMeal asks each of them for
            /// one meal only.
            /// </summary>
            internal readonly HashSet<ZDOID> Ate = new HashSet<ZDOID>();
            /// <summary>
            /// Villager ids that reached their spot (or stopped trying to); End remembers and bonds
            /// only these.
            /// </summary>
            internal readonly HashSet<ZDOID> Came = new HashSet<ZDOID>();
        }

        private enum Kind { Feast, Remembrance }

        /// <summary>Where each villager, at a gathering, is standing in it and how talkative they are feeling.</summary>
        private sealed class Place
        {
            /// <summary>When their next toast, kneel or dance happens.</summary>
            internal float NextCheer;
            /// <summary>When they next say something out loud.</summary>
            internal float NextLine;
        }

        /// <summary>
        /// Radius of the ring of spots around the centre, in metres.
        /// </summary>
        private const float RingMeters = 3.2f;
        /// <summary>
        /// Key on the colony's network record under which the world time of its last feast is
        /// stored; DaysSince reads it back.
        /// </summary>
        private static readonly int LastKey = StringExtensionMethods.GetStableHashCode("jalnolor.feast.v1");
        /// <summary>
        /// Gatherings under way, by colony id; while a colony has one here, no other gathering
        /// starts for it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Gathering> Now = new Dictionary<ZDOID, Gathering>();
        /// <summary>
        /// The fallen villager waiting to be mourned, per colony; only the first name is kept until
        /// Tick takes it.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> PendingRemembrance = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Colonies whose feast was called outside free time; Tick considers it in the next free
        /// time.
        /// </summary>
        private static readonly HashSet<ZDOID> PendingFeast = new HashSet<ZDOID>();
        /// <summary>
        /// Day number (see Today) of each colony's last remembrance, to hold it to one a day.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> MournedOn = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Each colony's alarm state at the previous tick; a change from true to false counts as a
        /// raid fought off.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> AlarmWas = new Dictionary<ZDOID, bool>();
        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Cache of item name to whether it has food value, so Meals looks each prefab up once.
        /// </summary>
        private static readonly Dictionary<string, bool> IsFood = new Dictionary<string, bool>();

        static Feast()
        {
            // Per-world state is dropped when the world resets, so no gathering, request or day
            // count carries into another world.
            WorldScoped.OnReset(() => { Now.Clear(); PendingRemembrance.Clear(); PendingFeast.Clear(); MournedOn.Clear(); AlarmWas.Clear(); });
        }

        private static bool On => FeatureGates.Life;
        /// <summary>
        /// Seconds in a game day, never below 60; 1800 when there is no environment manager.
        /// </summary>
        private static float DayLength =>
            EnvMan.instance != null ? Mathf.Max(60f, (float)EnvMan.instance.m_dayLengthSec) : 1800f;
        /// <summary>
        /// The colony-wide phase, with no traits given; Holds checks each villager's own phase
        /// instead.
        /// </summary>
        private static bool FreeTime =>
            LifeSettings.Phase(null) == DayPhase.Recreation;
        /// <summary>
        /// Whole days of world time, e.g. WorldClock.Now 5400 with 1800-second days gives day 3.
        /// </summary>
        private static long Today => (long)(WorldClock.Now / DayLength);

        /// <summary>Per colony, by the owner of its record: did they fight someone off, and is there any feast waiting.</summary>
        internal static void Tick(float now)
        {
            // While the feature is off, _next is not moved on, so Tick runs again on the first
            // call after it is back on.
            if (now < _next || !On)
            {
                return;
            }
            _next = now + 5f;
            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null)
                {
                    continue;
                }
                ZNetView nv = colony.GetComponent<ZNetView>();
                // Only the owner of the colony's record acts. This keeps one peer deciding for
                // each colony and lets Start write the last-feast time.
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                {
                    continue;
                }
                ZDOID id = colony.Id;
                bool alarmed = ColonyAlarm.Rang(id, 20f);
                bool was;
                // Fires once, on the tick where the alarm goes from raised to quiet: everyone
                // remembers the raid and one villager at home speaks.
                if (AlarmWas.TryGetValue(id, out was) && was && !alarmed)
                {
                    VillagerLife.RememberAll(id, MemoryKind.RaidFoughtOff, null);
                    LifeTalk.Line(AnyoneHome(colony), Topic.Raid);
                }
                AlarmWas[id] = alarmed;
                Gathering g;
                // A running gathering blocks everything below for this colony: no remembrance or
                // feast starts until the tick after it ends.
                if (Now.TryGetValue(id, out g))
                {
                    if (now >= g.Until)
                    {
                        End(colony, g);
                    }
                    continue;
                }
                string fallen;
                // The pending name is taken off whether or not it is mourned, so a remembrance
                // turned down here is not retried.
                if (PendingRemembrance.TryGetValue(id, out fallen))
                {
                    // One remembrance a day - deaths are frequent, and every evening standing in the
                    // firelight again would drown out everything else the villagers do.
                    PendingRemembrance.Remove(id);
                    long day;
                    // Held only if mourning is on and the colony has not mourned today, e.g.
                    // MournedOn 3 with Today 3 skips it and logs why.
                    if (LifeSettings.Current.Mourning && (!MournedOn.TryGetValue(id, out day) || day != Today))
                    {
                        MournedOn[id] = Today;
                        Start(colony, Kind.Remembrance, fallen);
                        continue;
                    }
                    Log.Info("[life] " + colony.State.Name + ": " + fallen + " is not mourned at the hearth - "
                        + (LifeSettings.Current.Mourning ? "the Kolony already mourned today" : "mourning is off"));
                }
                // Feasts start only in colony free time and when enabled; a called feast stays in
                // PendingFeast until then.
                if (!(FreeTime && LifeSettings.Current.FeastEveryDays > 0f))
                {
                    continue;
                }
                // Remove both reports whether a feast was called and consumes the call. If MayHold
                // then refuses, the call is gone.
                bool called = PendingFeast.Remove(id);
                // A called feast needs one day since the last; an uncalled one needs the
                // configured interval in days, both with enough people and meals.
                if (FeastRules.MayHold(People(colony), Meals(colony), DaysSince(colony), called, true,
                    LifeSettings.Current.FeastEveryDays))
                {
                    Start(colony, Kind.Feast, string.Empty);
                }
            }
        }

        /// <summary>Call a feast at the hearth the next chance there is. No sooner than a day after the last one.</summary>
        internal static string Ask(Settlement colony)
        {
            // Ask takes a Settlement; when MustAsk is set, only the command with the colony id
            // goes out and the text says it is on its way.
            if (!colony.IsValid)
            {
                return "No Kolony here.";
            }
            if (ColonyCommands.MustAsk)
            {
                ColonyCommands.Send(Net.Command.Feast, colony.Id.ToString());
                return "Calling a feast...";
            }
            return Call(colony.Live);
        }

        internal static string Call(Colony colony)
        {
            if (colony == null)
            {
                return "No Kolony here.";
            }
            if (!On)
            {
                return "Work in progress - Patreon supporters are testing it now.";
            }
            if (LifeSettings.Current.FeastEveryDays <= 0f)
            {
                return "Feasts are switched off on this server (Villager life: Feasts).";
            }
            if (Now.ContainsKey(colony.Id))
            {
                return "A feast is already under way.";
            }
            int people = People(colony);
            int meals = Meals(colony);
            float daysSinceLast = DaysSince(colony);
            // Called is passed as true, so the gate is at least three villagers, a meal each and a
            // day since the last feast; e.g. 4 villagers and 3 meals gives "needs a meal for each
            // of the 4 - the chests hold 3".
            if (!FeastRules.MayHold(people, meals, daysSinceLast, true, true, LifeSettings.Current.FeastEveryDays))
            {
                return "No feast yet: " + FeastRules.WhyNot(people, meals, daysSinceLast) + ".";
            }
            // Outside free time the call is queued; Tick starts it in free time only if MayHold
            // still passes then.
            if (!FreeTime)
            {
                PendingFeast.Add(colony.Id);
                return colony.State.Name + " will feast at the hearth in the free time after work.";
            }
            Start(colony, Kind.Feast, string.Empty);
            return colony.State.Name + " holds a feast at the hearth!";
        }

        private static void Start(Colony colony, Kind kind, string about)
        {
            Gathering g = new Gathering();
            g.Kind = kind;
            g.About = about ?? string.Empty;
            g.Centre = colony.transform.position;
            // Both kinds time out by Time.time: a feast after FeastRules.LastsSeconds (150 s), a
            // remembrance after the configured mourning seconds.
            g.Until = Time.time + (kind == Kind.Feast ? FeastRules.LastsSeconds : LifeSettings.Current.MourningSeconds);
            Now[colony.Id] = g;
            if (kind == Kind.Feast)
            {
                // Only a feast updates the last-feast time, so a remembrance does not delay the
                // next feast; the write needs ownership of the record.
                ZDO colonyZdo = Records.Zdo(colony.Id);
                if (colonyZdo != null && colonyZdo.IsOwner())
                {
                    colonyZdo.Set(LastKey, (long)WorldClock.Now);
                }
                ChronicleLog.Event(colony.Id, "held a feast at the hearth");
            }
            else
            {
                ChronicleLog.Event(colony.Id, "gathered at the hearth to remember " + about);
            }
            Log.Info("[life] " + colony.State.Name + ": " + (kind == Kind.Feast ? "a feast"
                : "a remembrance for " + about) + " at the hearth");
        }

        private static void End(Colony colony, Gathering g)
        {
            // Removed first, so the next Tick may start a new gathering for the colony.
            Now.Remove(colony.Id);
            // Only villagers still in Villager.Instances are counted, even if more ids are in
            // Came.
            List<Villager> came = new List<Villager>();
            foreach (Villager villager in Villager.Instances)
            {
                if (villager != null && g.Came.Contains(villager.Id))
                {
                    came.Add(villager);
                }
            }
            foreach (Villager villager in came)
            {
                VillagerLife.Remember(Records.ZdoOf(villager),
                    g.Kind == Kind.Feast ? MemoryKind.Feast : MemoryKind.Remembrance, g.About);
            }
            // Each pair of attendees is bonded once: n attendees give n(n-1)/2 bonds, e.g. 4 give
            // 6.
            if (VillagerLife.Relations)
            {
                for (int i = 0; i < came.Count; i++)
                {
                    for (int j = i + 1; j < came.Count; j++)
                    {
                        VillagerLife.Bond(came[i], came[j], 120f, true);
                    }
                }
            }
            Log.Info("[life] " + colony.State.Name + ": the " + (g.Kind == Kind.Feast ? "feast" : "remembrance")
                + " is over - " + came.Count + " came");
        }

        /// <summary>Someone in the colony has fallen: a remembrance at the hearth, at most one a day.</summary>
        internal static void Remembrance(ZDOID colony, string name)
        {
            if (!On || !LifeSettings.Current.Mourning)
            {
                return;
            }
            // A later death before Tick takes the pending one is not queued.
            if (!PendingRemembrance.ContainsKey(colony))
            {
                PendingRemembrance[colony] = name;
            }
        }

        /// <summary>A newcomer has moved in: everyone remembers it, and someone says hello.</summary>
        internal static void Welcome(Colony colony, Villager newcomer)
        {
            if (colony == null || newcomer == null)
            {
                return;
            }
            // The newcomer's own id is passed along with the name, as well as being skipped as
            // speaker below.
            VillagerLife.RememberAll(colony.Id, MemoryKind.Newcomer, newcomer.DisplayName(), newcomer.Id);
            // The newcomer is excluded so they don't welcome themselves; with no one else at home,
            // nobody speaks.
            Villager host = AnyoneHome(colony, newcomer);
            if (host != null)
            {
                LifeTalk.Line(host, Topic.Newcomer, newcomer.DisplayName());
            }
        }

        /// <summary>Are we at a gathering that has not eaten yet? (feasts)</summary>
        internal static bool WantsMeal(Villager villager)
        {
            if (!(On && villager != null) || villager.State.InAParty)
            {
                return false;
            }
            Colony colony = Colony.FindFor(Records.ZdoOf(villager));
            Gathering g;
            // True only during a feast of the villager's own colony and only until Ate records
            // them.
            return colony != null && Now.TryGetValue(colony.Id, out g) && g.Kind == Kind.Feast && !g.Ate.Contains(villager.Id);
        }

        internal static void Ate(Villager villager)
        {
            if (villager == null)
            {
                return;
            }
            Colony colony = Colony.FindFor(Records.ZdoOf(villager));
            Gathering g;
            // Recorded for any gathering in the colony, though only feasts ask for a meal.
            if (colony != null && Now.TryGetValue(colony.Id, out g))
            {
                g.Ate.Add(villager.Id);
            }
        }

        /// <summary>Is the colony gathered at the hearth? Then walk there and join in. False means just work on.</summary>
        /// <param name="doing">What they are said to be doing.</param>
        internal static bool Holds(Villager villager, Colony colony, Navigation.VillagerWalk walk,
                                   VillagerAnimation animation, float deltaTime, out string doing)
        {
            doing = string.Empty;
            Gathering g;
            // Villagers away in a party, or whose colony has no gathering, just work on.
            if (!(On && colony != null && !villager.State.InAParty && Now.TryGetValue(colony.Id, out g)))
            {
                return false;
            }
            // A feast only holds a villager in their own free time, by their traits.
            if (g.Kind == Kind.Feast && LifeSettings.Phase(VillagerLife.Traits(villager)) != DayPhase.Recreation)
            {
                return false;
            }
            // The low 16 bits of the id's hash give the angle, so a villager keeps the same spot
            // for as long as its hash stays the same. E.g. 0x4000 gives 16384 / 65536 = 0.25 turn,
            // π/2, a spot 3.2 m along +z from the centre.
            float angle = (villager.Id.GetHashCode() & 0xFFFF) / 65536f * Mathf.PI * 2f;
            Vector3 spot = g.Centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RingMeters;
            doing = g.Kind == Kind.Feast ? "feasting at the hearth" : "remembering " + g.About + " at the hearth";
            // Within 1.4 m of the spot counts as arrived.
            if (!Navigation.Journey.At(villager.transform.position, spot, 1.4f))
            {
                // Keeps walking while a path exists; if the path fails, the villager joins in
                // where they stand and still counts as come.
                MoveResult result = walk.MoveTowards(spot, 1.2f, false, deltaTime);
                if (result != MoveResult.PathFailed)
                {
                    return true;
                }
            }
            VillagerMovement.Stop(villager.GetComponent<MonsterAI>());
            villager.FaceTowards(g.Centre, deltaTime);
            // Added every frame they are held; the set keeps one entry per villager.
            g.Came.Add(villager.Id);
            Place place = villager.Memory.Of<Place>();
            if (Time.time >= place.NextCheer)
            {
                // An emote every 10 to 20 seconds. At a feast a toast comes half the time, and
                // cheer and dance a quarter each; at a remembrance it is always kneel.
                place.NextCheer = Time.time + UnityEngine.Random.Range(10f, 20f);
                string cheer = g.Kind == Kind.Feast
                    ? (UnityEngine.Random.value < 0.5f ? "toast" : (UnityEngine.Random.value < 0.5f ? "cheer" : "dance"))
                    : "kneel";
                if (animation != null)
                {
                    animation.Emote(cheer);
                }
            }
            if (Time.time >= place.NextLine)
            {
                // A spoken line every 25 to 50 seconds, with the gathering's About (the fallen
                // name, or empty) passed along.
                place.NextLine = Time.time + UnityEngine.Random.Range(25f, 50f);
                LifeTalk.Line(villager, g.Kind == Kind.Feast ? Topic.Feast : Topic.Grief, g.About);
            }
            return true;
        }

        /// <summary>Villagers who belong to the colony. Those away in a party do not count.</summary>
        private static int People(Colony colony)
        {
            int count = 0;
            foreach (Villager villager in Villager.Instances)
            {
                ZDO zdo = Records.ZdoOf(villager);
                // Villagers without a record or away in a party are not counted.
                if (zdo == null || villager.State.InAParty)
                {
                    continue;
                }
                Colony home = Colony.FindFor(zdo);
                if (home != null && home.Id == colony.Id)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Someone of the colony at home, other than the one given, to speak for it.</summary>
        private static Villager AnyoneHome(Colony colony, Villager but = null)
        {
            // Returns the first match in Villager.Instances order, or null when nobody of the
            // colony is at home.
            foreach (Villager villager in Villager.Instances)
            {
                if (villager == null || villager == but)
                {
                    continue;
                }
                Colony home = Colony.FindFor(Records.ZdoOf(villager));
                if (home != null && home.Id == colony.Id && !villager.State.InAParty)
                {
                    return villager;
                }
            }
            return null;
        }

        /// <summary>How many meals the colony's own stock could give: the sum of items with food value.</summary>
        private static int Meals(Colony colony)
        {
            int meals = 0;
            // Sums the stack counts of food items only, e.g. food entries of 5 and 3 beside 20 of
            // something else give 8 meals.
            foreach (KeyValuePair<string, int> entry in Stock.Contents((Settlement)colony))
            {
                bool food;
                if (!IsFood.TryGetValue(entry.Key, out food))
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // An item counts as food when its shared data gives it a food value above
                    // zero.
                    food = drop != null && drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_food > 0f;
                    IsFood[entry.Key] = food;
                }
                if (food)
                {
                    meals += entry.Value;
                }
            }
            return meals;
        }

        private static float DaysSince(Colony colony)
        {
            ZDO zdo = Records.Zdo(colony.Id);
            long last = zdo != null ? zdo.GetLong(LastKey, 0L) : 0L;
            // No record or no feast yet gives 999 days, so any interval has passed; otherwise e.g.
            // last 3600, now 9000, 1800-second days gives 3 days.
            return last <= 0L ? 999f : (float)((WorldClock.Now - last) / DayLength);
        }
    }
}
