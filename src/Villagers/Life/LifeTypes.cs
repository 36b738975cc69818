/*
 * Declares the settings, facts and vocabulary of villager daily life: day phases, feast and
 * recreation cadences, life levels and presets, memories, moods, talk topics and traits, plus
 * structs that carry tuning and mood inputs. All are plain data, and each enum takes implicit
 * values from 0 in declaration order.
 */
namespace Jalnolor.Villagers.Life
{
    internal enum DayPhase { Work, Recreation, Sleep }

    /// <summary>
    /// Auto is 0, so an unset cadence is Auto, not Never.
    /// </summary>
    internal enum FeastCadence { Auto, Never, EveryTenDays, EverySevenDays, EveryFiveDays, EveryThreeDays }

    /// <summary>
    /// Auto is 0, so LifeTuning.Talk and Emotes default to Auto.
    /// </summary>
    internal enum LifeLevel { Auto, Off, Rare, Normal }

    internal enum LifePreset { Workers, Light, Full }

    /// <summary>
    /// Auto is 0, so an unset switch is neither On nor Off.
    /// </summary>
    internal enum LifeSwitch { Auto, On, Off }

    /// <summary>
    /// A default instance has every flag false, RecreationHours, FeastEveryDays and MourningSeconds
    /// at 0, and Talk and Emotes at Auto.
    /// </summary>
    internal struct LifeTuning
    {
        internal bool Schedule;
        internal float RecreationHours;
        internal bool SleepWithoutBed;
        internal float FeastEveryDays;
        internal bool Mourning;
        internal float MourningSeconds;
        internal LifeLevel Talk;
        internal LifeLevel Emotes;
        internal bool MoodAffectsSpeed;
    }

    /// <summary>
    /// Feast is 0, so an unset MemoryKind reads as Feast.
    /// </summary>
    internal enum MemoryKind
    {
        Feast,
        FriendFell,
        NeighbourFell,
        RaidFoughtOff,
        Newcomer,
        Proud,
        CameHome,
        SleptRough,
        Partnered,
        Bickered,
        Welcomed,
        Remembrance,
    }

    /// <summary>
    /// Ordinals rise from Miserable at 0 to Happy at 3, so numeric comparisons order bands by
    /// declaration.
    /// </summary>
    internal enum MoodBand { Miserable, Unhappy, Content, Happy }

    /// <summary>
    /// Energy is the only float; Comfort, Company, Friends and Rivals are ints, and a default
    /// instance has all of them 0 and every flag false.
    /// </summary>
    internal struct MoodFacts
    {
        internal bool Starving;
        internal bool Hungry;
        internal bool WellFed;
        internal bool GoodMeal;
        internal float Energy;
        internal bool HasBed;
        internal bool BedSheltered;
        internal int Comfort;
        internal int Company;
        internal int Friends;
        internal int Rivals;
        internal bool HasPartner;
    }

    /// <summary>
    /// Auto is 0 and None is 1, so an unset field is Auto, not None.
    /// </summary>
    internal enum RecreationLength { Auto, None, OneHour, TwoHours, ThreeHours, FourHours }

    /// <summary>
    /// Members take implicit values from Greeting at 0, so inserting one shifts the number of every
    /// later topic.
    /// </summary>
    internal enum Topic
    {
        Greeting,
        FeelingHappy,
        FeelingContent,
        FeelingLow,
        Want,
        Friend,
        Rival,
        Partner,
        Grief,
        Feast,
        Raid,
        Newcomer,
        Proud,
        Tired,
        Hungry,
        Rain,
        Night,
        Morning,
        Bicker,
        BickerBack,
        Welcome,
        SeaThreat,
        SeaRaiders,
        SeaWarSail,
        SeaShallows,
        LandHo,
        SeaStorm,
        SeaFog,
        SeaNight,
        SeaFair,
        SeaHeadwind,
        SeaDeep,
        SeaIdle,
        SeaAye,
    }

    /// <summary>
    /// Values are implicit from HardWorker at 0, so an unset Trait reads as HardWorker.
    /// </summary>
    internal enum Trait
    {
        HardWorker,
        Lazy,
        Cheerful,
        Grumpy,
        Social,
        Loner,
        EarlyRiser,
        NightOwl,
        Glutton,
        Frugal,
        Brave,
        Timid,
        Homebody,
        Wanderer,
        Tidy,
        GreenThumb,
        StrongBack,
        Curious,
        LightSleeper,
        DeepSleeper,
        Jogger,
        Handy,
        Clumsy,
        Kind,
        Abrasive,
        IronWilled,
        Neurotic,
        Tough,
        Hardy,
    }
}
