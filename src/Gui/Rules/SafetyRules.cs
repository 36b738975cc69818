/*
 * Picks the confirmation a risky action needs (dialog, two presses, or undo only) and says whether
 * it can be undone afterwards. The two answers are set on their own.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class SafetyRules
    {
        /// <summary>
        /// membersOut only matters for Disband. Any action not listed gets UndoOnly.
        /// </summary>
        internal static Guard For(Risky action, bool membersOut = false)
        {
            switch (action)
            {
                case Risky.DismissVillager:
                case Risky.Unregister:
                case Risky.TakeDownFlag:
                case Risky.BreakNewGround:
                case Risky.DeleteCategory:
                case Risky.LeaveKolony:
                case Risky.RemoveMember:
                // Copying a stock list asks through a dialog, yet Undoable still reports it as
                // undoable.
                case Risky.CopyStockList:
                    return Guard.Dialog;
                case Risky.Disband:
                    // Disbanding while members are away gets the stronger dialog. Otherwise two
                    // presses are enough.
                    return membersOut ? Guard.Dialog : Guard.TwoPress;
                case Risky.DeleteJob:
                case Risky.ClearLimit:
                case Risky.StopGrowing:
                case Risky.ClearAll:
                case Risky.ReplaceWorkLists:
                case Risky.EndRoute:
                    return Guard.TwoPress;
                default:
                    return Guard.UndoOnly;
            }
        }

        /// <summary>
        /// Six actions are final. EndRoute is one of them even though it only asks for two presses,
        /// not a dialog.
        /// </summary>
        internal static bool Undoable(Risky action)
        {
            switch (action)
            {
                case Risky.DismissVillager:
                case Risky.BreakNewGround:
                case Risky.TakeDownFlag:
                case Risky.LeaveKolony:
                case Risky.RemoveMember:
                case Risky.EndRoute:
                    return false;
                default:
                    return true;
            }
        }
    }
}
