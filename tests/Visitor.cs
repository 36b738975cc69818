using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Tests
{
    // A player on another machine: their end of the connection, their character, and what
    // the server sends them. Joining runs the handshake: their client says its edition first.
    internal sealed class Visitor : System.IDisposable
    {
        private readonly ZNetPeer _peer;
        private readonly ZRpc _end;
        private readonly ZDO _body;
        private int _sent;
        internal readonly List<string> Told = new List<string>();
        internal readonly List<List<string>> Answers = new List<List<string>>();
        internal readonly List<ZPackage> Summaries = new List<ZPackage>();
        internal string Edition;

        internal Visitor(long uid, long player, string name, string edition, Vector3 at)
        {
            LocalSocket.Pair("server", name, out var serverEnd, out var clientEnd);
            _peer = new ZNetPeer(serverEnd, uid, name);
            _end = new ZRpc(clientEnd);
            _end.Register<ZPackage>("RoutedRPC", (rpc, pkg) => Heard(pkg));
            _end.Register<string>("jalnolor.edition.v1", (rpc, said) => Edition = said);
            _body = ZDOMan.instance.CreateNewZDO(at, "Visitor_Body".GetStableHashCode());
            _body.Set(ZDOVars.s_playerID, player);
            _peer.m_characterID = _body.m_uid;
            _peer.m_refPos = at;
            ZNet.instance.OnNewConnection(_peer);
            _end.Invoke("jalnolor.edition.v1", edition);
        }

        internal string Name => _peer.m_playerName;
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

    internal static class Client
    {
        // The client's half of the summary: what reached the visitor, read by the plug-in's own
        // receiver into its mirror (this process is the server, so the wire does not call it).
        internal static void Mirror(ZPackage summary)
        {
            var receive = typeof(ColonyBroadcast).GetMethod("Receive", BindingFlags.NonPublic | BindingFlags.Static);
            var reading = (IEnumerator)receive.Invoke(null, new object[] { ZRoutedRpc.instance.GetServerPeerID(), summary });
            while (reading.MoveNext()) { }
        }
    }
}
