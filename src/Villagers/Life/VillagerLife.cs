using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// Wires the procedural life - traits, moods, relationships - into the villager: rolling each
    /// one's nature once, ticking the slow trackers, turning all of it into the factors that
    /// jobs, conversation and the mood check read.
    /// </summary>
    internal static class VillagerLife
    {
        /// <summary>Per-villager lifetime state, serialised on the villager's ZDO (so it belongs to the owner).</summary>
        internal static readonly int Key = "jalnolor.life.v1".GetStableHashCode();

        private const float TickSeconds = 5f;
        private const float RelationSeconds = 60f;
        private const float NearMeters = 8f;
        private const float TogetherMeters = 10f;
        private const float KeepMoodSeconds = 300f;

        /// <summary>The decoded <see cref="LifeRecord"/> for each villager, with the raw string it was read from.</summary>
        private sealed class Held { internal string Raw; internal LifeRecord Life; }
        private static readonly Dictionary<ZDOID, Held> Cache = new Dictionary<ZDOID, Held>();

        /// <summary>
        /// Cached records are keyed by ZDOID, which belongs to one world, so they're dropped
        /// whenever the world resets.
        /// </summary>
        static VillagerLife() => WorldScoped.OnReset(Cache.Clear);

        /// <summary>This villager's lifetime state off its ZDO - a fresh, unrolled one for anything else.</summary>
        internal static LifeRecord Of(ZDO zdo)
        {
            if (zdo == null) return new LifeRecord();
            string raw = zdo.GetString(Key, string.Empty);
            // decoding allocates, so it's only done when the raw string has changed.
            if (Cache.TryGetValue(zdo.m_uid, out Held held) && held.Raw == raw) return held.Life;
            // A flood of distinct villagers drops every decoded entry rather than evicting one;
            // the next read of each just decodes again.
            if (Cache.Count > 512) Cache.Clear();
            held = new Held { Raw = raw, Life = LifeRecord.Decode(raw) };
            Cache[zdo.m_uid] = held;
            return held.Life;
        }

        internal static LifeRecord Of(Villager villager) => Of(Records.ZdoOf(villager));
        internal static IList<Trait> Traits(ZDO zdo) => ModConfig.VillagerTraits.Value && zdo != null ? Of(zdo).Traits : None;
        internal static IList<Trait> Traits(Villager villager) => Traits(Records.ZdoOf(villager));
        /// <summary>
        /// A state that isn't valid gets the shared empty list, the same as a missing ZDO or traits
        /// switched off.
        /// </summary>
        internal static IList<Trait> Traits(VillagerState state) => state.IsValid ? Traits(state.Record) : None;

        /// <summary>
        /// Anyone unrolled, or any world with moods off, reads as Content, so no mood modifier
        /// comes into play for them.
        /// </summary>
        internal static MoodBand Band(ZDO zdo) =>
            !ModConfig.VillagerMoods.Value || zdo == null || !Of(zdo).Rolled
                ? MoodBand.Content
                : MoodRules.Band(Of(zdo).Mood);

        /// <summary>How fast this villager gets through this job - their nature and (optionally) mood.</summary>
        internal static float WorkFactor(Villager villager, int skill)
        {
            ZDO zdo = Records.ZdoOf(villager);
            if (zdo == null) return 1f;
            IList<Trait> core = Traits(zdo);
            // With MoodAffectsSpeed off the mood term is 1, and pace rests on nature, skill
            // affinity and build pace alone.
            float mood = LifeSettings.Current.MoodAffectsSpeed ? MoodRules.Pace(Band(zdo), TraitRules.MoodSwing(core)) : 1f;
            // Only the build skill is scaled by build pace; every other skill gets 1 here.
            float yield = skill == (int)Skill.Building ? TraitRules.BuildPace(core) : 1f;
            return TraitRules.Pace(core) * TraitRules.SkillAffinity(core, skill) * mood * yield;
        }
        internal static float Learning(Villager villager, int skill) => TraitRules.SkillAffinity(Traits(villager), skill);
        /// <summary>How quickly this villager tires.</summary>
        internal static float Tiring(VillagerState state) => TraitRules.Tiring(Traits(state));
        /// <summary>How fast this villager gets hungry.</summary>
        internal static float Appetite(VillagerState state) => TraitRules.Appetite(Traits(state));
        internal static float TalkRest(Villager villager) => TraitRules.TalkRest(Traits(villager)) * LifeTuningRules.Gap(LifeSettings.Current.Talk);
        /// <summary>
        /// Shared by every caller that gets no traits, so it is never added to here.
        /// </summary>
        private static readonly IList<Trait> None = new List<Trait>();

        private static void Save(ZDO zdo, LifeRecord life)
        {
            if (zdo == null || !zdo.IsOwner()) return;
            string raw = life.Encode();
            // An unchanged encoding skips the network write, which keeps the five-second tick from
            // dirtying the ZDO every time.
            if (Cache.TryGetValue(zdo.m_uid, out Held held) && held.Raw == raw) return;
            zdo.Set(Key, raw);
            // The cache holds this same object, so later reads hand back the instance just saved
            // rather than a decoded copy.
            Cache[zdo.m_uid] = new Held { Raw = raw, Life = life };
        }

        /// <summary>Notes something that happened to this villager.</summary>
        internal static void Remember(ZDO zdo, MemoryKind kind, string about)
        {
            if (zdo == null || !zdo.IsOwner() || !ModConfig.VillagerMoods.Value) return;
            LifeRecord life = Of(zdo);
            // No memories are kept before the nature is rolled, so the record stays fresh until
            // Ensure has run.
            if (!life.Rolled) return;
            MemoryRules.Add(life.Memories, new Memory { Kind = kind, At = WorldClock.Now, About = LifeRecord.Clean(about) },
                WorldClock.Now, DayLength);
            Save(zdo, life);
            Log.Info("[life] " + new VillagerState(zdo).Name + " remembers: " + MemoryRules.Words(kind, about));
        }

        /// <summary>Notes something a whole settlement shared.</summary>
        internal static void RememberAll(ZDOID colony, MemoryKind kind, string about, ZDOID except = default(ZDOID))
        {
            foreach (Villager villager in Villager.Instances)
            {
                ZDO zdo = Records.ZdoOf(villager);
                // Only villagers this instance owns are written; everyone else's owner gets the
                // memory from its own call.
                if (zdo == null || zdo.m_uid == except || !zdo.IsOwner()) continue;
                Colony mine = Colony.FindFor(zdo);
                if (mine != null && mine.Id == colony) Remember(zdo, kind, about);
            }
        }

        /// <summary>Tells a settlement who fell - a friend grieves differently.</summary>
        internal static void Fell(ZDOID colony, string name, string token)
        {
            foreach (Villager villager in Villager.Instances)
            {
                ZDO zdo = Records.ZdoOf(villager);
                if (zdo == null || !zdo.IsOwner()) continue;
                Colony mine = Colony.FindFor(zdo);
                if (mine == null || mine.Id != colony) continue;
                LifeRecord life = Of(zdo);
                // Friendship is read from the survivor's side: 50 or more toward the fallen one's
                // token makes it grief for a friend.
                bool grieve = Relations && !string.IsNullOrEmpty(token)
                    && life.Relations.TryGetValue(token, out float how) && how >= 50f;
                Remember(zdo, grieve ? MemoryKind.FriendFell : MemoryKind.NeighbourFell, name);
            }
            if (Relations) Feast.Remembrance(colony, name);
        }

        /// <summary>Seconds in an in-game day - the span the shared experience is measured in.</summary>
        private static float DayLength => EnvMan.instance != null ? Mathf.Max(RelationSeconds, EnvMan.instance.m_dayLengthSec) : 1800f;

        /// <summary>Relationships are optional on top of the life card - temperament and moods stand alone.</summary>
        internal static bool Relations => FeatureGates.Life && ModConfig.VillagerRelations.Value;

        /// <summary>What the slow tick keeps for each villager between runs.</summary>
        internal sealed class LifeMemory
        {
            internal float NextTick;
            internal float NextRelations;
            internal bool Ensured;
            /// <summary>When they last said something aloud.</summary>
            internal float LastBark = -999f;
            internal float Stride = 1f;
            internal MoodBand LastBand = MoodBand.Content;
        }

        /// <summary>
        /// Scales this villager's body speeds off its prefab's by the walking pace their nature allows,
        /// whenever that pace has changed.
        /// </summary>
        private static void Stride(Villager villager, LifeMemory mem)
        {
            float factor = TraitRules.WalkSpeed(Traits(villager));
            // Changes under a thousandth are ignored, so body speeds are only rewritten when the
            // factor really moves.
            if (Math.Abs(factor - mem.Stride) < 0.001f) return;
            ZDO zdo = Records.ZdoOf(villager);
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Character body = villager.Body;
            Character pace = prefab != null ? prefab.GetComponent<Character>() : null;
            // The stored stride stays as it was when there's no body or prefab, so the next tick
            // tries again.
            if (body == null || pace == null) return;
            // Scaled from the prefab's speeds, not the body's current ones, so repeated changes
            // never compound.
            body.m_walkSpeed = pace.m_walkSpeed * factor;
            body.m_speed = pace.m_speed * factor;
            body.m_runSpeed = pace.m_runSpeed * factor;
            mem.Stride = factor;
        }

        /// <summary>
        /// Rolls a villager their nature the first time they're seen by this game - anyone from a world
        /// without it, or a save from before it existed. The roll is seeded off their stable reference,
        /// so it's the same whatever order they load in.
        /// </summary>
        internal static void Ensure(Villager villager)
        {
            LifeMemory mem = villager.Memory.Of<LifeMemory>();
            if (mem.Ensured) return;
            ZDO zdo = Records.ZdoOf(villager);
            // Ensured is only set once the owner handles it, so a non-owner keeps checking until
            // it becomes the owner.
            if (zdo == null || !zdo.IsOwner()) return;
            mem.Ensured = true;
            LifeRecord life = Of(zdo);
            string token = PersistentZdoReference.Ensure(zdo);
            if (life.Rolled)
            {
                // Records rolled under an older version are re-rolled once, from the same token
                // seed, and keep their mood and memories.
                if (life.TraitsVersion >= 2) return;
                List<string> was = new List<string>();
                foreach (Trait old in life.Traits) was.Add(TraitRules.Name(old));
                life.Traits.Clear();
                // The seed is the persistent token's stable hash, so every peer and every load
                // rolls this villager the same nature.
                life.Traits.AddRange(TraitRules.Roll(token.GetStableHashCode(), 2));
                life.TraitsVersion = 2;
                Save(zdo, life);
                List<string> now = new List<string>();
                foreach (Trait fresh in life.Traits) now.Add(TraitRules.Name(fresh));
                Log.Info("[life] " + villager.DisplayName() + "'s nature re-rolled: was " + string.Join(", ", was.ToArray()) + ", now " + string.Join(", ", now.ToArray()));
                return;
            }
            life.TraitsVersion = 2;
            life.Traits.AddRange(TraitRules.Roll(token.GetStableHashCode(), 2));
            life.HireDay = Colonies.ChronicleLog.DayNow;
            // A newcomer starts at 60, with its recorded moment set now so easing begins from the
            // hire.
            life.Mood = 60f;
            life.MoodAt = WorldClock.Now;
            // remember being taken in.
            MemoryRules.Add(life.Memories, new Memory { Kind = MemoryKind.Welcomed, At = WorldClock.Now },
                WorldClock.Now, DayLength);
            Save(zdo, life);
            List<string> names = new List<string>();
            foreach (Trait trait in life.Traits) names.Add(TraitRules.Name(trait));
            Log.Info("[life] " + villager.DisplayName() + " is " + string.Join(", ", names.ToArray()));
        }

        /// <summary>Runs the governor's slow tick for this one.</summary>
        internal static void Tick(Villager villager)
        {
            if (!ModConfig.VillagerTraits.Value && !ModConfig.VillagerMoods.Value) return;
            Ensure(villager);
            LifeMemory mem = villager.Memory.Of<LifeMemory>();
            Stride(villager, mem);
            float now = Time.time;
            // Stride runs every call, but the rest is throttled to once per TickSeconds of real
            // time for each villager.
            if (now < mem.NextTick) return;
            mem.NextTick = now + TickSeconds;
            ZDO zdo = Records.ZdoOf(villager);
            if (zdo == null || !zdo.IsOwner()) return;  // the owner's instance does the thinking - nobody else's does
            LifeRecord life = Of(zdo);
            if (!life.Rolled) return;
            VillagerState state = villager.State;
            Colony colony = Colony.FindFor(zdo);
            if (Relations && now >= mem.NextRelations)
            {
                mem.NextRelations = now + RelationSeconds;
                Relate(villager, zdo, life, colony);
            }
            if (ModConfig.VillagerMoods.Value) Feel(villager, zdo, life, state, colony, mem);
            // Saved after both relations and mood; Save skips the write when the encoding hasn't
            // changed.
            Save(zdo, life);
            // talk is skipped outright when its switch is off
            if (ModConfig.VillagerTalk.Value && LifeSettings.Current.Talk != LifeLevel.Off && Leisure.Active(villager))
                LifeTalk.Remark(villager, life, mem);
        }

        /// <summary>
        /// Where their mood sits now - the things at their door and who they know, weighed against their
        /// nature - and whether that's worth a line.
        /// </summary>
        private static void Feel(Villager villager, ZDO zdo, LifeRecord life, VillagerState state,
            Colony colony, LifeMemory mem)
        {
            float food = state.Fed;
            MoodFacts facts = new MoodFacts
            {
                Starving = Hunger.IsStarving(food),
                Hungry = Hunger.Wants(food, ModConfig.HungryBelowSeconds.Value),
                WellFed = food > ModConfig.FedCapSeconds.Value * 0.6f,
                GoodMeal = state.MealHealth >= 30f,
                Energy = Resting.Now(state),
                HasPartner = !string.IsNullOrEmpty(life.Partner) && Relations
            };
            if (colony != null)
            {
                StructureRecord bed = SettlementIndex.BedOf((Settlement)colony, zdo.m_uid);
                ZDO slept = bed != null ? Records.Zdo(bed.Id) : null;
                if (slept != null)
                {
                    facts.HasBed = true;
                    Comfort.Reading where = Comfort.For(zdo.m_uid, slept.GetPosition());
                    facts.Comfort = where.Level;
                    facts.BedSheltered = where.Sheltered;
                }
            }
            Company(villager, life, out facts.Company, out facts.Friends, out facts.Rivals);
            double now = WorldClock.Now;
            float standing = 0f;
            IList<Trait> nature = life.Traits;
            foreach (Memory remembered in life.Memories)
                standing += MemoryRules.Now(remembered.Kind, remembered.At, now, DayLength,
                    remembered.Kind == MemoryKind.RaidFoughtOff ? TraitRules.RaidFeeling(nature) : 1f);
            float target = MoodRules.Target(facts, nature, Mathf.RoundToInt(standing), life.Reasons);

            // eased toward the target by the in-game hours since it was last recorded, two days at most.
            double hours = life.MoodAt > 0 ? (now - life.MoodAt) / (DayLength / 24.0) : 0d;
            float eased = life.MoodAt > 0 ? MoodRules.Step(life.Mood, target, (float)Math.Min(hours, 48d)) : target;
            // a drift of under a point within the same band isn't recorded until it has held a while,
            // or the recorded moment would keep moving and they'd never settle.
            if (life.MoodAt <= 0d
                || Math.Abs(eased - life.Mood) >= 1f
                || MoodRules.Band(eased) != MoodRules.Band(life.Mood)
                || now - life.MoodAt >= KeepMoodSeconds)
            {
                life.Mood = eased;
                life.MoodAt = now;
            }

            MoodBand band = MoodRules.Band(life.Mood);
            if (band != mem.LastBand)
            {
                Log.Info(string.Format("[life] {0} is now {1} ({2:0}): {3}", villager.DisplayName(), MoodRules.Word(band).ToLowerInvariant(), life.Mood, Why(life.Reasons)));
                // Content is announced only when rising into Happy from below, not on any other
                // band change.
                if (band == MoodBand.Happy && mem.LastBand < MoodBand.Happy) Moods.Content(villager);
                mem.LastBand = band;
            }
        }

        /// <summary>The few reasons behind a mood, for the log - the caps keep it from reading the whole list.</summary>
        internal static string Why(List<MoodReason> reasons, int most = 4)
        {
            List<string> parts = new List<string>();
            foreach (MoodReason reason in reasons)
            {
                // Stops at most reasons, four by default, in the order the list holds them.
                if (parts.Count >= most) break;
                parts.Add((reason.Points > 0 ? "+" : string.Empty) + reason.Points + " " + reason.Words);
            }
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "nothing much";
        }

        /// <summary>How many villagers are nearby, and how many of those are friends - and rivals - by this one.</summary>
        private static void Company(Villager villager, LifeRecord life, out int company, out int friends, out int rivals)
        {
            company = friends = rivals = 0;
            Vector3 near = villager.transform.position;
            foreach (Villager other in Villager.Instances)
            {
                // Distance is on the ground plane only, so height differences don't count toward
                // the 8 m.
                if (other == null || other == villager || Utils.DistanceXZ(other.transform.position, near) > NearMeters) continue;
                company++;
                // The head count still includes everyone nearby when relations are off; friends
                // and rivals stay zero.
                if (!Relations) continue;
                ZDO theirs = Records.ZdoOf(other);
                string token = PersistentZdoReference.Get(theirs);
                if (string.IsNullOrEmpty(token) || !life.Relations.TryGetValue(token, out float how)) continue;
                if (how >= 50f) friends++;
                else if (how <= -50f) rivals++;
            }
        }

        /// <summary>
        /// Adds to how they feel about whoever they're close to, fades how they feel about everyone else,
        /// and makes a partnership between two who are drawn to each other.
        /// </summary>
        private static void Relate(Villager villager, ZDO zdo, LifeRecord life, Colony colony)
        {
            // The fraction of a game day in one relation pass; with a 1800 s day that's 60/1800,
            // about 0.033.
            float years = RelationSeconds / DayLength;
            HashSet<string> close = new HashSet<string>();
            Vector3 near = villager.transform.position;
            bool resting = LifeSettings.Phase(life.Traits) == DayPhase.Recreation;
            string mine = PersistentZdoReference.Get(zdo);

            foreach (Villager other in Villager.Instances)
            {
                if (other == null || other == villager) continue;
                ZDO theirs = Records.ZdoOf(other);
                if (theirs == null || Utils.DistanceXZ(other.transform.position, near) > TogetherMeters) continue;
                Colony away = Colony.FindFor(theirs);
                // Only people from the same colony count; a villager with no colony builds no
                // relations at all.
                if (colony == null || away == null || away.Id != colony.Id) continue;
                string token = PersistentZdoReference.Get(theirs);
                if (string.IsNullOrEmpty(token)) continue;
                close.Add(token);
                LifeRecord them = Of(theirs);
                float affinity = RelationRules.Affinity(life.Traits, them.Traits);
                // Someone not yet known starts from 0, since TryGetValue leaves the out value at
                // its default.
                life.Relations.TryGetValue(token, out float had);
                float grew = RelationRules.Gain(had, RelationSeconds, affinity);
                life.Relations[token] = grew;
                Milestone(villager.DisplayName(), other.DisplayName(), had, grew);

                // both unattached and drawn to each other - and the other's side is only written where it's owned
                if (string.IsNullOrEmpty(life.Partner) && string.IsNullOrEmpty(them.Partner)
                    && !string.IsNullOrEmpty(mine)
                    && them.Relations.TryGetValue(mine, out float pulling)
                    && RelationRules.Partners(grew, pulling, true, true, resting)
                    && theirs.IsOwner())
                {
                    life.Partner = token;
                    them.Partner = mine;
                    Save(theirs, them);
                    Remember(zdo, MemoryKind.Partnered, other.DisplayName());
                    Remember(theirs, MemoryKind.Partnered, villager.DisplayName());
                    if (colony != null) ChronicleLog.Event(colony.Id, villager.DisplayName() + " and " + other.DisplayName() + " are partners now");
                    // out loud, as far as hearing reaches - the settlement knows too
                    LifeTalk.Duet(villager, other, Topic.Partner, Topic.Partner);
                }
            }

            // anyone not close any more has that much less of a reason to be thought of that way
            List<string> known = new List<string>(life.Relations.Keys);
            foreach (string token in known)
            {
                if (close.Contains(token)) continue;
                float now = RelationRules.Fade(life.Relations[token], years);
                // Fading right down to exactly zero removes the entry, so the dictionary drops
                // people no longer close.
                if (now == 0f) life.Relations.Remove(token); else life.Relations[token] = now;
            }
        }

        /// <summary>
        /// Adds to how a pair get on, on both sides, as if they'd spent <paramref name="seconds"/> together.
        /// Used for the little conversations; reconciling softens what each holds against the other first.
        /// </summary>
        internal static void Bond(Villager a, Villager b, float seconds, bool reconcile)
        {
            ZDO zoa = Records.ZdoOf(a), zob = Records.ZdoOf(b);
            if (zoa == null || zob == null) return;
            LifeRecord lifea = Of(zoa), lifeb = Of(zob);
            if (!lifea.Rolled || !lifeb.Rolled) return;
            string teb = PersistentZdoReference.Get(zoa), theb = PersistentZdoReference.Get(zob);
            if (string.IsNullOrEmpty(teb) || string.IsNullOrEmpty(theb)) return;
            float affinity = RelationRules.Affinity(lifea.Traits, lifeb.Traits);
            lifea.Relations.TryGetValue(theb, out float ha);
            lifeb.Relations.TryGetValue(teb, out float hb);
            if (reconcile)
            {
                ha = RelationRules.Reconcile(ha);
                hb = RelationRules.Reconcile(hb);
            }
            // Affinity is floored at 0.5 here so even a poorly matched pair gains from talking;
            // Save only writes the sides this instance owns.
            lifea.Relations[theb] = RelationRules.Gain(ha, seconds, Math.Max(0.5f, affinity));
            lifeb.Relations[teb] = RelationRules.Gain(hb, seconds, Math.Max(0.5f, affinity));
            Save(zoa, lifea);
            Save(zob, lifeb);
        }

        /// <summary>Somewhere in these people there's someone this villager can't stand.</summary>
        internal static bool RivalIn(Villager villager, IEnumerable<Villager> them)
        {
            if (!Relations || them == null) return false;
            LifeRecord life = Of(villager);
            foreach (Villager other in them)
            {
                if (other == null || other == villager) continue;
                string theirs = PersistentZdoReference.Get(Records.ZdoOf(other));
                if (!string.IsNullOrEmpty(theirs) && life.Relations.TryGetValue(theirs, out float had) && had <= -50f) return true;
            }
            return false;
        }

        /// <summary>Announces it when a liking or a grudge has grown into something worth naming.</summary>
        private static void Milestone(string who, string other, float had, float now)
        {
            string was = RelationRules.Label(had), became = RelationRules.Label(now);
            // Only a change of label to a non-empty one is logged; falling back to no label stays
            // quiet.
            if (was == became || became.Length == 0) return;
            Log.Info(string.Format("[life] {0} and {1}: {2} ({3:0})", who, other, became, now));
        }
    }
}
