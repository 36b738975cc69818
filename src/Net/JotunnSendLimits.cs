using System;

namespace Jalnolor.Net
{
	/// Jotunn's send queue, taken down to configured limits.
	///
	/// Jotunn queues whole messages and resends them until they are acknowledged,
	/// so a single client that stops acknowledging can hold a large queue for a
	/// long time. Its queue size and timeout are set from the configuration.
	internal static class JotunnSendLimits
	{
		internal static void Apply()
		{
			// Via reflection, not a compile-time call: a Jotunn that renamed or
			// moved these must leave the mod running on what it ships, not dead.
			try
			{
				Type custom = typeof(Jotunn.Entities.CustomRPC);
				System.Reflection.FieldInfo queue = custom.GetField("MaximumSendQueueSize",
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
				System.Reflection.FieldInfo timeout = custom.GetField("Timeout",
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

				// Both the names and the field types must match. Otherwise SetValue would throw or
				// write the wrong kind of value.
				if (queue == null || timeout == null || queue.FieldType != typeof(int) || timeout.FieldType != typeof(float))
				{
					Core.Log.Warning("[net] this Jotunn has no send-queue limits to set - left as it ships");
					return;
				}

				// These are static fields, so the limits apply to every Jotunn RPC in the process,
				// not only this mod's.
				queue.SetValue(null, ModConfig.JotunnSendQueueBytes.Value);
				timeout.SetValue(null, ModConfig.JotunnSendTimeoutSeconds.Value);
				Core.Log.Info("[net] Jotunn send limits: queue " + ModConfig.JotunnSendQueueBytes.Value + " bytes, "
					+ "timeout " + ModConfig.JotunnSendTimeoutSeconds.Value + "s");
			}
			catch (Exception ex)
			{
				Core.Log.Warning("[net] Jotunn's send limits could not be set: " + ex.Message);
			}
		}
	}
}
