using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Resources;
using Jalnolor.Villagers.Life;
using UnityEngine;

namespace Jalnolor.Villagers
{
    // Ambient conversation between villagers idling in the same colony. The point is presence, not gameplay:
    // while it runs a villager is simply left alone, which is what turns a bench full of zeroes into a room.
    //
    // Bounded three ways: a per-villager rest of a few minutes, a hard cap on concurrent exchanges, and a
    // gap in the world between one exchange starting and the next.
    internal static class SmallTalk
    {
        // A reply waiting to be said.
        private struct Answer
        {
            /// <summary>
            /// The listener is held as an object, so a reply can still reach one that was removed
            /// before it was due.
            /// </summary>
            internal Villager Who;
            internal string Text;
            internal float At;
        }

        // Exchanges that have been struck and are still playing out, so the world cap counts participants
        // rather than decisions. Swept lazily when a decision is taken.
        private static readonly List<float> Running = new();
        /// <summary>
        /// Each entry is the time its exchange ends. The count is what the world cap is checked
        /// against.
        /// </summary>
        private static readonly List<Answer> Promised = new();

        // A look about, in seconds.
        private const float LookAtLeastSeconds = 1f;
        /// <summary>
        /// How long until the next look. Random.Range with floats can return either end.
        /// </summary>
        private const float LookAtMostSeconds = 2f;

        // When any exchange last started; seeded far in the past.
        private static float _lastAnywhere = -999f;

        // The frame the answers were last swept in, so the sweep runs once a frame.
        private static int _sweptOn = -1;

        /// <summary>
        /// Times here come from Time.time, so they must not carry across world resets.
        /// </summary>
        static SmallTalk() => WorldScoped.OnReset(Clear);

        internal static void Clear()
        {
            Running.Clear();
            Promised.Clear();
            _lastAnywhere = -999f;
            _sweptOn = -1;
        }

        /// <summary>Called from a villager's own idle tick: once a few real seconds, then nearly always returns at once.</summary>
        internal static void Tick(Villager villager, MonsterAI ai, VillagerState state)
        {
            if (villager == null || LifeSettings.Current.Talk == LifeLevel.Off) return;

            if (!Leisure.Active(villager)) return;

            // Runs before the cap check, so exchanges that have ended free their slot first.
            Sweep();

            if (!SmallTalkRules.WorldAllows(Running.Count, Time.time - _lastAnywhere)) return;

            Villager self = villager;

            if (self.Id.IsNone()) return;

            // A villager with a target is not chatting.
            if (ai != null && ai.GetTargetCreature() != null) return;

            if (state.Resting) return;

            // A per-villager quiet period after speaking or being spoken to.
            if (!SmallTalkRules.Rested(Time.time - When(self), RestFor(self))) return;

            if (!self.Memory.Of<TalkMemory>().Look.Due) return;

            // Rearmed even when no talk follows, so each villager looks about once every one to
            // two seconds.
            self.Memory.Of<TalkMemory>().Look.Rearm(Random.Range(LookAtLeastSeconds, LookAtMostSeconds));

            Villager nearest = Nearest(villager, out float nearestApart);

            // The nearest villager only; if they are busy or too far, nobody else is tried.
            if (nearest != null && SmallTalkRules.Opens(true, false, false, Ready(nearest), Running.Count,
                    Time.time - _lastAnywhere, Time.time - When(self), Time.time - When(nearest),
                    RestFor(self), nearestApart, 5f))
            {
                Exchange(villager, nearest);
            }
            else
            {
                // Otherwise a nearby player is worth a greeting.
                Player player = Player.GetClosestPlayer(villager.transform.position, 8f);

                // A player has no rest period of their own, so float.MaxValue stands in as "rested
                // forever".
                if (player != null && SmallTalkRules.Opens(true, false, false, true, Running.Count,
                        Time.time - _lastAnywhere, Time.time - When(self), float.MaxValue, RestFor(self),
                        Vector3.Distance(player.transform.position, villager.transform.position), 8f))
                {
                    Greet(villager, player);
                }
            }
        }

        // Once a frame: says the replies that are due and drops the exchanges that have played out.
        private static void Sweep()
        {
            // Many villagers tick in the same frame, and the sweep runs only for the first one.
            if (_sweptOn == Time.frameCount) return;

            _sweptOn = Time.frameCount;

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Promised.Count - 1; i >= 0; i--)
            {
                Answer promise = Promised[i];

                if (Time.time < promise.At) continue;

                Promised.RemoveAt(i);

                if (promise.Who != null)
                {
                    Say(promise.Who, promise.Text);
                    Emoting.Try(promise.Who, EmoteMoment.Reply);
                }
            }

            for (int i = Running.Count - 1; i >= 0; i--)
            {
                if (Time.time >= Running[i]) Running.RemoveAt(i);
            }
        }

        // The nearest other villager and how far apart: a conversation wants to be two people, not the
        // whole colony.
        private static Villager Nearest(Villager villager, out float apart)
        {
            apart = float.MaxValue;

            Villager choice = null;

            Vector3 here = villager.transform.position;

            foreach (Villager other in Villager.Instances)
            {
                if (other == null || other == villager) continue;

                float distance = Vector3.Distance(other.transform.position, here);

                // Ties keep the first villager found.
                if (distance >= apart) continue;

                apart = distance;

                choice = other;
            }

            return choice;
        }

        private static bool Ready(Villager other) => !other.State.Resting;

        private static void Exchange(Villager speaker, Villager listener)
        {
            SmallTalkLines.Pair(out string opener, out string answer);

            // The opener now, the answer a moment later: talk from one side at a time.
            Say(speaker, opener);
            // The 2.2 s gap falls inside the 6.7 s the exchange counts as running.
            Promised.Add(new Answer { Who = listener, Text = answer, At = Time.time + 2.2f });

            Started(speaker, listener, 6.7f);
        }

        private static void Greet(Villager speaker, Player player)
        {
            Say(speaker, SmallTalkLines.Greeting(player.GetPlayerName()));
            Emoting.Try(speaker, EmoteMoment.Greet);

            // A greeting has no listener, so only the speaker starts a rest period.
            Started(speaker, null, 4.5f);
        }

        // A fresh spread on every conversation, not one per villager.
        private static void Started(Villager speaker, Villager listener, float lasting)
        {
            float now = Time.time;

            _lastAnywhere = now;

            Running.Add(now + lasting);

            TalkMemory mem = speaker.Memory.Of<TalkMemory>();

            mem.Spoke = now;
            // Rest is 150–300 s scaled by the villager's own rate, drawn fresh for each exchange.
            mem.Rest = Jitter() * VillagerLife.TalkRest(speaker);

            if (listener == null) return;

            TalkMemory theirs = listener.Memory.Of<TalkMemory>();

            theirs.Spoke = now;
            theirs.Rest = Jitter() * VillagerLife.TalkRest(listener);
        }

        private static void Say(Villager villager, string text)
        {
            if (villager == null || string.IsNullOrEmpty(text)) return;

            Speech.Say(villager.gameObject, text, 4.5f);
        }

        /// <summary>
        /// The seam for the autonomous order's exchange step: the order decides when the room talks and
        /// this says it. Keeps the world cap and the voices' own pacing shared, so an order's dialogue
        /// counts toward — and can never exceed — what ambient talk would have allowed anyway.
        /// </summary>
        internal static bool Converse(Villager speaker, Villager listener)
        {
            if (speaker == null || listener == null || speaker == listener) return false;

            if (LifeSettings.Current.Talk == LifeLevel.Off) return false;

            Sweep();

            // Ordered exchanges skip the rest and distance checks; they keep only a hard cap of
            // two running at once.
            if (Running.Count >= 2) return false;

            Exchange(speaker, listener);

            return true;
        }

        private static float When(Villager who) => who.Memory.Of<TalkMemory>().Spoke;

        private static float RestFor(Villager who) => who.Memory.Of<TalkMemory>().Rest;

        /// <summary>
        /// A multiplier between 150 and 300.
        /// </summary>
        private static float Jitter() => 150f + Random.Range(0f, 150f);

        // ---- memory --------------------------------------------------------------------------------

        internal sealed class TalkMemory
        {
            // When a villager last spoke or was addressed, and how long they rest before the next time.
            internal Cadence Look;
            /// <summary>
            /// Seeded far in the past, so a new villager counts as rested.
            /// </summary>
            internal float Spoke = -999f;
            internal float Rest = 150f;
        }
    }
}
