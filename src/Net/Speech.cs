using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jalnolor.Net
{
	/// Speech bubbles above NPCs, broadcast from whichever machine chose the
	/// words so a player can see a Colony talking. The bubble is shown by asking
	/// the local Chat to show it.
	internal static class Speech
	{
		internal const string Rpc = "kk_speech";

		private static CustomRPC _rpc;

		internal static void Register()
			=> _rpc = NetworkManager.Instance.AddRPC(Rpc, Receive, Receive);

		/// Shows a bubble above an NPC we have on this machine, and asks everyone
		/// else's copy of that NPC to do the same.
		internal static void Say(GameObject speaker, string text, float seconds)
		{
			if (speaker == null || string.IsNullOrEmpty(text)) return;

			ZDOID id = Core.Records.IdOf(speaker);
			// With no network or no synced id, the bubble can only be shown here.
			if (_rpc == null || ZRoutedRpc.instance == null || id.IsNone())
			{
				Show(speaker, text, seconds);
				return;
			}

			ZPackage package = new ZPackage();
			package.Write(id);
			package.Write(text);
			package.Write(seconds);

			// Only those within sight get a packet. The broadcast stays as the
			// fallback off the server.
			System.Collections.Generic.List<long> near = Nearby.Peers(speaker.transform.position, 100f);
			if (near == null) _rpc.SendPackage(0L, package);
			else
			{
				foreach (long peer in near) _rpc.SendPackage(peer, new ZPackage(package.GetArray()));
				if (Nearby.ShowsHere) Show(speaker, text, seconds);
			}
		}

		private static IEnumerator Receive(long sender, ZPackage package)
		{
			if (package == null) yield break;

			ZDOID id;
			string text;
			float seconds;
			try
			{
				id = package.ReadZDOID();
				text = package.ReadString();
				seconds = package.ReadSingle();
			}
			catch (System.Exception) { yield break; }

			// Only the copies that exist on this machine.
			GameObject speaker = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
			// A peer that has not loaded the speaker ignores the bubble.
			if (speaker != null) Show(speaker, text, seconds);
		}

		private static void Show(GameObject speaker, string text, float seconds)
		{
			// Rendering is off on a headless server, which also reports a null graphics device, so
			// there is nothing to draw.
			if (Chat.instance == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

			// Same call the game makes when an NPC enters or leaves a location, so
			// transform-following, fade and range are all handled by it already.
			Chat.instance.SetNpcText(speaker, Vector3.up * 2f, 20f, seconds, string.Empty, text, false);
		}
	}
}
