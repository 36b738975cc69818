using System;

namespace Jalnolor.Core
{
    // Pure rule: a sent value holds while it is unchanged and younger than the hold.
    internal static class RemoteHoldRules
    {
        internal static bool Busy(float now, float sentAt, double sentValue, double currentValue, float hold)
        {
            if (sentAt < 0f) return false;
            // A change of more than 1e-6 ends the hold at once, whatever its age.
            if (Math.Abs(currentValue - sentValue) > 1e-6) return false;
            return now - sentAt < hold;
        }
    }
}
