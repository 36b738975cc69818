/*
 * Feeds a tamed animal so that only the machine owning its network object applies the change. An
 * owner feeds it locally; anyone else sends the object's id through a Jotunn RPC to the owner,
 * whose Receive checks ownership again before calling Fed.
 */
using System.Collections;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jalnolor.Net
{
	/// Feeding a working animal, from any client - answered by whoever owns the
	/// animal's network object.
	internal static class HerdCommands
	{
		internal const string Rpc = "kk_feed";

		private static CustomRPC _rpc;

		/// <summary>
		/// Until Register runs, _rpc is null and a non-owner's Feed silently does nothing.
		/// </summary>
		internal static void Register()
			=> _rpc = NetworkManager.Instance.AddRPC(Rpc, Receive, Receive);

		internal static void Feed(Character animal)
		{
			if (animal == null || !animal.TryGetComponent(out ZNetView view) || !view.IsValid()) return;

			if (view.IsOwner()) Fed(animal);
			else
			{
				if (_rpc == null || ZRoutedRpc.instance == null) return;
				ZPackage package = new ZPackage();
				package.Write(view.GetZDO().m_uid);
				_rpc.SendPackage(view.GetZDO().GetOwner(), package);
			}
		}

		private static IEnumerator Receive(long sender, ZPackage package)
		{
			if (package == null || ZNetScene.instance == null) yield break;

			ZDOID id;
			// A package that cannot be read ends the coroutine without feeding.
			try { id = package.ReadZDOID(); }
			catch (System.Exception) { yield break; }

			GameObject found = ZNetScene.instance.FindInstance(id);
			// A receiver that no longer owns the animal ignores the request.
			if (found != null && found.TryGetComponent(out Character animal)
				&& animal.TryGetComponent(out ZNetView view) && view.IsValid() && view.IsOwner())
				Fed(animal);
		}

		private static void Fed(Character animal)
		{
			// Without a Tameable, no effect or animation plays either.
			if (!animal.TryGetComponent(out Tameable tameable)) return;

			tameable.OnConsumedItem(null);
			(animal as Humanoid)?.m_consumeItemEffects?.Create(animal.transform.position, Quaternion.identity);
			if (animal.TryGetComponent(out ZSyncAnimation sync)) sync.SetTrigger("consume");
		}
	}
}
