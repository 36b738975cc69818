/*
 * Declares the shared UI vocabulary: enums for looks, node kinds, outcomes, pending states, tones
 * and change signals, and the contract a surface app fulfils with its name, layout, sections,
 * drawing hooks and open and close calls.
 */
using System;
using System.Collections.Generic;

namespace Jalnolor.Ui
{
    /// <summary>
    /// TwoPress and Dialog hold 1 and 2 in both Confirm and Guard, but 0 is None here and UndoOnly
    /// in Guard, and converting between the two types needs an explicit cast.
    /// </summary>
    internal enum Confirm { None, TwoPress, Dialog }

    internal interface ISurfaceApp
    {
        string Name { get; }
        global::Jalnolor.Ui.Rules.LayoutMode Mode { get; }
        IReadOnlyList<SectionDef> Sections { get; }
        string Title(Draw d);
        void Header(Draw d, Row row);
        bool Valid(Draw d);
        string Gone { get; }
        double StaleSince { get; }
        void Opened();
        void Closed();
    }

    internal enum Look { Secondary, Primary, Danger, Flat }

    internal enum NodeKind { Label, Button, Check, Field, Dropdown, Slider, Plate, Icon, Bar, Ring }

    internal enum Outcome { Done, Asked, Unchanged, Refused, Failed }

    internal enum PendingState { Waiting, Landed, Refused, TimedOut }

    /// <summary>
    /// Each signal is one bit, so signals combine with |; for example Jobs | Stock is 18.
    /// </summary>
    [Flags]
    internal enum Signal
    {
        None = 0,
        Colony = 1,
        Jobs = 2,
        Structures = 4,
        Parties = 8,
        Stock = 16,
        Villagers = 32,
        Inventory = 64,
        Registry = 128,
        Stale = 256,
        Settings = 512,
        /// <summary>
        /// -1 sets every bit, so All also covers bits that no member names, and All &amp; X is
        /// nonzero for any nonzero X.
        /// </summary>
        All = -1,
    }

    internal enum Tone { Body, Muted, Accent, Good, Warn, Danger }
}
