using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// All the numbers and yes/no decisions behind the villager's jumping, in one place —
    /// free of Unity scene queries. <see cref="VillagerMover"/> supplies the measurements.
    ///
    /// Two kinds of jump: a HOP steps up an obstacle the villager could not pass round.
    /// A DISMOUNT steps off a perch it had climbed to, when a landing is seen and the drop
    /// is short enough.
    /// </summary>
    internal static class JumpRules
    {
        // A hop is tried only once the villager has struggled this long — a brief stumble is
        // not a reason to jump — and a dismount only once it has been stuck this long.
        internal const float HopAfterSeconds = 2f;
        /// <summary>
        /// A dismount waits a second longer than a hop, so when both could apply, the hop threshold
        /// is reached first.
        /// </summary>
        internal const float DismountAfterSeconds = 3f;

        // — a HOP —

        internal const float HopProbeMeters = 1.2f;   // how far ahead a hop is looked for
        /// <summary>
        /// The knee ray at 0.4 m sits below LipMost, so a lip between 0.4 and 0.45 m can still pass
        /// IsLip.
        /// </summary>
        internal const float KneeMeters = 0.4f;       // the knee ray's height above the ground
        internal const float LowTopMeters = 1.3f;     // a low short object's top
        internal const float AnkleMeters = 0.2f;      // the ankle ray's height above the ground
        /// <summary>
        /// IsLip includes both ends, so a top between 0.03 and 0.45 m counts, and one under 3 cm
        /// never does.
        /// </summary>
        internal const float LipLeast = 0.03f;        // the lowest a lip's top may sit above the ground
        internal const float LipMost = 0.45f;         // the tallest a lip may be
        internal const float LipProbeMeters = 0.7f;   // how far ahead its top is taken
        internal const float LowSweepRadius = 0.2f;   // the low test's sphere radius
        /// <summary>
        /// The test is strict, so ground exactly 0.5 m below fails: a rise of -0.3 passes
        /// HopsToward, while -0.5 and -0.6 do not.
        /// </summary>
        internal const float HopDropMeters = 0.5f;    // how far below the villager the ground ahead may lie for a hop


        /// <summary>
        /// Hops needs the way clear at this height while blocked at knee height.
        /// </summary>
        internal const float HeadMeters = 1.7f;       // the head ray's height — the villager's own head
        internal const float RoofMeters = 1.1f;       // a roof edge's height above the ground

        // — a DISMOUNT —

        internal const float MinPerchMeters = 2.5f;   // how much higher than the destination a perch must stand to count as one
        /// <summary>
        /// A drop of exactly 5 m still passes, because Dismounts compares with &lt;=.
        /// MinPerchMeters is inclusive too.
        /// </summary>
        internal const float MaxSafeDropMeters = 5f;  // the longest drop worth taking

        // — both: a cooldown, so the villager never twitches forward and back —
        internal const float CooldownSeconds = 3f;

        /// <summary>True when a lip's height lies between <see cref="LipLeast"/> and
        /// <see cref="LipMost"/>, both included.</summary>
        internal static bool IsLip(float height) => height >= LipLeast && height <= LipMost;

        /// <summary>True when the ground ahead lies less than <see cref="HopDropMeters"/>
        /// below the villager's own.</summary>
        internal static bool HopsToward(float rise) => rise > -HopDropMeters;

        /// <summary>True when the villager should hop: jumping is enabled, it has struggled for
        /// at least <see cref="HopAfterSeconds"/>, the way ahead is blocked at knee height yet
        /// clear at head height, it has waited the cooldown, and
        /// <see cref="StallRules.MayHop"/> still allows another hop here.</summary>
        internal static bool Hops(bool enabled, float stalledSeconds,
            bool blockedAtKnee, bool clearAtHead,
            float sinceLastJump, int hopsHere) =>
            enabled && stalledSeconds >= HopAfterSeconds &&
            blockedAtKnee && clearAtHead && sinceLastJump >= CooldownSeconds &&
            StallRules.MayHop(hopsHere);

        /// <summary>
        /// True when the villager should dismount: jumping is enabled, it has been stuck for at
        /// least <see cref="DismountAfterSeconds"/>, it stands at least
        /// <see cref="MinPerchMeters"/> higher than the destination, a landing is seen,
        /// the drop is no more than <see cref="MaxSafeDropMeters"/>, and it has waited the cooldown.
        /// </summary>
        internal static bool Dismounts(bool enabled, float stalledSeconds,
            float heightAboveTarget, bool landingSeen, float dropMeters, float sinceLastJump) =>
            enabled && stalledSeconds >= DismountAfterSeconds &&
            heightAboveTarget >= MinPerchMeters && landingSeen &&
            dropMeters <= MaxSafeDropMeters && sinceLastJump >= CooldownSeconds;
    }
}
