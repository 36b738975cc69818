namespace Jalnolor.Colonies
{
    /// <summary>
    /// One item, reduced to the answers <see cref="KindRules"/> asks about it. Read out of the
    /// game's item data by ItemKinds, so the rules need neither the game nor Unity.
    /// </summary>
    internal readonly struct ItemFacts
    {
        internal ItemFacts(
            int type, float food, float stamina, float eitr, bool ammo, bool buildable, bool teleportable,
            bool product, bool feedstock, bool seed, bool wood, bool stone, int value)
        {
            Type = type;
            Food = food;
            Stamina = stamina;
            Eitr = eitr;
            Ammo = ammo;
            Buildable = buildable;
            Teleportable = teleportable;
            Product = product;
            Feedstock = feedstock;
            Seed = seed;
            Wood = wood;
            Stone = stone;
            Value = value;
        }

        /// <summary>The game's item type, as its number.</summary>
        internal int Type { get; }

        /// <summary>What eating it gives: health, stamina and eitr.</summary>
        internal float Food { get; }
        internal float Stamina { get; }
        internal float Eitr { get; }

        /// <summary>Whether it names an ammo type - true for a bow as much as for an arrow.</summary>
        internal bool Ammo { get; }

        /// <summary>Whether it builds pieces: a hammer, a hoe, a cultivator.</summary>
        internal bool Buildable { get; }
        internal bool Teleportable { get; }

        /// <summary>What a furnace makes, and what a furnace takes in.</summary>
        internal bool Product { get; }
        internal bool Feedstock { get; }

        /// <summary>What a plant piece is sown with, what trees drop and what boulders drop.</summary>
        internal bool Seed { get; }
        internal bool Wood { get; }
        internal bool Stone { get; }

        /// <summary>What a trader gives for it.</summary>
        internal int Value { get; }
    }
}
