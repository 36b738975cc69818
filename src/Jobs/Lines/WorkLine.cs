using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Lines
{
    // What the colonist is doing - which one of their lines, and at what step.
    //
    // Shared by every view that shows it, so it has one source rather than a
    // copy per view. Stored as plain fields on the ZDO: the job id, the item,
    // the step and the world time it was stamped. A mark older than
    // FreshSeconds is read as absent.
    internal static class WorkLine
    {
        static readonly int Key = "jalnolor.work.line".GetStableHashCode();

        // A mark older than this is stale.
        internal const double FreshSeconds = 90;

        static internal void Set(VillagerState state, string jobId, string item, LineStep step)
        {
            // An invalid state or absent record makes this a silent no-op.
            if (!state.IsValid || state.Record == null) return;
            // The stamp is whole seconds of world time, kept as a long so the culture-neutral text
            // round-trips through Read.
            state.Record.Set(Key, $"{jobId}|{item}|{(int)step}|"
                + ((long)WorldClock.Now).ToString(CultureInfo.InvariantCulture));
        }

        // Stamped only when the mark would change or has aged past a third of
        // FreshSeconds.
        static internal void Touch(VillagerState state, string jobId, string item,
                LineStep step)
        {
            // Refreshing at a third of FreshSeconds (every 30 s) keeps a steadily working
            // villager's mark well clear of the 90 s cutoff while avoiding a write every tick.
            if (!Read(state.Record, out string job, out string line, out LineStep behind,
                        out double stamp)
                    || job != jobId || line != item || behind != step
                    || WorldClock.Now - stamp >= FreshSeconds / 3)
                Set(state, jobId, item, step);
        }

        static internal void Clear(VillagerState state)
        {
            // Clearing an already empty mark is skipped, so it causes no network write.
            if (!state.IsValid || state.Record == null
                    || state.Record.GetString(Key, string.Empty).Length == 0) return;
            state.Record.Set(Key, string.Empty);
        }

        // The one reader every caller goes through, so every consumer gets
        // the stale rule.
        static internal bool OfKolony(ZDO zdo, out string jobId, out string item,
                out LineStep step)
        {
            // Exactly FreshSeconds old still counts as fresh here, though Touch restamps long
            // before.
            if (!Read(zdo, out jobId, out item, out step, out double stamp)
                    || WorldClock.Now - stamp > FreshSeconds)
            {
                // Step is left as parsed even when the mark is refused; only the job and item are
                // nulled.
                jobId = item = null;
                return false;
            }
            return true;
        }

        static internal bool OfKolony(ZDO zdo, out string jobId, out string item)
            => OfKolony(zdo, out jobId, out item, out _);

        // Which line's item the villager is working on. null when the mark is
        // absent or stale.
        static internal string ItemOf(ZDO zdo)
            => zdo != null && OfKolony(zdo, out _, out string item) ? item : null;

        // What the villager is doing for the Kolony, in words: the item's
        // label, marked when upgrading, or "mending". Null when the mark is
        // absent or stale.
        static internal string Words(ZDO zdo)
        {
            if (OfKolony(zdo, out _, out string item, out LineStep step))
            {
                string label = ItemCatalogue.Label(item);
                return step == LineStep.Upgrade ? label + " (upgrading)"
                    : step == LineStep.Mend ? "mending" : label;
            }
            // OfKolony has just failed, so ItemOf returns null here as well and Words yields null.
            string bare = ItemOf(zdo);
            return bare == null ? null : ItemCatalogue.Label(bare);
        }

        // Read's results, memoised by the stored string itself: a new mark is
        // a new string, so a reference compare tells whether the parse still holds.
        static readonly System.Collections.Generic.Dictionary<ZDOID,
            (string, string, string, LineStep, double)> Parsed =
            new System.Collections.Generic.Dictionary<ZDOID, (string, string, string, LineStep, double)>();

        static WorkLine() { WorldScoped.OnReset(Parsed.Clear); }

        static bool Read(ZDO zdo, out string jobId, out string item, out LineStep step,
                out double stamp)
        {
            // Defaults hold on every false return, so callers never see leftovers from an earlier
            // parse.
            jobId = item = null; step = LineStep.Gather; stamp = 0;
            string value = zdo?.GetString(Key, string.Empty);
            if (string.IsNullOrEmpty(value)) return false;
            // A reference compare is enough only because a changed mark arrives as a new string
            // instance; equal text in a new instance just parses again.
            if (Parsed.TryGetValue(zdo.m_uid, out var hit) && ReferenceEquals(hit.Item1, value))
            {
                jobId = hit.Item2; item = hit.Item3; step = hit.Item4; stamp = hit.Item5;
                return true;
            }
            var f = value.Split('|');
            // A job id or item holding '|' would shift the fields and the mark would read as
            // absent.
            if (f.Length < 4 || !int.TryParse(f[2], out int s)
                    || !long.TryParse(f[3], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long ms))
                return false;
            jobId = f[0];
            item = f[1];
            step = (LineStep)s;
            stamp = ms;
            // Bounded: cleared whole once it grows past a limit.
            if (Parsed.Count > 1024) Parsed.Clear();
            Parsed[zdo.m_uid] = (value, jobId, item, step, stamp);
            return true;
        }
    }
}
