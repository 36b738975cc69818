using System.Collections.Generic;
using System.Text;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.Jobs.Lines
{
    // Every job line's verdict, published on the colony's record so that the
    // views which show a line's state all read the same answer.
    internal static class LineStatus
    {
        /// <summary>
        /// Only the record's owner writes, so two peers never race to publish different answers.
        /// </summary>
        static internal void Publish(Colony colony, List<JobDefinition> jobs)
        {
            var zdo = Records.ZdoOf(colony);
            if (zdo == null || !zdo.IsOwner()) return;
            // No one here to read it.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()
                    && ZNet.instance.GetPeers().Count == 0) return;
            var sb = new StringBuilder();
            foreach (JobDefinition job in jobs)
            {
                // A null job, or a kind with no line work, contributes nothing; its lines read as
                // absent and Read returns false for them.
                ILineWork kind = job == null ? null : LineJobs.For(job.Kind);
                if (kind == null) continue;
                foreach (JobLine line in job.Lines)
                {
                    LineVerdict verdict = kind.Verdict(colony, job, line, null);
                    // A latched none-here overrides whatever the kind judged, so every view agrees
                    // the line waits on absent stock.
                    if (LineLatches.IsNoneHere(job, line.Item))
                        verdict = new LineVerdict(LineState.Waiting, LineWhy.NoneHere, null);
                    // Each entry is "job|item=state,why,detail;" with state and why as enum
                    // numbers, so reordering either enum changes what older records mean.
                    sb.Append(job.Id).Append('|').Append(line.Item).Append('=')
                      .Append((int)verdict.State).Append(',')
                      .Append((int)verdict.Why).Append(',')
                      // Cleaned here, so Read never has to.
                      .Append(Clean(verdict.Detail)).Append(';');
                }
            }
            string value = sb.ToString();
            // Writes only on change, so an unchanged verdict set costs no sync traffic.
            if (zdo.GetString(Key, string.Empty) != value) zdo.Set(Key, value);
        }

        /// <summary>
        /// False leaves verdict as Go, so a caller that ignores the result treats an unpublished
        /// line as free to work.
        /// </summary>
        static internal bool Read(Settlement colony, string jobId, string item,
                out LineVerdict verdict)
        {
            verdict = LineVerdict.Go;
            string value = colony.View?.GetZDO()?.GetString(Key, string.Empty);
            if (string.IsNullOrEmpty(value)) return false;
            string want = jobId + "|" + item + "=";
            // Plain substring search: a job id or item that ends another entry's text could match
            // there, which Clean does not prevent for ids.
            int at = value.IndexOf(want, System.StringComparison.Ordinal);
            if (at < 0) return false;
            int start = at + want.Length;
            int end = value.IndexOf(';', start);
            if (end < 0) return false;
            string[] fields = value.Substring(start, end - start).Split(',');
            // Fields past the third are ignored; a malformed entry reads as unpublished rather
            // than throwing.
            if (fields.Length < 3 || !int.TryParse(fields[0], out int state)
                    || !int.TryParse(fields[1], out int why)) return false;
            verdict = new LineVerdict((LineState)state, (LineWhy)why, fields[2]);
            return true;
        }

        // '|', '=' and ';' are the wire; a ',' in the detail would lose its
        // place among the three. One that occurs should cost a word, not
        // every job's verdict.
        static string Clean(string detail)
            => string.IsNullOrEmpty(detail) ? string.Empty
                : detail.Replace(";", " ").Replace(",", " ").Replace("|", " ").Replace("=", " ");

        static readonly int Key = "jalnolor.lines.status".GetStableHashCode();
    }
}
