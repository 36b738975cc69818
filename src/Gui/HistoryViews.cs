/*
 * Draws the colony history screens from per-colony chronicle days held in HistoryCache: a
 * newest-first list of days, one day, one person's day, every entry of one section, and the days
 * one villager appears in. Each view keeps only day numbers and tokens and looks its data up again
 * on every Draw through Recorded, Day and Person. A null list is shown as still waiting on the
 * server, and an empty one as nothing recorded. Shared helpers build the summary line, the
 * two-column section grids capped at six entries with an "All" button opening SectionView, and the
 * per-item ledger chosen through the "view" state key.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;

namespace Jalnolor.Gui
{
    /// <summary>
    /// History, day and then what happened: a day lists the people and the sections, each of
    /// which holds what things were, descending by amount with a Show all on the long ones.
    /// </summary>
    internal static class HistoryViews
    {
        /// <summary>
        /// The settlement whose history is shown is read from KolonyApp.Subject on each access, so
        /// every lookup follows whichever colony is the subject at draw time.
        /// </summary>
        private static Settlement Colony { get { return KolonyApp.Subject; } }

        /// <summary>
        /// Key prefix for day rows: the Days list selects "day:3", and DetailFor parses the number
        /// back out. VillagerDays uses it for row keys too.
        /// </summary>
        private const string DayPrefix = "day:";
        /// <summary>
        /// How many entries a section shows inline: six entries in three rows of two. A longer
        /// section gets an "All" button instead of more rows.
        /// </summary>
        private const int Shown = 6;
        /// <summary>
        /// Tally key under which things are lumped together; it gets no item icon, and ItemName
        /// labels it "Other things".
        /// </summary>
        private const string OtherKey = "(other)";
        /// <summary>
        /// Pixel width of the spacer put in place of an icon for the other key, and of the ledger
        /// header's icon column.
        /// </summary>
        private const float ItemSlot = 30f;

        internal static string DayKey(int day) { return DayPrefix + day; }

        /// <summary>
        /// Null when the colony is not valid. Callers treat a null list as not yet received from
        /// the server and an empty list as nothing recorded.
        /// </summary>
        private static List<ChronicleDay> Recorded()
        {
            return Colony.IsValid ? HistoryCache.For(Colony.Id) : null;
        }

        /// <summary>
        /// Linear search by day number; returns null when there is no list or no day matches,
        /// because List.Find returns the default value when nothing is found.
        /// </summary>
        private static ChronicleDay Day(int day)
        {
            List<ChronicleDay> days = Recorded();
            return days == null ? null : days.Find(delegate(ChronicleDay d) { return d.Day == day; });
        }

        /// <summary>
        /// Null for a missing day, a null token or an unknown token. The token null check also
        /// keeps a null key away from TryGetValue, which throws on one.
        /// </summary>
        private static ChroniclePerson Person(int day, string token)
        {
            ChronicleDay chosen = Day(day);
            ChroniclePerson person;
            return chosen != null && token != null && chosen.People.TryGetValue(token, out person) ? person : null;
        }

        /// <summary>
        /// Display headings for sections. Doings lowercases them, so Stored reads "put away" in
        /// ledger lines.
        /// </summary>
        internal static string SectionName(ChronicleSection section)
        {
            switch (section)
            {
                case ChronicleSection.Collected: return "Collected";
                case ChronicleSection.Harvested: return "Harvested";
                case ChronicleSection.Stored: return "Put away";
                case ChronicleSection.Taken: return "Taken from storage";
                case ChronicleSection.Used: return "Used up";
                case ChronicleSection.Made: return "Made";
                case ChronicleSection.Eaten: return "Eaten";
                default: return "Other";
            }
        }

        /// <summary>"Day 3 - yesterday" style label for a colony day number.</summary>
        internal static string DayLabel(int day)
        {
            // Example: with DayNow 5, day 3 gives ago 2 and "Day 3 - 2 days ago". Any ago of zero
            // or below, including a day ahead of DayNow, reads "today".
            int ago = ChronicleLog.DayNow - day;
            string when = ago <= 0 ? "today" : ago == 1 ? "yesterday" : ago + " days ago";
            return "Day " + day + " - " + when;
        }

        /// <summary>"3 collected, 4 put away, 2 used, 0 made, 1 eaten, 5 jobs done." for one person or a day.</summary>
        internal static string Summary(Dictionary<ChronicleSection, Dictionary<string, int>> tallies, int jobs)
        {
            // Collected and Harvested are added into the single "collected" figure. Taken has no
            // place in this line.
            int collected = Chronicle.Total(tallies, ChronicleSection.Collected)
                + Chronicle.Total(tallies, ChronicleSection.Harvested);
            return collected.ToString("N0") + " collected, "
                + Chronicle.Total(tallies, ChronicleSection.Stored).ToString("N0") + " put away, "
                + Chronicle.Total(tallies, ChronicleSection.Used).ToString("N0") + " used, "
                + Chronicle.Total(tallies, ChronicleSection.Made).ToString("N0") + " made, "
                + Chronicle.Total(tallies, ChronicleSection.Eaten).ToString("N0") + " eaten, "
                + jobs.ToString("N0") + " jobs done.";
        }

        /// <summary>"Cutting trees x12, trimming vines x4" for the day's jobs line.</summary>
        internal static string Jobs(Dictionary<string, int> jobs)
        {
            // Joins entries in the order Top returns them as "name xcount", so {"Cutting trees":
            // 12} gives "Cutting trees x12". With no entries the text is "no jobs finished".
            List<KeyValuePair<string, int>> top = Chronicle.Top(jobs);
            if (top.Count == 0) return "no jobs finished";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> job in top) parts.Add(job.Key + " x" + job.Value);
            return string.Join(", ", parts.ToArray());
        }

        // The day view's two readings of the same data: by activity is what was done, heading by
        // heading; by item is what happened to it, one line across - gathered, stored, used and
        // made together.
        private const string ViewByActivity = "By activity";
        private const string ViewByItem = "By item";
        /// <summary>
        /// Segment order for the view switch; ViewChoice stores and finds the choice by its text,
        /// so the strings here must match what ByItem compares against.
        /// </summary>
        private static readonly string[] Views = { ViewByActivity, ViewByItem };

        /// <summary>
        /// The lumped other key gets a fixed label; every other key is a prefab name resolved
        /// through ItemCatalogue.
        /// </summary>
        private static string ItemName(string prefab)
        {
            return prefab == OtherKey ? "Other things" : ItemCatalogue.Label(prefab);
        }

        /// <summary>
        /// A person's job total is the sum of their per-job counts, for the person summary; the day
        /// summary takes its total from Chronicle.JobsDone instead.
        /// </summary>
        private static int JobCount(ChroniclePerson person)
        {
            int jobs = 0;
            foreach (int count in person.Jobs.Values) jobs += count;
            return jobs;
        }

        /// <summary>
        /// Fixed order in which sections are listed by Sections and named in Doings. A section
        /// missing from this array is shown by neither.
        /// </summary>
        private static readonly ChronicleSection[] Order =
        {
            ChronicleSection.Collected, ChronicleSection.Harvested, ChronicleSection.Stored,
            ChronicleSection.Taken, ChronicleSection.Used, ChronicleSection.Made, ChronicleSection.Eaten
        };

        /// <summary>
        /// The sections of what happened, each listing the things in it with an All button on the
        /// heading when there are more than six.
        /// </summary>
        private static void Sections(Draw d, Pane pane, int day, string token, Dictionary<ChronicleSection, Dictionary<string, int>> tallies)
        {
            foreach (ChronicleSection section in Order)
            {
                // A section with no entries is skipped whole, so no empty heading is drawn.
                List<KeyValuePair<string, int>> top = Chronicle.Top(tallies, section);
                if (top.Count == 0) continue;
                Row head;
                // The heading and the entry rows are requested separately, so entries still go
                // through their own TryRow calls when the heading row is not granted.
                if (pane.TryRow(out head, "section:" + section, 1))
                {
                    head.Label(SectionName(section), Ui.Rules.W.Fill, Tone.Accent, null, UnityEngine.TextAnchor.MiddleLeft, 18);
                    head.Label(Chronicle.Total(tallies, section).ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.S),
                               Tone.Muted, null, align: UnityEngine.TextAnchor.MiddleRight);
                    // The foreach variable is copied before the delegate captures it. Under older
                    // C# rules one loop variable is shared by all iterations, and every button
                    // would then open the last section.
                    ChronicleSection chosen = section;
                    // Only sections longer than Shown get the button. Shorter ones get a spacer of
                    // the same width, so the total column lines up across headings.
                    if (top.Count > Shown)
                        head.Button("All ›", Ui.Rules.W.Of(Ui.Rules.Size.S), delegate { d.Open(new SectionView(day, token, chosen)); }, Look.Secondary, true, null, "more");
                    else head.Spacer(Ui.Rules.W.Of(Ui.Rules.Size.S));
                }

                // Two entries a row over at most the first six. With seven entries, rows i = 0, 2,
                // 4 show entries 0 to 5, under keys such as "tally:Collected0" and
                // "tally:Collected2".
                for (int i = 0; i < top.Count && i < Shown; i += 2)
                {
                    Row row;
                    if (!pane.TryRow(out row, "tally:" + section + i, 1)) continue;
                    Entry(row, top[i]);
                    // With an odd number of entries, for example five where i = 4 has no partner,
                    // the right half of the row is filled with spacers for the name and amount
                    // columns.
                    if (i + 1 < top.Count && i + 1 < Shown) Entry(row, top[i + 1]);
                    else
                    {
                        row.Spacer(Ui.Rules.W.FillBy(1));
                        row.Spacer(Ui.Rules.W.Of(Ui.Rules.Size.S));
                    }
                }
            }
        }

        /// <summary>
        /// The choice lives in draw state under "view" and defaults to by activity.
        /// </summary>
        private static bool ByItem(Draw d) { return d.State.Get("view", ViewByActivity) == ViewByItem; }

        private static void ViewChoice(Draw d, Pane pane)
        {
            string chosen = d.State.Get("view", ViewByActivity);
            Row row;
            // IndexOf gives -1 for a stored value that is not one of Views, and Math.Max turns
            // that into the first segment. Picking a segment also resets the page to 0.
            if (pane.Pinned(out row, "view"))
                row.Segmented(Views, Math.Max(0, Array.IndexOf(Views, chosen)),
                    delegate(int i) { d.State.Set("view", Views[i]); d.State.Page = 0; },
                    Ui.Rules.W.Fill, true, "By activity: what was done, heading by heading. By item: one line per item - everything done with it, and what the chests gained or lost.", "view");
        }

        /// <summary>
        /// The day laid out as a ledger: one row an item, what was done to it across the day (gathered,
        /// stored away, taken out, used, made, eaten), and the net the chests gained or lost of it.
        /// </summary>
        private static void Ledger(Pane pane, Dictionary<ChronicleSection, Dictionary<string, int>> tallies)
        {
            // One ItemLedger per item comes from Chronicle.ByItem; an empty result shows the empty
            // message and no header.
            List<ItemLedger> lines = Chronicle.ByItem(tallies);
            if (lines.Count == 0)
            {
                pane.Empty("Nothing that day.");
                return;
            }

            Row head;
            if (pane.TryRow(out head, "ledgerhead"))
            {
                head.Spacer(Ui.Rules.W.Px(ItemSlot));
                head.Label("Item", Ui.Rules.W.FillBy(1), Tone.Muted, align: UnityEngine.TextAnchor.MiddleLeft);
                head.Label("What was done with it", Ui.Rules.W.FillBy(2), Tone.Muted, align: UnityEngine.TextAnchor.MiddleLeft);
                head.Label("Chests", Ui.Rules.W.Of(Ui.Rules.Size.S), Tone.Muted, "What the chests gained or lost of it that day: put away, less taken out.", UnityEngine.TextAnchor.MiddleRight);
            }

            foreach (ItemLedger line in lines)
            {
                Row row;
                if (!pane.TryRow(out row, "ledger:" + line.Item)) continue;

                // The other key gets a spacer of ItemSlot width, matching the header's icon
                // column.
                if (line.Item != OtherKey) row.Icon(ItemIcons.For(line.Item));
                else row.Spacer(Ui.Rules.W.Px(ItemSlot));
                row.Label(ItemName(line.Item), Ui.Rules.W.FillBy(1), Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
                row.Label(Doings(line), Ui.Rules.W.FillBy(2), Tone.Muted, align: UnityEngine.TextAnchor.MiddleLeft);
                // A positive net gets a "+" and the accent tone, a negative one the warn tone with
                // N0's own minus sign, and zero is muted: +3, -2, 0.
                int net = line.Net;
                row.Label((net > 0 ? "+" : "") + net.ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.S), net > 0 ? Tone.Accent : net < 0 ? Tone.Warn : Tone.Muted,
                    align: UnityEngine.TextAnchor.MiddleRight);
            }

            // Singular and plural count text, for example "1 item" or "4 items".
            pane.CountLabel = lines.Count == 1 ? "1 item" : lines.Count + " items";
        }

        /// <summary>"put away 1, used up 1": the ways an item went that day, as counts, each from its section.</summary>
        private static string Doings(ItemLedger line)
        {
            // Lists each section in Order with a count above zero. Stored 1 and Used 1 give "put
            // away 1, used up 1". With no positive counts the result is an empty string.
            List<string> parts = new List<string>();
            foreach (ChronicleSection section in Order)
            {
                int count = line.Of(section);
                if (count > 0) parts.Add(SectionName(section).ToLowerInvariant() + " " + count.ToString("N0"));
            }
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// One half of a section grid row: icon or ItemSlot spacer, the item name filling, and the
        /// amount right-aligned in a small column.
        /// </summary>
        private static void Entry(Row row, KeyValuePair<string, int> entry)
        {
            if (entry.Key != OtherKey) row.Icon(ItemIcons.For(entry.Key));
            else row.Spacer(Ui.Rules.W.Px(ItemSlot));
            row.Label(ItemName(entry.Key), Ui.Rules.W.FillBy(1), Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
            row.Label(entry.Value.ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.S), Tone.Muted, align: UnityEngine.TextAnchor.MiddleRight);
        }

        internal static View ForVillager(ZDOID villager)
        {
            // Only way in to VillagerDays, which is private to this class.
            return new VillagerDays(villager);
        }

        /// <summary>Every day the Kolony has recorded, newest first.</summary>
        internal sealed class Days : ListView
        {
            internal override string Title { get { return "History"; } }
            internal override string Key { get { return "History"; } }
            internal override Signal Watches { get { return Signal.Colony; } }
            internal override float LiveSeconds { get { return 5f; } }

            internal override void Draw(Draw d, Pane pane)
            {
                List<ChronicleDay> days = Recorded();
                if (days == null)
                {
                    pane.Empty("Asking the server for the Kolony's history...");
                    return;
                }

                if (days.Count == 0)
                {
                    pane.Empty("Nothing recorded yet - the history fills in as villagers work.");
                    return;
                }

                // Walks the list from its end, so the last recorded day is listed first.
                for (int i = days.Count - 1; i >= 0; i--)
                {
                    ChronicleDay day = days[i];
                    string key = DayKey(day.Day);
                    Row row;
                    // The row shows as selected when its key is the selected one; clicking selects
                    // "day:N", which DetailFor turns into a DayView.
                    if (!pane.TryListRow(key, d.State.Selected == key, out row, delegate { d.Select(key); })) continue;

                    row.Label(DayLabel(day.Day), Ui.Rules.W.Fill, i == days.Count - 1 ? Tone.Body : Tone.Body,
                              align: UnityEngine.TextAnchor.MiddleLeft);
                    int jobs = Chronicle.JobsDone(day);
                    // A day with no finished jobs reads "quiet" instead of "0 jobs".
                    row.Label(jobs == 0 ? "quiet" : jobs + " jobs", Ui.Rules.W.Of(Ui.Rules.Size.M), Tone.Muted,
                              align: UnityEngine.TextAnchor.MiddleRight);
                }
                pane.CountLabel = days.Count == 1 ? "1 day" : days.Count + " days";
            }

            internal override View DetailFor(Draw d, string key)
            {
                int day;
                // "day:12" becomes DayView(12). A key with another prefix, or a suffix that is not
                // an integer, gives no detail view. The prefix is compared ordinally.
                return key.StartsWith(DayPrefix, StringComparison.Ordinal)
                    && int.TryParse(key.Substring(DayPrefix.Length), out day) ? new DayView(day) : null;
            }

            internal override View Overview(Draw d)
            {
                return new Lambda("History", "HistoryOverview", delegate(Draw dd, Pane pane)
                {
                    pane.Paragraph("What the Kolony did, day by day: what was gathered, stored, used, made and eaten, who did which work, and what happened. Choose a day.", 3, Tone.Muted);
                });
            }
        }

        /// <summary>One day: the people, then what all of them did between them.</summary>
        internal sealed class DayView : View
        {
            private readonly int _day;

            internal DayView(int day) { _day = day; }

            internal override string Title { get { return DayLabel(_day); } }
            internal override string Key { get { return "Day:" + _day; } }
            internal override Signal Watches { get { return Signal.Colony; } }
            /// <summary>
            /// Refreshes every five seconds while the day is today or later by DayNow; earlier days
            /// get zero.
            /// </summary>
            internal override float LiveSeconds { get { return ChronicleLog.DayNow <= _day ? 5f : 0f; } }
            /// <summary>
            /// One pinned row, filled by ViewChoice with the view switch.
            /// </summary>
            internal override int PinnedRows { get { return 1; } }
            internal override void Pinned(Draw d, Pane pane) { ViewChoice(d, pane); }

            internal override void Draw(Draw d, Pane pane)
            {
                ChronicleDay day = Day(_day);
                if (day == null)
                {
                    // Separates still waiting on the server, when there is no list at all, from a
                    // list that lacks this day.
                    pane.Empty(Recorded() == null ? "Asking the server..." : "Nothing recorded that day.");
                    return;
                }

                pane.Paragraph(Summary(day.Tallies, Chronicle.JobsDone(day)), 1, Tone.Muted, "summary");

                // The ledger takes the place of everything below the summary, including the
                // sections, people and events.
                if (ByItem(d)) { Ledger(pane, day.Tallies); return; }

                // A null token makes any "All" button open a SectionView over the whole day's
                // tallies.
                Sections(d, pane, _day, null, day.Tallies);

                if (day.People.Count > 0) pane.Section("Work done");
                // Sorted by name here, since the dictionary is keyed by token.
                List<KeyValuePair<string, ChroniclePerson>> people =
                    new List<KeyValuePair<string, ChroniclePerson>>(day.People);
                people.Sort(delegate(KeyValuePair<string, ChroniclePerson> a, KeyValuePair<string, ChroniclePerson> b) { return string.Compare(a.Value.Name, b.Value.Name, StringComparison.OrdinalIgnoreCase); });
                foreach (KeyValuePair<string, ChroniclePerson> pair in people)
                {
                    string token = pair.Key;
                    string name = pair.Value.Name;
                    Row row;
                    if (!pane.TryRow(out row, "person:" + token)) continue;

                    row.Label(name, Ui.Rules.W.Fr(0.24f), Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
                    row.Label(Jobs(pair.Value.Jobs), Ui.Rules.W.Fill, Tone.Muted, align: UnityEngine.TextAnchor.MiddleLeft);
                    // The token and name are declared inside the loop body, so each button's
                    // delegate opens its own person's day.
                    row.Button("›", Ui.Rules.W.Of(Ui.Rules.Size.XS), delegate { d.Open(new PersonDay(_day, token, name)); },
                               Look.Secondary, true, "Their day", "open");
                }

                if (day.Events.Count > 0) pane.Section("What happened");
                // Events are listed in reverse of stored order, under keys made from their index.
                for (int i = day.Events.Count - 1; i >= 0; i--)
                {
                    Row row;
                    if (pane.TryRow(out row, "event:" + i)) row.Label(day.Events[i], Ui.Rules.W.Fill, Tone.Muted,
                                                                      align: UnityEngine.TextAnchor.MiddleLeft);
                }
            }
        }

        /// <summary>One person on one day: what they did, each section opening into the things in it.</summary>
        internal sealed class PersonDay : View
        {
            private readonly int _day;
            private readonly string _token;
            private readonly string _name;

            internal PersonDay(int day, string token, string name)
            {
                _day = day;
                _token = token;
                // An empty or null name falls back to "A villager" for the title.
                _name = string.IsNullOrEmpty(name) ? "A villager" : name;
            }

            internal override string Title { get { return _name; } }
            internal override string Key { get { return "PersonDay:" + _day + ":" + _token; } }
            internal override Signal Watches { get { return Signal.Colony; } }
            internal override float LiveSeconds { get { return ChronicleLog.DayNow <= _day ? 5f : 0f; } }

            internal override string Subtitle(Draw d) { return DayLabel(_day); }

            internal override void Draw(Draw d, Pane pane)
            {
                // Looked up by day and token on each draw, so the view shows nothing recorded when
                // that day or person is missing.
                ChroniclePerson person = Person(_day, _token);
                if (person == null)
                {
                    pane.Empty("Nothing recorded for them that day.");
                    return;
                }

                pane.Paragraph(Summary(person.Tallies, JobCount(person)), 1, Tone.Muted, "summary");

                if (person.Jobs.Count > 0) pane.Section("Jobs finished");
                // One row per job as "x" and its count, in the order Chronicle.Top gives.
                foreach (KeyValuePair<string, int> pair in Chronicle.Top(person.Jobs))
                {
                    Row row;
                    if (!pane.TryRow(out row, "job:" + pair.Key)) continue;
                    row.Label(pair.Key, Ui.Rules.W.Fill, Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
                    row.Label("x" + pair.Value, Ui.Rules.W.Of(Ui.Rules.Size.S), Tone.Muted, align: UnityEngine.TextAnchor.MiddleRight);
                }

                // Passing the token makes this person's "All" buttons open sections over their own
                // tallies.
                Sections(d, pane, _day, _token, person.Tallies);
            }
        }

        /// <summary>Every thing in one section of one day, descending by amount.</summary>
        internal sealed class SectionView : View
        {
            private readonly int _day;
            private readonly string _token;
            private readonly ChronicleSection _section;

            internal SectionView(int day, string token, ChronicleSection section)
            {
                _day = day;
                _token = token;
                _section = section;
            }

            internal override string Title { get { return SectionName(_section); } }
            internal override string Key { get { return "Section:" + _day + ":" + _token + ":" + _section; } }
            internal override Signal Watches { get { return Signal.Colony; } }
            internal override string Subtitle(Draw d) { return DayLabel(_day); }

            internal override void Draw(Draw d, Pane pane)
            {
                // A null token reads the whole day's tallies, and any other token reads that
                // person's. A missing day or person leaves the tallies null, and they are passed
                // to Chronicle.Top as they are.
                Dictionary<ChronicleSection, Dictionary<string, int>> tallies = _token == null
                    ? (Day(_day) == null ? null : Day(_day).Tallies)
                    : (Person(_day, _token) == null ? null : Person(_day, _token).Tallies);
                List<KeyValuePair<string, int>> all = Chronicle.Top(tallies, _section);
                if (all.Count == 0)
                {
                    pane.Empty("Nothing that day.");
                    return;
                }

                foreach (KeyValuePair<string, int> entry in all)
                {
                    Row row;
                    if (!pane.TryRow(out row, "entry:" + entry.Key)) continue;

                    // The other key gets no icon here and its name starts the row.
                    if (entry.Key != OtherKey) row.Icon(ItemIcons.For(entry.Key));
                    row.Label(ItemName(entry.Key), Ui.Rules.W.Fill, Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
                    row.Label(entry.Value.ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.M), Tone.Muted, align: UnityEngine.TextAnchor.MiddleRight);
                }
                // Singular and plural count text, for example "1 thing" or "9 things".
                pane.CountLabel = all.Count == 1 ? "1 thing" : all.Count + " things";
            }
        }

        /// <summary>Every recorded day one villager worked in.</summary>
        private sealed class VillagerDays : View
        {
            private readonly ZDOID _villager;

            internal VillagerDays(ZDOID villager) { _villager = villager; }

            internal override string Title { get { return VillagerRoster.Name(_villager); } }
            internal override string Key { get { return "VillagerHistory:" + _villager; } }
            internal override Signal Watches { get { return Signal.Colony; } }
            internal override float LiveSeconds { get { return 5f; } }
            internal override string Subtitle(Draw d) { return "history"; }

            /// <summary>
            /// Takes the token from the villager's loaded ZDO through PersistentZdoReference.
            /// Failing that, it uses the colony mirror's record found by the villager id text, and
            /// it may be null when neither knows the villager.
            /// </summary>
            private string Token()
            {
                ZDO zdo = Records.Zdo(_villager);
                if (zdo != null) return PersistentZdoReference.Get(zdo);

                return ColonyMirror.Villager(_villager.ToString())?.Token;
            }

            internal override void Draw(Draw d, Pane pane)
            {
                List<ChronicleDay> days = Recorded();
                // The token is looked up before the null check on days, on every draw.
                string token = Token();
                if (days == null)
                {
                    pane.Empty("Asking the server for the Kolony's history...");
                    return;
                }

                int worked = 0;
                for (int i = days.Count - 1; i >= 0; i--)
                {
                    ChronicleDay day = days[i];
                    ChroniclePerson person;
                    // Without a token every day is skipped, so the view ends on the empty message.
                    if (string.IsNullOrEmpty(token) || !day.People.TryGetValue(token, out person)) continue;

                    // Counted before the row request, so a day whose row is not granted still
                    // counts and keeps the empty message away.
                    worked++;
                    int number = day.Day;
                    string name = person.Name;
                    Row row;
                    // Row keys reuse the day key form, for example "day:7".
                    if (!pane.TryRow(out row, DayPrefix + number)) continue;

                    row.Label(DayLabel(number), Ui.Rules.W.Fr(0.30f), Tone.Body, align: UnityEngine.TextAnchor.MiddleLeft);
                    row.Label(Jobs(person.Jobs), Ui.Rules.W.Fill, Tone.Muted, align: UnityEngine.TextAnchor.MiddleLeft);
                    // The token and the per-day number and name are captured, so each button opens
                    // that villager's PersonDay for its own day.
                    row.Button("›", Ui.Rules.W.Of(Ui.Rules.Size.XS), delegate { d.Open(new PersonDay(number, token, name)); },
                               Look.Secondary, true, "That day", "open");
                }

                if (worked == 0) pane.Empty("Nothing recorded for them yet.");
            }
        }
    }
}
