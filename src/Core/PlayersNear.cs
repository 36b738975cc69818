using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // Where the players in a world are: the loaded player characters by their transforms, and
    // on the host also every connected peer, by its reference position or its character's record.
    internal static class PlayersNear
    {
        // Any player in the world within that many metres.
        internal static bool Within(Vector3 at, float meters)
        {
            // Squared flat distances are compared, so no root is taken per player. For 30 m the
            // limit is 900.
            var limit = meters * meters;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && Flat(player.transform.position, at) <= limit) return true;
            }

            // Only the host sees the peers. On a client only loaded characters count.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Peers that are not ready yet are passed over here and in Nearest.
                    if (peer != null && peer.IsReady() && Flat(peer.m_refPos, at) <= limit) return true;
                }
            }
            return false;
        }

        // How far the nearest player is, or float.MaxValue while there is none.
        internal static float Nearest(Vector3 at)
        {
            var nearest = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null) nearest = Mathf.Min(nearest, Flat(player.transform.position, at));
            }

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || !peer.IsReady()) continue;
                    var record = peer.m_characterID.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    // The record says where the character is going; the connection position
                    // holds still until the diff that carries it has been sent.
                    nearest = Mathf.Min(nearest, Flat(record != null ? WhereIs(record) : peer.m_refPos, at));
                }
            }
            // The value is squared until here. The sentinel is returned untouched so callers can
            // test for it.
            return nearest == float.MaxValue ? nearest : Mathf.Sqrt(nearest);
        }

        // Who this world can see, and how far away, for the log.
        internal static string Describe(Vector3 at)
        {
            var found = new List<string>();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null) found.Add($"loaded {player.GetPlayerName()} {Mathf.Sqrt(Flat(player.transform.position, at)):0} m");
            }
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Unlike Within and Nearest, this lists every peer, ready or not, so the log
                    // also shows those still joining.
                    if (peer == null) continue;
                    var record = peer.m_characterID.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    var deck = record != null ? record.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) : ZDOID.None;
                    found.Add($"peer {peer.m_playerName}: ready {peer.IsReady()}, refPos {Mathf.Sqrt(Flat(peer.m_refPos, at)):0} m, " +
                        "record " + (record != null ? Mathf.Sqrt(Flat(record.GetPosition(), at)).ToString("0") + " m" : "none")
                        + " at " + (record != null ? record.GetPosition().ToString("F0") : "-")
                        + ", deck " + (deck.IsNone() ? "none" : deck.ID.ToString())
                        + string.Format(", held by {0} (peer {1}), revision {2}",
                            record != null ? record.GetOwner().ToString() : "-",
                            peer.m_uid, record != null ? record.DataRevision.ToString() : "-"));
                }
            }
            return string.Join("; ", found);
        }

        // Where a player's character is, as the record has it: the position of what it is
        // synced to, where one is connected, and its own position otherwise.
        internal static Vector3 WhereIs(ZDO character)
        {
            var deck = character.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform);
            // A connection whose record cannot be found falls back to the character's own
            // position.
            var record = deck.IsNone() ? null : Records.Zdo(deck);
            return record != null ? record.GetPosition() : character.GetPosition();
        }

        /// <summary>
        /// This is a squared distance on the ground plane: height is left out, and callers take the
        /// root where they need metres.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
