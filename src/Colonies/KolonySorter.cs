using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Villagers;
using Jalnolor.Jobs;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Sorts player hearths into Kolonies: each new hearth founds one, joins its owner's
    /// Kolony as a base, stands unclaimed, or is taken down when the world's limit or
    /// another Kolony's ground forbids it. A hearth that is lost hands its people to the
    /// Kolony's nearest remaining base, and a capital that went missing is replaced.
    /// </summary>
    internal static class KolonySorter
    {
        //  Hearths to look at on the next pass even when the sweep does not reach them;
        //  dropped once they are sorted or gone.
        private static readonly List<ZDOID> Poked = new List<ZDOID>();

        //  Kolonies that lost a base - the pass tidies their places again.
        private static readonly List<ZDOID> Shrunk = new List<ZDOID>();

        //  A hearth whose capital could not be found, and for how many passes: the first pass
        //  after a clone reaches this machine the record may not have landed yet, and what a
        //  promotion does cannot be taken back.
        private static readonly Dictionary<ZDOID, int> Adrift = new Dictionary<ZDOID, int>();
        /// <summary>
        /// A hearth is promoted only after it has missed its capital on five passes in a row; at
        /// the two-second pass cadence that is about ten seconds.
        /// </summary>
        private const int PassesAdrift = 5;
        private static ZDOMan _heard;

        //  Kolonies whose capital was replaced; their villagers are found again by the driver.
        internal static readonly List<ZDOID> Pending = new List<ZDOID>();

        static KolonySorter()
        {
            // The lists hold ZDOIDs of one world, so a world reset empties them all before another
            // world's ids can meet them.
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear()
        {
            Poked.Clear();
            Shrunk.Clear();
            Adrift.Clear();
            Pending.Clear();
            Settled = false;
            // Forgetting the manager lets Listen subscribe again to the next world's ZDOMan.
            _heard = null;
        }

        internal static void Poke(ZDOID hearth)
        {
            // The queue holds at most 64 hearths; further pokes are dropped until a pass clears
            // sorted or vanished ones, and duplicates and None are ignored.
            if (!hearth.IsNone() && !Poked.Contains(hearth) && Poked.Count < 64) Poked.Add(hearth);
        }

        //  Watches the ZDO manager for destroyed hearths, once per manager.
        internal static void Listen()
        {
            ZDOMan z = ZDOMan.instance;
            // Subscribing once per manager instance keeps a destroyed hearth from being handled
            // twice per destruction.
            if (z == null || z == _heard) return;
            z.m_onZDODestroyed += OnDestroyed;
            _heard = z;
        }

        private static void OnDestroyed(ZDO zdo)
        {
            if (!Kolony.IsPlayerHearth(zdo)) return;
            // Only the server closes a lost base; on a client the destroy event is ignored.
            if ((Object)ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The exception is caught here because the handler runs inside the manager's destroy
            // callback, and letting it escape would break out of that callback.
            try { BaseLost(zdo); }
            catch (System.Exception e) { Log.Error($"[kolony] a lost base could not be closed cleanly: {e}"); }
        }

        internal static int Kolonies()
        {
            int n = 0;
            foreach (ZDO zdo in Membership.Capitals()) n++;
            return n;
        }

        /// <summary>
        /// With the multi-colony gate off the world keeps exactly one Kolony; with it on, a
        /// negative configured value counts as zero.
        /// </summary>
        internal static int Limit => FeatureGates.MultiColony ? Mathf.Max(0, ModConfig.MaxKolonies.Value) : 1;

        internal static bool Works(ZDOID kolony)
        {
            // With several Kolonies allowed, or for a building with no Kolony, everything works;
            // otherwise only the earliest-founded Kolony does.
            if (FeatureGates.MultiColony || kolony.IsNone()) return true;
            // The earliest Kolony is found again at most once a second, because every building
            // being raised asks this and a full capital walk per call would be costly.
            if (Time.time >= _oldestAt)
            {
                _oldestAt = Time.time + 1f;
                _oldest = ZDOID.None;
                ZDO first = null;
                foreach (ZDO zdo in Membership.Capitals())
                {
                    // Founding time breaks ties by the uid text, so two capitals placed in the
                    // same tick still give one fixed order.
                    if (first == null || KolonyRules.FoundedBefore(HearthLimit.PlacedAt(zdo), zdo.m_uid.ToString(),
                            HearthLimit.PlacedAt(first), first.m_uid.ToString()))
                        first = zdo;
                }
                if (first != null) _oldest = first.m_uid;
            }
            // When no capital exists yet, every Kolony is let work.
            return KolonyRules.Works(false, _oldest.IsNone() || _oldest == kolony);
        }

        private static readonly List<ZDO> Unsorted = new List<ZDO>();
        private static readonly List<ZDO> Scratch = new List<ZDO>();

        //  Whichever Kolony was founded first, kept for a second: every building that
        //  is being raised asks.
        private static ZDOID _oldest = ZDOID.None;
        private static float _oldestAt;

        internal static void Pass()
        {
            if (ZDOMan.instance == null) return;
            Unsorted.Clear();
            // Hearths are sorted busiest first: a hearth that already holds people wins the limit
            // over an empty one placed earlier.
            foreach (ZDO h in PlayerHearths()) if (!Kolony.Sorted(h)) Unsorted.Add(h);
            //  Ordered by the people a hearth holds and when it went down.
            Unsorted.Sort((a, b) =>
            {
                int pa = People(a), pb = People(b);
                long ta = HearthLimit.PlacedAt(a), tb = HearthLimit.PlacedAt(b);
                return KolonyRules.SortsBefore(pa, ta, pb, tb) ? -1 : KolonyRules.SortsBefore(pb, tb, pa, ta) ? 1 : 0;
            });
            foreach (ZDO h in Unsorted)
            {
                // One failing hearth is reported and skipped, so the rest of the pass still runs.
                try { Sort(h); }
                catch (System.Exception e)
                {
                    Chatter.Warn("[kolony] sort", $"[kolony] a hearth could not be sorted into a Kolony: {e.Message}");
                }
            }
            // Pokes stay queued while their hearth exists and is still unsorted, so a hearth that
            // could not be edited this pass is tried again.
            Poked.RemoveAll(id => Records.Zdo(id) == null || Kolony.Sorted(Records.Zdo(id)));

            //  Kolonies that lost a base tidy their places.
            foreach (ZDOID c in Shrunk) TidyPlaces(c);
            Shrunk.Clear();
            Mend();
            Settled = true;
        }

        //  True once a pass has run on this machine.
        internal static bool Settled { get; private set; }

        private static List<ZDO> PlayerHearths()
        {
            // Scratch is shared with Pass and OnAnothersGround, so the list returned here is
            // overwritten by the next call.
            Kolony.Hearths(Scratch);
            foreach (ZDOID id in Poked)
            {
                ZDO z = Records.Zdo(id);   // not cell-bound, so a hearth the walk did not reach is still looked at
                if (Kolony.IsPlayerHearth(z) && !Scratch.Contains(z)) Scratch.Add(z);
            }
            return Scratch;
        }

        private static int People(ZDO hearth) =>
            ColonyMembers.Decode(hearth.GetString(StringExtensionMethods.GetStableHashCode("jalnolor.colony.villagers"), string.Empty)).Count;

        private static void Sort(ZDO hearth)
        {
            long creator = hearth.GetLong(ZDOVars.s_creator);
            ZDO own = Membership.KolonyOf(creator);
            bool fresh = HearthLimit.PlacedNow(hearth);
            // Only a freshly placed hearth is refused for standing on another's ground; one
            // already in the world before this pass is never taken down for it.
            SortVerdict verdict = KolonyRules.Sort(creator != 0L, own != null, fresh,
                fresh && OnAnothersGround(hearth.GetPosition(), own?.m_uid ?? ZDOID.None), Kolonies(), Limit);

            //  A hearth over the world's limit, or placed on another Kolony's ground, is taken down:
            //  dropped where it stood, the materials recoverable, and a reason given.
            if (verdict == SortVerdict.Refuse || verdict == SortVerdict.RefuseGround)
            {
                Colony held = Colony.ById(hearth.m_uid);
                // The take-down needs the live Colony; a hearth with no loaded Colony is left
                // unsorted and is judged again on a later pass.
                if (held != null)
                {
                    HearthLimit.TakeDown(held, hearth, verdict == SortVerdict.Refuse
                        ? LimitSaid()
                        : "That ground belongs to another Kolony - the hearth was taken down and its materials dropped where it stood.");
                }
                return;
            }
            // Without ownership nothing is written; the hearth stays unsorted for the next pass.
            if (!Ownership.Edit(hearth)) return;
            ColonyRegistry.Note(hearth);   // so the Kolony's own sweep finds it again after a restart

            // A join that fails leaves the hearth as a Kolony nobody belongs to instead of
            // dropping it.
            if (verdict == SortVerdict.Join) { if (Join(hearth, own)) return; verdict = SortVerdict.FoundUnclaimed; }

            Kolony.MarkSorted(hearth);
            HearthLimit.Recount();
            ColonyState v = new ColonyState(hearth);
            if (string.IsNullOrEmpty(v.Name)) v.SetName(ColonyNames.Random());
            if (verdict == SortVerdict.Found)
            {
                Membership.Add(v, creator, MembershipActs.PlayerName(creator));
                Log.Info($"[kolony] '{v.Name}' founded by {MembershipActs.PlayerName(creator)} ({creator})");
                if (fresh) ColonyCommands.TellPlayer(creator, $"You founded {v.Name}.");
            }
            else Log.Info($"[kolony] '{v.Name}' stands as a Kolony nobody belongs to yet");
        }

        //  Whether a point lies inside the place a hearth other than the given Kolony's own
        //  claims: its radius, and what its flags added when they were raised.
        internal static bool OnAnothersGround(Vector3 point, ZDOID own)
        {
            // Hearths without a Kolony, and the asking Kolony's own hearths, claim no ground
            // against it.
            List<Circle> areas = new List<Circle>();
            foreach (ZDO other in PlayerHearths())
            {
                if (!Kolony.Sorted(other)) continue;
                ZDOID kolony = Kolony.IdOf(other);
                if (kolony.IsNone() || kolony == own) continue;
                if (new Circle(other.GetPosition(), Colony.ConfiguredRadius).Contains(point)) return true;
                areas.Clear();
                KolonyReach.CollectFlagAreas(other, areas);
                foreach (Circle a in areas) if (a.Contains(point)) return true;
            }
            return false;
        }

        private static string LimitSaid() =>
            Limit == 1
                ? "This world keeps one Kolony - that hearth was taken down and its materials dropped where it stood."
                : $"This world keeps {Limit} Kolonies - that hearth was taken down and its materials dropped where it stood.";

        //  True when the hearth was made a base of the capital. If the members, jobs or
        //  parties would not fit together, both are left as they were and the caller falls
        //  back to founding.
        private static bool Join(ZDO hearth, ZDO capital)
        {
            // A hearth joined to itself, or a join with either side missing, is refused before
            // anything is read.
            if (hearth == null || capital == null || hearth.m_uid == capital.m_uid) return false;
            if (!Ownership.Edit(hearth) || !Ownership.Edit(capital)) return false;

            ColonyState o = new ColonyState(capital);
            ColonyState j = new ColonyState(hearth);
            string baseName = j.Name;
            string hearthId = PersistentZdoReference.Ensure(hearth);
            string name = string.IsNullOrEmpty(baseName) ? FreshBaseName(capital.m_uid) : baseName;
            // The capital needs a persistent reference; without one nothing has been written yet,
            // so refusing here leaves both sides as they were.
            if (string.IsNullOrEmpty(PersistentZdoReference.Ensure(capital))) return false;

            //  The villager lists are merged; both must read back whole to be trusted.
            int villagersKey = StringExtensionMethods.GetStableHashCode("jalnolor.colony.villagers");
            string kept = hearth.GetString(villagersKey, string.Empty);
            List<ZDOID> mine = o.GetMembers(ColonyMemberKind.Villager);
            List<ZDOID> theirs = j.GetMembers(ColonyMemberKind.Villager);
            // A list that decodes to fewer entries than its text holds counts as not read whole,
            // and refuses the merge instead of losing villagers.
            bool intact = ColonyState.ReadBack(theirs.Count, kept) && ColonyState.ReadBack(mine.Count, capital.GetString(villagersKey, string.Empty));
            int before = mine.Count;
            int carried = 0;
            // A villager listed on both sides is counted as carried, not added twice.
            foreach (ZDOID id in theirs) { if (mine.Contains(id)) carried++; else mine.Add(id); }

            //  A base's job that clashes with one of the Kolony's under the same id is kept
            //  under a new id, named after the base.
            List<JobDefinition> mineJobs = o.GetJobs(), theirJobs = j.GetJobs();
            // Job text that is present but decodes to nothing is treated as unreadable.
            bool hadText = (mineJobs.Count > 0 || !o.HasJobsText) && (theirJobs.Count > 0 || !j.HasJobsText);
            int startWords = mineJobs.Count;
            int carriedWords = 0;
            var reid = new Dictionary<string, string>();
            foreach (JobDefinition foreign in theirJobs)
            {
                JobDefinition mine0 = JobDefinition.ById(mineJobs, foreign.Id);
                if (mine0 == null) { mineJobs.Add(foreign); continue; }
                // Jobs with the same id and the same encoded form are one job, not a clash.
                if (SameJob(mine0, foreign)) { carriedWords++; continue; }
                // A renamed job gets a new GUID id; reid keeps old id to new id so queues and
                // villagers can follow.
                string fresh = System.Guid.NewGuid().ToString("N");
                reid[foreign.Id] = fresh;
                foreign.Id = fresh;
                foreign.Name += " (" + name + ")";
                mineJobs.Add(foreign);
            }

            List<BandRecord> bands = o.GetBands(out bool haveBands), theirBand = j.GetBands(out bool gotBands);
            int bandsBefore = bands.Count;
            int carriedBands = 0;
            foreach (BandRecord band in theirBand)
            {
                if (bands.Exists(b => b.Id == band.Id)) { carriedBands++; continue; }
                bands.Add(band);
            }

            // The caps are 4096 villagers, 256 jobs and 12 parties; all three checks run before
            // any write, so a refusal leaves both records untouched.
            if (!KolonyRules.MayMerge(intact, before, theirs.Count, carried, 4096)
                || !KolonyRules.MayMerge(hadText, startWords, theirJobs.Count, carriedWords, 256)
                || !KolonyRules.MayMerge(haveBands && gotBands, bandsBefore, theirBand.Count, carriedBands, 12))
            {
                Log.Warning($"[kolony] '{baseName}' could not be made a base of '{o.Name}': a list of one of them does not read, or the two together are longer than a list may be. Both are left as they were.");
                return false;
            }

            //  The base's death records move to the capital, their queues under the new job ids.
            Settlement mineSet = new Settlement(j, hearth.m_uid, hearth.GetPosition());
            Settlement theirSet = new Settlement(o, capital.m_uid, capital.GetPosition());
            List<DeathRecord> theirDeaths = DeathLedger.Read(theirSet);
            foreach (DeathRecord record in DeathLedger.Read(mineSet))
            {
                // A record without a home base is stamped with the base it came from, so it still
                // names where it was lost after the move.
                if (string.IsNullOrEmpty(record.HomeBase)) record.HomeBase = hearthId;
                record.Queue = JobQueueCodec.Renamed(record.Queue, reid);
                record.PartyQueue = JobQueueCodec.Renamed(record.PartyQueue, reid);
                theirDeaths.Add(record);
            }
            int jobsKey = StringExtensionMethods.GetStableHashCode("jalnolor.colony.jobs.revision"),
                bandsKey = StringExtensionMethods.GetStableHashCode("jalnolor.colony.bands.revision");
            // Each revision is set one past the larger of the two sides, so readers of either one
            // see a change.
            int jobsRev = Mathf.Max(capital.GetInt(jobsKey), hearth.GetInt(jobsKey)) + 1;
            int bandsRev = Mathf.Max(capital.GetInt(bandsKey), hearth.GetInt(bandsKey)) + 1;

            ChronicleLog.Fold(hearth, capital);
            // Each list is written only when the base brought something new, so the capital's text
            // is left as it was otherwise.
            if (theirs.Count > 0) capital.Set(villagersKey, ColonyMembers.Encode(mine));
            if (theirJobs.Count > carriedWords) o.SetJobs(mineJobs);
            if (theirBand.Count > carriedBands) o.SetBands(bands);
            if (theirDeaths.Count > 0) DeathLedger.Write(theirSet, DeathLedger.Trimmed(theirDeaths));

            //  The revisions move past both sides, so every reader picks up the merged lists.
            capital.Set(jobsKey, jobsRev);
            capital.Set(bandsKey, bandsRev);

            //  And the people's own records follow them, so the jobs they were given still
            //  exist under the names the Kolony has for them now.
            if (reid.Count > 0)
            {
                foreach (ZDOID id in theirs)
                {
                    ZDO z = Records.Zdo(id);
                    if (z == null || !Ownership.Edit(z)) continue;
                    new VillagerState(z).RenameJobs(reid);
                }
            }

            //  The base's own wide lists are cleared: the capital holds them now.
            foreach (string key in KolonyKeys.WideStrings) hearth.Set(StringExtensionMethods.GetStableHashCode(key), string.Empty);
            foreach (string key in KolonyKeys.WideInts) hearth.Set(StringExtensionMethods.GetStableHashCode(key), 0);

            Kolony.Attach(hearth, capital);
            j.SetBaseName(name);
            Kolony.MarkSorted(hearth);
            HearthLimit.Recount();
            Log.Info($"[kolony] '{name}' is a base of '{o.Name}' now " +
                $"({theirs.Count} villager(s), {theirJobs.Count - carriedWords} job(s) - " +
                $"{reid.Count} of them under a new id, {theirBand.Count - carriedBands} party(ies) brought in)");
            ChronicleLog.Event(capital.m_uid, name + " became a base of " + o.Name);
            if (HearthLimit.PlacedNow(hearth))
            {
                ColonyCommands.TellPlayer(hearth.GetLong(ZDOVars.s_creator), name + " is a new base of " + o.Name + ".");
            }
            return true;
        }

        private static bool SameJob(JobDefinition a, JobDefinition b)
        {
            string One(JobDefinition d) => ColonyState.EncodeJobs(new List<JobDefinition> { d });
            return One(a) == One(b);
        }

        //  A base's name comes from the names pool with a counter fallback - it must
        //  not collide with another base, or the UI could not tell them apart.
        private static string FreshBaseName(ZDOID kolony)
        {
            var taken = new HashSet<string>();
            var hearths = new List<ZDO>();
            Kolony.Bases(kolony, hearths);
            // The labels of the existing bases are the names a new base must not take.
            foreach (ZDO z in hearths) taken.Add(new ColonyState(z).BaseLabel);
            // Twenty random draws are tried; if all collide, the base is named by its count, so
            // with 3 bases it becomes "Base 4".
            for (int i = 0; i < 20; i++)
            {
                string n = ColonyNames.Random();
                if (!taken.Contains(n)) return n;
            }
            return $"Base {hearths.Count + 1}";
        }

        //  A sorted hearth left the world. Its structures are let go; when the Kolony has other
        //  bases, a lost capital is promoted away first, and the members who lived here move to
        //  the nearest base that still stands.
        private static void BaseLost(ZDO lost)
        {
            if (!Kolony.Sorted(lost)) return;
            ColonyState state = new ColonyState(lost);
            ZDOID kolony = Kolony.IdOf(lost);
            // A hearth that names no capital is itself the capital.
            bool wasCapital = !Kolony.HasCapital(lost);
            string lostBase = state.BaseLabel;
            string name = state.Name;

            //  Only this hearth's own stamp is broken: another Kolony's place must not be taken from it.
            foreach (StructureRecord place in state.GetStructures())
            {
                ZDO z = Records.Zdo(place.Id);
                // Only structures still stamped with this hearth are released, so a place now held
                // by another Kolony keeps its stamp.
                if (z == null || !ColonyMembership.BelongsTo(z, lost.m_uid)) continue;
                if (Ownership.Edit(z)) ColonyMembership.SetColony(z, ZDOID.None);
            }

            //  The Kolony's other bases - the registry may still list the hearth that is going.
            List<ZDO> lineage = new List<ZDO>();
            if (!kolony.IsNone()) Kolony.Bases(kolony, lineage);
            // The hearth being destroyed may still be listed, so it is removed here before the
            // count is taken.
            lineage.RemoveAll(b => b == null || b.m_uid == lost.m_uid);
            HearthLimit.Recount();
            if (lineage.Count == 0)
            {
                // With no other base the Kolony ends: what it stored is spilled at the hearth's
                // position and its chronicle is dropped.
                OverflowStore.Spill(state, lost.GetPosition());
                ChronicleStore.Forget(lost);
                Log.Info($"[kolony] '{name}' lost its last hearth and is no more");
                return;
            }

            ZDO target = NearestOf(lineage, lost.GetPosition());

            if (wasCapital)
            {
                //  Anything filed under the capital's own id is handed to the Kolony's log before the
                //  id changes.
                ChronicleLog.Handover(lost.m_uid);
                Kolony.Promote(lost, target, lineage);
                kolony = target.m_uid;
                Log.Info($"[kolony] '{name}' lost its capital; {new ColonyState(target).BaseLabel} keeps the Kolony now");
            }

            int moved = 0;
            ColonyState t = new ColonyState(target);
            foreach (ZDOID id in t.GetMembers(ColonyMemberKind.Villager))
            {
                ZDO z = Records.Zdo(id);
                // Only villagers still stamped with the lost hearth move; any re-pointed elsewhere
                // stay where they are.
                if (z == null || ColonyMembership.GetColony(z) != lost.m_uid) continue;   // already re-pointed elsewhere
                if (SetHomeBase(z, target)) moved++;
            }
            // The Kolony id is recorded after promotion, so the tidy pass looks at the id the
            // Kolony now has.
            if (!Shrunk.Contains(kolony)) Shrunk.Add(kolony);
            string newPlace = t.BaseLabel;
            Log.Info($"[kolony] '{name}' lost its base {lostBase}; {moved} villager(s) now live at {newPlace}");
            ChronicleLog.Event(kolony, moved > 0
                ? $"{lostBase} was lost; {moved} of its people moved to {newPlace}"
                : $"{lostBase} was lost");
            ColonyCommands.TellMembers(t, moved > 0
                ? $"{name} lost its base {lostBase}. {moved} of its people are moving to {newPlace}."
                : $"{name} lost its base {lostBase}.");
        }

        //  The nearest of a Kolony's bases to a world position, for where its people live once
        //  that place is gone.
        private static ZDO NearestOf(List<ZDO> bases, Vector3 to)
        {
            var distances = new List<float>(bases.Count);
            foreach (ZDO z in bases) distances.Add(Utils.DistanceXZ(z.GetPosition(), to));
            // Nearest returns -1 for an empty list, which gives null here.
            int i = KolonyRules.Nearest(distances);
            return i < 0 ? null : bases[i];
        }

        //  Moves a villager to another base: their colony stamp and their home beside its hearth.
        internal static bool SetHomeBase(ZDO villager, ZDO hearth)
        {
            if (villager == null || hearth == null || !Ownership.Edit(villager)) return false;
            // The stamp is written before the home, so the villager counts as a member of the new
            // base even if setting the home then fails.
            ColonyMembership.SetColony(villager, hearth.m_uid);
            new VillagerState(villager).SetHome(Kolony.Beside(hearth));
            return true;
        }

        //  Checked the moment a villager's own recorded home base is gone: finds the Kolony they belong to and
        //  its base nearest to them, and moves their home to it.
        internal static bool Rehome(ZDO villager)
        {
            if (villager == null) return false;
            foreach (ZDO zdo in Membership.Capitals())
            {
                ColonyState state = new ColonyState(zdo);
                if (!state.GetMembers(ColonyMemberKind.Villager).Contains(villager.m_uid)) continue;
                ZDO nearest = Kolony.NearestBase(zdo.m_uid, villager.GetPosition());
                // A villager is matched with the first capital that lists them; if that Kolony has
                // no base or the villager cannot be edited, no other Kolony is tried.
                if (nearest == null || !SetHomeBase(villager, nearest)) return false;
                Log.Info("[kolony] " + new VillagerState(villager).Name + "'s base was gone; they live at " + new ColonyState(nearest).BaseLabel + " now");
                return true;
            }
            return false;
        }

        private static void TidyPlaces(ZDOID kolony)
        {
            foreach (Colony c in Colony.Live())
            {
                if (c.State.KolonyId != kolony) continue;
                c.DropGoneJobAreas();
                // Only the first live Colony carrying this Kolony id is tidied.
                return;
            }
        }

        private static void Mend()
        {
            List<ZDO> lost = null;
            foreach (ZDO zdo in PlayerHearths())
            {
                // A hearth that is a capital, or whose capital resolves, is taken off the adrift
                // count.
                if (!Kolony.HasCapital(zdo) || Kolony.CapitalOf(zdo) != null) { Adrift.Remove(zdo.m_uid); continue; }
                Adrift.TryGetValue(zdo.m_uid, out int age);
                Adrift[zdo.m_uid] = ++age;
                if (age >= PassesAdrift) (lost ??= new List<ZDO>()).Add(zdo);
            }
            if (lost == null) return;

            //  Bases whose capital has stayed unreachable are grouped by the Kolony they name;
            //  the first of each group becomes its capital.
            int keyId = StringExtensionMethods.GetStableHashCode("jalnolor.kolony.persistent-id.v1");
            var bySide = new Dictionary<string, List<ZDO>>();
            foreach (ZDO z in lost)
            {
                // Lost bases are grouped by the persistent id they carry, so bases of one Kolony
                // are promoted together under one survivor.
                string key = z.GetString(keyId);
                if (!bySide.TryGetValue(key, out var side)) bySide[key] = side = new List<ZDO>();
                side.Add(z);
                Adrift.Remove(z.m_uid);
            }
            foreach (List<ZDO> side in bySide.Values)
            {
                // Each group has at least one base, so the first entry always exists.
                ZDO survivor = side[0];

                //  The bases' death records move onto the survivor.
                var record = new List<DeathRecord>();
                foreach (ZDO z in side)
                {
                    var held = DeathLedger.Read(z);
                    if (held.Count == 0) continue;
                    string hearthName = PersistentZdoReference.Get(z);
                    foreach (DeathRecord one in held) { if (string.IsNullOrEmpty(one.HomeBase)) one.HomeBase = hearthName; record.Add(one); }

                    //  Cleared with what was put on it: what is left on it would otherwise
                    //  be counted again the next time the record is asked.
                    DeathLedger.Write(z, new List<DeathRecord>());
                }

                Kolony.Promote(null, survivor, side);
                if (record.Count > 0) DeathLedger.Write(survivor, DeathLedger.Trimmed(record));

                ColonyState s = new ColonyState(survivor);
                if (string.IsNullOrEmpty(s.Name)) s.SetName(s.BaseName.Length>0?s.BaseName:ColonyNames.Random());

                //  Who placed the hearths is put back as a member, unless they already belong
                //  to a living Kolony.
                int found = 0;
                foreach (ZDO z in side)
                {
                    long deed = z.GetLong(ZDOVars.s_creator);
                    // A creator id of zero names no player and is skipped.
                    if (deed == 0 || Membership.KolonyOf(deed) != null) continue;
                    if (Membership.Add(s, deed, MembershipActs.PlayerName(deed))) found++;
                }
                Log.Warning($"[kolony] the capital of '{s.Name}' is gone and was not seen to go; " +
                    $"{s.BaseLabel} keeps the Kolony now. Its villagers are being found again, and " +
                    $"{found} member(s) were put back from who placed its hearths; its jobs, parties, " +
                    $"history and any other members went with the old capital (jalnolor_claim, or an invitation, brings a member back).");
                // The survivor's villagers are re-added by the driver's census on a later frame.
                Pending.Add(survivor.m_uid);               // their records are not readable on this pass
            }
        }

        //  Puts the villagers the Kolony still holds back on the roster of each Kolony whose
        //  capital was replaced.
        internal static void Recount(List<ZDO> villagers)
        {
            // Capitals that vanished since Mend are skipped, and the queue is emptied either way.
            foreach (ZDOID id in Pending)
            {
                ZDO survivor = Records.Zdo(id);
                if (survivor == null) continue;
                ColonyState s = new ColonyState(survivor);
                int readded = 0;
                foreach (ZDO z in villagers)
                {
                    if (z == null || !z.IsValid()) continue;
                    if (!Kolony.Holds(id, z)) continue;
                    if (s.AddMember(ColonyMemberKind.Villager, z.m_uid)) readded++;
                }
                Log.Info($"[kolony] '{s.Name}': {readded} villager(s) back on the roster");
            }
            Pending.Clear();
        }
    }

    internal sealed class KolonySorterDriver : MonoBehaviour
    {
        private float _up = -1f;
        private Cadence _pass, _names;
        private const float SettleSeconds = 10f;   // let the world load before the first look
        private const float PassSeconds = 2f;
        private const float NameSeconds = 30f;

        internal static void Register(GameObject host) => host.AddComponent<KolonySorterDriver>();

        private void Update()
        {
            bool isServer = (Object)ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;
            // Leaving the server resets the settle clock, so a new world waits ten seconds again.
            if (!isServer) { _up = -1f; return; }
            KolonySorter.Listen();
            if (_up < 0f) _up = Time.time;
            if (Time.time - _up < SettleSeconds) return;
            //  Restores this machine's Kolony set before the sorter can poke or
            //  settle one.
            ColonyRegistry.EnsureFresh(this);
            // No pass runs until the registry has been swept once, or known Kolonies would be
            // taken for new ones.
            if (!ColonyRegistry.Swept) return;
            if (!_pass.Due) return;
            _pass.Rearm(PassSeconds);
            KolonySorter.Pass();
            if (_names.Due)
            {
                _names.Rearm(NameSeconds);
                Membership.RefreshNames();
            }
            // Only one census runs at a time; Kolonies queued meanwhile are taken by the next one.
            if (KolonySorter.Pending.Count > 0 && !_counting) StartCoroutine(Recount());
        }

        //  One villager scan at a time for every Kolony waiting to find its people again.
        private bool _counting;
        private System.Collections.IEnumerator Recount()
        {
            _counting = true;
            try
            {
                var census = new VillagerCensus(PassSeconds, () => (Object)ZNet.instance != null && ZDOMan.instance != null, "[kolony] villager scan");
                yield return census;
                // An incomplete census leaves Pending as it was, so the Kolonies are counted again
                // next time.
                if (!census.Completed) yield break;   // cancelled with the world - take no action against it
                var villagers = new List<ZDO>(census.Found);
                KolonySorter.Recount(villagers);
            }
            finally { _counting = false; }
        }
    }
}
