using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        // A player on another machine: their end of the connection, their character, and what
        // the server sends them. Joining runs the handshake: their client says its edition first.
        private sealed class Visitor : System.IDisposable
        {
            private readonly ZNetPeer _peer;
            private readonly ZRpc _end;
            private readonly ZDO _body;
            private int _sent;
            internal readonly List<string> Told = new List<string>();
            internal readonly List<List<string>> Answers = new List<List<string>>();
            internal readonly List<ZPackage> Summaries = new List<ZPackage>();
            internal string Edition;

            internal Visitor(long uid, long player, string name, string edition)
            {
                LocalSocket.Pair("server", name, out var serverEnd, out var clientEnd);
                _peer = new ZNetPeer(serverEnd, uid, name);
                _end = new ZRpc(clientEnd);
                _end.Register<ZPackage>("RoutedRPC", (rpc, pkg) => Heard(pkg));
                _end.Register<string>("jalnolor.edition.v1", (rpc, said) => Edition = said);
                _body = ZDOMan.instance.CreateNewZDO(new Vector3(51000f, 0f, 4f), "MultiplayerTests_Body".GetStableHashCode());
                _body.Set(ZDOVars.s_playerID, player);
                _peer.m_characterID = _body.m_uid;
                _peer.m_refPos = new Vector3(51000f, 0f, 4f);
                ZNet.instance.OnNewConnection(_peer);
                _end.Invoke("jalnolor.edition.v1", edition);
            }

            internal long Uid => _peer.m_uid;
            internal ZDOID Character => _body.m_uid;
            internal bool Connected => ZNet.instance.GetPeers().Contains(_peer);

            private void Heard(ZPackage pkg)
            {
                var data = new ZRoutedRpc.RoutedRPCData();
                data.Deserialize(pkg);
                if (data.m_methodHash == "ShowMessage".GetStableHashCode())
                {
                    data.m_parameters.ReadInt();
                    Told.Add(data.m_parameters.ReadString());
                }
                else if (data.m_methodHash == "jalnolor.colonies.v1".GetStableHashCode())
                    Summaries.Add(data.m_parameters.ReadPackage());
                else if (data.m_methodHash == "jalnolor.command.v1".GetStableHashCode())
                {
                    var answer = data.m_parameters.ReadPackage();
                    answer.ReadInt();
                    answer.ReadInt();
                    int count = answer.ReadInt();
                    Answers.Add(Enumerable.Range(0, count).Select(_ => answer.ReadString()).ToList());
                }
            }

            // A command as the client's ColonyCommands.Send puts it on the wire, to the server,
            // under the sender the client names (its own, unless it lies).
            internal void Ask(long claimed, Command what, params string[] args)
            {
                var command = new ZPackage();
                command.Write(ColonyCommands.Format);
                command.Write((int)what);
                command.Write(args.Length);
                foreach (var a in args) command.Write(a);
                var data = new ZRoutedRpc.RoutedRPCData
                {
                    m_msgID = _peer.m_uid * 100 + ++_sent,
                    m_senderPeerID = claimed,
                    m_targetPeerID = ZRoutedRpc.instance.GetServerPeerID(),
                    m_methodHash = "jalnolor.command.v1".GetStableHashCode(),
                };
                data.m_parameters.Write(command);
                var pkg = new ZPackage();
                data.Serialize(pkg);
                _end.Invoke("RoutedRPC", pkg);
                PlayerLoop.Frame();
                PlayerLoop.Frame();
            }

            internal void Ask(Command what, params string[] args) => Ask(_peer.m_uid, what, args);

            public void Dispose()
            {
                ZNet.instance.Disconnect(_peer);
                ZDOMan.instance.DestroyZDO(_body);
            }
        }

        // The client's half of the summary: what reached the visitor, read by the plug-in's own
        // receiver into its mirror (this process is the server, so the wire does not call it).
        private static void Mirror(ZPackage summary)
        {
            var receive = typeof(ColonyBroadcast).GetMethod("Receive", BindingFlags.NonPublic | BindingFlags.Static);
            var reading = (IEnumerator)receive.Invoke(null, new object[] { ZRoutedRpc.instance.GetServerPeerID(), summary });
            while (reading.MoveNext()) { }
        }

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
                guest = new Visitor(51001, 51011, "Asa", "free");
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
                Mirror(guest.Summaries.Last());
                Assert.Equal(kolony.Name, ColonyMirror.Colony(id).Name);
                Assert.Contains(ColonyMirror.World, k => k.Id == hearth.m_uid && k.Has(51011));

                // Another player's client names the guest as the sender to put them out: dropped.
                forger = new Visitor(51002, 51012, "Bo", "free");
                forger.Ask(guest.Uid, Command.RemoveMember, id, "51011");
                Assert.True(Membership.IsMember(kolony, 51011));
                Assert.Empty(forger.Told);
                Assert.Contains("[net] a message from Bo (51002) claimed to be from 51001; dropped", printed.ToString());

                // A client of the other edition is answered, told off in the log and let go.
                other = new Visitor(51003, 51013, "Cy", "patreon");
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
