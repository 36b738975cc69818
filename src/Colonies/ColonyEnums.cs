/*
 * Plain enumerations shared across the colony code, naming verdicts, modes and categories that
 * other code compares or switches on. ChronicleSection.Made, for example, tags a result a settler
 * takes off a station in the chronicle log. Only StructureCapability declares explicit values. All
 * the others number their members from zero in declaration order, so reordering members changes
 * their values.
 */
namespace Jalnolor.Colonies
{
    internal enum ChronicleSection
    {
        Collected,
        Harvested,
        Stored,
        Taken,
        Used,
        Made,
        Eaten,
    }

    internal enum ColonyMemberKind
    {
        Villager,
    }

    internal enum Fill
    {
        TopsUpStack,
        AlreadyHolds,
        FreeSlot,
    }

    internal enum InviteVerdict
    {
        Ok,
        NotAMember,
        NotHere,
        InAKolony,
        Full,
        Yourself,
    }

    internal enum ItemKind
    {
        Food,
        Potion,
        Ammo,
        Weapon,
        Shield,
        Armour,
        Tool,
        Ore,
        Metal,
        Wood,
        Stone,
        Seed,
        Trophy,
        Valuable,
        Material,
    }

    internal enum OrderMode
    {
        Maintain,
        Once,
    }

    internal enum OrphanVerdict
    {
        Skip,
        Wait,
        Reap,
    }

    internal enum RegisterOutcome
    {
        Registered,
        Moved,
        AlreadyHere,
        OutOfReach,
        NotUsable,
        NotOwnable,
        HolderUnreachable,
        NoColony,
        Asked,
        HeldByAnother,
    }

    internal enum SortVerdict
    {
        Join,
        Found,
        FoundUnclaimed,
        Refuse,
        RefuseGround,
    }

    internal enum SowMode
    {
        Fill,
        Keep,
        Once,
    }

    internal enum StationCargo
    {
        Both,
        Fuel,
        Material,
    }

    internal enum StationWork
    {
        Both,
        Supply,
        Collect,
    }

    internal enum StorageFilterMode
    {
        Anything,
        Only,
        Except,
    }

    /// <summary>
    /// A flags set in which each member is a distinct power of two, so a structure's capabilities
    /// combine with bitwise OR and are tested with a mask or HasFlag. None (0) means no capability,
    /// and a new member needs a bit no other member uses.
    /// </summary>
    [System.Flags]
    internal enum StructureCapability
    {
        None = 0,
        Storage = 1,
        Processing = 4,
        Rest = 64,
        WorkArea = 128,
        Crafting = 256,
        Field = 512,
        Boat = 1024,
    }

    internal enum StructureSort
    {
        Name,
        Type,
        Capability,
        Status,
    }

    internal enum StructureStatus
    {
        Ready,
        OutOfReach,
        NotFound,
    }

    internal enum WorkAreaKind
    {
        Area,
        Field,
    }
}
