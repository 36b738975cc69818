using System;

namespace Jalnolor.Party.Voyages
{
    /// <summary>The pure rules of the voyage runner.</summary>
    /// <remarks>Nothing here touches ZDO or transform, so the arithmetic can be
    /// tested without a world.</remarks>
    internal static class VoyageRules
    {
        /// <summary>How long a crew will wait for a villager who will not board before they sail without him.</summary>
        internal const double BoardingPatience = 120d;

        /// <summary>How long a boat with someone aboard waits for a helmsman before giving up.</summary>
        internal const double HelmsmanPatience = 240d;

        /// <summary>How long a party's leader must be ashore before the party's voyage ends.</summary>
        internal const double PartyAshoreSeconds = 5d;

        /// <summary>How long a party's leader may be off the boat before she is left to wait.</summary>
        internal const double PartyAdriftSeconds = 2d;

        /// <summary>How long a player may be gone before his party's passage is given up for done.</summary>
        internal const double PartyGoneSeconds = 60d;

        /// <summary>How long a boat may make no way before <see cref="VoyageRules.Stalled"/> acts.</summary>
        internal const double StallSeconds = 120d;

        /// <summary>How many courses a voyage will set before giving up.</summary>
        internal const int MostFruitlessCharts = 3;

        /// <summary>How much nearer a course must bring the boat to count as progress.</summary>
        internal const float MostShortBy = 40f;

        /// <summary>Whether a boat casts off - the crew all aboard, or past waiting.</summary>
        /// <param name="helmsmanAboard">Whether her helmsman is aboard.</param>
        /// <param name="aboard">Villagers aboard.</param>
        /// <param name="crew">The crew that was aimed at the jetty.</param>
        /// <param name="boardingFor">Seconds since boarding began.</param>
        internal static bool CastsOff(bool helmsmanAboard, int aboard, int crew, double boardingFor)
        {
            // A helmsman is required whatever the count: with no helmsman she never casts off,
            // even past BoardingPatience. Otherwise she leaves once everyone is aboard or, after
            // 120 seconds, with whoever has boarded.
            return helmsmanAboard && (aboard >= crew || boardingFor >= BoardingPatience);
        }

        /// <summary>Whether a boat has waited long enough to give up for want of a steerer.</summary>
        internal static bool NoHelmsman(bool helmsmanAboard, double boardingFor)
        {
            // This only applies while no helmsman is aboard, and HelmsmanPatience is twice
            // BoardingPatience. A boat with her helmsman aboard is never given up here.
            return !helmsmanAboard && boardingFor >= HelmsmanPatience;
        }

        /// <summary>The phase a boat arrives in, by which leg of its voyage it has.</summary>
        internal static VoyagePhase Arrived(VoyageLeg leg)
        {
            // Only the home leg ends ashore. An outward arrival leaves her moored, taking orders
            // again through TakesOrders.
            return leg == VoyageLeg.Home ? VoyagePhase.Ashore : VoyagePhase.Moored;
        }

        /// <summary>Whether the crew are aboard in this phase - boarding, sailing or moored.</summary>
        internal static bool Aboard(VoyagePhase phase)
        {
            // Charting and Ashore count as not aboard, so crew are only held on the boat from
            // boarding until she is moored.
            return phase == VoyagePhase.Boarding || phase == VoyagePhase.Sailing || phase == VoyagePhase.Moored;
        }

        /// <summary>Whether the boat is at rest and taking orders - idle, or arrived and waiting.</summary>
        internal static bool TakesOrders(VoyagePhase phase)
        {
            return phase == VoyagePhase.Idle || phase == VoyagePhase.Moored;
        }

        /// <summary>Whether a villager is in the water rather than standing on the boat.</summary>
        internal static bool Swimming(float feetY, float water)
        {
            // The 0.8 margin lets feet sit a little below the water line on deck without counting
            // as swimming. For example, with water at 30, feet at 29.3 are standing and feet at
            // 29.1 are swimming.
            return feetY < water - 0.8f;
        }

        /// <summary>Whether a player's voyage is over - the leader off the boat and ashore long enough.</summary>
        internal static bool PartyVoyageEnds(bool leaderAboard, bool leaderAshore, double ashoreFor)
        {
            // All three must hold. A leader who is neither aboard nor ashore, for instance
            // swimming, never ends the voyage however long it lasts.
            return !leaderAboard && leaderAshore && ashoreFor >= PartyAshoreSeconds;
        }

        /// <summary>Whether a boat under a player's orders with his party is left to wait - the player off her long enough.</summary>
        internal static bool PartyVoyageWaits(bool leaderAboard, double offFor)
        {
            // This is shorter than PartyAshoreSeconds, so a leader stepping off first makes the
            // boat wait, and only later ends the voyage once ashore.
            return !leaderAboard && offFor >= PartyAdriftSeconds;
        }

        /// <summary>Whether the wheel may be taken - any phase but idle, unless it already was.</summary>
        internal static bool TakesWheel(VoyagePhase phase, bool tookWheel)
        {
            // A boat at her mooring is never taken this way. That case is offered as LetSteer by
            // Tiller instead.
            return phase != VoyagePhase.Idle && !tookWheel;
        }

        /// <summary>What a player may do about being asked to take a tiller - <see cref="TillerOffer.None"/> when he is not aboard.</summary>
        internal static TillerOffer Tiller(bool aboard, VoyagePhase phase, bool partyVoyage, bool mine, bool tookWheel)
        {
            // The checks run in order. Not being aboard wins over everything, and an idle boat is
            // offered to anyone aboard before ownership is looked at.
            if (!aboard) return TillerOffer.None;
            if (phase == VoyagePhase.Idle) return TillerOffer.LetSteer;
            if (!partyVoyage || !mine) return TillerOffer.None;
            // His own party boat under way is steered by her helmsman; once he has taken the
            // wheel, she may be steered on.
            return tookWheel ? TillerOffer.SteerOn : TillerOffer.None;
        }

        /// <summary>Whether a player's order may stop a boat under way.</summary>
        internal static bool Halts(VoyageKind kind, VoyagePhase phase, bool samePlayer)
        {
            // Only a party voyage, and only by its own player. Moored and Idle are excluded, so a
            // halted boat is not halted again.
            return kind == VoyageKind.Party && samePlayer && (phase == VoyagePhase.Charting || phase == VoyagePhase.Boarding || phase == VoyagePhase.Sailing);
        }

        /// <summary>What a player's stop key means for his boat - a halt under way, on again once halted, or nothing at all.</summary>
        internal static HaltKey OnHaltKey(VoyageKind kind, VoyagePhase phase, bool halted, bool samePlayer)
        {
            if (Halts(kind, phase, samePlayer)) return HaltKey.Halt;
            // A second press only sends her on when she is moored and marked halted. A boat
            // moored with no halt flag refuses the key.
            return kind == VoyageKind.Party && samePlayer && phase == VoyagePhase.Moored && halted ? HaltKey.Resume : HaltKey.Nothing;
        }

        /// <summary>Whether a player's order is allowed to change a boat's course - any boat at rest, or his own party boat.</summary>
        internal static bool TakesNewCourse(VoyageKind kind, VoyagePhase phase, bool samePlayer)
        {
            // An idle boat takes anyone's course. Once under way, only the party's own player may
            // redirect her, and settlement voyages take no new course until idle.
            return phase == VoyagePhase.Idle || (kind == VoyageKind.Party && samePlayer);
        }

        /// <summary>Whether a course index counts as the arrival once the voyage has given up - none does when <paramref name="carefulFrom"/> is negative.</summary>
        internal static bool GaveUpArrives(int index, int carefulFrom)
        {
            // A negative carefulFrom means no index counts, so a voyage that gave up without one
            // never arrives by this test.
            return carefulFrom >= 0 && index >= carefulFrom;
        }

        /// <summary>What to do about a boat that has made no way.</summary>
        internal static StallAction Stalled(double noProgressFor, int fruitlessCharts, bool onLastLeg)
        {
            // The count of fruitless courses is checked before time, so a third fruitless course
            // gives up at once, even before StallSeconds has passed.
            if (fruitlessCharts >= MostFruitlessCharts) return StallAction.GiveUp;
            if (noProgressFor < StallSeconds) return StallAction.None;
            return onLastLeg ? StallAction.Arrive : StallAction.Rechart;
        }

        /// <summary>How a time to go reads, in words.</summary>
        internal static string Away(float seconds)
        {
            if (seconds < 20f) return "close by";
            // The minutes round up, so 61 seconds reads "~2 min away" and 120 seconds reads "~2
            // min away".
            return seconds < 60f ? "under a minute away" : $"~{Math.Ceiling(seconds / 60f):0} min away";
        }

        /// <summary>What is known of a boat, in words rather than numbers.</summary>
        internal static string Words(VoyagePhase phase, VoyageLeg leg, string problem, float metresToGo, bool slowing)
        {
            string way = leg == VoyageLeg.Home ? "home" : "out";
            switch (phase)
            {
                case VoyagePhase.Idle:
                    return string.IsNullOrEmpty(problem) ? "at its mooring" : problem;
                case VoyagePhase.Charting:
                    return leg == VoyageLeg.Home ? "charting the way home" : "charting the way";
                case VoyagePhase.Boarding:
                    return "the crew are going aboard";
                case VoyagePhase.Sailing:
                    // From 1000 m upward it shows kilometres to one place, so 1250 reads "1.3 km"
                    // and 999 reads "999 m".
                    string far = metresToGo >= 1000f ? $"{metresToGo / 1000f:0.0} km" : $"{metresToGo:0} m";
                    return (slowing ? $"sailing {way} - slowing, something ahead - " : $"sailing {way} - ") + far + " to go";
                case VoyagePhase.Moored:
                    return string.IsNullOrEmpty(problem) ? "moored - waiting for orders" : "stopped - " + problem;
                case VoyagePhase.Ashore:
                    return "home - the crew are stepping ashore";
            }
            // This is reached only for a phase value outside the enum.
            return string.Empty;
        }
    }
}
