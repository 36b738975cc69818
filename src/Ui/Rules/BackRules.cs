/*
 * Maps the window's current situation to one back-press step, testing conditions in a fixed order
 * so the first that holds wins and an open modal is always handled first.
 */
namespace Jalnolor.Ui.Rules;

/// <summary>What a back press does, in order.</summary>
internal static class BackRules
{
    internal static BackStep Next(bool modal, bool typing, bool canPop, bool focusInDetail, bool listFocusable, bool atHome)
    {
        if (modal) return BackStep.CloseModal;
        if (typing) return BackStep.BlurField;
        if (canPop) return BackStep.PopDetail;
        if (focusInDetail && listFocusable) return BackStep.FocusList;
        if (!atHome) return BackStep.GoHome;
        return BackStep.Close;
    }

    /// <summary>
    /// Depth 1 with a row selected cannot pop, while depth 2 or more always can.
    /// </summary>
    internal static bool CanPop(int detailDepth, bool rowSelected)
        => detailDepth > 1 || (detailDepth == 1 && !rowSelected);
}
