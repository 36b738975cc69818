using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Gui.Rules;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    // The Bases and Members sections, and the two views.
    //
    // A base's structures and items open in the Kolony's own sections with that base as the subject,
    // so the chest editor and the station browser are written once.
    internal static class KolonyViews
    {
        internal const string BaseKey = "base:";
        internal const string MemberKey = "member:";

        private static Settlement Subject => KolonyApp.Subject;

        // ---- bases ----------------------------------------------------------------------------------

        // The Kolony's bases, nearest first. Includes a base whose hearth is too far off to mirror, read
        // from the server's account, so the panel still lists all of them.
        private static int _basesFrame = -1;
        private static ZDOID _basesFor = ZDOID.None;
        private static List<Settlement> _basesCache;

        // Built at most once a frame. The list also sorts itself by how near every base is, which walked
        // the registry once for each comparison - fifty bases for one base's drawing.
        internal static List<Settlement> Bases()
        {
            Settlement home = Subject;
            ZDOID kolony = home.IsValid ? home.State.KolonyId : ZDOID.None;
            // The cache is reused only within one frame and only for the same Kolony, so switching
            // the panel's subject mid-frame still rebuilds the list. Callers share this one list
            // and must not change it.
            if (_basesCache != null && _basesFrame == Time.frameCount && _basesFor == kolony) return _basesCache;

            List<Settlement> bases = new List<Settlement>();
            // The cache is taken before the early return, so an invalid subject caches the empty
            // list for the rest of the frame too.
            _basesCache = bases;
            _basesFrame = Time.frameCount;
            _basesFor = kolony;

            if (!home.IsValid) return bases;
            foreach (Colony c in Colony.Live())
                if (c.State.KolonyId == kolony) bases.Add(c);

            // Bases the mirror reports, unless one already in the list stands at the same spot.
            foreach (ColonyGlimpse base_ in ColonyMirror.Colonies)
            {
                // A mirrored base within 8 m of one already listed counts as the same base. Live
                // colonies are added first, so the live copy wins over the mirror's account of it.
                if (base_.KolonyUid != kolony
                    || bases.Exists(b => Utils.DistanceXZ(b.Where, base_.Where) <= 8f))
                    continue;
                bases.Add(new Settlement(base_.State, base_.Uid, base_.Where));
            }

            // Without the mirror, the Kolony's records hold every base, loaded or not.
            if (!ColonyMirror.InUse)
            {
                // Records are matched by id, not by position, because a record is the same base by
                // identity. This pass runs only without the mirror, so the two fallbacks never
                // both add the same base.
                List<ZDO> known = new List<ZDO>();
                Jalnolor.Colonies.Kolony.Bases(kolony, known);
                foreach (ZDO record in known)
                {
                    if (bases.Exists(b => b.Id == record.m_uid)) continue;
                    bases.Add(new Settlement(new ColonyState(record), record.m_uid, record.GetPosition()));
                }
            }

            // Distance is measured from the player, or from the subject's hearth when there is no
            // local player, so the order still holds on a screen without a character.
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : home.Where;
            // Each comparison measures two distances directly from stored positions. With fifty
            // bases, a sort runs a few hundred comparisons, and none of them touches the registry.
            bases.Sort((a, b) => Utils.DistanceXZ(a.Where, from).CompareTo(Utils.DistanceXZ(b.Where, from)));
            return bases;
        }

        // Villagers whose home is this base: the server's count, or the villagers the session does hold.
        internal static int LivingAt(Settlement home)
        {
            if (!home.IsValid) return 0;
            // The server's count comes first when the mirror is in use. A negative Living means
            // the server sent no count, and then the listed people are counted.
            ColonyGlimpse gone = ColonyMirror.InUse ? ColonyMirror.Colony(home.Id) : null;
            if (gone != null) return gone.Living >= 0 ? gone.Living : gone.People.Count;
            int count = 0;
            foreach (ZDOID id in home.State.GetMembers(ColonyMemberKind.Villager))
            {
                ZDO zdo = Records.Zdo(id);
                // A villager is counted only if it is loaded here and its own record still points
                // at this base. This drops members whose record has moved on but are still listed
                // on the base.
                if (zdo != null && ColonyMembership.GetColony(zdo) == home.Id) count++;
            }
            return count;
        }

        // How far off a base is, and which way.
        private static string Away(Settlement home)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return string.Empty;
            float dist = Utils.DistanceXZ(me.transform.position, home.Where);
            // The hearth check decides "you are here", not the distance alone, so standing inside
            // a large base reads as here even when the distance is sizeable.
            if (home.AtHearth(me.transform.position)) return "you are here";
            return RemoteRules.Far(dist) + " " + Compass.Bearing(me.transform.position, home.Where);
        }

        internal static void DrawBases(Draw d, Pane pane)
        {
            List<Settlement> bases = Bases();
            foreach (Settlement home in bases)
            {
                string key = BaseKey + home.Id;
                // The row is a selection control, so its whole height is the target.
                if (!pane.TryListRow(key, d.State.Selected == key, out Row row,
                    () => d.Select(key))) continue;

                // The same 8 m rule used to merge bases decides which row is the base the panel
                // shows.
                bool here = Utils.DistanceXZ(home.Where, Subject.Where) <= 8f;
                int living = LivingAt(home);
                row.Label(home.State.BaseLabel, W.Fill, here ? Tone.Accent : Tone.Body,
                    here ? "The base the panel is showing" : null);
                row.Label(living == 1 ? "1 villager" : living + " villagers", W.Of(Size.M), Tone.Muted);
                row.Label(Away(home), W.Of(Size.XL), Tone.Muted, null, TextAnchor.MiddleRight);
            }

            // The hint shows while there is at most one base, including when the subject is
            // invalid and the list is empty.
            if (bases.Count <= 1 && pane.TryRow(out Row hint, "hint", 2))
                hint.Paragraph("Place another Kolony Hearth anywhere to open a second base. "
                    + "Its chests and stations are its own; the villagers, jobs and parties are shared.", Tone.Muted);

            pane.CountLabel = bases.Count == 1 ? "1 base" : bases.Count + " bases";
        }

        // The Members header: what members share, and the way to invite another player.
        internal static void PinnedMembers(Draw d, Pane pane)
        {
            if (!pane.Pinned(out Row row, "members")) return;
            row.Label("Members share everything the Kolony has.", W.Fill, Tone.Muted);
            row.Button("+ Invite", W.Of(Size.L), delegate { d.Open(InvitePicker(d)); }, Look.Primary, true,
                "Ask a player who is in the world to join. They accept or decline on their own screen.",
                "invite");
        }

        // ---- members --------------------------------------------------------------------------------

        internal static void DrawMembers(Draw d, Pane pass)
        {
            List<KolonyMember> members = Membership.Of(Subject.State, out bool readable);
            // An unreadable list is reported instead of being shown as an empty Kolony, which
            // would read as "nobody belongs".
            if (!readable) { pass.Empty("The members list could not be read."); return; }
            long me = Access.Me;

            foreach (KolonyMember member in members)
            {
                // The key joins the prefix and the player number, for example "member:12345".
                // MemberCard finds its member by rebuilding the same string.
                string key = MemberKey + member.Player;
                if (!pass.TryListRow(key, d.State.Selected == key, out Row row, () => d.Select(key))) continue;
                row.Label(NameOf(member), W.Fill, Tone.Body);
                if (member.Player == me) row.Badge("you", Tone.Accent);
            }

            if (members.Count == 0) pass.Empty("Nobody belongs to this Kolony.");
            pass.CountLabel = members.Count == 1 ? "1 member" : members.Count + " members";
        }

        // A member whose name was never recorded has no name to show. The placeholder is a sentence,
        // because a list that reads "<unknown>" reads as a broken one.
        private static string NameOf(KolonyMember member)
            => string.IsNullOrEmpty(member.Name) ? "A player not seen since they joined" : member.Name;

        // ---- pickers --------------------------------------------------------------------------------

        // A searchable list of the players in the world; the first one picked is invited.
        private static PickerView InvitePicker(Draw d)
        {
            return new PickerView("Invite to " + Subject.State.Name, "invite",
                Players,
                id => Players(null).Find(o => o.Id == id) ?? new Option(id, "A player"),
                null, false,
                chosen =>
                {
                    // Only the first choice is used. An empty choice does nothing.
                    if (chosen.Count == 0) return;
                    Option who = Players(null).Find(o => o.Id == chosen[0]);
                    Invite(d, chosen[0], who != null ? who.Label : "them");
                },
                null, false,
                "In the world", "Nobody else is in the world to be asked.");
        }

        // Everyone in the world but you, matched against the search.
        internal static List<Option> Players(string query)
        {
            List<Option> all = new List<Option>();
            ZDOID mine = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            // The local character id is read before the ZNet check, but it is only used once the
            // player list exists.
            if (ZNet.instance == null) return all;

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Entries with no character yet, and the local player's own entry, are left out,
                // so you cannot invite yourself.
                if (info.m_characterID.IsNone() || info.m_characterID == mine) continue;
                if (!Picks.Match(query, info.m_name)) continue;
                // The option id is the character id as text. Invite parses it back through
                // ColonyMirror.Parse.
                all.Add(new Option(info.m_characterID.ToString(), info.m_name));
            }
            return all;
        }

        // Goes through the client's asker while lists are held in a server's registry: the member is
        // appointed on the machine that holds the list.
        private static void Invite(Draw d, string character, string name)
        {
            Settlement home = Subject;
            // When a server holds the lists, nothing is changed locally. The message reports only
            // that the request was sent, not that the invite was accepted.
            if (ColonyCommands.MustAsk)
            {
                d.Say(ColonyCommands.Send(Command.InviteMember, home.Id.ToString(), character)
                    ? "Asking " + name + "..." : "Could not reach the server.", Tone.Muted);
                return;
            }
            MembershipActs.Invite(home.State, Access.Me, ColonyMirror.Parse(character));
        }

        // ---- views ----------------------------------------------------------------------------------

        // One base: what it is called, where it is, how many live there, what it holds, and the ways to
        // open that from afar.
        internal sealed class BaseCard : View
        {
            private const string NotLoaded = "Nothing is built there on this machine just now - go nearer to open it.";

            private readonly string _key;
            internal BaseCard(string key) => _key = key;

            internal override string Title => "Base";
            internal override string Key => "Base:" + _key;
            internal override Signal Watches => Signal.Colony | Signal.Structures | Signal.Stock | Signal.Villagers
                | Signal.Registry;

            /// <summary>
            /// A card looks its base up again on every call, so a base that vanishes from Bases()
            /// makes the card invalid instead of stale.
            /// </summary>
            private Settlement Home() => Bases().Find(b => BaseKey + b.Id == _key);
            internal override bool Valid(Draw d) => Home().IsValid;

            internal override void Draw(Draw d, Pane pass)
            {
                Settlement home = Home();
                if (!home.IsValid) { pass.Empty("That base is gone."); return; }

                ColonyState state = home.State;
                bool here = Utils.DistanceXZ(home.Where, KolonyViews.Subject.Where) <= 8f;
                // It can be opened from afar only while its hearth is loaded on this machine.
                bool loaded = here || KolonyPick.At(home.Where).IsValid;

                if (pass.TryRow(out Row name))
                {
                    name.Caption("Name", "What this base is called in lists and on the map, beside the Kolony's name.");
                    name.TextField(state.BaseLabel, typed =>
                    {
                        // RenameBase returning false is read as a blank name. The shown name is
                        // the trimmed text, matching what was typed.
                        if (ColonyOperations.RenameBase(home, typed))
                            d.Say("This base is " + typed.Trim() + " now.", Tone.Good);
                        else
                            d.Say("A base needs a name.", Tone.Warn);
                    }, W.Fill, "A name for this base", true, null, "name");
                }

                if (pass.TryRow(out Row where))
                {
                    where.Caption("Where");
                    where.Label(KolonyViews.Away(home), W.Fill, Tone.Body);
                }

                int living = KolonyViews.LivingAt(home);
                if (pass.TryRow(out Row people))
                {
                    people.Caption("Lives here", "Villagers whose home base this is: they sleep, store and draw from here.");
                    people.Label(living == 1 ? "1 villager" : living + " villagers", W.Fill, Tone.Body);
                }

                // Open without walking to it. The panel follows wherever you stand, so this is how a base
                // across the map is managed at all.
                if (pass.TryRow(out Row open))
                {
                    open.Caption("Structures", null);
                    open.Label(state.GetStructures().Count + " registered", W.Fill, Tone.Body);
                    open.Button("Open ›", W.Of(Size.M),
                        loaded ? delegate { Go(d, home, "structures"); } : (System.Action)null, Look.Secondary, true,
                        loaded ? null : NotLoaded, "structures");
                }

                if (pass.TryRow(out Row stock))
                {
                    stock.Caption("Stock list", "Each base has its own limits and keep-backs.");
                    stock.Label(state.GetStock().Count + " lines", W.Fill, Tone.Body);
                    stock.Button("Open ›", W.Of(Size.M),
                        loaded ? delegate { Go(d, home, "items"); } : (System.Action)null, Look.Secondary, true,
                        loaded ? null : NotLoaded, "stock");
                }

                if (pass.TryRow(out Row sight))
                {
                    sight.Caption("Reach", "The circle work happens in. Structures must stand inside it to be registered and used.");
                    sight.Label(string.Format("{0:F0} m around its hearth, and its flags", home.Radius), W.Fill, Tone.Body);
                }

                if (pass.TryRow(out Row switched))
                {
                    // No action while the panel is already on this base - building it for a place you
                    // are already at is work the next build throws away.
                    switched.Spacer(W.Fill);
                    switched.Button(here ? "The panel is on this base" : "Switch the panel to this base", W.Of(Size.XL),
                        !here && loaded ? delegate { KolonyApp.SwitchTo(home.Where); } : (System.Action)null,
                        Look.Primary, true, loaded ? null : NotLoaded, "switch");
                }

                pass.Paragraph("To close a base, take down its hearth: its structures are let go and its "
                    + "villagers move to the nearest base left.", 2, Tone.Muted, "close");
            }

            private static void Go(Draw d, Settlement home, string section)
            {
                // Go switches the subject before jumping, because the target section draws
                // whatever the panel's subject is at that moment.
                KolonyApp.SwitchTo(home.Where);
                d.Jump(section);
            }
        }

        // A member: who, what they may do - which is everything, and worth saying plainly - and the way
        // to put them out.
        internal sealed class MemberCard : View
        {
            private readonly string _key;
            internal MemberCard(string key) => _key = key;

            internal override string Title => "Member";
            internal override string Key => "Member:" + _key;
            internal override Signal Watches => Signal.Colony;

            private KolonyMember Who()
            {
                // This overload has no readable flag. If the list cannot be read, the member is
                // simply not found and the card falls back to the empty message.
                return Membership.Of(KolonyViews.Subject.State).Find(m => MemberKey + m.Player == _key);
            }

            internal override bool Valid(Draw d) => Who() != null;

            internal override void Draw(Draw d, Pane pass)
            {
                KolonyMember member = Who();
                if (member == null) { pass.Empty("They are no longer a member."); return; }

                // Removing yourself is the Leave action, with its own label, risk class and
                // confirmation text.
                bool self = member.Player == Access.Me;
                string name = KolonyViews.NameOf(member);
                string kolony = KolonyViews.Subject.State.Name;

                if (pass.TryRow(out Row who))
                {
                    who.Caption("Player");
                    who.Label(name, W.Fill, Tone.Body);
                    if (self) who.Badge("you", Tone.Accent);
                }
                pass.Paragraph(self
                    ? "You can manage every base, villager, job and party of this Kolony, and so can every other member."
                    : name + " can manage every base, villager, job and party of this Kolony, as you can.",
                    2, Tone.Body, "rights");

                if (pass.TryRow(out Row remove))
                {
                    remove.Spacer(W.Fill);
                    remove.Danger(self ? "Leave the Kolony" : "Remove", W.Of(self ? Size.XL : Size.L), new Edit
                    {
                        Label = self ? "Leave " + kolony : "Remove " + name,
                        Confirm = SafetyRules.For(self ? Risky.LeaveKolony : Risky.RemoveMember) == Guard.Dialog
                            ? Confirm.Dialog : Confirm.TwoPress,
                        ConfirmTitle = self ? "Leave " + kolony + "?" : "Remove " + name + " from " + kolony + "?",
                        ConfirmText = self
                            ? "You lose its villagers, bases and everything in them. Its villagers following you go home. "
                              + "A member can invite you back; if you are the last, only an admin can."
                            : "They lose the Kolony's villagers, bases and everything in them, and its villagers "
                              + "following them go home. They can be invited back.",
                        ConfirmLabel = self ? "Leave" : "Remove",
                        Run = () => Remove(member.Player, self),
                        // Once they are gone this card has nothing left to show.
                        After = delegate { d.Back(); }
                    }, true, null, "remove");
                }
            }

            private static Result Remove(long player, bool self)
            {
                Settlement home = KolonyViews.Subject;
                if (ColonyCommands.MustAsk)
                {
                    // The player number is formatted with the invariant culture so the server
                    // parses the same digits whatever the client's locale.
                    return ColonyCommands.Send(Command.RemoveMember, home.Id.ToString(),
                            player.ToString(System.Globalization.CultureInfo.InvariantCulture))
                        ? Result.Asked(self ? "Leaving..." : "Asking the server to remove them...")
                        : Result.Refused("Could not reach the server.");
                }
                // The local path acts as the current player, so any permission check happens
                // inside MembershipActs and its outcome is not read here.
                MembershipActs.Remove(home.State, Access.Me, player);
                return Result.Done(self ? "You left." : "Removed.");
            }
        }
    }
}
