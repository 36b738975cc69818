namespace Jalnolor.Villagers
{
    /// <summary>
    /// When a villager expresses something, as pure rules that can be proved without Unity.
    /// </summary>
    internal static class EmoteRules
    {
        /// <summary>At most this many emotes in any ten-second window, colony-wide.</summary>
        internal const int WorldCap = 3;

        /// <summary>The window the colony-wide cap counts over.</summary>
        internal const float WorldWindowSeconds = 10f;

        /// <summary>
        /// The longest gap between a villager's emotes, as a multiple of the shortest.
        /// </summary>
        internal const float GapSpread = 2.6666667f;

        /// <summary>The chance an idle moment takes an emote at all.</summary>
        internal const float IdleChance = 0.5f;

        /// <summary>The emotes a moment picks from.</summary>
        internal static string[] Table(EmoteMoment moment)
        {
            // Any moment without its own table, Idle included, picks from the idle table.
            switch (moment)
            {
                case EmoteMoment.Greet: return GreetEmotes;
                case EmoteMoment.Reply: return ReplyEmotes;
                case EmoteMoment.Kill: return KillEmotes;
                case EmoteMoment.Made: return MadeEmotes;
                default: return IdleEmotes;
            }
        }

        /// <summary>
        /// A deterministic pick from the moment's table by a roll between 0 and 1.
        /// </summary>
        internal static string Pick(EmoteMoment moment, float roll)
        {
            string[] table = Table(moment);
            // For example, a roll of 0.5 over eight idle emotes gives slot 4. A roll of 1 would
            // index past the end, so it is pulled back to the last slot. A negative roll gives
            // slot 0.
            int slot = (int)(roll * table.Length);
            if (slot < 0) slot = 0;
            if (slot >= table.Length) slot = table.Length - 1;
            return table[slot];
        }

        /// <summary>Whether a villager's own gap has passed.</summary>
        internal static bool Due(float now, float lastAt, float gap) => lastAt <= 0f || now - lastAt >= gap;

        /// <summary>The next gap: the shortest, spread by the roll.</summary>
        internal static float Gap(float shortest, float roll)
        {
            // A gap of zero or less becomes one second, so the spread never gives zero.
            if (shortest <= 0f) shortest = 1f;
            float clamped = roll < 0f ? 0f : roll > 1f ? 1f : roll;
            // For example, shortest 30 and roll 0.5 give 30 + 0.5 × (80 − 30) = 55. A roll of 1
            // gives about 80; rolls outside 0 to 1 are clamped first.
            return shortest + clamped * (shortest * GapSpread - shortest);
        }

        /// <summary>The sliding colony-wide window.</summary>
        internal static bool WorldAllows(int recent) => recent < WorldCap;

        /// <summary>
        /// A villager emotes only when still, not fighting, not resting and not seated.
        /// </summary>
        internal static bool May(bool still, bool fighting, bool resting, bool seated)
            => still && !fighting && !resting && !seated;

        /// <summary>
        /// Every moment but the idle one is taken; an idle one only by chance.
        /// </summary>
        internal static bool Takes(EmoteMoment moment, float roll) => moment != EmoteMoment.Idle || roll < IdleChance;

        /// <summary>
        /// Repeats weigh the pick: shrug and flex each fill two of eight idle slots, and wave two
        /// of three greetings.
        /// </summary>
        private static readonly string[] IdleEmotes =
            { "shrug", "flex", "point", "thumbsup", "laugh", "shrug", "flex", "cheer" };
        private static readonly string[] GreetEmotes = { "wave", "wave", "bow" };
        private static readonly string[] ReplyEmotes = { "laugh", "thumbsup", "shrug", "nonono" };
        private static readonly string[] KillEmotes = { "cheer", "flex" };
        private static readonly string[] MadeEmotes = { "thumbsup", "cheer" };
    }
}
