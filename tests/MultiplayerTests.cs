using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Net;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Multiplayer as the game joins it: a player on another machine connects, the edition
    // handshake runs, their client's edits reach the server through the command RPC and the
    // summary carries the Kolony back to them. Works at its own x and takes down what it made.
    public class MultiplayerTests
    {
        private static void Until(System.Func<bool> done)
        {
            for (int frame = 0; frame < 600 && !done(); frame++) PlayerLoop.Frame();
            Assert.True(done());
        }

        [Fact]
        public void AVisitorJoinsByInviteThroughTheCommandRpcTheSummaryMirrorsItAndAForgedSenderOrOtherEditionIsRefused()
        {
            Game.Ensure();
            const float x = 51000f;
            var was = Game.Player.transform.position;
            Visitor guest = null, forger = null, other = null;
            var printed = new StringWriter();
            var console = System.Console.Out;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);
                Assert.True(Kolony.Sorted(hearth));
                var kolony = new ColonyState(hearth);
                string id = hearth.m_uid.ToString();

                System.Console.SetOut(printed);
                guest = new Visitor(51001, 51011, "Asa", "free", new Vector3(51000f, 0f, 4f));
                Assert.Equal("free", guest.Edition);

                // Answering before anyone asked: the server says so.
                guest.Ask(Command.AnswerInvite, id, "1");
                Assert.Equal("That invitation has lapsed. Ask them to invite you again.", guest.Told.Last());
                Assert.False(Membership.IsMember(kolony, 51011));

                // The host invites them on the panel's Members tab; their client hears it and accepts.
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha1);
                Click("Members (1)");
                Click("+ Invite");
                Click("Asa");
                Assert.Contains(new List<string> { "invite:" + id, "1", kolony.Name, "Player" }, guest.Answers);
                guest.Ask(Command.AnswerInvite, id, "1");
                Assert.True(Membership.IsMember(kolony, 51011));
                Assert.Equal("Asa joined " + kolony.Name + ".", guest.Told.Last());

                // The next summary brings their Kolony to their client.
                int heard = guest.Summaries.Count;
                Until(() => guest.Summaries.Count > heard);
                Client.Mirror(guest.Summaries.Last());
                Assert.Equal(kolony.Name, ColonyMirror.Colony(id).Name);
                Assert.Contains(ColonyMirror.World, k => k.Id == hearth.m_uid && k.Has(51011));

                // Another player's client names the guest as the sender to put them out: dropped.
                forger = new Visitor(51002, 51012, "Bo", "free", new Vector3(51000f, 0f, 4f));
                forger.Ask(guest.Uid, Command.RemoveMember, id, "51011");
                Assert.True(Membership.IsMember(kolony, 51011));
                Assert.Empty(forger.Told);
                Assert.Contains("[net] a message from Bo (51002) claimed to be from 51001; dropped", printed.ToString());

                // A client of the other edition is answered, told off in the log and let go.
                other = new Visitor(51003, 51013, "Cy", "patreon", new Vector3(51000f, 0f, 4f));
                Assert.Equal("free", other.Edition);
                Assert.Contains("[edition] a player running the Patreon edition was turned away - this server runs the Free edition.", printed.ToString());
                PlayerLoop.Seconds(3.5f);
                Assert.False(other.Connected);
                Assert.True(guest.Connected);
            }
            finally
            {
                System.Console.SetOut(console);
                ColonyMirror.Clear();
                if (KolonyApp.IsOpen) KolonyApp.Close();
                guest?.Dispose();
                forger?.Dispose();
                other?.Dispose();
                Game.Clear(x, 0f, 50f, was);
            }
        }

        [Fact]
        public void AVisitingAdminClaimsAKolonyWhoseLastMemberLeftAndTheConsoleSendsTheHearthStoodAt()
        {
            Game.Ensure();
            const float x = 52000f;
            var was = Game.Player.transform.position;
            Visitor guest = null, admin = null;
            var printed = new StringWriter();
            var console = System.Console.Out;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);
                var kolony = new ColonyState(hearth);
                string id = hearth.m_uid.ToString();

                // Its only member leaves it on the panel's Members tab.
                Press(ModConfig.ColonyScreenHotkey.Value);
                Press(KeyCode.Alpha1);
                Click("Members (1)");
                Click("Player");
                Click("Leave the Kolony");
                Click("Leave");
                Assert.False(Membership.IsMember(kolony, Game.Player.GetPlayerID()));

                // At the hearth the console's claim reaches the server, which asks for an admin; the
                // host is no visiting peer. Far from any hearth it says so.
                System.Console.SetOut(printed);
                global::Console.instance.TryRunCommand("jalnolor_claim");
                PlayerLoop.Frame();
                Assert.Contains("Only an admin of this server can claim a Kolony.", printed.ToString());
                GameHost.Goto(Game.Player, x + 500f, 0f);
                global::Console.instance.TryRunCommand("jalnolor_claim");
                Assert.Contains("No Kolony here - stand at its hearth or look at it.", printed.ToString());
                GameHost.Goto(Game.Player, x, 0f);

                guest = new Visitor(52001, 52011, "Asa", "free", new Vector3(x, 0f, 4f));
                guest.Ask(Command.ClaimKolony, id);
                Assert.Equal("Only an admin of this server can claim a Kolony.", guest.Told.Last());
                Assert.False(Membership.IsMember(kolony, 52011));

                ZNet.instance.m_adminList.Add("Bo");
                admin = new Visitor(52002, 52012, "Bo", "free", new Vector3(x, 0f, 4f));
                admin.Ask(Command.ClaimKolony, id);
                Assert.True(Membership.IsMember(kolony, 52012));
                Assert.Equal("You are a member of " + kolony.Name + " now.", admin.Told.Last());
            }
            finally
            {
                System.Console.SetOut(console);
                ZNet.instance.m_adminList.Remove("Bo");
                guest?.Dispose();
                admin?.Dispose();
                Game.Clear(x, 0f, 50f, was, close: true);
            }
        }

        [Fact]
        public void JoiningAServerOfTheOtherEditionIsRefusedAndTheMenuSaysWhyOnce()
        {
            Game.Ensure();
            var status = ZNet.m_connectionStatus;
            GameObject menu = null;
            // This game joins a server of the other edition: its client says first, the server answers.
            LocalSocket.Pair("client", "server", out var mine, out var theirs);
            var server = new ZNetPeer(mine, 51004, "Server");
            var far = new ZRpc(theirs);
            var heard = new List<string>();
            far.Register<string>("jalnolor.edition.v1", (rpc, said) =>
            {
                heard.Add(said);
                far.Invoke("jalnolor.edition.v1", "patreon");
            });
            try
            {
                ZNet.SetServer(false);
                ZNet.instance.OnNewConnection(server);
                Assert.Equal(new[] { "free" }, heard);
                Assert.DoesNotContain(server, ZNet.instance.GetPeers());
                Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_connectionStatus);

                // Back at the main menu the failure is told in the edition's words, once.
                menu = new GameObject("MultiplayerTests_Menu");
                var startup = menu.AddComponent<FejdStartup>();
                startup.m_connectionFailedError = menu.AddComponent<UnityEngine.UI.Text>();
                startup.ShowConnectError();
                Assert.Equal("This server runs the Jalnolor Patreon edition; you have the Free edition. Install the same edition to join.",
                    startup.m_connectionFailedError.text);
                startup.ShowConnectError(ZNet.ConnectionStatus.ErrorDisconnected);
                Assert.Equal("ErrorDisconnected", startup.m_connectionFailedError.text);
            }
            finally
            {
                ZNet.SetServer(true);
                ZNet.instance.Disconnect(server);
                ZNet.m_connectionStatus = status;
                if (menu != null) Object.Destroy(menu);
            }
        }
    }
}
