using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// The moods and memories Level 5 computes, said OUT LOUD -- so a player
    /// sees the Kolony living, not a stat.
    ///
    /// Short, readable, rate-limited: every line goes through one queue, so
    /// two villagers sharing a corner take turns instead of talking over each
    /// other, and villagers only speak while a player is within hearing.
    /// Remarks -- hungry, tired, unhappy, friends, rivals -- come on a rest
    /// that the SmallTalk level stretches, and never every frame.
    /// </summary>
    internal sealed class LifeTalk : MonoBehaviour
    {
        private const float LineSeconds = 5f;
        private const float BetweenLines = 2.4f;
        private const float HearMeters = 30f;
        private const float TalkAgainSeconds = 8f;

        /// One queue for the whole set of Kolony villagers: when several are
        /// mid-chat around the same corner, their lines take turns instead of
        /// talking over each other.
        private static float _quietUntil;
        private static int _said; // varies lines from one another

        private struct Queued
        {
            internal GameObject Speaker;
            internal string Text;
            internal float At;
        }
        private static readonly List<Queued> Queue = new List<Queued>();
        private static readonly Dictionary<string, float> AskedAt = new Dictionary<string, float>();

        internal static void Register(GameObject host)
        {
            host.AddComponent<LifeTalk>();
        }

        private void Update()
        {
            try
            {
                float now = Time.time;
                // One queued line at a time.
                for (int i = 0; i < Queue.Count; i++)
                {
                    if (Queue[i].At > now) continue;
                    Queued q = Queue[i];
                    Queue.RemoveAt(i);
                    // A speaker destroyed while queued is dropped silently but still used its slot
                    // in the pacing.
                    if (q.Speaker != null) Net.Speech.Say(q.Speaker, q.Text, LineSeconds);
                    break;
                }
                Feast.Tick(now);
                Party.SeaLookout.Tick(now);
            }
            catch (System.Exception ex)
            {
                // Any throw is reported and swallowed so the feast and lookout ticks keep running
                // next frame.
                Patches.Guarded.Complain("LifeTalk", ex);
            }
        }

        private static void Say(GameObject speaker, string text, float after = 0f)
        {
            if (speaker == null || string.IsNullOrEmpty(text)) return;
            // A line is never scheduled before the previous one ends plus the gap; e.g. two at
            // once fire 2.4 s apart.
            float at = Mathf.Max(Time.time + after, _quietUntil);
            Queue.Add(new Queued { Speaker = speaker, Text = text, At = at });
            _quietUntil = at + BetweenLines;
            _said++;
        }

        private static int Seed(Villager v, int salt)
        {
            // Mixing in _said and the day makes repeated asks vary; the mask keeps the seed
            // non-negative.
            return (v.DisplayName().GetStableHashCode()
                ^ (salt * 7919) ^ (_said * 31) ^ ChronicleDay()) & 0x7FFFFFFF;
        }

        /// The chronicle's day, so the lines vary from one day to the next.
        private static int ChronicleDay()
        {
            return Colonies.ChronicleLog.DayNow;
        }

        /// -- the player greet-back (talk with a villager) ---------------------

        /// Ask a villager how they are (VillagerTalk): a greeting, then what
        /// is on their mind.
        internal static void Converse(Villager villager, string player)
        {
            if (villager == null || !ModConfig.VillagerTalk.Value) return;
            // Rate-limited PER PLAYER FOR THIS VILLAGER: one ask at a time, and
            // one player's talk never blocks another's.
            string key = villager.Id.ToString() + "|" + player;
            float at;
            // Asks inside 8 s by the same player to the same villager are ignored.
            if (AskedAt.TryGetValue(key, out at) && Time.time - at < TalkAgainSeconds) return;
            // When more than 256 keys pile up all are forgotten, so the map cannot grow without
            // bound.
            if (AskedAt.Count > 256) AskedAt.Clear();
            AskedAt[key] = Time.time;

            ZDO z = Records.ZdoOf(villager);
            LifeRecord life = VillagerLife.Of(z);

            // The villager ANSWERS THE PLAYER -- a greet, then what is on their
            // mind (mood, what they want, who they are with).
            GameObject speaker = villager.gameObject;
            Say(speaker, LifeLines.Pick(Topic.Greeting,
                Seed(villager, 1), player, "", "", ""), 0f);
            if (ModConfig.VillagerMoods.Value && life.Rolled)
            {
                MoodBand band = MoodRules.Band(life.Mood);
                string reason = Strongest(life.Reasons, band == MoodBand.Happy
                    || band == MoodBand.Content);
                Say(speaker, LifeLines.Pick(LifeLines.Feeling(band),
                    Seed(villager, 2), player, "", "", reason), 0f);
                string want = MoodRules.Want(life.Reasons);
                // A want is only voiced when Content or lower; Happy villagers never ask for
                // anything.
                if (want.Length > 0 && band <= MoodBand.Content)
                    Say(speaker, LifeLines.Pick(Topic.Want,
                        Seed(villager, 3), player, "", want, ""), 0f);
            }
            if (VillagerLife.Relations && life.Rolled)
            {
                Topic about;
                string who = Someone(life, out about);
                if (who.Length > 0)
                    Say(speaker, LifeLines.Pick(about,
                        Seed(villager, 4), player, who, "", ""), 0f);
            }
        }

        private static string Strongest(List<MoodReason> reasons, bool good)
        {
            foreach (MoodReason r in reasons)
                if (good ? r.Points > 0 : r.Points < 0) return r.Words;
            return string.Empty;
        }

        private static string Someone(LifeRecord life, out Topic topic)
        {
            topic = Topic.Friend;
            if (!string.IsNullOrEmpty(life.Partner))
            {
                string n = NameOf(life.Partner);
                if (n.Length > 0) { topic = Topic.Partner; return n; }
            }
            string f = string.Empty, r = string.Empty;
            // Starting at the thresholds means only scores at or past them count; the most extreme
            // of each kind wins.
            float hi = RelationRules.FriendAt, lo = RelationRules.RivalAt;
            foreach (KeyValuePair<string, float> kv in life.Relations)
            {
                if (kv.Value >= hi) { hi = kv.Value; f = kv.Key; }
                else if (kv.Value <= lo) { lo = kv.Value; r = kv.Key; }
            }
            // A friend is named before a rival; the topic stays Friend only on this path.
            if (f.Length > 0) return NameOf(f);
            topic = Topic.Rival;
            // With neither friend nor rival the topic is left as Rival but the empty name tells
            // callers to skip it.
            return r.Length > 0 ? NameOf(r) : string.Empty;
        }

        internal static string NameOf(string token)
        {
            // Linear scan of all live villagers; a token whose villager is not loaded gives an
            // empty name.
            foreach (Villager v in Villager.Instances)
                if (v != null && PersistentZdoReference.Get(Records.ZdoOf(v)) == token)
                    return v.DisplayName();
            return string.Empty;
        }

        internal static Villager ByToken(string token)
        {
            foreach (Villager v in Villager.Instances)
                if (v != null && PersistentZdoReference.Get(Records.ZdoOf(v)) == token)
                    return v;
            return null;
        }

        /// -- remarks, one at a time, rate-limited, only while a player is near ---

        /// The remarks -- hunger, rest, mood, company, bickering -- said only
        /// while a player is within hearing.
        internal static void Remark(Villager villager, LifeRecord life,
            VillagerLife.LifeMemory mem)
        {
            // Checked before the rest timer so a remark is not spent while nobody can hear it.
            if (!PlayersNear.Within(villager.transform.position, HearMeters)) return;
            MoodBand band = ModConfig.VillagerMoods.Value
                ? MoodRules.Band(life.Mood) : MoodBand.Content;
            // The rest between remarks depends on traits and mood (LifeLines.BarkRest).
            float rest = LifeLines.BarkRest(life.Traits, band)
                * (1f + UnityEngine.Random.value) * LifeTuningRules.Gap(LifeSettings.Current.Talk);
            if (Time.time - mem.LastBark < rest) return;
            // Stamped before choosing a topic, so a turn that ends saying nothing still waits a
            // full rest.
            mem.LastBark = Time.time;

            VillagerState s = villager.State;
            Topic t;
            string name = string.Empty, reason = string.Empty;
            if (Hunger.Wants(s.Fed, ModConfig.HungryBelowSeconds.Value))
                t = Topic.Hungry;
            else if (Resting.Now(s) < 20f)
                t = Topic.Tired;
            else if (band <= MoodBand.Unhappy)
            {
                t = Topic.FeelingLow;
                reason = Strongest(life.Reasons, false);
            }
            else
            {
                Villager rival;
                if (VillagerLife.Relations && RivalNear(villager, life, out rival))
                {
                    // Both sides remember the quarrel, each under the other's display name.
                    Duet(villager, rival, Topic.Bicker, Topic.BickerBack);
                    VillagerLife.Remember(Records.ZdoOf(villager),
                        MemoryKind.Bickered, rival.DisplayName());
                    VillagerLife.Remember(Records.ZdoOf(rival),
                        MemoryKind.Bickered, villager.DisplayName());
                    return;
                }
                if (EnvMan.instance != null && LifeSettings.Phase(life.Traits) != DayPhase.Work)
                    t = Topic.Night;
                else if (VillagerLife.Relations && (name = Someone(life, out t)).Length > 0)
                { } // Someone set the topic and the name
                else if (band == MoodBand.Happy)
                {
                    t = Topic.FeelingHappy;
                    reason = Strongest(life.Reasons, true);
                }
                else return;
            }
            Say(villager.gameObject, LifeLines.Pick(t, Seed(villager, 5),
                "", name, "", reason), 0f);
        }

        private static bool RivalNear(Villager villager, LifeRecord life, out Villager rival)
        {
            rival = null;
            foreach (KeyValuePair<string, float> kv in life.Relations)
            {
                if (kv.Value > RelationRules.RivalAt) continue;
                Villager v = ByToken(kv.Key);
                // Ground distance only, so height differences do not stop a bicker within 6 m.
                if (v != null && Utils.DistanceXZ(v.transform.position, villager.transform.position) <= 6f)
                { rival = v; return true; }
            }
            return false;
        }

        /// Two villagers say something TO EACH OTHER, close together -- only
        /// when a player is near enough to be given the exchange.
        internal static void Duet(Villager a, Villager b, Topic first, Topic reply)
        {
            if (a == null || b == null || !ModConfig.VillagerTalk.Value) return;
            if (!PlayersNear.Within(a.transform.position, HearMeters)) return;
            // Both lines queue through Say, so the reply comes after the first with the usual gap.
            Say(a.gameObject, LifeLines.Pick(first, Seed(a, 6), "", b.DisplayName(), "", ""), 0f);
            Say(b.gameObject, LifeLines.Pick(reply, Seed(b, 7), "", a.DisplayName(), "", ""), 0f);
        }

        /// One short line -- only when a player is near enough to be given it.
        internal static void Line(Villager villager, Topic topic, string other = "")
        {
            if (villager == null || !ModConfig.VillagerTalk.Value) return;
            if (!PlayersNear.Within(villager.transform.position, HearMeters)) return;
            Say(villager.gameObject, LifeLines.Pick(topic, Seed(villager, 8),
                "", other, "", ""), 0f);
        }
    }
}
