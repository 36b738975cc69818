using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Villagers.Life;
using UnityEngine;

namespace Jalnolor.Villagers
{
    // Emotes for villagers — so an idle worker reads as alive, not as a frozen NPC —
    // spread over a whole colony.

    /// <summary>
    /// When and how often a villager expresses something.
    /// </summary>
    internal static class Emoting
    {
        /// <summary>
        /// When recent emotes were played, shared by all villagers, so the colony-wide cap
        /// keeps the emotes that show few enough to read.
        /// </summary>
        private static readonly List<float> Recent = new List<float>();

        /// <summary>
        /// Handed to WorldScoped.OnReset so a new world starts with no counted emotes.
        /// </summary>
        static Emoting() => WorldScoped.OnReset(Recent.Clear);

        /// <param name="villager">The emoter.</param>
        internal static bool AtLeisure(Villager villager)
        {
            if (villager == null || LifeSettings.Current.Emotes == LifeLevel.Off) return false;

            ZNetView view = Records.View(villager);
            // Only the owner of the villager's ZDO plays emotes, so the cap counts that machine's
            // emotes.
            if (view == null || !view.IsOwner()) return false;

            VillagerAnimation animation = villager.Animation;
            if (animation == null) return false;

            float now = Time.time;
            // Times older than ten seconds are dropped before counting; three left in the window
            // block a fourth.
            Recent.RemoveAll(at => now - at > EmoteRules.WorldWindowSeconds);
            if (!EmoteRules.WorldAllows(Recent.Count)) return false;
            // Leisure skips the villager's own gap and the stillness test; only the colony cap
            // limits it. A refused emote is not counted.
            if (!animation.Emote(LeisureEmotes[Random.Range(0, LeisureEmotes.Length)])) return false;

            // Counted under the one colony-wide cap.
            Recent.Add(now);
            return true;
        }

        private static readonly string[] LeisureEmotes =
            { "laugh", "cheer", "point", "thumbsup", "shrug", "flex", "laugh", "wave" };

        /// <summary>Plays an emote for a moment, if the villager's gap and the colony's cap allow it.</summary>
        /// <param name="villager">The emoter.</param>
        internal static bool Try(Villager villager, EmoteMoment moment)
        {
            if (villager == null || LifeSettings.Current.Emotes == LifeLevel.Off) return false;

            ZNetView view = Records.View(villager);
            if (view == null || !view.IsOwner()) return false;

            Character character = villager.Body;
            VillagerAnimation animation = villager.Animation;
            if (character == null || animation == null) return false;

            EmoteMemory memory = villager.Memory.Of<EmoteMemory>();
            float now = Time.time;

            // Own gap first — nothing above it touches a cap or a draw.
            if (!EmoteRules.Due(now, memory.LastAt, memory.Gap)) return false;

            // Then the colony-wide clock: prune, then check the cap.
            Recent.RemoveAll(at => now - at > EmoteRules.WorldWindowSeconds);
            if (!EmoteRules.WorldAllows(Recent.Count)) return false;

            // Still, not seated, not resting and not fighting.
            bool seated = character is Humanoid sitter && (sitter.IsSitting() || sitter.IsAttached());
            // Any attacker CombatWitness knows of counts as fighting.
            bool fighting = CombatWitness.WhoAttacked(character) != null;

            if (!EmoteRules.May(character.GetVelocity().magnitude < 0.5f, fighting, villager.State.Resting, seated))
            {
                return false;
            }

            // The shortest gap is the configured minimum scaled for the emote level.
            float gap = ModConfig.EmoteMinSeconds.Value * LifeTuningRules.Gap(LifeSettings.Current.Emotes);

            // A moment not taken still waits half a gap before the next try.
            if (!EmoteRules.Takes(moment, Random.value))
            {
                // A passed-over moment still stamps LastAt, so the villager waits half a gap; for
                // example, 30 seconds becomes 15.
                memory.LastAt = now;
                memory.Gap = gap / 2f;
                return false;
            }

            // A refused emote leaves the memory and the cap untouched, so the next call can try
            // again at once.
            if (!animation.Emote(EmoteRules.Pick(moment, Random.value))) return false;

            memory.LastAt = now;
            // The next wait runs from the shortest gap up to about 2.67 times it.
            memory.Gap = EmoteRules.Gap(gap, Random.value);

            Recent.Add(now);
            return true;
        }

        internal sealed class EmoteMemory
        {
            internal float LastAt;

            /// <summary>This villager's own wait before the next emote.</summary>
            internal float Gap;
        }
    }
}
