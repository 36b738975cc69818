using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Jalnolor.Colonies
{
    // A colony's days, as numbers and short names that anyone may read
    // without loading anything else: per day, what was counted in each
    // section, who did it and which jobs they worked, and the events
    // worth telling.
    internal static class Chronicle
    {
        // Bumped only when layouts stop agreeing with the string in
        // every hearth full of yesterday's book.
        internal const int Format = 1;

        // A week in every command centre: history must not make one
        // settlement's card, cache, or join string heavier forever.
        internal const int KeptDays = 7;

        // Limits on one colony's page. MostChars is the longest encoded
        // page, which degrades in order of what should be remembered
        // least: old days' people, then old days, then the items of the
        // last day's people.
        internal const int MostItems = 60;
        internal const int MostPersonItems = 8;
        internal const int MostChars = 32000;

        // What does not fit the top of the lists. Always kept, so the
        // remembered work still adds up to the work that was done.
        internal const string Other = "(other)";

        // Households, and the most work remembered between two eyes.
        internal const int MostPeople = 40;

        // One person's jobs, by name.
        internal const int MostJobs = 20;

        // What happened that is worth telling: every founding, raid,
        // strike, feast and victory, not every villager's doing. The
        // oldest line goes first when they would not all fit.
        internal const int MostEvents = 30;

        // The day to write on. The last day is used if it is today;
        // days dated after today are dropped first; otherwise a new
        // day is started, and only the newest week is kept.
        internal static ChronicleDay Today(List<ChronicleDay> days, int day)
        {
            // The newest day is the last entry; the list is kept in ascending day order by this
            // method and by Merge.
            ChronicleDay last = days.Count > 0 ? days[days.Count - 1] : null;
            if (last != null && last.Day == day) return last;

            // Days dated after today can only come from a world clock that went back; they are
            // dropped so the list stays ascending and today can be appended at its end.
            while (days.Count > 0 && days[days.Count - 1].Day > day)
                days.RemoveAt(days.Count - 1);

            // After dropping later days, the new last entry may already be today, so it is checked
            // again rather than adding a second page for the same day.
            last = days.Count > 0 ? days[days.Count - 1] : null;
            if (last != null && last.Day == day) return last;

            // With a week kept, starting day 8 on days 1 to 7 drops day 1 and leaves days 2 to 8.
            var fresh = new ChronicleDay { Day = day };
            days.Add(fresh);
            while (days.Count > KeptDays) days.RemoveAt(0);
            return fresh;
        }

        /// <summary>
        /// Counts one amount into the day's section and, when a person is named, into that person's
        /// section as well. Zero or negative amounts are ignored, so tallies only ever grow.
        /// </summary>
        internal static void Add(
            ChronicleDay day,
            ChronicleSection section,
            string token, string name, string item, int amount)
        {
            if (day == null || string.IsNullOrEmpty(item) || amount <= 0) return;

            // The day's totals are bumped before the person's, so work by someone who no longer
            // fits the day's 40 people still reaches the totals.
            Bump(Of(day.Tallies, section), item, amount, MostItems);

            ChroniclePerson person = Person(day, token, name);
            if (person != null) Bump(Of(person.Tallies, section), item, amount, MostPersonItems);
        }

        /// <summary>
        /// Adds one to the named job for this person; repeated calls for the same job count up
        /// rather than adding entries.
        /// </summary>
        internal static void AddJob(
            ChronicleDay day, string token, string name, string job)
        {
            if (day == null || string.IsNullOrEmpty(job)) return;
            ChroniclePerson person = Person(day, token, name);
            if (person != null) Bump(person.Jobs, job, 1, MostJobs);
        }

        /// <summary>
        /// Events are kept in arrival order; once past 30, the oldest lines are dropped first.
        /// </summary>
        internal static void AddEvent(ChronicleDay day, string line)
        {
            if (day == null || string.IsNullOrEmpty(line)) return;
            day.Events.Add(line);
            while (day.Events.Count > MostEvents) day.Events.RemoveAt(0);
        }

        /// <summary>
        /// Returns every entry of one section, biggest first, with "(other)" sorted in among the
        /// rest by its count. An absent section or null tallies give an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Top(
            Dictionary<ChronicleSection, Dictionary<string, int>> tallies,
            ChronicleSection section)
        {
            var list = new List<KeyValuePair<string, int>>();
            Dictionary<string, int> counts;
            if (tallies != null && tallies.TryGetValue(section, out counts))
                list.AddRange(counts);
            list.Sort(ByCount);
            return list;
        }

        /// <summary>
        /// Same order for a plain count list; null counts give an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, int>> Top(
            Dictionary<string, int> counts)
        {
            var list = new List<KeyValuePair<string, int>>(
                counts ?? new Dictionary<string, int>());
            list.Sort(ByCount);
            return list;
        }

        // The same days reorganised by name rather than by change. Not
        // new history and not another place to record anything: only a
        // different order of what the days already remember, so that
        // one item's week is one row. Sums always agree with the totals.
        internal static List<ItemLedger> ByItem(
            Dictionary<ChronicleSection, Dictionary<string, int>> tallies)
        {
            // One row per item name across all sections, so an item counted in two sections adds
            // to two cells of the same row.
            var rows = new Dictionary<string, ItemLedger>();
            if (tallies == null) return new List<ItemLedger>();

            foreach (KeyValuePair<ChronicleSection, Dictionary<string, int>> group in tallies)
            {
                int section = (int)group.Key;
                // Counts holds seven cells, so section numbers outside 0 to 6, such as ones read
                // from a newer page, are skipped here rather than overflowing the row.
                if (section < 0 || section >= 7
                    || group.Value == null) continue;
                foreach (KeyValuePair<string, int> entry in group.Value)
                {
                    ItemLedger row;
                    if (!rows.TryGetValue(entry.Key, out row))
                        rows[entry.Key] = row = new ItemLedger { Item = entry.Key };
                    row.Counts[section] += entry.Value;
                }
            }

            var list = new List<ItemLedger>(rows.Values);
            list.Sort(delegate(ItemLedger a, ItemLedger b)
            {
                // Rows whose net is biggest in either direction come first; equal nets fall back
                // to ordinal name order so the list reads the same on every call.
                int byNet = Math.Abs(b.Net).CompareTo(Math.Abs(a.Net));
                return byNet != 0 ? byNet : string.CompareOrdinal(a.Item, b.Item);
            });
            return list;
        }

        /// <summary>
        /// Sum of one section's counts, "(other)" included, so it matches what the lists show. The
        /// sum is unchecked and can wrap past int.MaxValue.
        /// </summary>
        internal static int Total(
            Dictionary<ChronicleSection, Dictionary<string, int>> tallies, ChronicleSection section)
        {
            int sum = 0;
            Dictionary<string, int> counts;
            if (tallies != null && tallies.TryGetValue(section, out counts))
                foreach (int c in counts.Values) sum += c;
            return sum;
        }

        // Every job done in one day.
        internal static int JobsDone(ChronicleDay day)
        {
            int total = 0;
            if (day == null) return 0;
            foreach (ChroniclePerson person in day.People.Values)
                foreach (int c in person.Jobs.Values) total += c;
            return total;
        }

        // Biggest first. Ties have to agree between two calls on the
        // same day, or the top of the list would change as the command
        // centre recounts them; ordinal order of the names settles that.
        private static int ByCount(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
        {
            // b before a gives descending counts; for example 5 comes before 3.
            int c = b.Value.CompareTo(a.Value);
            return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
        }

        /// <summary>
        /// Returns null for an empty token or when a new person would pass 40 for the day. A
        /// non-empty name replaces the one stored, so the latest name wins.
        /// </summary>
        private static ChroniclePerson Person(
            ChronicleDay day, string token, string name)
        {
            if (string.IsNullOrEmpty(token)) return null;

            ChroniclePerson person;
            if (!day.People.TryGetValue(token, out person))
            {
                if (day.People.Count >= MostPeople) return null;
                person = new ChroniclePerson();
                day.People[token] = person;
            }
            if (!string.IsNullOrEmpty(name)) person.Name = name;
            return person;
        }

        // ---- Combining two books -----------------------------------

        // Used when two colonies become one. A day known to either copy
        // stays known, and counts are added together: this tells one
        // story out of two rather than cutting either one.
        internal static void Merge(List<ChronicleDay> into, List<ChronicleDay> from)
        {
            if (into == null || from == null) return;

            foreach (ChronicleDay theirs in from)
            {
                if (theirs == null) continue;

                // Days are matched by number; a day only the other copy knows is added and sorted
                // into place below.
                ChronicleDay day = into.Find(
                    delegate(ChronicleDay d) { return d.Day == theirs.Day; });
                if (day == null)
                {
                    day = new ChronicleDay { Day = theirs.Day };
                    into.Add(day);
                }

                // Totals are folded in full even when some of their people are dropped below, so
                // the day's totals stay the sum of both copies.
                Fold(day.Tallies, theirs.Tallies, MostItems);

                // A person known to both copies has both counts added;
                // a person who no longer fits the day is left out.
                foreach (KeyValuePair<string, ChroniclePerson> p in theirs.People)
                {
                    ChroniclePerson person = Person(day, p.Key, p.Value.Name);
                    if (person == null) continue;
                    Fold(person.Tallies, p.Value.Tallies, MostPersonItems);
                    foreach (KeyValuePair<string, int> j in p.Value.Jobs)
                        Bump(person.Jobs, j.Key, j.Value, MostJobs);
                }

                // Their events are appended after ours, so on overflow the oldest of ours go
                // first.
                foreach (string line in theirs.Events) AddEvent(day, line);
            }

            // Sorting before trimming keeps the newest seven days of the union; merging days 1 to
            // 7 with 5 to 10 keeps 4 to 10.
            into.Sort(delegate(ChronicleDay a, ChronicleDay b) { return a.Day.CompareTo(b.Day); });
            while (into.Count > KeptDays) into.RemoveAt(0);
        }

        private static void Fold(
            Dictionary<ChronicleSection, Dictionary<string, int>> into,
            Dictionary<ChronicleSection, Dictionary<string, int>> from, int most)
        {
            foreach (KeyValuePair<ChronicleSection, Dictionary<string, int>> g in from)
            {
                // Of creates the section when it is missing, so a section known to only one copy
                // is carried over.
                Dictionary<string, int> target = Of(into, g.Key);
                foreach (KeyValuePair<string, int> e in g.Value) Bump(target, e.Key, e.Value, most);
            }
        }

        /// <summary>
        /// Never returns null; a missing section is created and stored, so even reading a section
        /// this way adds an empty entry.
        /// </summary>
        private static Dictionary<string, int> Of(
            Dictionary<ChronicleSection, Dictionary<string, int>> tallies, ChronicleSection section)
        {
            Dictionary<string, int> counts;
            if (!tallies.TryGetValue(section, out counts))
            {
                counts = new Dictionary<string, int>();
                tallies[section] = counts;
            }
            return counts;
        }

        // A list that is going to be full takes the smallest remembered
        // entry into "(other)" rather than refusing, so a big day reads
        // as its places and its big items and still adds up.
        private static void Bump(
            Dictionary<string, int> counts, string key, int amount, int most)
        {
            int have;
            // A name already on the list always adds in place, whatever the list's size.
            if (counts.TryGetValue(key, out have)) { counts[key] = have + amount; return; }

            // Settling for less leaves "(other)" one slot inside the
            // bound, so no list ever passes its own size.
            if (counts.Count >= most - 1)
            {
                string smallest = null;
                int low = int.MaxValue;
                foreach (KeyValuePair<string, int> e in counts)
                {
                    // "(other)" is never picked as the smallest, so the bucket itself is never
                    // displaced.
                    if (e.Key == Other) continue;
                    if (e.Value < low) { low = e.Value; smallest = e.Key; }
                }

                int catchAll;
                counts.TryGetValue(Other, out catchAll);
                // A new amount no bigger than every kept entry goes to "(other)" itself. For
                // example, with a smallest of 3, adding 2 grows "(other)" by 2, while adding 5
                // moves the 3 into "(other)" and keeps the 5 under its own name.
                if (smallest == null || low >= amount)
                {
                    counts[Other] = catchAll + amount;
                    return;
                }
                counts.Remove(smallest);
                counts[Other] = catchAll + low;
            }
            counts.TryGetValue(key, out have);
            counts[key] = have + amount;
        }

        // ---- Storing -----------------------------------------------

        // Encoded to the longest string anything must fit in, degrading
        // in order of what should be remembered least: old days' people
        // first (their days keep the totals), then the oldest days, then
        // the items of the last day's people.
        internal static string Encode(List<ChronicleDay> days)
        {
            // The common case writes once; the cutting below runs only for oversized pages and
            // rewrites after each step.
            string text = Write(days);
            if (text.Length <= MostChars) return text;

            // The caller's list is copied, and cut days are replaced with new objects, so the live
            // days are never changed by encoding.
            var shrinking = new List<ChronicleDay>(days);

            // Old days keep their totals and lose who did the work; the
            // newest day keeps its people here.
            for (int i = 0; i < shrinking.Count - 1 && text.Length > MostChars; i++)
            {
                shrinking[i] = WithoutPeople(shrinking[i]);
                text = Write(shrinking);
            }
            // Drops whole days oldest first, always leaving at least the newest one.
            for (; shrinking.Count > 1 && text.Length > MostChars; text = Write(shrinking))
            {
                shrinking.RemoveAt(0);
            }

            // With only one day left, its people keep their names and
            // jobs but lose their items.
            if (text.Length > MostChars && shrinking.Count == 1)
            {
                shrinking[0] = WithoutPersonItems(shrinking[0]);
                text = Write(shrinking);
            }

            return text;
        }

        // Who worked, and nothing they carried. Jobs stay.
        private static ChronicleDay WithoutPersonItems(ChronicleDay day)
        {
            // Tallies are shared with the live day, not copied; the day written here must not be
            // changed afterwards.
            ChronicleDay smaller = WithoutPeople(day);
            foreach (KeyValuePair<string, ChroniclePerson> person in day.People)
            {
                // The person's name and jobs are copied, while their items are left out.
                var part = new ChroniclePerson { Name = person.Value.Name };
                foreach (KeyValuePair<string, int> job in person.Value.Jobs)
                    part.Jobs[job.Key] = job.Value;
                smaller.People[person.Key] = part;
            }
            return smaller;
        }

        private static ChronicleDay WithoutPeople(ChronicleDay day)
        {
            var smaller = new ChronicleDay { Day = day.Day };
            foreach (
                KeyValuePair<ChronicleSection, Dictionary<string, int>> section in day.Tallies)
                smaller.Tallies[section.Key] = section.Value;
            smaller.Events.AddRange(day.Events);
            return smaller;
        }

        private static string Write(List<ChronicleDay> days)
        {
            // The layout is format, day count, then per day: its number, tallies, people with
            // token, name, tallies and jobs, and then its events. Numbers end in ';' and texts are
            // written as length:text.
            var text = new StringBuilder();
            Int(text, Format);
            Int(text, days.Count);
            foreach (ChronicleDay day in days)
            {
                Int(text, day.Day);

                Tallies(text, day.Tallies);

                Int(text, day.People.Count);
                foreach (KeyValuePair<string, ChroniclePerson> person in day.People)
                {
                    Str(text, person.Key);
                    Str(text, person.Value.Name);
                    Tallies(text, person.Value.Tallies);
                    Counts(text, person.Value.Jobs);
                }

                Int(text, day.Events.Count);
                foreach (string line in day.Events) Str(text, line);
            }
            return text.ToString();
        }

        // A page that cannot all be read is refused whole: half a week
        // would still read as a whole one.
        internal static List<ChronicleDay> Decode(string encoded)
        {
            var days = new List<ChronicleDay>();
            // An empty or missing page reads as no days.
            if (string.IsNullOrEmpty(encoded)) return days;

            var reader = new Reader(encoded);
            try
            {
                // A page in any other format is read as empty rather than guessed at.
                if (reader.Int() != Format) return new List<ChronicleDay>();

                // Each count is read within the same caps that writing keeps, so a damaged page
                // cannot ask for more days, people or entries than a valid page can hold.
                int count = reader.Int(0, KeptDays);
                for (int d = 0; d < count; d++)
                {
                    var day = new ChronicleDay { Day = reader.Int() };

                    ReadTallies(reader, day.Tallies);

                    int people = reader.Int(0, MostPeople);
                    for (int p = 0; p < people; p++)
                    {
                        string token = reader.Str();
                        var person = new ChroniclePerson { Name = reader.Str() };
                        ReadTallies(reader, person.Tallies);
                        ReadCounts(reader, person.Jobs, MostJobs);
                        // A token seen twice overwrites the earlier person instead of failing.
                        day.People[token] = person;
                    }

                    int events = reader.Int(0, MostEvents);
                    for (int e = 0; e < events; e++) day.Events.Add(reader.Str());

                    days.Add(day);
                }
                return days;
            }
            catch (FormatException)
            {
                // Any malformed piece discards every day read so far.
                return new List<ChronicleDay>();
            }
        }

        // Each tallied section is written with its own number, so a
        // section added tomorrow needs no new layout to read today.
        private static void Tallies(
            StringBuilder text, Dictionary<ChronicleSection, Dictionary<string, int>> tallies)
        {
            Int(text, tallies.Count);
            foreach (KeyValuePair<ChronicleSection, Dictionary<string, int>> s in tallies)
            {
                Int(text, (int)s.Key);
                Counts(text, s.Value);
            }
        }

        private static void Counts(StringBuilder text, Dictionary<string, int> counts)
        {
            Int(text, counts.Count);
            foreach (KeyValuePair<string, int> e in counts)
            {
                Str(text, e.Key);
                Int(text, e.Value);
            }
        }

        private static void ReadTallies(
            Reader reader, Dictionary<ChronicleSection, Dictionary<string, int>> into)
        {
            // Up to 16 sections are accepted, so a page written with more sections than are known
            // here still reads.
            int sections = reader.Int(0, 16);
            for (int s = 0; s < sections; s++)
            {
                // The section number is cast as it stands; ByItem skips numbers it cannot hold.
                var section = (ChronicleSection)reader.Int();
                var counts = new Dictionary<string, int>();
                // Person items use the day's item cap when read, which is looser than the cap they
                // are written with.
                ReadCounts(reader, counts, MostItems);
                into[section] = counts;
            }
        }

        private static void ReadCounts(Reader reader, Dictionary<string, int> into, int most)
        {
            int count = reader.Int(0, most);
            for (int e = 0; e < count; e++)
            {
                string key = reader.Str();
                into[key] = reader.Int();
            }
        }

        /// <summary>
        /// Invariant digits keep pages readable on machines with any culture.
        /// </summary>
        private static void Int(StringBuilder text, int value) =>
            text.Append(value.ToString(NumberFormatInfo.InvariantInfo)).Append(';');

        // Length-prefixed, so a name of semicolons or of any other
        // character decodes as the text it was rather than as a layout.
        private static void Str(StringBuilder text, string value)
        {
            value = value ?? string.Empty;
            text.Append(value.Length.ToString(NumberFormatInfo.InvariantInfo))
                .Append(':').Append(value);
        }

        private sealed class Reader
        {
            private readonly string _text;
            private int _at;

            internal Reader(string text) => _text = text;

            internal int Int()
            {
                // The text runs from the current position up to the next ';'. A missing ';' ends
                // the read as a format error.
                int end = _text.IndexOf(';', _at);
                if (end < 0) throw new FormatException("no number");
                string digits = _text.Substring(_at, end - _at);
                _at = end + 1;
                int value;
                // int.TryParse refuses values past the int range and empty digits, and either case
                // turns into a format error.
                if (!int.TryParse(digits, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out value))
                    throw new FormatException("not a number");
                return value;
            }

            internal int Int(int least, int most)
            {
                int value = Int();
                if (value < least || value > most) throw new FormatException("out of range");
                return value;
            }

            internal string Str()
            {
                int colon = _text.IndexOf(':', _at);
                if (colon < 0) throw new FormatException("no text");
                int length;
                if (!int.TryParse(_text.Substring(_at, colon - _at), NumberStyles.Integer,
                        NumberFormatInfo.InvariantInfo, out length) || length < 0
                    || colon + 1 + length > _text.Length) throw new FormatException("bad text length");
                string text = _text.Substring(colon + 1, length);
                _at = colon + 1 + length;
                return text;
            }
        }
    }
}
