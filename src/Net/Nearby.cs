using System.Collections.Generic;
using Jalnolor.KeepAlive;
using UnityEngine;

namespace Jalnolor.Net
{
	/// Who is close enough to something to be told about it, and whether this
	/// machine has anyone at all to show it to. A dedicated server has no window
	/// to draw into and no speaker.
	internal static class Nearby
	{
		/// How far a player has to stand for them to hear somebody speak or see
		/// what was done.
		internal const float SightMeters = 150f;

		/// The connections found near a point, reused between calls.
		private static readonly List<long> Found = new List<long>();

		/// The connections with anyone at all in range of a point - by the position
		/// the game keeps for each connection, or by its watched ground. Null off the
		/// server, which is the only thing that knows where all of them are.
		internal static List<long> Peers(Vector3 at, float within = SightMeters)
		{
			if (ZNet.instance == null || !ZNet.instance.IsServer()) return null;

			Found.Clear();
			foreach (ZNetPeer peer in ZNet.instance.GetPeers())
			{
				if (peer == null) continue;

				// Covers the spot where the player's connection is kept.
				bool asleep = Vector3.Distance(peer.m_refPos, at) <= within;
				// Covers ground the player has chosen to watch. Either one is enough for that
				// player to count.
				bool awake = WatchedGround.Where(peer.m_uid, out Vector3 chosen)
					&& Vector3.Distance(chosen, at) <= within;

				if (asleep || awake) Found.Add(peer.m_uid);
			}

			// This is the same list on every call. A caller must finish with it before calling
			// Peers again.
			return Found;
		}

		/// Whether anyone sitting at this machine is close enough to see it.
		internal static bool ShowsHere
			=> ZNet.instance == null || !ZNet.instance.IsDedicated();
	}
}
