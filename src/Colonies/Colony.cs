using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The part a hearth piece carries. It holds nothing of its own: what the colony has is on the
    /// hearth's record and read through <see cref="ColonyState"/>. The part only names that
    /// record and keeps the loaded hearths findable.
    /// </summary>
    internal sealed class Colony : MonoBehaviour
    {
        /// <summary>
        /// The loaded hearths, in the order they woke. A copy with no record of its own - the
        /// placement ghost, a prefab - is never in it.
        /// </summary>
        private static readonly List<Colony> Loaded = new List<Colony>();

        /// <summary>
        /// The farthest any hearth reaches, whatever the setting says.
        /// </summary>
        private const float MostReach = 128f;

        private ZNetView _view;
        private bool _founded;

        internal static IReadOnlyList<Colony> Instances => Loaded;

        internal static float ConfiguredRadius => ModConfig.ColonyRadius.Value;

        /// <summary>
        /// The reach a hearth has from the settings alone; every hearth has the same.
        /// </summary>
        internal static float ReachFromSettings => RadiusRules.Effective(ConfiguredRadius, MostReach);

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // Valheim's own rule: a copy whose view has no record is not the thing itself.
            if (_view == null || _view.GetZDO() == null) return;
            Loaded.Add(this);
        }

        private void Start() => EnsureFounded();

        private void OnDestroy() => Loaded.Remove(this);

        private bool Bind()
        {
            if (_view == null) _view = GetComponent<ZNetView>();
            return _view != null && _view.IsValid();
        }

        /// <summary>
        /// Read afresh each time, so a record the view was handed again is the one read.
        /// </summary>
        internal ColonyState State => new ColonyState(Bind() ? _view.GetZDO() : null);

        internal ZDOID Id => Bind() ? _view.GetZDO().m_uid : ZDOID.None;

        internal float EffectiveRadius => ReachFromSettings;

        internal Circle HearthCircle => new Circle(transform.position, EffectiveRadius);

        internal bool AtHearth(Vector3 point) => HearthCircle.Contains(point);

        /// <summary>The loaded hearth with that id, or null.</summary>
        internal static Colony ById(ZDOID id)
        {
            if (id.IsNone()) return null;
            foreach (Colony colony in Loaded)
            {
                if (colony != null && colony.Id == id) return colony;
            }
            return null;
        }

        /// <summary>
        /// The loaded hearth a villager or structure belongs to, by the stamp on its record; null
        /// for no record, no stamp, or a hearth not loaded here.
        /// </summary>
        internal static Colony FindFor(ZDO member)
            => member == null ? null : ById(ColonyMembership.GetColony(member));

        /// <summary>The loaded hearths whose record can be read.</summary>
        internal static IEnumerable<Colony> Live()
        {
            foreach (Colony colony in Loaded)
            {
                if (colony != null && colony.State.IsValid) yield return colony;
            }
        }

        /// <summary>Where the people of a hearth make their home: a few steps in front of it.</summary>
        internal static Vector3 Beside(ZDO hearth) => Kolony.Beside(hearth);

        /// <summary>
        /// Puts a villager on the Kolony's roll, stamps them as living at this hearth and gives
        /// them their home beside it. False when either record cannot be written.
        /// </summary>
        internal bool Register(ColonyMemberKind kind, ZNetView member)
        {
            if (member == null || !member.IsValid() || !Bind() || !Ownership.Edit(_view)) return false;
            ZDO record = member.GetZDO();
            ColonyState state = State;
            // One already on the roll is only stamped again; AddMember says false for them too.
            if (!state.GetMembers(kind).Contains(record.m_uid) && !state.AddMember(kind, record.m_uid)) return false;
            if (!Ownership.Edit(record)) return false;
            ColonyMembership.SetColony(record, Id);
            new VillagerState(record).SetHome(Kolony.Beside(_view.GetZDO()));
            return true;
        }

        /// <summary>
        /// Takes someone off the roll. Their stamp is cleared only while it still names this
        /// hearth, so one already stamped elsewhere keeps where they live now.
        /// </summary>
        internal void Unregister(ColonyMemberKind kind, ZDOID member)
        {
            if (member.IsNone() || !Bind() || !Ownership.Edit(_view)) return;
            State.RemoveMember(kind, member);
            ZDO record = Records.Zdo(member);
            if (record == null || ColonyMembership.GetColony(record) != Id || !Ownership.Edit(record)) return;
            ColonyMembership.SetColony(record, ZDOID.None);
        }

        /// <summary>
        /// Drops one structure from this hearth's registry and lets go of its stamp; the piece
        /// itself is left standing.
        /// </summary>
        internal void RemoveStructure(ZDOID structure)
        {
            if (structure.IsNone() || !Bind() || !Ownership.Edit(_view)) return;
            ColonyState state = State;
            List<StructureRecord> records = state.GetStructures();
            // Nothing is written when the id is not in the list, so the revision stays put.
            if (records.RemoveAll(r => r.Id == structure) > 0) state.SetStructures(records);
            ZDO record = Records.Zdo(structure);
            if (record != null && ColonyMembership.BelongsTo(record, Id) && Ownership.Edit(record))
                ColonyMembership.SetColony(record, ZDOID.None);
        }

        /// <summary>
        /// Lets go of the places named in the Kolony's jobs that are no longer there: a flag or
        /// field no base has registered any more, or a work area that was taken away. The places of
        /// every base count, since the jobs are the whole Kolony's.
        /// </summary>
        internal void DropGoneJobAreas()
        {
            if (!Bind()) return;
            ColonyState state = State;
            // Without the Kolony's own record there is nothing to compare against, and writing the
            // jobs from here would go nowhere.
            if (!state.Writable || !state.KolonyReadable) return;
            List<JobDefinition> jobs = state.GetJobs();
            // A job list that is there but does not read is left alone rather than rewritten.
            if (jobs.Count == 0) return;

            HashSet<string> known = new HashSet<string>();
            List<ZDO> bases = new List<ZDO>();
            Kolony.Bases(state.KolonyId, bases);
            if (!bases.Contains(_view.GetZDO())) bases.Add(_view.GetZDO());
            int structuresKey = KolonyKeys.Structures.GetStableHashCode();
            foreach (ZDO hearth in bases)
            {
                List<StructureRecord> records = new ColonyState(hearth).GetStructures();
                // One base whose list does not read could make every place it holds look gone, so
                // nothing is dropped this time.
                if (!ColonyState.ReadBack(records.Count, hearth.GetString(structuresKey, string.Empty))) return;
                foreach (StructureRecord record in records)
                {
                    if (!string.IsNullOrEmpty(record.PersistentId)) known.Add(record.PersistentId);
                }
            }
            WorkAreas.Tokens(state, known);

            int dropped = 0;
            foreach (JobDefinition job in jobs)
            {
                if (job != null) dropped += JobAreaRules.DropGone(job.Areas, known);
            }
            if (dropped == 0 || !Ownership.Edit(_view)) return;
            state.SetJobs(jobs);
            Log.Info($"[colony] {state.Name}: {dropped} job place(s) no longer there were let go");
        }

        /// <summary>
        /// A nameless colony gets one from the pool. Only where its record may be written here.
        /// </summary>
        internal void EnsureNamed()
        {
            if (!Bind() || !string.IsNullOrEmpty(State.Name) || !Ownership.Edit(_view)) return;
            State.SetName(ColonyNames.Random());
        }

        /// <summary>
        /// The once-per-copy setting up: the record is given the name that outlives its id, and
        /// the registry hears of it. A guest, which may not write the record, only notes it.
        /// </summary>
        internal void EnsureFounded()
        {
            if (_founded || !Bind()) return;
            _founded = true;
            ZDO record = _view.GetZDO();
            if (!ColonyCommands.MustAsk && Ownership.Edit(_view)) PersistentZdoReference.Ensure(record);
            ColonyRegistry.Note(record);
        }
    }
}
