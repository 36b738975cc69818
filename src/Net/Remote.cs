using Jalnolor.Gui;
using UnityEngine;

namespace Jalnolor.Net
{
	internal static class Remote
	{
		/// Why there is no Kolony to be managed, said with what the player can do.
		///
		/// When colonies are known but none is near, the reply names the nearest,
		/// how far away it is and in which direction.
		internal static string WhyNoKolony(Player who)
		{
			bool remote = ZNet.instance == null || ZNet.instance.IsServer();
			// Checked against a flag that is true off a server, or when there is no network at
			// all.
			if (!RemoteRules.Remote(remote)) return "No Kolony is loaded to manage. Place a Kolony Hearth first.";

			// A zero At means no payload has been accepted since the last reset.
			string heard = RemoteRules.WhyNone(ColonyMirror.At != 0, Mine());
			if (heard.Length > 0) return heard;

			ColonyGlimpse nearest = Nearest(who, out float metres);
			if (nearest == null) return RemoteRules.NoneAtAll;

			string bearing = who == null
				? string.Empty
				: Compass.Bearing(who.transform.position, nearest.Where);
			return RemoteRules.TooFar(nearest.Name, metres, bearing);
		}

		private static int Mine()
		{
			int n = 0;
			// A count of the colonies seen. All of them count, whatever their distance.
			foreach (ColonyGlimpse c in ColonyMirror.Colonies) n++;
			return n;
		}

		private static ColonyGlimpse Nearest(Player who, out float metres)
		{
			metres = float.MaxValue;
			if (who == null) return null;

			ColonyGlimpse nearest = null;
			foreach (ColonyGlimpse c in ColonyMirror.Colonies)
			{
				float d = Utils.DistanceXZ(who.transform.position, c.Where);
				// Measured on the ground plane, so height does not affect which colony is nearest.
				if (d >= metres) continue;

				metres = d;
				nearest = c;
			}

			return nearest;
		}
	}
}
