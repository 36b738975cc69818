using Jalnolor.Villagers.Life;
using Random = UnityEngine.Random;

namespace Jalnolor.Villagers
{
    // The words of ambient talk, kept apart from the state that decides when it happens.
    //
    // Matched in pairs, and an exchange takes one from each: an answer nobody opened, or an opening
    // ignored, is the part of the room that reads wrong.

    internal static class SmallTalkLines
    {
        // The work at hand, the weather, the food and the ways home.
        private static readonly string[] Openers =
        {
            "That's the wood in.",
            "Quiet today.",
            "My back's had enough.",
            "Heard the wolves last night?",
            "Who left the gate open?",
            "You've mud to your knees.",
            "Fine day for it.",
            "Keep the fire fed tonight.",
            "Long way from home, this.",
            "You've been at that a while.",
            "Sleep well?",
            "Mind the ground by the hearth.",
        };

        /// <summary>
        /// Must line up with Openers index by index, since Pair picks the same index from both.
        /// </summary>
        private static readonly string[] Answers =
        {
            "Then we eat.",
            "Long may it hold.",
            "Sit a while, then.",
            "I heard them. I slept anyway.",
            "Not me. Probably you.",
            "You should see the field.",
            "Every day is, to you.",
            "It'll not go out on my watch.",
            "Home is where the fire is.",
            "It'll be worth it or it won't.",
            "Well enough. Dreamt of the sea.",
            "I've stood in worse.",
        };

        // A greeting to a player, some by name: kept short, and written to read as a neighbour
        // rather than a salesperson opening a transaction with "You there!".
        private static readonly string[] Greetings =
        {
            "Hail, {0}.",
            "Work goes well, {0}.",
            "{0}. Mind the mud.",
            "Need something carried?",
            "The hearth's warm, if you're cold.",
            "Good to see you back.",
            "Say the word and I'll follow.",
            "We're keeping at it.",
        };

        // One pair, by index: the two arrays are lined up, so the answer belongs with its opener.
        internal static void Pair(out string opener, out string answer)
        {
            // Uses the shorter length, so an extra line in either array is never picked instead of
            // reading past the end.
            int n = UnityEngine.Mathf.Min(Openers.Length, Answers.Length);

            if (n <= 0)
            {
                opener = string.Empty;
                answer = string.Empty;

                return;
            }

            // The int overload of Random.Range leaves out the upper bound, so at stays within 0 to
            // n - 1.
            int at = Random.Range(0, n);

            opener = Openers[at];
            answer = Answers[at];
        }

        // No name falls back to the plain line rather than formatting to an empty hail.
        internal static string Greeting(string player)
        {
            if (Greetings.Length == 0) return string.Empty;

            string line = Greetings[Random.Range(0, Greetings.Length)];

            // Lines without a name are returned before the name check, so they work for any
            // player.
            if (line.IndexOf("{0}", System.StringComparison.Ordinal) < 0) return line;
            // A named line with no name to fill swaps to a fixed plain line.
            if (string.IsNullOrEmpty(player)) return "Good to see you back.";

            return line.Replace("{0}", player);
        }
    }
}
