namespace Jalnolor.Villagers
{
    /// <summary>
    /// One item, reduced to the answers <see cref="GearRules"/> asks about it. Read out of
    /// the game's ItemData once — see <see cref="GearReader"/> — so this file needs neither
    /// the game's data classes nor Unity, and the rules here can be proved without either.
    /// </summary>
    internal readonly struct GearItemFacts
    {
        /// <summary>
        /// Throws comes last and defaults to false, so a call that leaves it out describes an item
        /// that is not a thrown weapon.
        /// </summary>
        internal GearItemFacts(
            bool helmet, bool chest, bool legs, bool shoulder, bool utility, bool shield,
            bool torch, bool weapon, bool chops, bool picks, bool builds, float worth, bool throws = false)
        {
            Throws = throws;
            Helmet = helmet;
            Chest = chest;
            Legs = legs;
            Shoulder = shoulder;
            Utility = utility;
            Shield = shield;
            Torch = torch;
            Weapon = weapon;
            Chops = chops;
            Picks = picks;
            Builds = builds;
            Worth = worth;
        }

        /// <summary>
        /// One flag per worn or held slot. FactsOf sets at most one of Helmet to Torch, since each
        /// compares the same item type. Chops and Picks may both be true.
        /// </summary>
        internal bool Helmet { get; }
        internal bool Chest { get; }
        internal bool Legs { get; }
        internal bool Shoulder { get; }
        internal bool Utility { get; }
        internal bool Shield { get; }
        internal bool Torch { get; }
        internal bool Weapon { get; }
        internal bool Chops { get; }
        internal bool Picks { get; }
        internal bool Builds { get; }

        /// <summary>
        /// What the game scores it — <c>GetArmor()</c>, the weapon score,
        /// <c>GetBlockPower()</c> or the tool tier — so one worn piece can be told from
        /// another.
        /// </summary>
        internal float Worth { get; }

        /// <summary>
        /// A weapon that is thrown at its foe rather than struck with.
        /// </summary>
        internal bool Throws { get; }
    }
}
