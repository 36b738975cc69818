using static Jalnolor.Core.WheelAction;

namespace Jalnolor.Core
{
    // Pure guard decisions for shared-world ownership and control. No Unity or ZDO dependency.
    internal static class OwnershipRules
    {
        internal const float YieldSeconds = 4f;

        // What the wheel does: it carries unless a villager is steering; then it leads where
        // that villager is owned here and yields otherwise.
        internal static WheelAction Wheel(bool villagerSteering, bool ownedHere)
        {
            if (!villagerSteering) return Carry;
            return ownedHere ? Lead : Yield;
        }

        // One claim at a time: after a claim, others wait long enough for the host's answer
        // to come back before claiming the same thing.
        internal static bool MayClaim(float now, float lastClaimedAt)
        {
            // A negative stamp means nothing has been claimed yet. After a claim at 10 s, the next
            // may go at 14 s and not before.
            return lastClaimedAt < 0f || now - lastClaimedAt >= YieldSeconds;
        }

        // A claim sent but not yet answered blocks anything else asked for the same thing.
        internal static bool Contested(float now, float lastClaimedAt)
        {
            return !MayClaim(now, lastClaimedAt);
        }

        // Whether enough time has passed since something was taken from a player for the
        // change to have settled.
        internal const float SettleSeconds = 1.5f;

        internal static bool Settled(float now, float takenFromPlayerAt)
        {
            // A negative stamp means nothing was taken. Something taken at 10 s counts as settled
            // from 11.5 s on.
            return takenFromPlayerAt < 0f || now - takenFromPlayerAt >= SettleSeconds;
        }

        // Two parties may never own the same thing. Another peer waits while the owner is
        // connected and its own area still reaches the character.
        internal static bool MayClaim(bool ownerIsLivePeer, bool ownersAreaReachesIt)
        {
            // Only both together block the claim. An owner that is gone, or whose area no longer
            // reaches the character, leaves it free.
            return !(ownerIsLivePeer && ownersAreaReachesIt);
        }

        // Adopt what is not ours when it is held here, or when its owner does not hold it and
        // it is in no player's area.
        internal static bool ShouldAdopt(bool ownedByUs, bool ownerHoldsIt, bool inAPlayersArea, bool heldHere)
        {
            // Being held here wins even over a live owner's area. Anything already ours is never
            // adopted.
            return !ownedByUs && (heldHere || (!ownerHoldsIt && !inAPlayersArea));
        }

        // Simulate what is not ours while it is unowned, its owner is gone, or it lies outside
        // its owner's area.
        internal static bool ShouldSimulate(bool ownedByUs, long owner, bool ownerIsLivePeer, bool inOwnersArea)
        {
            // Owner 0 is read as no owner, so such a thing is simulated whatever the other flags
            // say.
            return !ownedByUs && (owner == 0 || !ownerIsLivePeer || !inOwnersArea);
        }
    }

    // What the wheel does with what is in hand, in the whole world.
    internal enum WheelAction
    {
        Carry,
        Lead,
        Yield
    }
}
