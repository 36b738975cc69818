namespace Jalnolor.Party
{
    /// <summary>
    /// Who makes a pair of boats enemies. Pure, so the rules of the war are testable across CI.
    ///
    /// The one rule: the Hird hunt everything but their own, and a Kolony fights a Hird boat or
    /// another Kolony when either has put the war banner up.
    /// </summary>
    internal static class SeaWarRules
    {
        /// <summary>
        /// The allegiance, not the sentence. A and B are enemies when either hunts the other: a
        /// Hird boat and something it says is our boat (Hunts), or two Kolonies when at least one
        /// has put the war banner on (Rivals).
        /// </summary>
        internal static bool Enemies(SeaSide a, SeaSide b, bool sameShip, bool sameKolony)
        {
            // Hunts is asked both ways, as either side may be the raider.
            return Hunts(a, b) || Hunts(b, a) || Rivals(a, b, sameShip, sameKolony);
        }

        /// <summary>
        /// A Hird boat and the thing it says belongs to us: another villager (a Kolony's peaceful
        /// crew included - raiders raid a Kolony's boats) or the player.
        /// </summary>
        internal static bool Hunts(SeaSide raider, SeaSide other) =>
            raider.Villager && raider.Raider && !other.Raider && (other.Villager || other.Player);

        /// <summary>
        /// Two peaceful Kolonies' crews meet when at least one of their boats flies the war banner.
        /// Raiders are left to Hunts, so two raider crews are never each other's enemy here.
        /// Crewmates of one boat and members of one Kolony are excluded.
        /// </summary>
        internal static bool Rivals(SeaSide a, SeaSide b, bool sameShip, bool sameKolony) =>
            a.Villager && b.Villager && !a.Raider && !b.Raider && a.Aboard && b.Aboard && !sameShip
            && a.Kolony && b.Kolony && !sameKolony && (a.Banner || b.Banner);
    }
}
