namespace Jalnolor.Ui.Rules
{
    /// <summary>
    /// None is 0, so an unset Axis is none.
    /// </summary>
    internal enum Axis { None, Horizontal }

    /// <summary>Back does the next step left when more than one is up, in this
    /// order: close the open modal, blur the focused field, pop the detail,
    /// return the focus to the list, home, close the window.</summary>
    internal enum BackStep { CloseModal, BlurField, PopDetail, FocusList, GoHome, Close }

    internal enum ChoiceShape { Segmented, Dropdown, Picker }

    /// <summary>
    /// Split is 0 and so is the default layout.
    /// </summary>
    internal enum LayoutMode { Split, Wide, Single }

    /// <summary>
    /// None is 0, so an unset NavAct does nothing.
    /// </summary>
    internal enum NavAct { None, Move, Activate, Adjust, TurnPage, Section, Back, ToList, ToDetail }

    /// <summary>
    /// None is 0, so an unset NavKey is no key.
    /// </summary>
    internal enum NavKey
    {
        None,
        Up,
        Down,
        Left,
        Right,
        Next,
        Prev,
        Accept,
        Back,
        PageUp,
        PageDown,
        First,
        Last,
        NextSection,
        PrevSection,
    }

    /// <summary>
    /// Tabs is 0, so an unset PaneId refers to the tabs.
    /// </summary>
    internal enum PaneId { Tabs, List, Detail, Footer, Modal, Header, ListPager, DetailPager }

    /// <summary>
    /// XS is 0. Sizes number upward in listed order.
    /// </summary>
    internal enum Size { XS, S, M, L, XL }
}
