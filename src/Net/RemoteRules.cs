namespace Jalnolor.Net
{
	/// The rules for telling a player why there is no Kolony to manage.
	internal static class RemoteRules
	{
		/// Said when there is no Kolony to be managed.
		internal const string NoneAtAll = "No Kolony is loaded to manage. Place a Kolony Hearth first.";
		internal const string NotHeardYet = "Still hearing from the server. Try again in a moment.";

		internal static bool Remote(bool isServer) => !isServer;

		/// Whether the mirror has been told about any Colony, or only that there is
		/// none at all - told apart from one not yet answered.
		internal static string WhyNone(bool heardFromServer, int knownColonies)
		{
			// Not hearing anything yet takes priority, so an empty mirror before the first payload
			// does not claim there are no colonies.
			if (!heardFromServer) return NotHeardYet;
			return knownColonies > 0 ? string.Empty : NoneAtAll;
		}

		/// Whether a Colony id arrived under another player's name - a client saying
		/// it was someone it was not, to get at their Colony.
		internal static bool Forged(long claimed, long cameFrom, bool claimedIsAnothers)
			=> claimed != cameFrom && claimedIsAnothers;

		/// Distance, said the way a player reads it - "80 m away", "3.4 km away".
		internal static string Far(float metres) => metres >= 1000
			? (metres / 1000).ToString("0.#") + " km away"
			: metres.ToString("0") + " m away";

		/// The message to show when the Kolony is known but too far away to manage.
		internal static string TooFar(string name, float metres, string bearing)
		{
			string place = string.IsNullOrEmpty(name) ? "Your Kolony" : name;
			string way = string.IsNullOrEmpty(bearing) ? string.Empty : " " + bearing;
			return place + " is " + Far(metres) + way + " - too far to manage. Go closer to it.";
		}
	}
}
