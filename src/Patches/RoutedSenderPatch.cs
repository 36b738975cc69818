using BepInEx;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using HarmonyLib;

namespace Jalnolor.Patches
{
    /// <summary>
    /// On the server, a routed RPC carries its sender's id in the packet. The
    /// claimed sender is read without moving the package and compared with the
    /// peer whose connection delivered it; where <see cref="RemoteRules.Forged"/>
    /// calls it forged, the message is dropped and reported.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RoutedSenderPatch
    {
        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            if (rpc == null || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return true;

            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            ZNetPeer socketPeer = null;
            // The last matching peer wins; with no match the message is not judged.
            for (int i = 0; i < peers.Count; ++i) if (peers[i] != null && peers[i].m_rpc == rpc) socketPeer = peers[i];
            if (socketPeer == null) return true; // not one of ours, let the game say so

            // The read leaves the position where it started, so the game reads the package from
            // its start.
            int start = pkg.GetPos();
            pkg.ReadLong(); // target
            long claimed = pkg.ReadLong();
            pkg.SetPos(start);

            // Whether the claimed sender is the server itself or another connected peer.
            bool somebodys = claimed == ZDOMan.GetSessionID();
            for (int i = 0; i < peers.Count && !somebodys; ++i)
                if (peers[i] != null && peers[i] != socketPeer && peers[i].m_uid == claimed) somebodys = true;

            if (!RemoteRules.Forged(claimed, socketPeer.m_uid, somebodys)) return true;

            Chatter.Warn("[net] forged sender " + socketPeer.m_uid,
                "[net] a message from " + socketPeer.m_playerName + " (" + socketPeer.m_uid + ") claimed to be from " + claimed + "; dropped");
            // The dropped message is never routed or handled.
            return false;
        }
    }
}
