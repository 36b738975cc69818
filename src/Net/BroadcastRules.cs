using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Net
{
    internal static class BroadcastRules
    {
        // A join ALWAYS triggers a full, even the same second - the new player
        // has nothing to diff against.
        internal const float FullSeconds = 300f;

        internal static bool FullDue(float now, float lastFull, bool somebodyJoined)
        {
            // A negative lastFull means no full has gone out yet, so the first round is a full.
            return somebodyJoined || lastFull < 0f || now - lastFull >= FullSeconds;
        }

        // A full always goes out.  Any other round goes out only if nothing
        // was sent before or the snapshot changed.
        internal static bool Send(bool full, bool sentBefore, bool same)
        {
            // A round is skipped only when a snapshot was sent before and nothing has changed.
            return full || !sentBefore || !same;
        }
    }
}
