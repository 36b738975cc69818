/*
 * Shows a player who has no Kolony a single-section card. If an invitation is pending, the card
 * offers Join and Decline buttons; otherwise it explains how to found or join a Kolony. Static
 * members hold the one live surface and the current invitation. Invitation sets the invitation,
 * and a world reset, an answer, or Standing (once Stands reports its time has passed) clears it.
 * Register ties Rebuild to GUI availability, and Open needs a built surface before it can reset
 * and show it; while open, Opened routes Report lines into the card and watches the Colony signal,
 * and Closed undoes both.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Jalnolor.Core;
using Jalnolor.Colonies;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using Jalnolor.Net;
using Jalnolor.Gui.Rules;
using static Jalnolor.Colonies.MembershipRules;
using static Jalnolor.Colonies.KolonyRules;

namespace Jalnolor.Gui
{
    /// <summary>
    /// What a player sees before they belong to a Kolony: a card on the colony
    /// panel that explains how to found one or reports the invitation waiting.
    /// </summary>
    internal sealed class StartApp : ISurfaceApp
    {
        /// <summary>
        /// One surface for the whole app, replaced on each rebuild.
        /// </summary>
        private static Surface _surface;

        // The invitation on the card, kept until its own deadline passes or the world resets.
        private static Invite _invite;
        /// <summary>
        /// Runs once, before first use of the class, so every world reset clears the invitation.
        /// </summary>
        static StartApp() => WorldScoped.OnReset(() => _invite = null);

        /// <summary>Rebuilds the surface whenever the custom GUI becomes available, destroying any earlier one
        /// first.</summary>
        internal static void Register() => GUIManager.OnCustomGUIAvailable += Rebuild;

        private static void Rebuild()
        {
            // Destroying the old surface first keeps only one card object alive after the GUI
            // becomes available again.
            if (_surface != null) Object.Destroy(_surface.gameObject);
            _surface = Surface.Create(new StartApp());
        }

        /// <summary>Whether an invitation is still standing.</summary>
        internal static bool Invited => Standing() != null;

        /// <summary>Nothing expires the invitation when the window closes, so this decides, every time it is asked.</summary>
        private static Invite Standing()
        {
            // Compares the recorded arrival time with the current unscaled time, so a changed time
            // scale does not stretch or shrink the invitation's life.
            if (_invite != null && !Stands(_invite.At, Time.unscaledTime)) _invite = null;
            return _invite;
        }

        /// <summary>The server asked someone. This is what that someone reads, so it is stated like a fact.</summary>
        internal static void Invitation(string kolony, string name, string from)
        {
            // Overwrites any earlier invitation; At uses the same unscaled clock that Standing
            // checks against.
            _invite = new Invite { Kolony = kolony, Name = name, From = from, At = Time.unscaledTime };
            // A null or empty sender is shown as "Somebody".
            var who = string.IsNullOrEmpty(from) ? "Somebody" : from;
            var key = KeyGlyphs.Friendly(ModConfig.ColonyScreenHotkey.Value.ToString());
            Report.Say(who + " invites you to join " + name + ". Press " + key + " to answer.");
            // Marks an already built card dirty so it redraws with the new invitation.
            if (_surface != null) _surface.Ui.Dirty = true;
        }

        internal static void Open()
        {
            // Called before the GUI exists, this only reports and shows nothing.
            if (_surface == null) { Report.Say("The Kolony card is not ready yet."); return; }
            _surface.Ui.Reset();
            _surface.Open();
        }

        internal static void Close() => _surface?.Close();

        internal static bool IsOpen => _surface != null && _surface.IsOpen;

        private sealed class Invite
        {
            internal string Kolony;
            internal string Name;
            internal string From;
            internal float At;
        }

        public string Name => "JalnolorStart";
        public LayoutMode Mode => LayoutMode.Single;
        private readonly List<SectionDef> _sections = new List<SectionDef>
        {
            new SectionDef { Id = "start", Label = "Kolony", List = () => new Card() },
        };
        public IReadOnlyList<SectionDef> Sections => _sections;
        public string Gone => string.Empty;
        public double StaleSince => -1;
        public string Title(Draw d) => "Kolony";
        public void Header(Draw d, Row row) { }

        /// <summary>
        /// The card stays valid only while a local player exists and their Kolony lookup is none;
        /// joining makes it invalid.
        /// </summary>
        public bool Valid(Draw d) => Player.m_localPlayer != null && Membership.LocalKolony(Access.Me).IsNone();

        public void Opened()
        {
            Report.Listener = line =>
            {
                _surface.Ui.Messages.Say(line, Tone.Body);
                _surface.Ui.Dirty = true;
            };
            Signals.Clear();
            // The watched value is the invited flag (0 or 1) plus the mirror's At. For example, At
            // 12 with an invitation gives 13, so a change in either part changes the value.
            Signals.Watch(Signal.Colony, () => (Invited ? 1L : 0L) + (long)ColonyMirror.At);
        }

        public void Closed()
        {
            // Clearing the listener stops Report lines from being written into a closed card.
            Report.Listener = null;
            Signals.Clear();
        }

        private sealed class Card : ListView
        {
            internal override string Title => "Kolony";
            internal override void Draw(Draw d, Pane pane) { }
            internal override View DetailFor(Draw d, string key) => null;
            internal override View Overview(Draw d) => new Page();
        }

        private sealed class Page : View
        {
            internal override string Title => "You belong to no Kolony";
            internal override string Key => "StartPage";
            internal override Signal Watches => Signal.Colony;
            internal override float LiveSeconds => 5f;

            internal override void Draw(Draw d, Pane pane)
            {
                // Asked on every draw, so an invitation that has run out simply stops appearing
                // the next time the page is drawn.
                var invite = Standing();
                if (invite != null)
                {
                    pane.Section("An invitation");
                    var who = string.IsNullOrEmpty(invite.From) ? "Somebody" : invite.From;
                    pane.Paragraph(who + " invites you to join " + invite.Name + ". As a member you share its villagers, its bases and everything in them, and the hearths you place become its bases.", 3, Tone.Muted, "invite");

                    if (pane.TryRow(out var yes, "answer"))
                    {
                        yes.Spacer(W.Fill);
                        // Both buttons capture the invitation read for this draw, not whatever
                        // _invite holds when clicked.
                        yes.Button("Decline", W.Of(Size.L), () => Answer(d, invite, false), Look.Secondary, true, null, "decline");
                        yes.Button("Join " + invite.Name, W.Of(Size.XL), () => Answer(d, invite, true), Look.Primary, true, null, "accept");
                    }
                }

                pane.Section(invite != null ? "Or found your own" : "Found one");
                var budget = KolonySorter.Limit;
                // The mirror's world-wide count where it is in use, otherwise the last one known.
                var count = ColonyMirror.InUse ? ColonyMirror.KolonyCount : HearthLimit.Known();
                // AtLimit compares the known count with the limit. With a limit of 1 and a count
                // of 1, the singular "keeps one Kolony" warning is shown.
                bool closed = AtLimit(count, budget);
                pane.Paragraph(closed
                    ? (budget == 1 ? "This world keeps one Kolony, and it has been founded." : "This world keeps " + budget + " Kolonies, and they have all been founded.") + " Ask a member of one to invite you."
                    : "Place a Kolony Hearth (Hammer, Misc) where you want your first base. You found the Kolony and are its first member; every hearth you place after that is another base of it.",
                    3, closed ? Tone.Warn : Tone.Body, "found");
                // The locked-feature row appears only when founding is closed, the limit is one,
                // and the many-Kolonies gate is locked.
                if (closed && budget == 1 && FeatureGates.Locked(Locked.ManyKolonies)) LockedViews.Row(pane, "Many Kolonies in one world", Locked.ManyKolonies, "found:wip");

                if (invite == null)
                {
                    // Join instructions are shown only when no invitation is standing, since
                    // otherwise the buttons above serve.
                    pane.Section("Or join one");
                    pane.Paragraph("A member of a Kolony can invite you from its panel: Home, Members, Invite. The invitation appears here for you to accept. A player belongs to one Kolony at a time.", 3, Tone.Muted, "join");
                }
            }

            private static void Answer(Draw d, Invite invite, bool accept)
            {
                // Cleared before answering, so the card drops the invitation whatever the outcome.
                _invite = null;
                var kolony = ColonyMirror.Parse(invite.Kolony);
                // When commands must be asked, the raw Kolony string and "1" or "0" go to the
                // server; otherwise the parsed Kolony is answered directly.
                if (ColonyCommands.MustAsk)
                    ColonyCommands.Send(Command.AnswerInvite, invite.Kolony, accept ? "1" : "0");
                else MembershipActs.Answer(Access.Me, kolony, accept);
                d.Say(accept ? "Joining " + invite.Name + "..." : "Declined.", accept ? Tone.Good : Tone.Muted);
                // Redraws so the cleared invitation disappears from the page.
                d.Refresh();
            }
        }
    }
}
