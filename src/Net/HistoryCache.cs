using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;

namespace Jalnolor.Net
{
	/// What a player's computer keeps of a colony's past between opening it - without
	/// which every visit starts by asking.
	///
	/// Keyed by a print of what the server sent: the print of the held copy travels
	/// with each request, so the server can tell whether it has changed.
	internal static class HistoryCache
	{
		private const float AskEverySeconds = 8f;

		private static readonly Dictionary<string, List<ChronicleDay>> Held =
			new Dictionary<string, List<ChronicleDay>>();

		private static readonly Dictionary<string, float> AskedAt =
			new Dictionary<string, float>();

		/// What the held copy's printing was, by colony - so the server can stay its hand.
		private static readonly Dictionary<string, string> HeldPrint =
			new Dictionary<string, string>();

		static HistoryCache()
		{
			Core.WorldScoped.OnReset(() => { Held.Clear(); AskedAt.Clear(); HeldPrint.Clear(); });
		}

		/// What is held for a colony, asking for it when a copy has to be fetched. Null
		/// until the copy arrives.
		internal static List<ChronicleDay> For(ZDOID colony)
		{
			// When no asking is needed, the chronicle is read locally and nothing is cached.
			if (!ColonyCommands.MustAsk)
				return ChronicleLog.Read(colony);

			string id = colony.ToString();

			// Requests for the same colony go out at most once every 8 seconds. Calls in between
			// return what is held, or null.
			if (!AskedAt.TryGetValue(id, out float when) || UnityEngine.Time.time - when > AskEverySeconds)
			{
				AskedAt[id] = UnityEngine.Time.time;
				ColonyCommands.Send(Command.HistoryRequest, id,
					HeldPrint.TryGetValue(id, out string held) ? held : string.Empty);
			}

			return Held.TryGetValue(id, out List<ChronicleDay> days) ? days : null;
		}

		internal static void Put(string colonyId, string encoded)
		{
			if (string.IsNullOrEmpty(colonyId)) return;
			// Stored under the id the reply names, which may not be the id this client last asked
			// about.
			Held[colonyId] = Chronicle.Decode(encoded);
			HeldPrint[colonyId] = Print(encoded);
		}

		/// What a wire copy's content amounts to, for telling two of them apart at a
		/// glance - its length, and a hash of what it holds.
		internal static string Print(string encoded)
		{
			// Empty and null both print as "0". Anything else prints as length:hash, for example
			// "12:" followed by 16 hex digits.
			if (string.IsNullOrEmpty(encoded)) return "0";

			ulong hash = 14695981039346656037UL;
			foreach (char c in encoded)
			{
				// Each character is mixed in whole, 16 bits at a time, so the print depends on the
				// exact order of the text.
				hash ^= c;
				hash *= 1099511628211UL;
			}

			return encoded.Length.ToString(CultureInfo.InvariantCulture)
				+ ":" + hash.ToString("x16", CultureInfo.InvariantCulture);
		}
	}
}
