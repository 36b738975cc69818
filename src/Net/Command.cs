/*
 * Declares every command kind as one enum with None first.
 */
namespace Jalnolor.Net
{
    /// <summary>
    /// Values are implicit and follow declaration order, from None at 0 to MoveHearth at 39, so
    /// inserting or reordering a member shifts the number of every member after it wherever a
    /// command is kept as a number.
    /// </summary>
    internal enum Command
    {
        None,
        RenameColony,
        SetQueue,
        SetReserve,
        RemoveVillager,
        Watching,
        SetBands,
        RemoveStructure,
        SetHearthValue,
        TakeParty,
        ReleaseParty,
        RecordDeath,
        ToggleFollow,
        RegisterStructure,
        AssignFlag,
        GiveItem,
        TakeItem,
        Reply,
        VillagerValue,
        MoveVillager,
        HireVillager,
        Alarm,
        Witness,
        RenameFlag,
        SetMarkerRadius,
        HistoryRequest,
        EditCategory,
        EditQueue,
        HearthPlaced,
        InviteMember,
        AnswerInvite,
        RemoveMember,
        ClaimKolony,
        Expedition,
        Overflow,
        Voyage,
        Resync,
        WorkArea,
        Feast,
        MoveHearth,
    }
}
