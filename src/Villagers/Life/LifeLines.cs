/*
 * Holds the spoken lines for each topic and the rules for when a villager speaks unprompted. Pick
 * chooses a line by seed, so a given seed and topic always give the same line, and Fill puts names
 * and reasons into its placeholders. BarkRest works out the pause from traits and mood, and
 * BarkDue checks it along with whether a player is near. Feeling maps a mood band to the topic
 * used to describe it.
 */
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Villagers.Life
{
    internal static class LifeLines
    {
        /// <summary>Seconds a villager rests between unprompted lines, before traits and mood.</summary>
        internal const float BarkRestSeconds = 240f;

        /// <summary>
        /// Zero for a topic with no entry in Lines.
        /// </summary>
        internal static int Count(Topic topic)
        {
            string[] lines;
            return Lines.TryGetValue(topic, out lines) ? lines.Length : 0;
        }

        /// <summary>A line for the occasion, by the villager's own seed: the same seed always picks the same line.
        /// Empty when there are no lines for the topic.</summary>
        internal static string Pick(Topic topic, int seed, string name = "", string other = "",
                                    string want = "", string reason = "")
        {
            string[] lines;
            if (!Lines.TryGetValue(topic, out lines) || lines.Length == 0)
            {
                return string.Empty;
            }
            // The seed is cast to uint first so negative seeds still give a valid index. E.g. seed
            // -1 becomes 4294967295, which modulo 4 lines gives index 3.
            int i = (int)((uint)seed % (uint)lines.Length);
            return Fill(lines[i], name, other, want, reason);
        }

        internal static string Fill(string line, string name, string other, string want, string reason)
        {
            // The reason's first letter is upper-cased because lines like "{reason}." begin a
            // sentence with it, e.g. "the roof leaks" becomes "The roof leaks".
            string why = string.IsNullOrEmpty(reason) ? string.Empty
                : char.ToUpperInvariant(reason[0]) + reason.Substring(1);
            // Every occurrence of each placeholder is replaced, and empty values get a fallback:
            // friend, them, a little comfort, or Things are as they are.
            return line.Replace("{name}", string.IsNullOrEmpty(name) ? "friend" : name)
                .Replace("{other}", string.IsNullOrEmpty(other) ? "them" : other)
                .Replace("{want}", string.IsNullOrEmpty(want) ? "a little comfort" : want)
                .Replace("{reason}", string.IsNullOrEmpty(why) ? "Things are as they are" : why);
        }

        internal static Topic Feeling(MoodBand band)
        {
            // Any band other than Happy or Content falls through to FeelingLow.
            return band == MoodBand.Happy ? Topic.FeelingHappy
                : band == MoodBand.Content ? Topic.FeelingContent : Topic.FeelingLow;
        }

        /// <summary>Whether they speak now: enough time has passed, and someone is close enough to hear.</summary>
        internal static bool BarkDue(float sinceLast, float rest, bool playerNear)
        {
            // Nothing is said without a player near, however long the rest has been.
            return playerNear && sinceLast >= rest;
        }

        /// <summary>The rest between lines, scaled by traits and shortened for a grumpy villager by mood.</summary>
        internal static float BarkRest(IList<Trait> traits, MoodBand band)
        {
            // The base 240 seconds are scaled by the traits' talk-rest multiplier, e.g. a
            // multiplier of 1.5 gives 360 s.
            float rest = BarkRestSeconds * TraitRules.TalkRest(traits);
            // Bands whose enum value is at or below Content shorten a grumpy villager's rest to
            // 60%, e.g. 240 s becomes 144 s.
            if (band <= MoodBand.Content && traits != null && traits.Contains(Trait.Grumpy))
            {
                rest *= 0.6f;
            }
            return rest;
        }

        /// <summary>
        /// Pick reads these by index, so adding, removing or reordering lines changes which line a
        /// given seed gets.
        /// </summary>
        private static readonly Dictionary<Topic, string[]> Lines = new Dictionary<Topic, string[]>
        {
            [Topic.Greeting] = new[] { "Hail, {name}.", "Good to see you, {name}.", "Ah, {name}! Welcome back.", "{name}. Fair day to you." },
            [Topic.FeelingHappy] = new[] { "Life's good here. {reason}.", "Can't complain - {reason}.", "I'm in good spirits. {reason}, you know." },
            [Topic.FeelingContent] = new[] { "I'm well enough.", "Getting by. {reason}.", "Not bad, not bad." },
            [Topic.FeelingLow] = new[] { "Not my best day. {reason}.", "Honestly? {reason}, and it wears on me.", "I've been better. {reason}." },
            [Topic.Want] = new[] { "If you could spare it - {want}. That would help.", "What I'd give for {want}.", "All I ask is {want}." },
            [Topic.Friend] = new[] { "{other} and I get on well.", "Have you met {other}? Good sort.", "{other} always makes me laugh." },
            [Topic.Rival] = new[] { "Keep {other} away from me.", "{other} gets under my skin.", "Don't get me started on {other}." },
            [Topic.Partner] = new[] { "{other} and I - we're together now.", "I'd follow {other} anywhere.", "{other} keeps me going." },
            [Topic.Grief] = new[] { "I miss {other}.", "It isn't the same without {other}.", "{other} should still be here." },
            [Topic.Feast] = new[] { "Skål!", "To the Kolony!", "Now this is living.", "More mead!" },
            [Topic.Raid] = new[] { "We showed them!", "That was too close.", "Let them come again - we'll be ready." },
            [Topic.Newcomer] = new[] { "Welcome, {other}!", "A new face - welcome, {other}.", "Glad to have you, {other}." },
            [Topic.Proud] = new[] { "I'm getting good at this.", "Look at that - better every day.", "Practice pays." },
            [Topic.Tired] = new[] { "My bones ache.", "I could sleep for a week.", "Need a rest soon." },
            [Topic.Hungry] = new[] { "My stomach's growling.", "When do we eat?", "I could eat a whole boar." },
            [Topic.Rain] = new[] { "Soaked to the skin again.", "This rain never stops.", "Wet boots, wet bones." },
            [Topic.Night] = new[] { "Getting late.", "Time to turn in.", "The fire's calling." },
            [Topic.Morning] = new[] { "Morning, {name}!", "Up early, {name}?", "A new day, {name}." },
            [Topic.Bicker] = new[] { "You call that work, {other}?", "Out of my way, {other}.", "Again, {other}? Really?" },
            [Topic.BickerBack] = new[] { "Mind your own work.", "Says you.", "Leave it." },
            [Topic.Welcome] = new[] { "So this is home now.", "Glad to be here.", "Where do I sleep?" },
            [Topic.SeaThreat] = new[] { "Something in the water - {other}!", "Serpent, {other}!", "Eyes {other}! It's big!", "Trouble in the water, {other}!" },
            [Topic.SeaRaiders] = new[] { "Sail {other}! Raiders, by the look of her!", "Ship {other} - and she's coming for us!", "Raiders {other}! To arms!", "A sail {other}, closing fast - they're no friends!" },
            [Topic.SeaWarSail] = new[] { "War banner {other}! They mean to fight!", "Ship {other}, flying her war banner!", "A rival sail {other} - banner up!" },
            [Topic.SeaShallows] = new[] { "Shallows ahead - mind the keel!", "Rocks under us! Ease her off!", "Bottom's coming up fast!", "Too shallow ahead - steer clear!" },
            [Topic.LandHo] = new[] { "Land ho - {other}!", "Shore ahead. Looks like {other}.", "I see land - {other}, by the look of it." },
            [Topic.SeaStorm] = new[] { "Here it comes - hold fast!", "Lash everything down, this one's angry!", "Waves like hills! Hang on!" },
            [Topic.SeaFog] = new[] { "Can't see the bow in this murk.", "Fog. Keep your ears open.", "Thick as porridge out here." },
            [Topic.SeaNight] = new[] { "Dark water tonight.", "Keep a lantern lit, eh?", "Stars are out. Good for steering." },
            [Topic.SeaFair] = new[] { "Wind's with us - look at her go!", "Fair wind! She's flying!", "Now that's a following sea." },
            [Topic.SeaHeadwind] = new[] { "Wind's in our teeth.", "Fighting the wind the whole way.", "Headwind. This'll be slow." },
            [Topic.SeaDeep] = new[] { "No bottom out here.", "Deep water. Don't look down.", "Who knows what sleeps under us." },
            [Topic.SeaIdle] = new[] { "Smell that salt.", "Gulls. Land can't be far... or can it?", "I'd trade a barrel of fish for a hot meal.", "Rowing's easier when you don't think about it.", "My father hated boats. I see why now.", "Steady as she goes." },
            [Topic.SeaAye] = new[] { "Aye!", "I see it!", "Hard over!", "On it!" },
        };
    }
}
