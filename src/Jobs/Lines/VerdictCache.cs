/*
 * Holds each line verdict for one second of game time, keyed by job kind, colony, job, item, line
 * target and villager, so repeated asks within that second reuse one judgement. TryGet misses when
 * an entry is absent or has reached a second old; Put stores a fresh one. Expired entries are
 * swept from Put at most every five seconds, and a world reset empties the store.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Lines
{
    // One judgement of a line, reused for a while, since the same verdict is
    // asked for by several views and villagers in a short time.
    internal static class VerdictCache
    {
        /// <summary>
        /// Measured against Time.time with &gt;=, so an entry exactly one second old already counts
        /// as expired.
        /// </summary>
        internal const float Seconds = 1f;

        // Old keys are swept out at this interval, so the cache stays bounded.
        const float SweepSeconds = 5f;

        /// <summary>
        /// The villager is part of the identity, so a verdict asked for with no villager
        /// (ZDOID.None) is kept apart from each villager's own.
        /// </summary>
        readonly struct Key : System.IEquatable<Key>
        {
            readonly JobKind _kind;
            readonly ZDOID _colony;
            readonly string _job;
            readonly string _item;
            readonly int _target;
            readonly ZDOID _villager;

            internal Key(JobKind kind, ZDOID colony, string job, string item, int target,
                ZDOID villager)
            {
                _kind = kind; _colony = colony; _job = job; _item = item;
                _target = target; _villager = villager;
            }

            public bool Equals(Key other) => _kind == other._kind && _colony == other._colony
                && _target == other._target && _villager == other._villager
                && string.Equals(_job, other._job) && string.Equals(_item, other._item);

            public override bool Equals(object obj) => obj is Key k && Equals(k);

            public override int GetHashCode()
            {
                // Fields are combined by multiplying by 397 and xoring; a null job id or item adds
                // 0, matching Equals, where two nulls compare equal.
                int h = (int)_kind;
                h = h * 397 ^ _colony.GetHashCode();
                h = h * 397 ^ (_job != null ? _job.GetHashCode() : 0);
                h = h * 397 ^ (_item != null ? _item.GetHashCode() : 0);
                h = h * 397 ^ _target;
                h = h * 397 ^ _villager.GetHashCode();
                return h;
            }
        }

        static readonly System.Collections.Generic.Dictionary<Key, (float, LineVerdict)> Kept =
            new System.Collections.Generic.Dictionary<Key, (float, LineVerdict)>();
        /// <summary>
        /// Keys to drop are gathered here first because a Dictionary cannot be changed while it is
        /// enumerated; the list is reused across sweeps.
        /// </summary>
        static readonly System.Collections.Generic.List<Key> Stale =
            new System.Collections.Generic.List<Key>();
        static float _swept;

        // Cleared with the world, so a verdict is never shared across a log-out.
        static VerdictCache() { WorldScoped.OnReset(Kept.Clear); }

        /// <summary>
        /// A missing job or line gives a null id or item and target 0, so such calls still share
        /// one key.
        /// </summary>
        static Key Of(JobKind kind, Settlement colony, JobDefinition job, JobLine line,
            Villager villager)
            => new Key(kind, colony.Id, job != null ? job.Id : null, line != null ? line.Item : null,
                line != null ? line.Target : 0, villager != null ? villager.Id : ZDOID.None);

        static internal bool TryGet(JobKind kind, Settlement colony, JobDefinition job,
            JobLine line, Villager villager, out LineVerdict verdict)
        {
            verdict = default(LineVerdict);
            // Example: stored at 10.0, a call at 10.9 reuses it, while one at 11.0 judges afresh.
            if (!Kept.TryGetValue(Of(kind, colony, job, line, villager), out var entry)
                    || UnityEngine.Time.time - entry.Item1 >= Seconds)
            {
                PerfCount.Add("verdicts.judged", 1);
                return false;
            }
            PerfCount.Add("verdicts.reused", 1);
            verdict = entry.Item2;
            return true;
        }

        static internal void Put(JobKind kind, Settlement colony, JobDefinition job,
            JobLine line, Villager villager, LineVerdict verdict)
        {
            // Sweeping before storing keeps the new entry out of the scan.
            Sweep();
            Kept[Of(kind, colony, job, line, villager)] = (UnityEngine.Time.time, verdict);
        }

        static void Sweep()
        {
            if (UnityEngine.Time.time - _swept < SweepSeconds) return;
            _swept = UnityEngine.Time.time;
            Stale.Clear();
            foreach (var kept in Kept)
                if (UnityEngine.Time.time - kept.Value.Item1 >= Seconds) Stale.Add(kept.Key);
            foreach (Key key in Stale) Kept.Remove(key);
        }
    }
}
