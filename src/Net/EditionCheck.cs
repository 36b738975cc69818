using HarmonyLib;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Net
{
	/// Two editions told apart, and the worlds kept to themselves.
	///
	/// A player who is turned away is told the server's edition, so the
	/// sentence is the fix: the same edition is on both sides.
	internal static class EditionCheck
	{
		private const string Rpc = "jalnolor.edition.v1";
		/// <summary>
		/// This delay gives the server's answer time to reach the client before the connection is
		/// cut, so the client can show why.
		/// </summary>
		private const float KickSeconds = 3f;

		internal static string Refusal;

		internal static string Sentence(string server, string mine)
			=> "This server runs the Jalnolor " + Label(server) + "; you have the " + Label(mine)
			   + ". Install the same edition to join.";

		private static string Label(string key) => key == "patreon" ? "Patreon edition" : "Free edition";

		private static void Hook(ZNetPeer peer)
		{
			if (peer?.m_rpc == null || ZNet.instance == null) return;

			// Registered on both sides for each new peer. Only the client sends first, so each
			// side answers at most once for each message it hears.
			peer.m_rpc.Register<string>(Rpc, (ZRpc rpc, string theirs) => Heard(peer, theirs));

			// The client says first, and the server answers.
			if (!ZNet.instance.IsServer()) peer.m_rpc.Invoke(Rpc, new object[] { "free" });
		}

		private static void Heard(ZNetPeer peer, string theirs)
		{
			if (ZNet.instance == null) return;

			bool same = theirs == "free";

			if (ZNet.instance.IsServer())
			{
				// Answer unconditionally, so the client can judge the server too.
				peer.m_rpc.Invoke(Rpc, new object[] { "free" });

				if (same) return;

				Log.Warning("[edition] a player running the " + Label(theirs)
					+ " was turned away - this server runs the Free edition.");
				ZNet.instance.StartCoroutine(DropLater(peer));
			}
			else
			{
				if (same) return;

				Refusal = Sentence(theirs, "free");
				Log.Warning("[edition] " + Refusal);
				// This status makes the game treat the drop as a version mismatch. The
				// connect-error patch then swaps in the sentence.
				ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
				ZNet.instance.Disconnect(peer);
			}
		}

		private static System.Collections.IEnumerator DropLater(ZNetPeer peer)
		{
			yield return new WaitForSeconds(KickSeconds);
			// The player may already have left during the wait. Disconnect is only called while
			// the socket is still up.
			if (ZNet.instance != null && peer != null && peer.m_socket != null && peer.m_socket.IsConnected())
				ZNet.instance.Disconnect(peer);
		}

		/// The message the game shows for a refused connection, which otherwise has
		/// nothing to say about why. Only ever given the reason to hold.
		[HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
		private static class OnConnectError
		{
			private static void Postfix(FejdStartup __instance)
			{
				if (string.IsNullOrEmpty(Refusal) || __instance == null) return;
				if (__instance.m_connectionFailedError == null) return;

				__instance.m_connectionFailedError.text = Refusal;
				// Cleared once it has been shown, so a later failure for another reason does not
				// repeat it.
				Refusal = null;
			}
		}

		[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
		private static class OnConnection
		{
			private static void Postfix(ZNetPeer peer) => Hook(peer);
		}
	}
}
