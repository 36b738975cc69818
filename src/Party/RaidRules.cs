namespace Jalnolor.Party;

/// <summary>
/// When a Raider may find a boat and what kit it wears, with no Unity and no save underneath so both can be tested as arithmetic.
/// </summary>
internal static class RaidRules
{
    /// <summary>
    /// What "under way" means in metres a second.
    /// </summary>
    internal const float UnderWay = 2.0f;
    /// <summary>
    /// The least depth of water a raid may start in.
    /// </summary>
    internal const float DeepWater = 10f;
    /// <summary>
    /// How far from land a boat has to be.
    /// </summary>
    internal const float ClearOfLand = 150f;
    /// <summary>
    /// The least hull health a boat may have to be raided.
    /// </summary>
    internal const float SoundHull = 0.5f;
    /// <summary>
    /// How many raids at once the whole server allows.
    /// </summary>
    internal const int MostRunning = 3;
    /// <summary>
    /// The fewest Raiders a ship carries.
    /// </summary>
    internal const int FewestRaiders = 2;
    /// <summary>
    /// The most Raiders a ship carries.
    /// </summary>
    internal const int MostRaiders = 5;

    /// <summary>
    /// Why a raid may not happen now, or null when nothing bars it.
    /// </summary>
    internal static string? Barred(RaidFacts f, double cooldownSeconds)
    {
        // The first bar that applies is the one reported, so the checks run from the plainest to
        // the server-wide ones.
        if (!f.AtSea)
        {
            return "not at sea";
        }

        if (!f.Ocean)
        {
            return "not the open Ocean";
        }

        if (f.Speed < UnderWay)
        {
            return "not under way";
        }

        if (f.Depth < DeepWater)
        {
            return "shallow water";
        }

        if (f.NearLand)
        {
            return "land near";
        }

        if (f.Home)
        {
            return "home waters";
        }

        if (f.Hull < SoundHull)
        {
            return "hull damaged";
        }

        if (f.SinceLast < cooldownSeconds)
        {
            return "cooling down";
        }

        if (f.RaidNear)
        {
            return "a raid already near";
        }

        // Counts raids across the whole server, checked last after the boat's own state.
        if (f.Running >= MostRunning)
        {
            return "the server's raids are all out";
        }

        return null;
    }

    /// <summary>
    /// The chance, on one look, from a rate measured over a minute. A rate rather than a chance per beat, so a server that alters
    /// the beat keeps the rate it was balanced for instead of silently spending twice as much or half as often.
    /// </summary>
    internal static double ChanceEachLook(double perMinute, double beatSeconds)
    {
        // A rate of zero or less never comes and one or more always does, which keeps Pow off a
        // negative or zero base.
        if (perMinute <= 0)
        {
            return 0;
        }

        if (perMinute >= 1)
        {
            return 1;
        }

        // One minus the probability that no look in that minute finds a target.
        return 1 - System.Math.Pow(1 - perMinute, beatSeconds / 60);
    }

    /// <summary>
    /// Whether they find the boat on this look: nothing bars it and the roll falls under the chance.
    /// </summary>
    internal static bool Comes(RaidFacts f, double cooldownSeconds, double perMinute, double beatSeconds, double roll)
    {
        // The roll is expected in [0, 1); it wins when under the chance for this look.
        return Barred(f, cooldownSeconds) is null && roll < ChanceEachLook(perMinute, beatSeconds);
    }

    /// <summary>
    /// How many Raiders the ship carries: the crew, clamped between FewestRaiders and MostRaiders.
    /// </summary>
    internal static int Raiders(int crew)
    {
        // A crew of 0 or 1 still brings 2 Raiders, and more than 5 brings 5.
        return crew < FewestRaiders ? FewestRaiders : crew > MostRaiders ? MostRaiders : crew;
    }

    /// <summary>
    /// Each name a prefab may contain, with the tier it stands for. The first match wins.
    /// </summary>
    private static readonly (string, GearTier)[] Names =
    {
        ("Flametal", GearTier.Flametal), ("Ashland", GearTier.Flametal), ("ArmorAsk", GearTier.Flametal),
        ("HelmetAsk", GearTier.Flametal), ("Embla", GearTier.Flametal), ("BowAshlands", GearTier.Flametal),
        ("Carapace", GearTier.Carapace), ("Mage", GearTier.Carapace), ("BowSpineSnap", GearTier.Carapace),
        ("Padded", GearTier.Padded), ("BowDraugrFang", GearTier.Padded),
        ("Wolf", GearTier.Wolf), ("Fenring", GearTier.Wolf), ("HelmetDrake", GearTier.Wolf),
        ("Iron", GearTier.Iron), ("Root", GearTier.Iron), ("BowHuntsman", GearTier.Iron),
        ("Bronze", GearTier.Bronze), ("BowFineWood", GearTier.Troll), ("Troll", GearTier.Troll),
        ("Leather", GearTier.Leather), ("Rags", GearTier.Rags),
    };

    /// <summary>
    /// The tier a prefab is, or null if it is not a bow or a piece of armour. Anything this does not recognise is ignored rather
    /// than guessed at.
    /// </summary>
    internal static GearTier? TierOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return null;
        }

        // Prefixes are compared with the current culture, while names are matched ordinally.
        bool kit = prefab.StartsWith("Armor") || prefab.StartsWith("Helmet")
                   || prefab.StartsWith("Bow");

        // Only armour, helmets and bows count.
        if (!kit)
        {
            return null;
        }

        foreach ((string name, GearTier tier) in Names)
        {
            if (prefab.IndexOf(name, System.StringComparison.Ordinal) >= 0)
            {
                return tier;
            }
        }

        return null;
    }

    /// <summary>
    /// The best tier among what is worn, which is what the Raiders step up to.
    /// </summary>
    internal static GearTier Best(System.Collections.Generic.IEnumerable<string> worn)
    {
        // Starts at the lowest tier, so no worn kit, or none recognised, gives Rags.
        var best = GearTier.Rags;
        foreach (string prefab in worn)
        {
            GearTier? tier = TierOf(prefab);
            // Compares by enum order, which assumes GearTier is declared from weakest to
            // strongest.
            if (tier.HasValue && tier.Value > best)
            {
                best = tier.Value;
            }
        }

        return best;
    }

    /// <summary>
    /// The kit a Raider wears for a tier: the helmet, the chest and the trousers, and the bow it draws. The lowest tier gets rags
    /// and a plain bow, without a helmet.
    /// </summary>
    internal static string[] Kit(GearTier tier)
    {
        // Any tier not listed, Rags included, falls to the default kit.
        return tier switch
        {
            GearTier.Leather => ["HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "Bow"],
            GearTier.Troll => ["HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "BowFineWood"],
            GearTier.Bronze => ["HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "BowFineWood"],
            GearTier.Iron => ["HelmetIron", "ArmorIronChest", "ArmorIronLegs", "BowHuntsman"],
            GearTier.Wolf => ["HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "BowHuntsman"],
            GearTier.Padded => ["HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "BowDraugrFang"],
            GearTier.Carapace => ["HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "BowSpineSnap"],
            GearTier.Flametal => ["HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "BowAshlands"],
            _ => ["ArmorRagsChest", "ArmorRagsLegs", "Bow"],
        };
    }
}
