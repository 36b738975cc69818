using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    // One ExpeditionRecord list per Kolony, kept as a ZDO string that saves with the world,
    // limited in size and tolerant of an unreadable blob.
    //
    // Format 2 added the camp and what a party found, format 3 the goods run, format 4
    // the order economics and the story, format 5 whether a party picks up everything.
    // Every older blob still reads in full.
    internal static class Expeditions
    {
        // version 5: adds whether a party picks up everything it finds. A blob of
        // any older version still reads in full; an unknown version, or more
        // records than can be believed, reads as empty.
        private const int Format = 5;

        // The most a party may be asked for, to stop a wild console call.
        internal const int MostLogLines = 12, MostGoods = 16, MostExpeditions = 16, MostRoutePoints = 32, MostPathPoints = 68;

        // The last decode of each Kolony's list, kept until its revision changes.
        private static readonly Dictionary<ZDOID, Read> Decoded = new Dictionary<ZDOID, Read>();

        // Which party each villager is on, worked out once a frame per villager instead
        // of every time it is asked.
        private static readonly Dictionary<ZDOID, Answer> Asked = new Dictionary<ZDOID, Answer>();

        // Where each party was last placed along its path, between frames.
        private static readonly Dictionary<string, Place> Places = new Dictionary<string, Place>();

        // Each party's working area, worked out once a frame however often it is asked.
        private static readonly Dictionary<string, Zone> Zones = new Dictionary<string, Zone>();

        static Expeditions()
        {
            WorldScoped.OnReset(() =>
            {
                Places.Clear();
                Decoded.Clear();
                Zones.Clear();
                Asked.Clear();
            });
        }

        internal static bool Enabled
        {
            get { return FeatureGates.Party && ModConfig.ExpeditionsEnabled.Value; }
        }

        // How long a Valheim day is, in world seconds, and so how many days out a party
        // is - what the report and the order reply say.
        internal static double DaySeconds
        {
            // Without an environment yet, 1800 seconds stands in as the day length.
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d; }
        }

        // How many (Valheim) days out a party is, since it was sent.
        internal static double DaysOut(ExpeditionRecord record)
        {
            return (WorldClock.Now - record.StartedAt) / DaySeconds;
        }

        // How many (Valheim) days a party has been away - from when it was sent, for a
        // standing order with a departure date; from when it set out for anything else.
        internal static double DaysAway(ExpeditionRecord record)
        {
            // SentAt of 0 marks an order from before the departure date was kept; it falls back to
            // the start time.
            return record.Orders && record.SentAt > 0d
                ? (WorldClock.Now - record.SentAt) / DaySeconds : DaysOut(record);
        }

        // How long a party may stay out before it comes home, in (Valheim) days.
        internal static float MostDaysOf(ExpeditionRecord record)
        {
            // A ceiling of 0 or less means the record set none, so the config default applies.
            return record.MostDays > 0f ? record.MostDays : ModConfig.ExpeditionMaxDays.Value;
        }

        // Writes a line into a party's story, newest last, never more than it keeps, and
        // dated from (Valheim) days away.
        internal static void Note(ExpeditionRecord record, string text)
        {
            if (record == null || string.IsNullOrEmpty(text)) return;
            // The day is taken from DaysAway, so a standing order's lines count from when it was
            // sent.
            record.Log.Add(new ExpeditionLine { Day = (float)DaysAway(record), Text = text });
            while (record.Log.Count > MostLogLines) record.Log.RemoveAt(0);
        }

        // Anything more than half a metre below the water level is sea, not a puddle on
        // a flat. ZoneSystem is Valheim's own line for it.
        internal static bool Sea(float height)
        {
            // With no zone system loaded nothing counts as sea.
            return ZoneSystem.instance != null && height < ZoneSystem.instance.m_waterLevel - 0.5f;
        }

        // The parties a Kolony has out.
        internal static List<ExpeditionRecord> Of(ColonyState kolony)
        {
            bool readable;

            return Of(kolony, out readable);
        }

        // Every given party of a Kolony with "readable" reporting whether that order could be
        // trusted or was damaged. Accepted but ignored through Of above.
        internal static List<ExpeditionRecord> Of(ColonyState kolony, out bool readable)
        {
            readable = true;

            if (!kolony.IsValid) return new List<ExpeditionRecord>();
            ZDOID id = kolony.KolonyId;
            int revision = kolony.ExpeditionsRevision;

            // A Kolony with no id yet has no key to cache under, so each ask decodes afresh.
            if (id.IsNone())
            {
                // Not yet a real ZDO: decode directly, never memoized.
                return Decode(kolony.ExpeditionsText, out readable);
            }

            Read entry;

            // The revision is the only staleness check: a changed text under the same revision
            // would keep serving the old list, so whatever writes the text must move the revision
            // too.
            if (!Decoded.TryGetValue(id, out entry) || entry.Revision != revision)
            {
                // Past 64 remembered Kolonies the whole cache is dropped rather than trimmed; the
                // next asks simply decode again, so nothing is lost but the work.
                if (Decoded.Count > 64) Decoded.Clear();
                bool isReadable;
                List<ExpeditionRecord> decoded = Decode(kolony.ExpeditionsText, out isReadable);
                Decoded[id] = new Read { Revision = revision, Records = decoded, Readable = isReadable };
                entry = Decoded[id];
            }

            // The last decode's reading, so the Orders page can say a damaged order rather
            // than show an empty list it cannot account for.
            readable = entry.Readable;
            // The cached list itself is handed out, not a copy; a caller that edits it changes
            // what every later ask sees until the next decode.
            return entry.Records;
        }

        // The party with that id among a Kolony's, or null.
        internal static ExpeditionRecord Find(ColonyState kolony, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            foreach (ExpeditionRecord record in Of(kolony))
            {
                if (record.Id == id) return record;
            }

            return null;
        }

        // A villager's party, fetched through its Kolony, or null. The renderers and the
        // wander ask this per member per frame, so the answer is worked out once a frame
        // per villager and kept for the party it was worked out for.
        internal static ExpeditionRecord Of(VillagerState state)
        {
            if (!state.IsValid || !state.OnExpedition) return null;

            ZDOID id = state.Record.m_uid;
            Answer asked;
            // Both the frame and the party id must match: a villager moved to another party within
            // the same frame gets a fresh lookup, not the old party.
            if (Asked.TryGetValue(id, out asked) && asked.Frame == UnityEngine.Time.frameCount
                && asked.Expedition == state.Expedition)
            {
                return asked.Record;
            }

            ExpeditionRecord record = Lookup(state);
            // Past 512 villagers the memo is emptied whole, costing only one recomputation each.
            if (Asked.Count > 512) Asked.Clear();
            Asked[id] = new Answer
            {
                Frame = UnityEngine.Time.frameCount, Expedition = state.Expedition, Record = record,
            };

            return record;
        }

        private static ExpeditionRecord Lookup(VillagerState state)
        {
            ZDOID colony = ColonyMembership.GetColony(state.Record);
            ZDO stored = Records.Zdo(colony);

            // A stored Kolony ZDO is preferred; only without one is the mirror consulted.
            if (stored != null) return Find(new ColonyState(stored), state.Expedition);

            // No ZDO this side: the colony's mirrored glimpse, when the mirror is in use,
            // carries the record of a peer's party.
            ColonyGlimpse shell = ColonyMirror.InUse ? ColonyMirror.Colony(colony) : null;
            return shell != null ? Find(shell.State, state.Expedition) : null;
        }

        // Writes a Kolony's party list back. The record list is replaced as a whole.
        internal static void Write(ColonyState kolony, List<ExpeditionRecord> records)
        {
            if (!kolony.IsValid || records == null) return;

            kolony.SetExpeditionsText(Encode(records));
        }

        private static string Encode(List<ExpeditionRecord> records)
        {
            // Field order here must match Decode exactly, and any new field goes last behind a
            // higher Format, or older blobs stop reading.
            ZPackage package = new ZPackage();
            package.Write(Format);
            package.Write(records.Count);

            foreach (ExpeditionRecord record in records)
            {
                package.Write(record.Id ?? string.Empty);
                package.Write(record.Band ?? string.Empty);
                package.Write(record.Name ?? string.Empty);
                package.Write(record.HomeBase ?? string.Empty);
                package.Write(record.Start);
                WritePoints(package, record.Route);
                package.Write(record.Radius);
                package.Write((int)record.Goal);
                package.Write((int)record.Phase);
                WritePoints(package, record.Path);
                package.Write(record.Progress);
                package.Write(record.Repeat);
                package.Write(record.Recalled);
                package.Write(record.StartedAt);
                package.Write(record.PhaseAt);

                package.Write(record.Camping);
                package.Write(record.Camp ?? string.Empty);
                package.Write(record.Found.Count);
                foreach (ExpeditionFind find in record.Found)
                {
                    package.Write(find.Label ?? string.Empty);
                    package.Write(find.At);
                }

                package.Write(record.ToBase ?? string.Empty);
                package.Write(record.Goods.Count);
                foreach (RouteGood good in record.Goods)
                {
                    package.Write(good.Item ?? string.Empty);
                    package.Write(good.Amount);
                    package.Write(good.KeepThere);
                }
                package.Write(record.Brought.Count);
                // Brought is written with its own count, so it need not be the same length as
                // Goods.
                foreach (int brought in record.Brought) package.Write(brought);

                // The come-home day and the order's ceiling are 0 for an order out
                // before the work, and read as its defaults then.
                package.Write(record.SentAt);
                package.Write(record.MostDays);
                package.Write(record.Why ?? string.Empty);

                package.Write(record.Log.Count);
                foreach (ExpeditionLine line in record.Log)
                {
                    package.Write(line.Day);
                    package.Write(line.Text ?? string.Empty);
                }
                package.Write(record.Search);
                package.Write(record.Trips);
                package.Write(record.Stop);
                package.Write(record.DryStops);
                package.Write(record.PickUpAll);
            }

            // The base64 string is what saves with the world as the Kolony's text.
            return package.GetBase64();
        }

        private static void WritePoints(ZPackage p, List<Vector3> points)
        {
            p.Write(points.Count);
            foreach (Vector3 point in points) p.Write(point);
        }

        // Reads a counted list of positions, or gives up - the caller then reads the
        // whole blob as nothing, which is the only safe way past a damaged one.
        private static bool ReadPoints(ZPackage p, List<Vector3> into)
        {
            int n = p.ReadInt();
            // A negative or too-large count means the bytes are not a point list, so reading stops
            // before any point is added.
            if (n < 0 || n > MostPathPoints) return false;
            for (int i = 0; i < n; i++) into.Add(p.ReadVector3());
            return true;
        }

        // Decodes a Kolony's party blob: every format back to 1 reads, and an unknown
        // format, an oversized list or an unreadable blob reads as no parties.
        internal static List<ExpeditionRecord> Decode(string encoded, out bool readable)
        {
            List<ExpeditionRecord> records = new List<ExpeditionRecord>();
            readable = true;

            if (string.IsNullOrEmpty(encoded)) return records;

            // A null/empty list is a known value (genuinely no parties). A non-empty blob
            // that fails to read is damaged: let the caller know so the Orders page can
            // say the order is unreadable, not absent.
            readable = false;

            try
            {
                ZPackage package = new ZPackage(encoded);
                int format = package.ReadInt();
                // A format newer than this build knows reads as damaged, not guessed at.
                if (format < 1 || format > Format) return records;

                int count = package.ReadInt();
                // The count is checked before any record is read, so a corrupt count cannot make
                // the loop run into millions.
                if (count < 0 || count > MostExpeditions) return records;

                for (int i = 0; i < count; i++)
                {
                    ExpeditionRecord record = new ExpeditionRecord
                    {
                        Id = package.ReadString(),
                        Band = package.ReadString(),
                        Name = package.ReadString(),
                        HomeBase = package.ReadString(),
                        Start = package.ReadVector3(),
                    };

                    if (!ReadPoints(package, record.Route)) return Unread(records);
                    record.Radius = package.ReadSingle();
                    record.Goal = (ExpeditionGoal)package.ReadInt();
                    record.Phase = (ExpeditionPhase)package.ReadInt();
                    if (!ReadPoints(package, record.Path)) return Unread(records);
                    record.Progress = package.ReadSingle();
                    record.Repeat = package.ReadBool();
                    record.Recalled = package.ReadBool();
                    record.StartedAt = package.ReadDouble();
                    record.PhaseAt = package.ReadDouble();

                    // Each format gate adds its record and skips the rest, so the fields after it
                    // keep their defaults for an older blob.
                    if (format < 2) { records.Add(record); continue; }
                    record.Camping = package.ReadBool();
                    record.Camp = package.ReadString();
                    int found = package.ReadInt();
                    // Finds are allowed up to 48 here, a bound separate from the other limits.
                    if (found < 0 || found > 48) return Unread(records);
                    for (int f = 0; f < found; f++)
                    {
                        record.Found.Add(new ExpeditionFind { Label = package.ReadString(), At = package.ReadVector3() });
                    }

                    if (format < 3) { records.Add(record); continue; }
                    record.ToBase = package.ReadString();
                    int goods = package.ReadInt();
                    if (goods < 0 || goods > MostGoods) return Unread(records);
                    for (int g = 0; g < goods; g++)
                    {
                        record.Goods.Add(new RouteGood
                        {
                            Item = package.ReadString(), Amount = package.ReadInt(), KeepThere = package.ReadInt(),
                        });
                    }

                    if (format < 4) { records.Add(record); continue; }
                    int brought = package.ReadInt();
                    if (brought < 0 || brought > MostGoods) return Unread(records);
                    for (int b = 0; b < brought; b++) record.Brought.Add(package.ReadInt());
                    record.SentAt = package.ReadDouble();
                    record.MostDays = package.ReadSingle();
                    record.Why = package.ReadString();

                    int lines = package.ReadInt();
                    // The log allows twice what Note keeps, so a blob written under a larger keep
                    // still reads.
                    if (lines < 0 || lines > MostLogLines * 2) return Unread(records);
                    for (int l = 0; l < lines; l++)
                    {
                        record.Log.Add(new ExpeditionLine { Day = package.ReadSingle(), Text = package.ReadString() });
                    }

                    record.Search = package.ReadInt();
                    record.Trips = package.ReadInt();
                    record.Stop = package.ReadInt();
                    record.DryStops = package.ReadInt();

                    // A format 4 blob ends here, leaving PickUpAll at its default.
                    if (format < 5) { records.Add(record); continue; }
                    record.PickUpAll = package.ReadBool();

                    records.Add(record);
                }
            }
            catch (Exception exception)
            {
                Core.Log.Warning("[expedition] unreadable expedition list: " + exception.Message);
                records.Clear();
                return records;
            }

            // Only a full read reaches this point, the one place a non-empty blob is called
            // readable.
            readable = true;
            return records;
        }

        /// <summary>
        /// The same list object is cleared and returned, so callers get an empty list and readable
        /// stays false.
        /// </summary>
        private static List<ExpeditionRecord> Unread(List<ExpeditionRecord> partial)
        {
            // Everything read so far is suspect by then.
            partial.Clear();
            return partial;
        }

        // How far along its path a party was last placed, or the record's own progress
        // when it has not been placed yet.
        internal static float ProgressOf(ExpeditionRecord record)
        {
            Place entry;
            // A party never placed falls back to its saved progress.
            return Places.TryGetValue(record.Id, out entry) ? entry.Progress : record.Progress;
        }

        // Remembers where along its path a party now is, and when.
        internal static void Moved(ExpeditionRecord record, float progress)
        {
            // Past 64 parties every remembered place is dropped, and they fall back to saved
            // progress.
            if (Places.Count > 64) Places.Clear();
            Places[record.Id] = new Place { Progress = progress, At = Time.time };
        }

        // Drops a party's remembered place.
        internal static void Forget(string id)
        {
            Places.Remove(id);
        }

        // Where a party's working area is, and which way its members stand in it, for
        // the figures while they work. Worked out once per frame per record.
        internal static Circle ZoneOf(ExpeditionRecord record, out Vector3 heading)
        {
            Zone zone;
            if (Zones.TryGetValue(record.Id, out zone) && zone.Frame == UnityEngine.Time.frameCount)
            {
                heading = zone.Heading;
                return zone.Circle;
            }

            float east, north, facingEast, facingNorth;
            ExpeditionRules.PointAlong(record.FlatPath(), ProgressOf(record), out east, out north, out facingEast, out facingNorth);
            heading = new Vector3(facingEast, 0f, facingNorth);

            // An order working between its zones stands where its search reaches, not the
            // spot where the party was asked for.
            if (record.Orders && record.Phase == ExpeditionPhase.Working && record.Search > 0 && record.Route.Count == 1)
            {
                float dx, dz;
                OrderRules.SearchOffset(record.Search, record.Radius, out dx, out dz);
                east += dx;
                north += dz;
            }

            Vector3 point = new Vector3(east, record.Start.y, north);
            float height;
            // Solid ground from the zone system first; the world generator's height when that
            // ground cannot be read; otherwise the start height stays.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out height, 1000))
            {
                point.y = height;
            }
            else if (WorldGenerator.instance != null)
            {
                point.y = WorldGenerator.instance.GetHeight(east, north);
            }
            Circle circle = new Circle(point, record.Radius);

            // The zone cache is dropped whole past 64 parties, recomputed on the next ask.
            if (Zones.Count > 64) Zones.Clear();
            Zones[record.Id] = new Zone { Frame = UnityEngine.Time.frameCount, Circle = circle, Heading = heading };
            return circle;
        }

        // Where a villager's party is, for the renderers and the wander - nothing for a
        // member of no party, or none that can yet be found.
        internal static bool TryAnchor(VillagerState state, out PartyAnchor anchor)
        {
            anchor = default(PartyAnchor);

            ExpeditionRecord record = Of(state);
            if (record == null) return false;

            Circle zone = ZoneOf(record, out Vector3 ahead);

            anchor = new PartyAnchor(
                zone.Centre, ahead, record.Name, null,
                ExpeditionGoalTable.KindOf(record.Goal), zone.Radius, OverWater(zone), record.Travelling);
            return true;
        }

        // Whether a working area is out in the water, order or party alike - one truth
        // for the zoom gate and the working figures.
        internal static bool OverWater(Circle zone)
        {
            return Sea(zone.Centre.y);
        }

        // A party's members: the villagers on that particular party.
        internal static void Members(ColonyState kolony, string id, List<ZDO> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(id)) return;

            foreach (ZDOID villager in kolony.GetMembers(ColonyMemberKind.Villager))
            {
                ZDO record = Records.Zdo(villager);
                // Members are matched by party id alone, so a villager is counted under whichever
                // party its record names.
                if (record != null && new VillagerState(record).Expedition == id) into.Add(record);
            }
        }

        // The working area of every party that is not at home, in every Kolony, as
        // circles. The wander keeps a night's rest clear of them.
        internal static void CollectAreas(List<Circle> into)
        {
            foreach (Colony kolony in Colonies.Kolony.EachOnce())
            {
                foreach (ExpeditionRecord record in Of(kolony.State))
                {
                    // Parties at home have no working area to keep clear.
                    if (record.Phase == ExpeditionPhase.Home) continue;

                    Vector3 ahead;
                    into.Add(ZoneOf(record, out ahead));
                }
            }
        }

        private sealed class Read
        {
            internal int Revision = -1;
            internal List<ExpeditionRecord> Records;
            internal bool Readable;
        }

        // One villager's party, remembered between frames under the party it was worked out for.
        private struct Answer
        {
            internal int Frame;
            internal string Expedition;
            internal ExpeditionRecord Record;
        }

        // Where a party was last placed and when.
        private struct Place
        {
            internal float Progress;
            internal float At;
        }

        // A party's working area: where, how wide, and the way its figures stand facing.
        private struct Zone
        {
            internal int Frame;
            internal Circle Circle;
            internal Vector3 Heading;
        }
    }
}
