/*
 * Gives one colony a single read and write surface, whether it is backed by a live ZDO record or
 * only by a Reflection copy of that record's values. Every value sits under a stable hash of a
 * fixed name, and keys listed as wide live on the capital's record rather than the colony's own.
 * Reads try the live record first, then a reflection, then the fallback. Writes either go straight
 * to the record and bump a revision counter, or, while ColonyMirror.InUse, become SetHearthValue
 * commands whose value is shown locally until the record catches up. Lists are stored as base64
 * ZPackage text with a format number and bounded counts, and unreadable text decodes as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    internal readonly partial struct ColonyState
    {
        /// <summary>
        /// A detached copy of a colony's values, used when no record is at hand. Reflect fills
        /// Strings and Ints from a live record. KolonyId parses ColonyId and CapitalId, and Ask
        /// updates the copy in place after sending an edit.
        /// </summary>
        internal sealed class Reflection
        {
            /// <summary>
            /// Reflection of the capital. When it is set, For answers wide keys from it. When it is
            /// null, every key is answered from this instance.
            /// </summary>
            internal Reflection Wide;

            /// <summary>
            /// For example, with Wide set, a key listed in KolonyKeys.WideStrings is answered by
            /// the capital's copy and any other key by this one.
            /// </summary>
            internal Reflection For(int key)
                => Wide != null && IsWide(key) ? Wide : this;

            /// <summary>
            /// All three dictionaries are keyed by the hashed key. Ints holds revision counters,
            /// and Longs is read only by Stamp.
            /// </summary>
            internal readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
            internal readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
            internal readonly Dictionary<int, long> Longs = new Dictionary<int, long>();
            /// <summary>
            /// These start empty rather than null because KolonyId reads CapitalId.Length directly.
            /// </summary>
            internal string ColonyId = string.Empty;
            internal string CapitalId = string.Empty;
        }

        /// <summary>
        /// The hashed name is the storage key, so editing any of these strings, including its
        /// suffix, leaves values saved under the old name unreadable through the new key.
        /// </summary>
        private static readonly int NameKey = "jalnolor.colony.name".GetStableHashCode();
        private static readonly int VillagersKey = "jalnolor.colony.villagers".GetStableHashCode();
        private static readonly int StructuresRevisionKey = "jalnolor.colony.structures.revision".GetStableHashCode();
        private static readonly int JobsKey = "jalnolor.colony.jobs.v1".GetStableHashCode();
        private static readonly int JobsRevisionKey = "jalnolor.colony.jobs.revision".GetStableHashCode();
        private static readonly int StructuresKey = "jalnolor.colony.structures.v2".GetStableHashCode();
        private static readonly int ReserveKey = "jalnolor.colony.reserve.v1".GetStableHashCode();
        private static readonly int StockKey = "jalnolor.colony.stock.v1".GetStableHashCode();
        private static readonly int StockRevisionKey = "jalnolor.colony.stock.revision".GetStableHashCode();
        /// <summary>
        /// Written first in every stock page. GetStock reports a page with a larger format as
        /// unreadable instead of guessing at its layout.
        /// </summary>
        internal const int StockFormat = 1;
        private static readonly int BandsKey = "jalnolor.colony.bands.v1".GetStableHashCode();
        private static readonly int BandsRevisionKey = "jalnolor.colony.bands.revision".GetStableHashCode();
        private static readonly int BaseNameKey = "jalnolor.base.name".GetStableHashCode();
        private static readonly int MembersKey = "jalnolor.kolony.members.v1".GetStableHashCode();
        private static readonly int MembersRevisionKey = "jalnolor.kolony.members.revision".GetStableHashCode();
        private static readonly int ExpeditionsKey = "jalnolor.colony.expeditions.v1".GetStableHashCode();
        private static readonly int ExpeditionsRevisionKey = "jalnolor.colony.expeditions.revision".GetStableHashCode();
        private static readonly int MooringsKey = "jalnolor.kolony.moorings.v1".GetStableHashCode();
        private static readonly int MooringsRevisionKey = "jalnolor.kolony.moorings.revision".GetStableHashCode();
        private static readonly int LanesKey = "jalnolor.kolony.lanes.v1".GetStableHashCode();
        private static readonly int LanesRevisionKey = "jalnolor.kolony.lanes.revision".GetStableHashCode();
        private static readonly int WorkAreasKey = "jalnolor.kolony.workareas.v1".GetStableHashCode();
        private static readonly int WorkAreasRevisionKey = "jalnolor.kolony.workareas.revision".GetStableHashCode();
        private static readonly int VoyageBookKey = "jalnolor.kolony.voyagebook.v1".GetStableHashCode();
        private static readonly int FarVoyagesKey = "jalnolor.kolony.farvoyages.v1".GetStableHashCode();
        private static readonly int OverflowKey = "jalnolor.kolony.overflow.v1".GetStableHashCode();
        private static readonly int OverflowRevisionKey = "jalnolor.kolony.overflow.revision".GetStableHashCode();

        /// <summary>
        /// Flattens several name lists into one set of hashes. A name that appears twice collapses
        /// to a single entry.
        /// </summary>
        private static HashSet<int> Hashed(params string[][] lists)
        {
            HashSet<int> hashes = new HashSet<int>();

            foreach (string[] list in lists)
            {
                foreach (string key in list)
                {
                    hashes.Add(key.GetStableHashCode());
                }
            }

            return hashes;
        }

        /// <summary>
        /// The keys that RecordFor and SaidFor route to the capital instead of the colony's own
        /// record.
        /// </summary>
        private static readonly HashSet<int> WideKeys = Hashed(KolonyKeys.WideStrings, KolonyKeys.WideInts);

        internal static bool IsWide(int key)
            => WideKeys.Contains(key);

        /// <summary>
        /// Each constructor sets exactly one of these two fields. Both stay null only for
        /// default(ColonyState), which IsValid reports as invalid.
        /// </summary>
        private readonly ZDO _zdo;
        private readonly Reflection _mirror;

        internal ZDO Raw => _zdo;
        /// <summary>
        /// Null when there is no record, and also when Kolony.CapitalOf finds no capital for it.
        /// ToWrite warns about that second case on wide writes.
        /// </summary>
        internal ZDO Wide => _zdo == null ? null : Kolony.CapitalOf(_zdo);
        /// <summary>
        /// A live record asks Kolony.IdOf. A reflection prefers CapitalId and falls back to
        /// ColonyId when CapitalId is empty. With neither source the result is ZDOID.None.
        /// </summary>
        internal ZDOID KolonyId
            => _zdo != null ? Kolony.IdOf(_zdo)
               : _mirror != null ? ColonyMirror.Parse(_mirror.CapitalId.Length > 0 ? _mirror.CapitalId : _mirror.ColonyId)
               : ZDOID.None;

        internal ColonyState(ZDO zdo)
        {
            _zdo = zdo;
            _mirror = null;
        }

        internal ColonyState(Reflection mirror)
        {
            _zdo = null;
            _mirror = mirror;
        }

        internal bool IsValid => _zdo != null || _mirror != null;

        /// <summary>
        /// These are the only keys Reflect copies. VoyageBookKey and FarVoyagesKey are not among
        /// them, so a reflection built by Reflect has nothing under those two keys.
        /// </summary>
        internal static readonly int[] MirroredStrings =
        {
            NameKey, VillagersKey, JobsKey, StructuresKey, ReserveKey, BandsKey, StockKey, BaseNameKey,
            MembersKey, ExpeditionsKey, OverflowKey, MooringsKey, LanesKey, WorkAreasKey,
        };

        internal static readonly int[] MirroredInts =
        {
            StructuresRevisionKey, JobsRevisionKey, BandsRevisionKey, StockRevisionKey, MembersRevisionKey,
            ExpeditionsRevisionKey, OverflowRevisionKey, MooringsRevisionKey, LanesRevisionKey, WorkAreasRevisionKey,
        };

        /// <summary>
        /// These are the four counters RevisionOf maps to, so they are the only ones Put bumps or
        /// sends as an expected revision.
        /// </summary>
        internal static readonly int[] RevisionKeys = { StructuresRevisionKey, JobsRevisionKey, BandsRevisionKey, StockRevisionKey };

        /// <summary>
        /// The tags Ask uses to name a value in a SetHearthValue command, and that RevisionKeyOf
        /// maps back to keys. For any other key TagOf returns null, so under ColonyMirror.InUse Put
        /// sends nothing for it.
        /// </summary>
        internal static readonly Dictionary<string, int> PlayerEdited = new Dictionary<string, int>
        {
            { "name", NameKey },
            { "jobs", JobsKey },
            { "structures", StructuresKey },
            { "bands", BandsKey },
            { "stock", StockKey },
            { "basename", BaseNameKey },
        };

        /// <summary>
        /// Snapshots a live record into a new Reflection. Values are read through Text and Number,
        /// so wide keys come from the capital, a missing key is stored as empty or 0 rather than
        /// left absent, and a value still overlaid by Shown is copied in place of the stored one.
        /// Passing withKolony false drops wide keys. A reflection-backed state returns an empty
        /// Reflection, and ColonyId and CapitalId are never filled here.
        /// </summary>
        internal Reflection Reflect(bool withKolony = true)
        {
            Reflection said = new Reflection();
            if (_zdo == null)
            {
                return said;
            }

            foreach (int key in MirroredStrings)
            {
                if (withKolony || !IsWide(key))
                {
                    said.Strings[key] = Text(key, string.Empty);
                }
            }

            foreach (int key in MirroredInts)
            {
                if (withKolony || !IsWide(key))
                {
                    said.Ints[key] = Number(key, 0);
                }
            }

            return said;
        }

        internal bool Writable => _zdo != null;

        /// <summary>
        /// For a wide key this is the capital, which can be null. In that case Text and Number fall
        /// through to the reflection.
        /// </summary>
        private ZDO RecordFor(int key)
            => _zdo != null && IsWide(key) ? Kolony.CapitalOf(_zdo) : _zdo;

        /// <summary>
        /// Uses this state's own reflection, or failing that the copy ColonyMirror holds for this
        /// record's id. For then narrows the result to the capital's copy for wide keys. Returns
        /// null when neither exists.
        /// </summary>
        private Reflection SaidFor(int key)
        {
            Reflection mirror = _mirror;
            if (mirror == null && _zdo != null)
            {
                mirror = ColonyMirror.Colony(_zdo.m_uid)?.Record;
            }

            return mirror?.For(key);
        }

        /// <summary>
        /// The Shown overlay is consulted only while something is pending, so the usual read is a
        /// single lookup on the record. Without a record, the value comes from the reflection, then
        /// the fallback.
        /// </summary>
        private string Text(int key, string fallback)
        {
            ZDO record = RecordFor(key);
            if (record != null)
            {
                string sent = record.GetString(key, fallback);
                return Shown.Count > 0 ? AsSent(record, key, sent) : sent;
            }

            Reflection said = SaidFor(key);
            return said != null && said.Strings.TryGetValue(key, out string value) ? value : fallback;
        }

        /// <summary>
        /// Unlike Text, this skips the Shown overlay, so a counter read from a record is always the
        /// stored value.
        /// </summary>
        private int Number(int key, int fallback)
        {
            ZDO record = RecordFor(key);
            if (record != null)
            {
                return record.GetInt(key, fallback);
            }

            Reflection said = SaidFor(key);
            return said != null && said.Ints.TryGetValue(key, out int value) ? value : fallback;
        }

        /// <summary>
        /// NameKey serves as the probe, so the answer follows whatever routing that key gets.
        /// </summary>
        internal bool KolonyReadable => RecordFor(NameKey) != null || SaidFor(NameKey) != null;

        /// <summary>
        /// Key 0 is never wide, so this always targets the colony's own record.
        /// </summary>
        private ZDO ToWrite()
            => ToWrite(0);

        /// <summary>
        /// Returns null, with a warning, for a reflection and for a wide key whose capital is
        /// absent. Non-wide keys go to the own record. A wide key targets the capital, and when the
        /// capital is a different record, Ownership.Edit must also succeed or nothing is returned.
        /// </summary>
        private ZDO ToWrite(int key)
        {
            if (_zdo == null)
            {
                Log.Warning("[colony] a write was attempted against a reflection - it has no record to write to; a guest asks through Net.ColonyCommands");
                return null;
            }

            if (key == 0 || !IsWide(key))
            {
                return _zdo;
            }

            ZDO wide = Kolony.CapitalOf(_zdo);
            if (wide == null)
            {
                Log.Warning("[colony] a Kolony-wide write was attempted at a base whose capital is not here - nothing was written");
                return null;
            }

            return wide == _zdo || Ownership.Edit(wide) ? wide : null;
        }

        /// <summary>
        /// Only jobs, structures, bands and stock have counters here. For every other key the
        /// result is 0, meaning no counter is bumped and Ask sends an expected revision of 0.
        /// </summary>
        private static int RevisionOf(int key)
            => key == JobsKey ? JobsRevisionKey
               : key == StructuresKey ? StructuresRevisionKey
               : key == BandsKey ? BandsRevisionKey
               : key == StockKey ? StockRevisionKey
               : 0;

        /// <summary>
        /// While ColonyMirror.InUse, every write becomes a command, even when a record is present.
        /// Otherwise the write goes to the record, and identical text is skipped so the counter
        /// only moves on a real change. For example, jobs revision 4 becomes 5 when the text
        /// differs.
        /// </summary>
        private void Put(int key, string value)
        {
            int revisionKey = RevisionOf(key);
            if (ColonyMirror.InUse)
            {
                Ask(key, value, revisionKey);
                return;
            }

            ZDO record = ToWrite(key);
            if (record == null)
            {
                return;
            }

            if (Unchanged(record, key, value))
            {
                return;
            }

            record.Set(key, value ?? string.Empty);
            if (revisionKey != 0)
            {
                record.Set(revisionKey, record.GetInt(revisionKey, 0) + 1, false);
            }
        }

        /// <summary>
        /// Sends one player edit to whoever holds the record, then mirrors it locally. The value
        /// goes into Shown when a record exists and into the reflection when one exists, so reads
        /// show it before any reply.
        /// </summary>
        private void Ask(int key, string value, int revision)
        {
            // Without a colony id or a tag for the key, nothing is sent and nothing local changes.
            string colonyId = _zdo != null ? _zdo.m_uid.ToString() : _mirror?.ColonyId;
            string tag = TagOf(key);
            if (tag == null || string.IsNullOrEmpty(colonyId))
            {
                return;
            }

            // The copy held by ColonyMirror is preferred over this state's own reflection, so the
            // shared copy is the one updated below.
            ColonyGlimpse glimpse = ColonyMirror.Colony(colonyId);
            Reflection said = glimpse != null ? glimpse.Record : _mirror;
            Reflection counter = said?.For(key);
            ZDO record = RecordFor(key);
            // Names the record whose counter the edit is based on: the live record for the key
            // (the capital for wide keys), else the reflection's id, else the colony id. Pairing
            // it with the revision key lets two quick edits to the same counter get successive
            // expectations.
            string counterId = record != null ? record.m_uid.ToString()
                : counter != null && !string.IsNullOrEmpty(counter.ColonyId) ? counter.ColonyId
                : colonyId;
            string sentKey = counterId + "|" + revision;
            // EditRevisions.Based combines the counter as currently read with the next revision
            // last recorded in Sent, passing -1 when nothing was sent. For example, if it yields
            // 5, the command carries "5" and Sent remembers 6.
            int expected = revision == 0 ? 0 : EditRevisions.Based(Number(revision, 0),
                Sent.TryGetValue(sentKey, out int sent) ? sent : -1);
            if (revision != 0)
            {
                Sent[sentKey] = expected + 1;
            }

            ColonyCommands.Send(Command.SetHearthValue, colonyId, tag, value ?? string.Empty,
                expected.ToString(CultureInfo.InvariantCulture));
            if (record != null)
            {
                // Once more than 64 entries are pending, the whole overlay is dropped, and reads
                // of those keys return stored values again before their ten seconds are up.
                if (Shown.Count > 64)
                {
                    Shown.Clear();
                }

                Shown[new ValueTuple<ZDOID, int>(record.m_uid, key)] = new SentValue
                {
                    Value = value ?? string.Empty, Revision = revision != 0 ? expected + 1 : 0, At = Time.time,
                };
            }

            // Without a reflection there is no local copy to update ahead of the record.
            if (counter == null)
            {
                return;
            }

            // The reflection takes the value and the expected next revision, so reads through it
            // agree with what was just sent.
            counter.Strings[key] = value ?? string.Empty;
            if (revision != 0)
            {
                counter.Ints[revision] = expected + 1;
            }
        }

        /// <summary>
        /// Maps a "recordId|revisionKey" string to the next revision an edit on that counter should
        /// expect. Cleared on world reset and, by id prefix, in ForgetSent.
        /// </summary>
        private static readonly Dictionary<string, int> Sent = new Dictionary<string, int>();
        private const float ShownSeconds = 10f;

        /// <summary>
        /// Revision is 0 for keys without a counter, which makes AsSent compare text instead of
        /// counters.
        /// </summary>
        private struct SentValue
        {
            internal string Value;
            internal int Revision;
            internal float At;
        }

        private static readonly Dictionary<ValueTuple<ZDOID, int>, SentValue> Shown
            = new Dictionary<ValueTuple<ZDOID, int>, SentValue>();

        /// <summary>
        /// Both caches hold record ids, so they are emptied whenever WorldScoped resets and ids
        /// from one world never match another.
        /// </summary>
        static ColonyState()
        {
            WorldScoped.OnReset(() =>
            {
                Sent.Clear();
                Shown.Clear();
            });
        }

        /// <summary>
        /// Only while ColonyCommands.MustAsk is true, the sent value hides the stored one until the
        /// record catches up. For counted keys that means the stored revision reaching the sent
        /// one; for others, the stored text matching. Either way the overlay ends after
        /// ShownSeconds. For example, with 6 sent and 5 stored, the sent text is shown; at 6 the
        /// entry is dropped.
        /// </summary>
        private string AsSent(ZDO record, int key, string stored)
        {
            if (!ColonyCommands.MustAsk)
            {
                return stored;
            }

            ValueTuple<ZDOID, int> slot = new ValueTuple<ZDOID, int>(record.m_uid, key);
            if (!Shown.TryGetValue(slot, out SentValue shown))
            {
                return stored;
            }

            int revision = RevisionOf(key);
            if ((revision != 0 ? record.GetInt(revision, 0) >= shown.Revision : stored == shown.Value)
                || Time.time - shown.At > ShownSeconds)
            {
                Shown.Remove(slot);
                return stored;
            }

            return shown.Value;
        }

        /// <summary>
        /// Drops Sent entries whose key starts with the id and a bar, and Shown entries whose
        /// record id prints as the id. Keys are gathered first because a dictionary cannot be
        /// changed while it is being enumerated.
        /// </summary>
        internal static void ForgetSent(string colonyId)
        {
            if (string.IsNullOrEmpty(colonyId))
            {
                return;
            }

            List<string> stale = new List<string>();
            foreach (string sentKey in Sent.Keys)
            {
                if (sentKey.StartsWith(colonyId + "|", StringComparison.Ordinal))
                {
                    stale.Add(sentKey);
                }
            }

            foreach (string staleKey in stale)
            {
                Sent.Remove(staleKey);
            }

            List<ValueTuple<ZDOID, int>> mine = new List<ValueTuple<ZDOID, int>>();
            foreach (ValueTuple<ZDOID, int> shownKey in Shown.Keys)
            {
                ZDOID owner = shownKey.Item1;
                if (owner.ToString() == colonyId)
                {
                    mine.Add(shownKey);
                }
            }

            foreach (ValueTuple<ZDOID, int> shownKey in mine)
            {
                Shown.Remove(shownKey);
            }
        }

        /// <summary>
        /// A linear search is enough with six entries. The first tag mapped to the key wins.
        /// </summary>
        private static string TagOf(int key)
        {
            foreach (KeyValuePair<string, int> pair in PlayerEdited)
            {
                if (pair.Value == key)
                {
                    return pair.Key;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 0 for a null or unknown tag and for name and basename, which have no counter.
        /// </summary>
        internal static int RevisionKeyOf(string tag)
            => tag != null && PlayerEdited.TryGetValue(tag, out int key) ? RevisionOf(key) : 0;

        /// <summary>
        /// Returns 0 straight away for key 0 instead of reading it.
        /// </summary>
        internal int RevisionNow(int revisionKey)
            => revisionKey == 0 ? 0 : Number(revisionKey, 0);

        /// <summary>
        /// Reads only the colony's own record, with no wide routing, or the reflection's Longs when
        /// there is no record.
        /// </summary>
        private long Stamp(int key, long fallback)
        {
            if (_zdo != null)
            {
                return _zdo.GetLong(key, fallback);
            }

            return _mirror != null && _mirror.Longs.TryGetValue(key, out long value) ? value : fallback;
        }

        /// <summary>
        /// ZDOID.None for a reflection, even though KolonyId may still parse one.
        /// </summary>
        internal ZDOID Id => _zdo?.m_uid ?? ZDOID.None;

        internal string Name => Text(NameKey, string.Empty);

        internal void SetName(string name)
            => Put(NameKey, name);

        internal string BaseName => Text(BaseNameKey, string.Empty);

        /// <summary>
        /// The base name is trimmed before storing, while SetName stores the name exactly as given.
        /// </summary>
        internal void SetBaseName(string name)
            => Put(BaseNameKey, (name ?? string.Empty).Trim());

        /// <summary>
        /// Falls back from the base name to the Kolony name, then to a fixed placeholder.
        /// </summary>
        internal string BaseLabel
        {
            get
            {
                string baseName = BaseName;
                if (baseName.Length > 0)
                {
                    return baseName;
                }

                string kolonyName = Name;
                return kolonyName.Length > 0 ? kolonyName : "Unnamed Kolony";
            }
        }

        /// <summary>
        /// For example, Name "North" with base "Harbor" gives "North - Harbor", while a base of
        /// "North" or an empty base gives just "North". An empty Name is replaced by the
        /// placeholder before comparing.
        /// </summary>
        internal string Label
        {
            get
            {
                string name = Name;
                if (name.Length == 0)
                {
                    name = "Unnamed Kolony";
                }

                string baseName = BaseName;
                return baseName.Length > 0 && baseName != name
                    ? name + " - " + baseName
                    : name;
            }
        }

        internal string MembersText => Text(MembersKey, string.Empty);
        internal int MembersRevision => Number(MembersRevisionKey, 0);

        internal string ExpeditionsText => Text(ExpeditionsKey, string.Empty);
        internal int ExpeditionsRevision => Number(ExpeditionsRevisionKey, 0);

        /// <summary>
        /// This setter and the ones like it write directly instead of going through Put, so they
        /// never become commands and never touch Shown. After the unchanged check they also require
        /// Ownership.Edit on the target, and they bump their own counter, which RevisionOf does not
        /// know about.
        /// </summary>
        internal void SetExpeditionsText(string encoded)
        {
            ZDO record = ToWrite(ExpeditionsKey);
            if (record == null || Unchanged(record, ExpeditionsKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(ExpeditionsKey, encoded ?? string.Empty);
            record.Set(ExpeditionsRevisionKey, record.GetInt(ExpeditionsRevisionKey, 0) + 1, false);
        }

        internal string MooringsText => Text(MooringsKey, string.Empty);
        internal int MooringsRevision => Number(MooringsRevisionKey, 0);

        /// <summary>
        /// Same direct path as SetExpeditionsText, with the moorings counter.
        /// </summary>
        internal void SetMooringsText(string encoded)
        {
            ZDO record = ToWrite(MooringsKey);
            if (record == null || Unchanged(record, MooringsKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(MooringsKey, encoded ?? string.Empty);
            record.Set(MooringsRevisionKey, record.GetInt(MooringsRevisionKey, 0) + 1, false);
        }

        internal string WorkAreasText => Text(WorkAreasKey, string.Empty);
        internal int WorkAreasRevision => Number(WorkAreasRevisionKey, 0);

        /// <summary>
        /// Same direct path as SetExpeditionsText, with the work-areas counter.
        /// </summary>
        internal void SetWorkAreasText(string encoded)
        {
            ZDO record = ToWrite(WorkAreasKey);
            if (record == null || Unchanged(record, WorkAreasKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(WorkAreasKey, encoded ?? string.Empty);
            record.Set(WorkAreasRevisionKey, record.GetInt(WorkAreasRevisionKey, 0) + 1, false);
        }

        internal string LanesText => Text(LanesKey, string.Empty);
        internal int LanesRevision => Number(LanesRevisionKey, 0);

        /// <summary>
        /// Same direct path as SetExpeditionsText, with the lanes counter.
        /// </summary>
        internal void SetLanesText(string encoded)
        {
            ZDO record = ToWrite(LanesKey);
            if (record == null || Unchanged(record, LanesKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(LanesKey, encoded ?? string.Empty);
            record.Set(LanesRevisionKey, record.GetInt(LanesRevisionKey, 0) + 1, false);
        }

        internal string VoyageBookText => Text(VoyageBookKey, string.Empty);

        /// <summary>
        /// The voyage book has no counter, so only the text changes.
        /// </summary>
        internal void SetVoyageBookText(string encoded)
        {
            ZDO record = ToWrite(VoyageBookKey);
            if (record == null || Unchanged(record, VoyageBookKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(VoyageBookKey, encoded ?? string.Empty);
        }

        internal string FarVoyagesText => Text(FarVoyagesKey, string.Empty);

        /// <summary>
        /// Like the voyage book, this text has no counter.
        /// </summary>
        internal void SetFarVoyagesText(string encoded)
        {
            ZDO record = ToWrite(FarVoyagesKey);
            if (record == null || Unchanged(record, FarVoyagesKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(FarVoyagesKey, encoded ?? string.Empty);
        }

        /// <summary>
        /// Null counts as empty, and the comparison is ordinal, so any change in case or spacing
        /// counts as a change.
        /// </summary>
        private static bool Unchanged(ZDO record, int key, string value)
            => string.Equals(record.GetString(key, string.Empty), value ?? string.Empty, StringComparison.Ordinal);

        internal string OverflowText => Text(OverflowKey, string.Empty);
        internal int OverflowRevision => Number(OverflowRevisionKey, 0);

        /// <summary>
        /// Returns true when the text is already stored or was just written, and false when there
        /// is no writable record or ownership is refused. Because the unchanged check comes first,
        /// an identical value reports success without asking for ownership.
        /// </summary>
        internal bool SetOverflowText(string encoded)
        {
            ZDO record = ToWrite(OverflowKey);
            if (record == null)
            {
                return false;
            }

            if (Unchanged(record, OverflowKey, encoded))
            {
                return true;
            }

            if (!Ownership.Edit(record))
            {
                return false;
            }

            record.Set(OverflowKey, encoded ?? string.Empty);
            record.Set(OverflowRevisionKey, record.GetInt(OverflowRevisionKey, 0) + 1, false);
            return true;
        }

        /// <summary>
        /// Same direct path as SetExpeditionsText, with the members counter.
        /// </summary>
        internal void SetMembersText(string encoded)
        {
            ZDO record = ToWrite(MembersKey);
            if (record == null || Unchanged(record, MembersKey, encoded) || !Ownership.Edit(record))
            {
                return;
            }

            record.Set(MembersKey, encoded ?? string.Empty);
            record.Set(MembersRevisionKey, record.GetInt(MembersRevisionKey, 0) + 1, false);
        }

        /// <summary>
        /// The encoders always write these formats. The decoders accept any format from their own
        /// minimum up to these values.
        /// </summary>
        internal const int StructureFormat = 11;
        internal const int JobFormat = 24;
        internal const int BandFormat = 7;
        internal const int MostJobs = 256;

        /// <summary>
        /// Layout: format, count, then per structure a ZDOID, a persistent id, name, prefab,
        /// capability bits and settings. Formats 3 to StructureFormat and counts up to 4096 are
        /// accepted; anything else yields an empty list. An empty text and an unreadable one look
        /// the same to the caller.
        /// </summary>
        internal List<StructureRecord> GetStructures()
        {
            List<StructureRecord> result = new List<StructureRecord>();

            string text = Text(StructuresKey, string.Empty);
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            try
            {
                ZPackage pkg = new ZPackage(text);
                int format = pkg.ReadInt();
                if (format < 3 || format > StructureFormat)
                {
                    return result;
                }

                int count = pkg.ReadInt();
                if (count < 0 || count > 4096)
                {
                    return result;
                }

                for (int i = 0; i < count; i++)
                {
                    ZDOID zdo = pkg.ReadZDOID();
                    string persistent = pkg.ReadString();
                    result.Add(new StructureRecord
                    {
                        Id = PersistentZdoReference.Resolve(persistent, zdo),
                        PersistentId = persistent,
                        Name = pkg.ReadString(),
                        Prefab = pkg.ReadString(),
                        Capabilities = (StructureCapability)(pkg.ReadInt() & 1989),
                        Settings = StructureSettings.Read(pkg, format),
                    });
                }
            }
            catch (Exception ex)
            {
                // Any read failure discards the structures read so far instead of returning part
                // of the page.
                Log.Warning("[colony] invalid structure registry: " + ex.Message);
                result.Clear();
            }

            return result;
        }

        internal void SetStructures(List<StructureRecord> records)
        {
            ZPackage pkg = new ZPackage();
            // Always writes the current format, and a record with no durable id is still written
            // with an empty id. The text then goes through Put, which bumps the structures counter
            // or sends a command.
            pkg.Write(StructureFormat);
            pkg.Write(records.Count);
            foreach (StructureRecord record in records)
            {
                if (string.IsNullOrEmpty(record.PersistentId))
                {
                    // Do not erase the existing registry because one structure is transient.
                    Log.Warning("[colony] structure '" + record.Name + "' has no durable id; it was not registered through ColonyOperations");
                }

                pkg.Write(record.Id);
                pkg.Write(record.PersistentId ?? string.Empty);
                pkg.Write(record.Name ?? string.Empty);
                pkg.Write(record.Prefab ?? string.Empty);
                pkg.Write((int)record.Capabilities);
                (record.Settings ?? new StructureSettings()).Write(pkg);
            }

            Put(StructuresKey, pkg.GetBase64());
        }

        internal List<JobDefinition> GetJobs()
            => DecodeJobs(Text(JobsKey, string.Empty));

        /// <summary>
        /// Formats 2 to JobFormat are accepted, and JobDefinition.Read handles how each format
        /// differs. A count above MostJobs, or any failure, gives an empty list.
        /// </summary>
        internal static List<JobDefinition> DecodeJobs(string encoded)
        {
            List<JobDefinition> result = new List<JobDefinition>();
            if (string.IsNullOrEmpty(encoded))
            {
                return result;
            }

            try
            {
                ZPackage pkg = new ZPackage(encoded);
                int format = pkg.ReadInt();
                if (format < 2 || format > JobFormat)
                {
                    return result;
                }

                int count = pkg.ReadInt();
                if (count < 0 || count > MostJobs)
                {
                    return result;
                }

                for (int i = 0; i < count; i++)
                {
                    result.Add(JobDefinition.Read(pkg, format));
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[colony] invalid job list: " + ex.Message);
                result.Clear();
            }

            return result;
        }

        internal void SetJobs(List<JobDefinition> jobs)
            => Put(JobsKey, EncodeJobs(jobs));

        /// <summary>
        /// Always writes the current format, followed by each job in list order.
        /// </summary>
        internal static string EncodeJobs(List<JobDefinition> jobs)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(JobFormat);
            pkg.Write(jobs.Count);
            foreach (JobDefinition job in jobs)
            {
                job.Write(pkg);
            }

            return pkg.GetBase64();
        }

        /// <summary>
        /// True when something was decoded, or when the text is at most 16 characters. For example,
        /// 12 characters decoding to nothing gives true, while 200 characters decoding to nothing
        /// gives false.
        /// </summary>
        internal static bool ReadBack(int decoded, string text)
            => decoded > 0 || (text ?? string.Empty).Length <= 16;

        internal int JobsRevision => Number(JobsRevisionKey, 0);
        internal bool HasStructuresText => !string.IsNullOrEmpty(Text(StructuresKey, string.Empty));
        internal bool HasJobsText => !string.IsNullOrEmpty(Text(JobsKey, string.Empty));
        internal int BandsRevision => Number(BandsRevisionKey, 0);

        internal List<BandRecord> GetBands()
            => DecodeBands(Text(BandsKey, string.Empty), out _);

        /// <summary>
        /// readable tells an unreadable page apart from an empty one, which the plain overload
        /// cannot do.
        /// </summary>
        internal List<BandRecord> GetBands(out bool readable)
            => DecodeBands(Text(BandsKey, string.Empty), out readable);

        /// <summary>
        /// A null list is ignored rather than clearing the bands.
        /// </summary>
        internal void SetBands(List<BandRecord> bands)
        {
            if (bands == null)
            {
                return;
            }

            Put(BandsKey, EncodeBands(bands));
        }

        /// <summary>
        /// Writes format 7. A zero goes where the format 2 list count and the format 3 legacy rule
        /// count sit, so DecodeBands reads an empty list and no rules there. The format 5 block is
        /// never written.
        /// </summary>
        internal static string EncodeBands(List<BandRecord> bands)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(BandFormat);
            pkg.Write(bands.Count);
            foreach (BandRecord band in bands)
            {
                pkg.Write(band.Id ?? string.Empty);
                pkg.Write(band.Name ?? string.Empty);
                pkg.Write((int)band.Closeness);
                pkg.Write(band.Members.Count);
                foreach (string member in band.Members)
                {
                    pkg.Write(member ?? string.Empty);
                }

                pkg.Write((int)band.Reflexes);
                pkg.Write(0);
                pkg.Write((int)band.Stance);
                WritePreset(pkg, band.Gear);
                pkg.Write(0);
                pkg.Write(band.Helmsman ?? string.Empty);
                pkg.Write(band.Gather.Count);
                foreach (RouteGood good in band.Gather)
                {
                    pkg.Write(good.Item ?? string.Empty);
                    pkg.Write(good.Amount);
                }

                pkg.Write((int)band.Formation);
            }

            return pkg.GetBase64();
        }

        private static void WriteList(ZPackage p, List<string> items)
        {
            p.Write(items.Count);
            foreach (string item in items)
            {
                p.Write(item ?? string.Empty);
            }
        }

        private static void WriteInts(ZPackage p, List<int> numbers)
        {
            p.Write(numbers.Count);
            foreach (int number in numbers)
            {
                p.Write(number);
            }
        }

        /// <summary>
        /// Fails on a count below zero or above MostJobs without reading any items.
        /// </summary>
        private static bool ReadInts(ZPackage p, List<int> into)
        {
            int count = p.ReadInt();
            if (count < 0 || count > MostJobs)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                into.Add(p.ReadInt());
            }

            return true;
        }

        /// <summary>
        /// Same bound as ReadInts. Empty strings are consumed but not kept, so the list can come
        /// out shorter than its count.
        /// </summary>
        private static bool ReadList(ZPackage p, List<string> into)
        {
            int count = p.ReadInt();
            if (count < 0 || count > MostJobs)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                string item = p.ReadString();
                if (!string.IsNullOrEmpty(item))
                {
                    into.Add(item);
                }
            }

            return true;
        }

        /// <summary>
        /// A null preset is written as zero slots.
        /// </summary>
        internal static void WritePreset(ZPackage p, GearPreset preset)
        {
            List<GearSlotPick> picks = preset?.Slots ?? new List<GearSlotPick>();
            p.Write(picks.Count);
            foreach (GearSlotPick pick in picks)
            {
                p.Write((int)pick.Slot);
                p.Write((int)pick.Pick);
                p.Write(pick.Item ?? string.Empty);
            }
        }

        /// <summary>
        /// At most 32 slots are accepted. Each slot is applied through GearPreset.Set in stored
        /// order.
        /// </summary>
        internal static bool ReadPreset(ZPackage p, GearPreset into)
        {
            int count = p.ReadInt();
            if (count < 0 || count > 32)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                GearCategory slot = (GearCategory)p.ReadInt();
                GearPick pick = (GearPick)p.ReadInt();
                into.Set(slot, pick, p.ReadString());
            }

            return true;
        }

        /// <summary>
        /// Empties whatever was decoded so far, so a failed page never returns some of its bands.
        /// </summary>
        private static List<BandRecord> Unread(List<BandRecord> partial)
        {
            partial.Clear();
            return partial;
        }

        /// <summary>
        /// True when the stored page has a format higher than BandFormat, which DecodeBands reports
        /// as unreadable.
        /// </summary>
        internal bool BandsFromNewer => BandsNewer(Text(BandsKey, string.Empty));

        internal static bool BandsNewer(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return false;
            }

            try
            {
                return new ZPackage(encoded).ReadInt() > BandFormat;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// readable is true for empty text and for a complete decode. It is set false before the
        /// try, so every early return, bad format, bound failure or exception reports an unreadable
        /// page with an empty list. Fields are read in the order EncodeBands writes them, with the
        /// older formats' extra fields read and thrown away.
        /// </summary>
        internal static List<BandRecord> DecodeBands(string encoded, out bool readable)
        {
            List<BandRecord> result = new List<BandRecord>();
            readable = true;
            if (string.IsNullOrEmpty(encoded))
            {
                return result;
            }

            readable = false;
            try
            {
                ZPackage pkg = new ZPackage(encoded);
                int format = pkg.ReadInt();
                if (format < 1 || format > BandFormat)
                {
                    return Unread(result);
                }

                int count = pkg.ReadInt();
                if (count < 0 || count > 12)
                {
                    return Unread(result);
                }

                for (int i = 0; i < count; i++)
                {
                    BandRecord record = new BandRecord
                    {
                        Id = pkg.ReadString(),
                        Name = pkg.ReadString(),
                        Closeness = (Closeness)pkg.ReadInt(),
                    };
                    int members = pkg.ReadInt();
                    // A band may have up to 64 members, and empty member ids are skipped.
                    if (members < 0 || members > 64)
                    {
                        return Unread(result);
                    }

                    for (int m = 0; m < members; m++)
                    {
                        string member = pkg.ReadString();
                        if (!string.IsNullOrEmpty(member))
                        {
                            record.Members.Add(member);
                        }
                    }

                    if (format >= 2)
                    {
                        record.Reflexes = (PartyRole)pkg.ReadInt();
                        // The format 2 list is read only to move past it.
                        if (!ReadList(pkg, new List<string>()))
                        {
                            return Unread(result);
                        }
                    }

                    if (format >= 3)
                    {
                        record.Stance = (Stance)pkg.ReadInt();
                        if (!ReadPreset(pkg, record.Gear))
                        {
                            return Unread(result);
                        }

                        // Legacy rules from format 3 onward are read field by field and discarded,
                        // keeping the reader aligned with the next field.
                        int legacyRules = pkg.ReadInt();
                        if (legacyRules < 0 || legacyRules > 64)
                        {
                            return Unread(result);
                        }

                        for (int r = 0; r < legacyRules; r++)
                        {
                            pkg.ReadString();
                            pkg.ReadBool();
                            pkg.ReadInt();
                            if (!ReadList(pkg, new List<string>()))
                            {
                                return Unread(result);
                            }

                            pkg.ReadBool();
                            if (!ReadPreset(pkg, new GearPreset()))
                            {
                                return Unread(result);
                            }
                        }
                    }

                    if (format >= 4)
                    {
                        record.Helmsman = pkg.ReadString();
                    }

                    // Only format 5 carries these four lists, so formats 6 and 7 skip straight to
                    // the route.
                    if (format == 5
                        && !(ReadList(pkg, new List<string>())
                             && ReadInts(pkg, new List<int>())
                             && ReadList(pkg, new List<string>())
                             && ReadInts(pkg, new List<int>())))
                    {
                        return Unread(result);
                    }

                    if (format >= 6)
                    {
                        // At most 16 gather entries; entries with an empty item name are dropped.
                        int route = pkg.ReadInt();
                        if (route < 0 || route > 16)
                        {
                            return Unread(result);
                        }

                        for (int g = 0; g < route; g++)
                        {
                            string item = pkg.ReadString();
                            int amount = pkg.ReadInt();
                            if (!string.IsNullOrEmpty(item))
                            {
                                record.Gather.Add(new RouteGood { Item = item, Amount = amount });
                            }
                        }
                    }

                    if (format >= 7)
                    {
                        record.Formation = (Formation)pkg.ReadInt();
                    }

                    result.Add(record);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[colony] invalid band list: " + ex.Message);
                result.Clear();
                return result;
            }

            // Reached only after every band has been read.
            readable = true;
            return result;
        }

        internal int StructuresRevision => Number(StructuresRevisionKey, 0);
        internal int StockRevision => Number(StockRevisionKey, 0);
        internal bool HasStock => Text(StockKey, string.Empty).Length > 0;

        internal List<StockEntry> GetStock()
        {
            return GetStock(out _);
        }

        /// <summary>
        /// A format outside 1 to StockFormat makes the page unreadable with no entries. A count
        /// outside 0 to 4096 is thrown into the catch. Entries with no item, or that
        /// StockRules.Empty judges empty, are dropped. After a failure, entries read before it
        /// remain in the list, but readable is false.
        /// </summary>
        internal List<StockEntry> GetStock(out bool readable)
        {
            List<StockEntry> result = new List<StockEntry>();
            readable = true;
            string text = Text(StockKey, string.Empty);
            if (text.Length == 0)
            {
                return result;
            }

            try
            {
                ZPackage pkg = new ZPackage(text);
                int format = pkg.ReadInt();
                if (format < 1 || format > StockFormat)
                {
                    readable = false;
                    return result;
                }

                int entries = pkg.ReadInt();
                if (entries < 0 || entries > 4096)
                {
                    throw new InvalidDataException("stock count " + entries);
                }

                for (int e = 0; e < entries; e++)
                {
                    StockEntry entry = new StockEntry
                    {
                        Item = pkg.ReadString(),
                        StopAt = pkg.ReadInt(),
                        KeepBack = pkg.ReadInt(),
                        Once = pkg.ReadBool(),
                        Done = pkg.ReadBool(),
                    };
                    if (!string.IsNullOrEmpty(entry.Item) && !StockRules.Empty(entry))
                    {
                        result.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                // Collapsing an unreadable page to 'no rules' would make it look empty; the caller
                // is told it could not be read instead.
                readable = false;
                Log.Warning("[colony] unreadable stock list: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The count comes before the entries, so kept rules are counted first. The same filter is
        /// used in both passes so the count always matches the entries written. A null list is
        /// ignored.
        /// </summary>
        internal void SetStock(List<StockEntry> stock)
        {
            if (stock == null)
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(StockFormat);
            int kept = 0;
            foreach (StockEntry entry in stock)
            {
                if (!string.IsNullOrEmpty(entry.Item) && !StockRules.Empty(entry))
                {
                    kept++;
                }
            }

            pkg.Write(kept);
            foreach (StockEntry entry in stock)
            {
                if (string.IsNullOrEmpty(entry.Item) || StockRules.Empty(entry))
                {
                    continue;
                }

                pkg.Write(entry.Item);
                pkg.Write(entry.StopAt);
                pkg.Write(entry.KeepBack);
                pkg.Write(entry.Once);
                pkg.Write(entry.Done);
            }

            Put(StockKey, pkg.GetBase64());
        }

        /// <summary>
        /// Returns the first stored entry for the item, or a fresh entry with only Item set.
        /// </summary>
        internal StockEntry StockFor(string item)
        {
            foreach (StockEntry entry in GetStock())
            {
                if (entry.Item == item)
                {
                    return entry;
                }
            }

            return new StockEntry { Item = item };
        }

        /// <summary>
        /// Replaces the item's rule at its old position, removes it when the new rule is empty, and
        /// appends a new item at the end. For example, with rules A, B and C, updating B keeps the
        /// order A, B, C, while emptying B leaves A, C.
        /// </summary>
        internal void SetStockEntry(StockEntry entry)
        {
            if (string.IsNullOrEmpty(entry.Item))
            {
                return;
            }

            List<StockEntry> list = GetStock(out bool readable);
            if (!readable)
            {
                // Writing from an emptied view would erase every other rule in the page.
                return;
            }

            int existing = list.FindIndex(e => e.Item == entry.Item);
            if (existing >= 0)
            {
                list.RemoveAt(existing);
            }

            if (!StockRules.Empty(entry))
            {
                list.Insert(existing >= 0 ? existing : list.Count, entry);
            }

            SetStock(list);
        }

        /// <summary>
        /// ReserveKey has no tag in PlayerEdited, so while ColonyMirror.InUse this sends nothing.
        /// </summary>
        internal void ClearReserves()
            => Put(ReserveKey, string.Empty);

        /// <summary>
        /// Only the villager kind has a stored list, and every other kind yields a new empty list.
        /// The memoized parse is copied, so the caller may change the result freely.
        /// </summary>
        internal List<ZDOID> GetMembers(ColonyMemberKind kind)
            => kind == ColonyMemberKind.Villager
                ? DecodeMemo.Copy(MemberLists.Get(Text(VillagersKey, string.Empty))) : new List<ZDOID>();

        // Read-only and allocation-free: the same parsed list is handed out by reference, so a
        // caller that keeps the result across a yield without copying it can find that it named
        // somebody else later. Use GetMembers where a private, mutable copy is required.
        internal IReadOnlyList<ZDOID> ReadMembers()
        {
            IReadOnlyList<ZDOID> cached = MemberLists.Get(Text(VillagersKey, string.Empty));
            return cached ?? Array.Empty<ZDOID>();
        }

        /// <summary>
        /// Shared by GetMembers and ReadMembers, and decoded with ColonyMembers.Decode.
        /// </summary>
        private static readonly DecodeMemo<List<ZDOID>> MemberLists =
            new DecodeMemo<List<ZDOID>>(ColonyMembers.Decode, 5f, 512);

        /// <summary>
        /// Layout: a count, then item and amount pairs, with no format number and no bound on the
        /// count. Pairs with an empty item or an amount of zero or less are dropped, and on failure
        /// the pairs read so far are kept.
        /// </summary>
        internal List<KeyValuePair<string, int>> GetReserves()
        {
            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();

            string text = Text(ReserveKey, string.Empty);
            if (text.Length == 0)
            {
                return result;
            }

            try
            {
                ZPackage pkg = new ZPackage(text);
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string item = pkg.ReadString();
                    int amount = pkg.ReadInt();
                    if (!string.IsNullOrEmpty(item) && amount > 0)
                    {
                        result.Add(new KeyValuePair<string, int>(item, amount));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[colony] unreadable reserve list: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Counts a fresh copy of the list.
        /// </summary>
        internal int CountMembers(ColonyMemberKind kind)
            => GetMembers(kind).Count;

        /// <summary>
        /// Rejects ZDOID.None and ids already listed. The list is written straight to the record,
        /// bypassing Put, so no counter moves and no command is sent. Returns false when ToWrite
        /// finds no writable record.
        /// </summary>
        internal bool AddMember(ColonyMemberKind kind, ZDOID member)
        {
            if (member.IsNone())
            {
                return false;
            }

            List<ZDOID> members = GetMembers(kind);
            if (members.Contains(member))
            {
                return false;
            }

            members.Add(member);
            ZDO record = ToWrite(VillagersKey);
            if (record == null)
            {
                return false;
            }

            record.Set(VillagersKey, ColonyMembers.Encode(members));
            return true;
        }

        /// <summary>
        /// Returns false when the id was not listed or no writable record exists. Otherwise writes
        /// the shortened list directly, like AddMember.
        /// </summary>
        internal bool RemoveMember(ColonyMemberKind kind, ZDOID member)
        {
            List<ZDOID> members = GetMembers(kind);
            if (!members.Remove(member))
            {
                return false;
            }

            ZDO record = ToWrite(VillagersKey);
            if (record == null)
            {
                return false;
            }

            record.Set(VillagersKey, ColonyMembers.Encode(members));
            return true;
        }
    }
}
