using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // Where the serving world writes: villagers' work, jobs and events
    // are counted into their colony's days while the world is served,
    // and the pages that changed are written back every half minute.
    internal sealed class ChronicleLog : MonoBehaviour
    {
        /// <summary>
        /// Counts between flushes live only in memory, so up to this long of history can be lost if
        /// the process stops.
        /// </summary>
        private const float FlushSeconds = 30f;

        // What this copy is holding for each loaded colony, today
        // included: a colony that is counting must be read from here
        // rather than from wherever its days page was decoded last.
        private static readonly Dictionary<ZDOID, List<ChronicleDay>> Days =
            new Dictionary<ZDOID, List<ChronicleDay>>();

        /// <summary>
        /// Colonies whose cached days differ from their stored page.
        /// </summary>
        private static readonly HashSet<ZDOID> Dirty = new HashSet<ZDOID>();

        private Cadence _flush;

        static ChronicleLog()
        {
            // Both caches are per world; keeping them across worlds would write one world's days
            // into another's records.
            WorldScoped.OnReset(delegate { Days.Clear(); Dirty.Clear(); });
        }

        internal static void Register(GameObject host) => host.AddComponent<ChronicleLog>();

        private void Update()
        {
            // _flush is a struct field; each instance waits out its first interval before
            // flushing.
            if (!_flush.Due) return;
            _flush.Rearm(FlushSeconds);
            FlushAll();
        }

        // Counts only where the world is served.
        private static bool Counting =>
            ZNet.instance != null && ZNet.instance.IsServer();

        // The day being written on: the world's day, or 0 with no world.
        internal static int DayNow =>
            EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay() : 0;

        internal static void Note(
            Villager villager, ChronicleSection section, string item, int amount)
        {
            // Clients return here, so only the serving copy writes history and the page has one
            // author.
            if (!Counting || villager == null || amount <= 0 || string.IsNullOrEmpty(item))
                return;

            ZDO zdo = Records.ZdoOf(villager);
            ZDOID colony;
            ChronicleDay day = TodayFor(zdo, out colony);
            if (day == null) return;

            Chronicle.Add(day, section,
                PersistentZdoReference.Get(zdo), villager.DisplayName(), item, amount);
            // Marked only after a successful add path; a colony with no loaded record never enters
            // Dirty.
            Dirty.Add(colony);
        }

        // An empty hand counts for nothing, so a call with no item
        // does not ask which colony's book the work is for.
        internal static void Note(
            Villager villager, ChronicleSection section, ItemDrop.ItemData item, int amount)
        {
            if (item == null) return;
            Note(villager, section, Carrying.NameOf(item), amount);
        }

        // Which of the villager's jobs this is, by the name the job goes
        // by, so the chronicle reads the way other surfaces name it.
        internal static void Job(Villager villager, string job)
        {
            if (!Counting || villager == null || string.IsNullOrEmpty(job)) return;

            ZDO zdo = Records.ZdoOf(villager);
            ZDOID colony;
            ChronicleDay day = TodayFor(zdo, out colony);
            if (day == null) return;

            Chronicle.AddJob(day, PersistentZdoReference.Get(zdo), villager.DisplayName(), job);
            Dirty.Add(colony);
        }

        // Something the book should record besides the counts: a colony
        // was founded, a raid broke it, a strike succeeded, a feast was
        // held.
        internal static void Event(ZDOID colony, string line)
        {
            // The id is normalised before the check, so events for any id of the same colony land
            // on one page.
            colony = Kolony.IdOf(colony);
            if (!Counting || colony.IsNone() || string.IsNullOrEmpty(line)) return;

            ChronicleDay day = Today(colony);
            if (day == null) return;

            Chronicle.AddEvent(day, line);
            Dirty.Add(colony);
        }

        private static ChronicleDay TodayFor(ZDO villager, out ZDOID colony)
        {
            colony = villager != null
                ? Kolony.IdOf(ColonyMembership.GetColony(villager)) : ZDOID.None;
            return colony.IsNone() ? null : Today(colony);
        }

        private static ChronicleDay Today(ZDOID colony)
        {
            // No loaded record, no page to write on.
            if (Records.Zdo(colony) == null) return null;

            List<ChronicleDay> days = Loaded(colony);
            if (days == null) return null;

            // -1 stands for no days yet, so a first day on an empty book does not mark it dirty by
            // itself.
            int before = days.Count > 0 ? days[days.Count - 1].Day : -1;
            ChronicleDay today = Chronicle.Today(days, DayNow);
            // Rolling to a new day changes the page even before anything is counted on it.
            if (before >= 0 && before != today.Day) Dirty.Add(colony);
            return today;
        }

        internal static List<ChronicleDay> Read(ZDOID colony)
        {
            colony = Kolony.IdOf(colony);
            // The serving copy reads its live cache, which holds counts not yet flushed; other
            // copies decode what was last stored.
            if (Counting) return Loaded(colony) ?? new List<ChronicleDay>();

            Settlement home = DeathLedger.HomeOf(colony);
            return Chronicle.Decode(
                ChronicleStore.Get(home.IsValid ? home.State.Wide : null));
        }

        internal static string Text(ZDOID colony) => Chronicle.Encode(Read(colony));

        private static List<ChronicleDay> Loaded(ZDOID colony)
        {
            List<ChronicleDay> loaded;
            // A decoded page stays cached until Handover or a world reset, so later changes to the
            // stored page are not seen here.
            if (Days.TryGetValue(colony, out loaded)) return loaded;

            ZDO zdo = Records.Zdo(colony);
            if (zdo == null) return null;

            loaded = Chronicle.Decode(ChronicleStore.Get(zdo));
            Days[colony] = loaded;
            return loaded;
        }

        internal static void FlushAll()
        {
            if (Dirty.Count == 0 || !Counting) return;

            // FlushAll clears the set afterwards, so colonies skipped here for having no record
            // lose their dirty mark.
            foreach (ZDOID colony in Dirty)
            {
                List<ChronicleDay> days;
                if (!Days.TryGetValue(colony, out days)) continue;

                ZDO zdo = Records.Zdo(colony);
                if (zdo == null) continue;
                ChronicleStore.Set(zdo, Chronicle.Encode(days));
            }

            Dirty.Clear();
        }

        // A combine: one colony's history joins the other's and its own
        // page is removed.
        internal static void Fold(ZDO from, ZDO into)
        {
            if (from == null || into == null || !Counting) return;

            // Pending counts are written and cached pages dropped, so the
            // merge reads both stored pages as they are now.
            Handover(from.m_uid);
            Handover(into.m_uid);

            List<ChronicleDay> theirs = Chronicle.Decode(ChronicleStore.Get(from));
            // With nothing to merge, only the other page is removed and ours stays as stored.
            if (theirs.Count == 0) { ChronicleStore.Forget(from); return; }

            List<ChronicleDay> ours = Chronicle.Decode(ChronicleStore.Get(into));
            Chronicle.Merge(ours, theirs);
            ChronicleStore.Set(into, Chronicle.Encode(ours));
            ChronicleStore.Forget(from);
        }

        internal static void Handover(ZDOID kolony)
        {
            FlushAll();
            Days.Remove(kolony);
        }
    }
}
