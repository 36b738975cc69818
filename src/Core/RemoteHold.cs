/*
 * Keeps, per record id, when a value was sent and the value itself. Mark records a send; Busy and
 * Awaits answer true while the current value still matches the sent one and the hold has not run
 * out, as RemoteHoldRules decides. Busy also forgets an entry that no longer holds, while Awaits
 * only reads it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // Remembers values sent to another owner, so the same change is not sent again while
    // the answer is still on its way.
    internal static class RemoteHold
    {
        internal const float HoldSeconds = 1.5f;
        private const int PruneAbove = 256;

        private static readonly Dictionary<ZDOID, Sent> Pending = new Dictionary<ZDOID, Sent>();

        static RemoteHold()
        {
            WorldScoped.OnReset(Pending.Clear);
        }

        internal static void Mark(ZDO zdo, double watched)
        {
            if (zdo == null) return;
            // Past 256 entries, the ones older than the hold are dropped before the new one is
            // added, so the map does not fill with finished sends.
            if (Pending.Count > PruneAbove) Prune();
            Pending[zdo.m_uid] = new Sent { At = Time.time, Watched = watched };
        }

        internal static bool Busy(ZDO zdo, double watched)
        {
            if (zdo == null || !Pending.TryGetValue(zdo.m_uid, out var sent)) return false;
            if (RemoteHoldRules.Busy(Time.time, sent.At, sent.Watched, watched, HoldSeconds)) return true;
            Pending.Remove(zdo.m_uid);
            return false;
        }

        internal static bool Awaits(ZDO zdo, double watched)
        {
            return zdo != null && Pending.TryGetValue(zdo.m_uid, out var sent)
                && RemoteHoldRules.Busy(Time.time, sent.At, sent.Watched, watched, HoldSeconds);
        }

        private static void Prune()
        {
            var expired = new List<ZDOID>();
            foreach (var entry in Pending)
            {
                if (Time.time - entry.Value.At >= HoldSeconds) expired.Add(entry.Key);
            }
            foreach (var id in expired) Pending.Remove(id);
        }

        private struct Sent
        {
            internal float At;
            internal double Watched;
        }
    }
}
