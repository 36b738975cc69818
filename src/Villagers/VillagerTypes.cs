/*
 * Declares villager vocabulary: what a villager is doing, emotes, gear and wear slots, skills,
 * tools, pastimes, leisure facts and vitality tuning, plus three fixed put-away phrases.
 */
namespace Jalnolor.Villagers
{
    /// <summary>
    /// Unknown is 0, so an unset Doing reads as Unknown rather than Unemployed.
    /// </summary>
    internal enum Doing { Unknown, Unemployed, Working, Stalled }

    internal enum EmoteMoment { Idle, Greet, Reply, Kill, Made }

    internal enum GearCategory { None, Head, Chest, Legs, Cape, Belt, Weapon, Shield, Torch, Tool, Ranged }

    /// <summary>
    /// A default instance has every flag false.
    /// </summary>
    internal struct LeisureFacts
    {
        internal bool Gathering;
        internal bool Company;
        internal bool Fire;
        internal bool Evening;
        internal bool Seat;
    }

    internal enum MoveResult { Moving, Arrived, PathFailed }

    internal enum Pastime { None, Gather, Fire, Seat, Ground, Stroll }

    /// <summary>
    /// Each phrase is a const string, lowercase and without a final stop, so it can stand in a
    /// switch case or be compared with ==.
    /// </summary>
    internal static class PutAwaySays
    {
        internal const string NoChestTakesIt = "no chest takes it";
        internal const string CannotReachIt = "its chest cannot be reached";
        internal const string NoRoom = "its chest has no room";
    }

    internal enum Skill { Woodcutting, Mining, Foraging, Farming, Hauling, Cooking, Crafting, Hunting, Fighting, Building }

    internal enum ToolKind { Axe, Pickaxe, Hammer }

    /// <summary>
    /// Every field is a float defaulting to 0, so a default instance gives zero base health, zero
    /// gain from every source and zero caps.
    /// </summary>
    internal struct VitalityTuning
    {
        internal float BaseHealth;
        internal float HealthPerArmour;
        internal float HealthPerFood;
        internal float HealthPerSkillLevel;
        internal float HealthCap;
        internal float RegenPerArmour;
        internal float RegenPerFood;
        internal float RegenPerSkillLevel;
        internal float RegenCap;
    }

    /// <summary>
    /// Helmet is 0 and the default slot.
    /// </summary>
    internal enum WearSlot { Helmet, Chest, Legs, Shoulder, Utility, RightHand, LeftHand }
}
