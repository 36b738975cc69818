namespace Jalnolor.Net
{
	/// What revision to ask a colony to write against, off what the player's
	/// copy last told them.
	///
	/// The polled record is what normally says this. An edit only a moment after
	/// another can find the record not yet re-polled, so the revision the last edit
	/// expected is used when it is the higher of the two.
	internal static class EditRevisions
	{
		/// <summary>
		/// Takes the higher of the two. For example, shown 4 and expected 5 gives 5, and shown 6
		/// and expected 5 gives 6.
		/// </summary>
		internal static int Based(int shown, int expected)
			=> expected > shown ? expected : shown;
	}
}
