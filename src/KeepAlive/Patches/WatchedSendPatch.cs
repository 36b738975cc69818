using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jalnolor.KeepAlive;

namespace Jalnolor.KeepAlive.Patches
{
    /// <summary>
    /// Sends the objects around a peer's watched villager ahead of the
    /// rest, ranked by nearness to the villager and time since last sent.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ServerSortSendZDOS")]
    internal static class WatchedSendPatch
    {
        private static void Postfix(List<ZDO> objects, Vector3 refPos,
            ZDOMan.ZDOPeer peer)
        {
            // Cheap exits before any work: no transport peer, or nothing watched anywhere.
            if (peer?.m_peer == null || WatchedGround.IsEmpty) return;

            // The one time used for every object in this sort, so all waits are measured alike.
            float now = Time.time;
            WatchedGround.RankFor(peer.m_peer.m_uid, objects, refPos,
                zdo =>
                {
                    // Never sent at all counts as the longest wait.
                    ZDOMan.ZDOPeer.PeerZDOInfo info;
                    // Waits are clamped to 0–100 seconds so one stale object cannot outweigh every
                    // distance.
                    return peer.m_zdos.TryGetValue(zdo.m_uid, out info)
                        ? Mathf.Clamp(now - info.m_syncTime, 0f, 100f)
                        : 100f;
                },
                ZDOMan.ServerSendCompare);
        }
    }
}
