using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jalnolor.Net
{
	/// The sound and dust of a piece set down or pulled up - broadcast, so the
	/// player standing there hears it as well as the server. Without this, the
	/// work done at a distance was invisible where it happened.
	internal static class PlaceEffects
	{
		internal const string Rpc = "kk_placefx";

		private static CustomRPC _rpc;

		internal static void Register()
			=> _rpc = NetworkManager.Instance.AddRPC(Rpc, Receive, Receive);

		internal static void Show(string prefab, Vector3 at, Quaternion facing)
		{
			if (string.IsNullOrEmpty(prefab)) return;

			ZPackage package = new ZPackage();
			package.Write(prefab);
			package.Write(at);
			package.Write(facing);

			if (_rpc == null || ZRoutedRpc.instance == null)
			{
				Play(prefab, at, facing);
			}
			else
			{
				// The ones close enough to see it - the everywhere send stays a
				// fallback off the server.
				System.Collections.Generic.List<long> near = Nearby.Peers(at, 100f);
				// A null list means this machine is not the server. The package then goes to
				// everyone, and the sender is not played locally here.
				if (near == null) _rpc.SendPackage(0L, package);
				else
				{
					// Each peer gets its own copy of the package, so one send does not use up a
					// buffer that another still reads.
					foreach (long peer in near) _rpc.SendPackage(peer, new ZPackage(package.GetArray()));
					if (Nearby.ShowsHere) Play(prefab, at, facing);
				}
			}
		}

		private static IEnumerator Receive(long sender, ZPackage package)
		{
			if (package == null) yield break;

			string prefab;
			Vector3 at;
			Quaternion facing;
			try
			{
				prefab = package.ReadString();
				at = package.ReadVector3();
				facing = package.ReadQuaternion();
			}
			catch (System.Exception) { yield break; }

			Play(prefab, at, facing);
		}

		private static void Play(string prefab, Vector3 at, Quaternion facing)
		{
			// The same gate the speech bubble uses - rendering off on a headless
			// server, whose batch mode also reports a null device.
			if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
			if (ZNetScene.instance == null) return;

			GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
			// Only prefabs with a Piece component have a place effect. Other names play nothing.
			if (prefabObject != null && prefabObject.TryGetComponent(out Piece piece))
				piece.m_placeEffect?.Create(at, facing);
		}
	}
}
