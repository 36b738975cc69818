/*
 * Builds the morning report lines for a Kolony from one ChronicleDay. The report holds a greeting,
 * a tally of the day's totals, the top stored items, the hardest worker and the first few events.
 * An empty list comes back when there is no day or nothing happened, so callers can skip the
 * report.
 */
using System.Collections.Generic;
namespace Jalnolor.Colonies
{
    internal static class MorningLines
    {
        internal const int NamedItems = 3;
        internal const int ToldEvents = 3;

        internal static List<string> For(string kolony, ChronicleDay day, System.Func<string, string> label)
        {
            List<string> lines = new List<string>();
            if (day == null) return lines;

            // Collected and harvested amounts are reported together as collected.
            int came = Chronicle.Total(day.Tallies, ChronicleSection.Collected)
                     + Chronicle.Total(day.Tallies, ChronicleSection.Harvested);
            int stored = Chronicle.Total(day.Tallies, ChronicleSection.Stored);
            int used = Chronicle.Total(day.Tallies, ChronicleSection.Used);
            int made = Chronicle.Total(day.Tallies, ChronicleSection.Made);
            int eaten = Chronicle.Total(day.Tallies, ChronicleSection.Eaten);
            int done = Chronicle.JobsDone(day);
            if (came + stored + used + made + eaten + done == 0 && day.Events.Count == 0) return lines;

            lines.Add("Good morning. Yesterday at " + kolony + ":");

            List<string> tally = new List<string>();
            // N0 adds group separators in the current culture, e.g. 1234 shows as 1,234 under an
            // English culture.
            if (came > 0) tally.Add(string.Format("{0:N0} collected", came));
            if (stored > 0) tally.Add(string.Format("{0:N0} put away", stored));
            if (used > 0) tally.Add(string.Format("{0:N0} used", used));
            if (made > 0) tally.Add(string.Format("{0:N0} made", made));
            if (eaten > 0) tally.Add(string.Format("{0:N0} eaten", eaten));
            if (done > 0) tally.Add(string.Format("{0:N0} jobs done", done));
            if (tally.Count > 0) lines.Add(string.Join(", ", tally));

            List<KeyValuePair<string, int>> top = Chronicle.Top(day.Tallies, ChronicleSection.Stored);
            List<string> named = new List<string>();
            foreach (KeyValuePair<string, int> pair in top)
            {
                // The (other) bucket is skipped. At most NamedItems real items are named, in the
                // order Chronicle.Top returns them.
                if (pair.Key == "(other)") continue;
                named.Add(string.Format("{0} {1:N0}", label(pair.Key), pair.Value));
                if (named.Count >= NamedItems) break;
            }
            if (named.Count > 0) lines.Add("Most put away: " + string.Join(", ", named));

            string hardest = null;
            int worked = 0;
            foreach (ChroniclePerson person in day.People.Values)
            {
                int sum = 0;
                foreach (int n in person.Jobs.Values) sum += n;
                // && binds tighter than ||, so a larger total always wins. An equal positive total
                // wins only with an ordinally smaller name: with Bo and then Al on 4 jobs each, Al
                // is picked.
                if (sum > worked || sum == worked && hardest != null
                    && string.CompareOrdinal(person.Name, hardest) < 0 && sum > 0)
                {
                    worked = sum;
                    hardest = person.Name;
                }
            }
            if (hardest != null && worked > 0)
                lines.Add(string.Format("Hardest worker: {0} ({1} jobs)", hardest, worked));

            // Example: five events give three event lines, followed by "...and 2 more".
            int told = day.Events.Count < ToldEvents ? day.Events.Count : ToldEvents;
            for (int i = 0; i < told; i++) lines.Add(day.Events[i]);
            if (day.Events.Count > ToldEvents)
                lines.Add(string.Format("...and {0} more - see History.", day.Events.Count - ToldEvents));

            return lines;
        }
    }
}
