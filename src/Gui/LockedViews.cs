using Jalnolor.Gui.Rules;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>Every "work in progress" screen in the game, and the small tag that marks one - so a paid feature reads the same everywhere, with the same note on what it is.</summary>
    internal static class LockedViews
    {
        /// <summary>The tag itself: a button on a row that opens the note. Returns the row so a screen can keep building it.</summary>
        internal static Row Tag(Row row, Locked feature) => row.Chip("WIP", Tone.Accent, null, "Work in progress - being tested on Patreon", "wip:" + feature.ToString());

        /// <summary>A settings-style row: the name, then the tag, then the button to the note.</summary>
        internal static void Row(Pane pane, string label, Locked feature, string key = null)
        {
            // The key falls back to one built from the feature, so two rows for the same feature
            // on one pane need distinct keys.
            if (!pane.TryRow(out Row row, key ?? "locked:" + feature.ToString())) return;
            row.Label(label, W.Fill, Tone.Muted, "Work in progress - being tested on Patreon");
            Tag(row, feature);
            row.Button("What is this?", W.Of(Size.L), () => Info(pane.D, feature), Look.Flat, true, null, "wipinfo:" + feature.ToString());
        }

        /// <summary>The banner at the top of a whole locked screen, with its own button to the note.</summary>
        internal static void Banner(Pane pane, Locked feature) => pane.Warning("Work in progress - being tested on Patreon", Tone.Accent, "What is this?", () => Info(pane.D, feature), "wipbanner:" + feature.ToString());

        /// <summary>What the tag means, and the link to copy: the info modal every WIP screen opens from its own button.</summary>
        internal static void Info(Draw d, Locked feature)
        {
            // Replaces whatever modal is open; Dirty then asks the UI to redraw so it shows.
            d.Ui.Modal = new ModalSpec
            {
                Title = Locks.Title(feature) + " - WIP", Text = Locks.Info(feature, "https://patreon.example/ColonyModder"),
                ConfirmLabel = "Copy link", CancelLabel = "Close", Look = Look.Primary,
                Yes = () => Copy(d),
            };
            d.Ui.Dirty = true;
        }

        /// <summary>Copies the supporter link for the player to paste anywhere, and says so with a toast.</summary>
        internal static void Copy(Draw d)
        {
            // The same link is written out in the note, the chat line and the screen, so all four
            // must change together.
            GUIUtility.systemCopyBuffer = "https://patreon.example/ColonyModder";
            d.Toast("Link copied: https://patreon.example/ColonyModder", Tone.Good);
        }

        /// <summary>Chat voice when a WIP feature turns away a player who tried to use it.</summary>
        internal static void Say(Locked feature) => global::Jalnolor.Core.Report.Say(Locks.Title(feature) + " is work in progress - Patreon supporters are testing it now (https://patreon.example/ColonyModder).");

        /// <summary>Where the tag is clicked rather than sent somewhere: the note itself.</summary>
        internal sealed class Screen : ListView
        {
            private readonly string _title;
            private readonly Locked _feature;
            internal Screen(string title, Locked feature) { _title = title; _feature = feature; }
            /// <summary>
            /// The title is given by the caller, not taken from Locks, so the list entry can read
            /// differently from the note.
            /// </summary>
            internal override string Title => _title;
            internal override string Key => "Locked:" + _feature.ToString();
            /// <summary>
            /// Redrawn when settings change, so a feature that leaves testing stops showing this
            /// screen without a restart.
            /// </summary>
            internal override Signal Watches => Signal.Settings;
            internal override void Draw(Draw d, Pane pane)
            {
                Banner(pane, _feature);
                pane.Paragraph(Locks.Blurb(_feature), 3, Tone.Body, "wipblurb");
                if (pane.TryRow(out Row row, "wiplink"))
                {
                    row.Label("https://patreon.example/ColonyModder", W.Fill, Tone.Muted);
                    row.Button("Copy link", W.Of(Size.M), () => Copy(d), Look.Primary, true, null, "wipcopy");
                }
            }
            /// <summary>
            /// Nothing on this screen opens a detail view.
            /// </summary>
            internal override View DetailFor(Draw d, string key) => null;
        }
    }
}
