/*
 * Pins the rule functions behind villagers' bags, emotes, gear, skills, talk, thinking, tools,
 * health, feasts, life tuning, memory, mood, relations, routine, schedules, traits, movement,
 * doors and hazards. Each test feeds chosen inputs and checks exact outputs, often on both sides
 * of a threshold. Most tests are plain calls with no game state. The Hazards and Comfort tests
 * start the game, change world fields or build colliders, and put them back or destroy them in
 * finally blocks. Local helpers build the argument lists, so each assert names only the flags or
 * values it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    public class VillagerRulesTests
    {
        /// <summary>
        /// Gathers the traits into a List. T() with no arguments gives an empty list rather than
        /// null; some calls below pass that empty list and others pass null.
        /// </summary>
        private static List<Trait> T(params Trait[] traits) => traits.ToList();

        /// <summary>
        /// Builds GearItemFacts with every unnamed flag false. The float slot between builds and
        /// throws is passed 0 in every case, so nothing here varies it.
        /// </summary>
        private static GearItemFacts Item(bool helmet = false, bool chest = false, bool legs = false, bool shoulder = false,
            bool utility = false, bool shield = false, bool torch = false, bool weapon = false, bool chops = false,
            bool picks = false, bool builds = false, bool throws = false)
            => new GearItemFacts(helmet, chest, legs, shoulder, utility, shield, torch, weapon, chops, picks, builds, 0f, throws);

        /// <summary>
        /// Wraps Locomotor.Decide so a case names only its true flags and every other TravelFacts
        /// flag is false. Decide() alone is a villager that is neither rescuing nor travelling.
        /// </summary>
        private static Locomotion Decide(bool rescuing = false, bool travelling = false, bool burstSpent = false,
            bool observed = false, bool stalled = false, bool polite = false, bool canStand = false, bool water = false,
            bool nearLand = false, bool route = false, bool indoors = false)
            => Locomotor.Decide(new TravelFacts(rescuing, travelling, burstSpent, observed, stalled, polite, canStand,
                water, nearLand, route, indoors));

        // ---- BagRules ----

        [Fact]
        public void APackKeepsGearAndTenMealsButNoGoodsUnlessAwayOrMending()
        {
            // Being in a party, on a trip or mending each keep even goods on their own, with fifty
            // meals already kept.
            Assert.True(BagRules.Keeps(inParty: true, false, false, false, false, 50, goods: true));
            Assert.True(BagRules.Keeps(false, onTrip: true, false, false, false, 50, goods: true));
            Assert.True(BagRules.Keeps(false, false, mending: true, false, false, 50, goods: true));

            Assert.True(BagRules.Keeps(false, false, false, gear: true, false, 50));
            // Goods outweigh gear. An item marked as both is let go when none of the first three
            // flags hold, even with no meals kept before.
            Assert.False(BagRules.Keeps(false, false, false, gear: true, false, 0, goods: true));

            // The tenth meal is kept, the eleventh let go.
            Assert.True(BagRules.Keeps(false, false, false, false, food: true, foodKeptBefore: 9));
            Assert.False(BagRules.Keeps(false, false, false, false, food: true, foodKeptBefore: 10));
            // Food that is also goods is let go, even as the first meal; an item that is none of
            // gear, food or goods is not kept.
            Assert.False(BagRules.Keeps(false, false, false, false, food: true, 0, goods: true));
            Assert.False(BagRules.Keeps(false, false, false, false, false, 0));
        }

        // ---- EmoteRules ----

        [Fact]
        public void AnEmoteComesFromItsMomentsTableAndAnIdleMomentOnlyByChance()
        {
            // The roll picks an entry of the moment's table. Rolls outside 0..1 still land on an
            // entry: 1 gives the idle table's cheer and -1 its shrug.
            Assert.Equal("laugh", EmoteRules.Pick(EmoteMoment.Idle, 0.5f));
            Assert.Equal("cheer", EmoteRules.Pick(EmoteMoment.Idle, 1f));
            Assert.Equal("shrug", EmoteRules.Pick(EmoteMoment.Idle, -1f));
            Assert.Equal("wave", EmoteRules.Pick(EmoteMoment.Greet, 0.1f));
            Assert.Equal("bow", EmoteRules.Pick(EmoteMoment.Greet, 0.7f));
            Assert.Equal("nonono", EmoteRules.Pick(EmoteMoment.Reply, 0.99f));
            Assert.Equal("flex", EmoteRules.Pick(EmoteMoment.Kill, 0.5f));
            Assert.Equal("thumbsup", EmoteRules.Pick(EmoteMoment.Made, 0f));
            // A moment with no table of its own picks from the idle one.
            Assert.Same(EmoteRules.Table(EmoteMoment.Idle), EmoteRules.Table((EmoteMoment)99));

            // An idle moment takes an emote only on a roll below 0.5, and 0.5 itself fails. A kill
            // takes one even at 0.99, so each moment has its own chance.
            Assert.True(EmoteRules.Takes(EmoteMoment.Idle, 0.49f));
            Assert.False(EmoteRules.Takes(EmoteMoment.Idle, 0.5f));
            Assert.True(EmoteRules.Takes(EmoteMoment.Kill, 0.99f));
        }

        [Fact]
        public void AVillagersGapSpreadsFromTheShortestAndTheColonyAllowsThreeAtOnce()
        {
            // 30 is the shortest gap. Rolls of 0.5 and 1 give 55 and 80, a roll of 2 gives the
            // same 80 as 1, and -1 gives the bare 30. These fit 30 plus 50 × the roll, with the
            // roll held to 0..1.
            Assert.Equal(55f, EmoteRules.Gap(30f, 0.5f), 3);
            Assert.Equal(80f, EmoteRules.Gap(30f, 1f), 3);
            Assert.Equal(80f, EmoteRules.Gap(30f, 2f), 3);
            Assert.Equal(30f, EmoteRules.Gap(30f, -1f), 3);
            // No gap at all becomes one second.
            Assert.Equal(1f, EmoteRules.Gap(0f, 0f), 3);
            // A negative shortest gap does not follow that spread: -5 with a full roll gives
            // 2.6667.
            Assert.Equal(2.6667f, EmoteRules.Gap(-5f, 1f), 3);

            // In these calls the first value is 100. A second value of 0 is due even with 999 as
            // the third. 50 and 50 reach exactly 100 and are due, while 50.1 and 50 fall short.
            Assert.True(EmoteRules.Due(100f, 0f, 999f));
            Assert.True(EmoteRules.Due(100f, 50f, 50f));
            Assert.False(EmoteRules.Due(100f, 50.1f, 50f));

            // The count passed is how many run already: two leave room for one more, and three
            // fill the colony's allowance.
            Assert.True(EmoteRules.WorldAllows(2));
            Assert.False(EmoteRules.WorldAllows(3));

            // Only a still villager may emote, and fighting, resting or being seated each forbid
            // it even when still.
            Assert.True(EmoteRules.May(still: true, false, false, false));
            Assert.False(EmoteRules.May(still: false, false, false, false));
            Assert.False(EmoteRules.May(true, fighting: true, false, false));
            Assert.False(EmoteRules.May(true, false, resting: true, false));
            Assert.False(EmoteRules.May(true, false, false, seated: true));
        }

        // ---- GearRules ----

        [Fact]
        public void GearFilesUnderItsMostSpecificSlotAndAToolBeforeAWeapon()
        {
            // The first matching slot in a fixed order wins. A helmet that is also a throwing
            // weapon files as Head, chest wins over legs, shield wins over torch and weapon, and
            // torch wins over weapon.
            Assert.Equal(GearCategory.Head, GearRules.Classify(Item(helmet: true, weapon: true, throws: true)));
            Assert.Equal(GearCategory.Chest, GearRules.Classify(Item(chest: true, legs: true)));
            Assert.Equal(GearCategory.Legs, GearRules.Classify(Item(legs: true)));
            Assert.Equal(GearCategory.Cape, GearRules.Classify(Item(shoulder: true)));
            Assert.Equal(GearCategory.Belt, GearRules.Classify(Item(utility: true)));
            Assert.Equal(GearCategory.Shield, GearRules.Classify(Item(shield: true, torch: true, weapon: true)));
            Assert.Equal(GearCategory.Torch, GearRules.Classify(Item(torch: true, weapon: true)));
            // Chopping, picking or building makes a Tool, ahead of the weapon and throwing flags.
            // A weapon that throws is Ranged, and a plain weapon is Weapon.
            Assert.Equal(GearCategory.Tool, GearRules.Classify(Item(chops: true, weapon: true)));
            Assert.Equal(GearCategory.Tool, GearRules.Classify(Item(picks: true)));
            Assert.Equal(GearCategory.Tool, GearRules.Classify(Item(builds: true, weapon: true, throws: true)));
            Assert.Equal(GearCategory.Ranged, GearRules.Classify(Item(weapon: true, throws: true)));
            Assert.Equal(GearCategory.Weapon, GearRules.Classify(Item(weapon: true)));
            // Throwing is nothing without a weapon, and nothing at all is no slot.
            Assert.Equal(GearCategory.None, GearRules.Classify(Item(throws: true)));
            Assert.Equal(GearCategory.None, GearRules.Classify(Item()));
        }

        [Fact]
        public void APresetPinKeepsAPieceAWornOneGoesOnlyUnwornAndAHeldExtraOnlyWhenBeaten()
        {
            // A Head piece that is neither worn nor named by a preset goes. Being worn, or being
            // named in a preset, each keep it.
            Assert.True(GearRules.Outclassed(GearCategory.Head, beingWorn: false, presetNamed: false));
            Assert.False(GearRules.Outclassed(GearCategory.Head, beingWorn: true, presetNamed: false));
            Assert.False(GearRules.Outclassed(GearCategory.Head, beingWorn: false, presetNamed: true));
            // Being best of its kind does not save a worn piece that is not worn.
            Assert.True(GearRules.Outclassed(GearCategory.Belt, false, false, bestOfKind: true));

            // A weapon is outclassed unless it is the best of its kind. A tool named by a preset
            // stays, and a piece with no slot is not outclassed.
            Assert.True(GearRules.Outclassed(GearCategory.Weapon, false, false));
            Assert.False(GearRules.Outclassed(GearCategory.Weapon, false, false, bestOfKind: true));
            Assert.False(GearRules.Outclassed(GearCategory.Tool, false, presetNamed: true));
            Assert.False(GearRules.Outclassed(GearCategory.None, false, false));

            // A sweep takes a slotted piece only when it is not in the cargo manifest and the
            // locker has room. A None piece is not taken.
            Assert.True(GearRules.SweepTakes(GearCategory.Head, inCargoManifest: false, lockerHasRoom: true));
            Assert.False(GearRules.SweepTakes(GearCategory.None, false, true));
            Assert.False(GearRules.SweepTakes(GearCategory.Head, true, true));
            Assert.False(GearRules.SweepTakes(GearCategory.Head, false, false));

            // Shopping for gear is allowed only at home.
            Assert.True(GearRules.MayShopNow(atHome: true));
            Assert.False(GearRules.MayShopNow(atHome: false));
        }

        [Fact]
        public void TheStrongestOfAKindWinsAndATieKeepsTheOneNamedFirst()
        {
            var types = new[] { "sword", "axe", "sword", "", "" };
            var worths = new[] { 5f, 3f, 7f, 1f, 9f };
            // Index 0, a sword worth 5, loses to the sword worth 7 at index 2. The axe at index 1
            // is the only one of its type, so it is kept.
            Assert.False(GearRules.BestOfType(0, types, worths));
            Assert.True(GearRules.BestOfType(1, types, worths));
            Assert.True(GearRules.BestOfType(2, types, worths));
            // Untyped pieces are each kept.
            Assert.True(GearRules.BestOfType(3, types, worths));
            Assert.True(GearRules.BestOfType(4, types, worths));
            // A tie, however far apart, keeps the earlier.
            Assert.True(GearRules.BestOfType(0, new[] { "a", "b", "a" }, new[] { 4f, 9f, 4f }));
            Assert.False(GearRules.BestOfType(2, new[] { "a", "b", "a" }, new[] { 4f, 9f, 4f }));

            var slots = new[] { GearCategory.Head, GearCategory.Chest, GearCategory.Head, GearCategory.Head };
            var worth = new[] { 3f, 10f, 5f, 5f };
            // Among the Head slots worth 3, 5 and 5, the first 5, at index 2, wins over the equal
            // one at index 3. A slot with no piece, or empty arrays, gives -1.
            Assert.Equal(2, GearRules.BestOf(GearCategory.Head, slots, worth));
            Assert.Equal(1, GearRules.BestOf(GearCategory.Chest, slots, worth));
            Assert.Equal(-1, GearRules.BestOf(GearCategory.Legs, slots, worth));
            Assert.Equal(-1, GearRules.BestOf(GearCategory.Head, new GearCategory[0], new float[0]));
        }

        [Fact]
        public void ToolsAreAlwaysUsableArmsOnlyInCombatAndNoToolIsEverShort()
        {
            // Tools and worn pieces are usable with combat off. A weapon is usable only with
            // combat on, and a None piece not at all.
            Assert.True(GearRules.Usable(GearCategory.Tool, combatOn: false));
            Assert.False(GearRules.Usable(GearCategory.Weapon, false));
            Assert.True(GearRules.Usable(GearCategory.Weapon, true));
            Assert.True(GearRules.Usable(GearCategory.Head, false));
            Assert.False(GearRules.Usable(GearCategory.None, true));

            // A tool, a shield or a None piece is not wanted through this check. Torch, cape and
            // ranged are wanted with the second flag either way.
            Assert.False(GearRules.WantsCategory(GearCategory.Tool, true));
            Assert.True(GearRules.WantsCategory(GearCategory.Torch, false));
            Assert.True(GearRules.WantsCategory(GearCategory.Cape, false));
            Assert.True(GearRules.WantsCategory(GearCategory.Ranged, true));
            Assert.False(GearRules.WantsCategory(GearCategory.Shield, false));
            Assert.False(GearRules.WantsCategory(GearCategory.None, true));
        }

        // ---- SkillRules ----

        [Fact]
        public void EachLevelCostsMoreAndXpThatDoesNotCoverTheNextStaysUnspent()
        {
            // Base 100, exponent 1: 100, then 200, then 300.
            Assert.Equal(1, SkillRules.Level(299, 10, 100, 1));
            // Levels cost cumulatively: 100 for level 1, 300 in all for level 2 and 600 for level
            // 3. So 299 xp stops at level 1 and 300 reaches level 2.
            Assert.Equal(2, SkillRules.Level(300, 10, 100, 1));
            // The second argument caps the level: a billion xp stops at 3, a cap of 0 gives 0, and
            // negative xp gives 0.
            Assert.Equal(3, SkillRules.Level(1e9, 3, 100, 1));
            Assert.Equal(0, SkillRules.Level(-5, 10, 100, 1));
            Assert.Equal(0, SkillRules.Level(1e9, 0, 100, 1));
            // The base is never below 1 and the exponent never below 0.1.
            Assert.Equal(1.0, SkillRules.Cost(0, 0.2, 1), 6);
            // Cost fits base × (n + 1)^exponent. With base 1 and n = 0 the first cost is 1. With
            // the exponent raised to 0.1, the second step costs 100 × 2^0.1, about 107.18.
            Assert.Equal(100 * Math.Pow(2, 0.1), SkillRules.Cost(1, 100, 0), 6);

            // 350 xp spends 100 and 200 on two levels, leaving 50 into the third, which needs 300.
            SkillRules.Progress(350, 10, 100, 1, out double into, out double needed);
            Assert.Equal(50, into, 6);
            Assert.Equal(300, needed, 6);
            // At a cap of 2 the xp left after 300 is 700, and needed reads 0 because there is no
            // next level.
            SkillRules.Progress(1000, 2, 100, 1, out into, out needed);
            Assert.Equal(700, into, 6);
            Assert.Equal(0, needed, 6);

            // Overall adds the per-skill levels: 300 Mining xp is level 2 and 100 Cooking xp is
            // level 1, giving 3. Pooled, the 400 xp would reach only level 2. A null dictionary
            // gives 0.
            Assert.Equal(3, SkillRules.Overall(new Dictionary<Skill, double> { [Skill.Mining] = 300, [Skill.Cooking] = 100 }, 10, 100, 1));
            Assert.Equal(0, SkillRules.Overall(null, 10, 100, 1));

            // Work quickens evenly up to the cap and no further.
            Assert.Equal(1.2f, SkillRules.WorkFactor(5, 10, 0.4f), 4);
            Assert.Equal(1.4f, SkillRules.WorkFactor(20, 10, 0.4f), 4);
            // Level 0, a cap of 0 or a negative bonus each leave the factor at 1.
            Assert.Equal(1f, SkillRules.WorkFactor(0, 10, 0.4f), 4);
            Assert.Equal(1f, SkillRules.WorkFactor(5, 0, 0.4f), 4);
            Assert.Equal(1f, SkillRules.WorkFactor(5, 10, -1f), 4);
        }

        [Fact]
        public void XpSurvivesItsRecordAndABadRecordReadsAsEverySkillAtZero()
        {
            // The record is version 1, then the count of nonzero skills, then id:xp pairs, each
            // ending in a semicolon. Mining at 0 is left out, so the count is 2. Woodcutting is
            // written as id 0 and Farming as id 3.
            var xp = new Dictionary<Skill, double> { [Skill.Woodcutting] = 12.5, [Skill.Mining] = 0, [Skill.Farming] = 7 };
            string record = SkillRules.Encode(xp);
            Assert.Equal("1;2;0:12.5;3:7;", record);
            var back = SkillRules.Decode(record);
            Assert.Equal(2, back.Count);
            Assert.Equal(12.5, back[Skill.Woodcutting]);
            Assert.Equal(7, back[Skill.Farming]);
            // A null dictionary encodes as an empty record, and that record decodes back to no
            // skills.
            Assert.Equal("1;0;", SkillRules.Encode(null));
            Assert.Empty(SkillRules.Decode("1;0;"));

            // A repeated id keeps its last value; entries past the count are not read.
            Assert.Equal(4, SkillRules.Decode("1;2;3:1;3:4;")[Skill.Farming]);
            Assert.Single(SkillRules.Decode("1;1;0:5;3:9;"));

            // Decode answers each malformed record with an empty dictionary. The cases are a null,
            // an unknown version 2, a count that is no number, a count of 65 with no entries, and
            // a last entry missing its semicolon.
            Assert.Empty(SkillRules.Decode(null));
            Assert.Empty(SkillRules.Decode("2;1;0:5;"));
            Assert.Empty(SkillRules.Decode("1;x;"));
            Assert.Empty(SkillRules.Decode("1;65;"));
            Assert.Empty(SkillRules.Decode("1;2;0:5"));
            // One bad entry throws away every skill.
            Assert.Empty(SkillRules.Decode("1;2;0:5;3:-1;"));
            // NaN, and an entry with a second colon, are refused just as a negative xp is.
            Assert.Empty(SkillRules.Decode("1;2;0:5;3:NaN;"));
            Assert.Empty(SkillRules.Decode("1;2;0:5;3:4:2;"));
        }

        // ---- SmallTalkRules ----

        [Fact]
        public void ATalkOpensOnlyWhenBothAreFreeRestedAndCloseAndTheWorldIsQuiet()
        {
            // Every argument is named and defaults to a case that opens: able to speak, free,
            // ready, one talk running, 30 seconds since, 150 for both speaker and listener against
            // a bar of 150, and 8 metres against a reach of 8.
            bool Opens(bool canSpeak = true, bool fighting = false, bool resting = false, bool ready = true, int running = 1,
                float since = 30f, float speaker = 150f, float listener = 150f, float metres = 8f)
                => SmallTalkRules.Opens(canSpeak, fighting, resting, ready, running, since, speaker, listener, 150f, metres, 8f);

            // Each bar is met at equality. 29.9 seconds, 149.9 on either side or 8.1 metres each
            // fail, and a second talk already running shuts it.
            Assert.True(Opens());
            Assert.False(Opens(canSpeak: false));
            Assert.False(Opens(fighting: true));
            Assert.False(Opens(resting: true));
            Assert.False(Opens(ready: false));
            Assert.False(Opens(running: 2));
            Assert.False(Opens(since: 29.9f));
            Assert.False(Opens(speaker: 149.9f));
            Assert.False(Opens(listener: 149.9f));
            Assert.False(Opens(metres: 8.1f));
            // A bad measure never opens a talk.
            Assert.False(Opens(metres: -1f));
        }

        // ---- ThinkRules ----

        [Fact]
        public void AFarVillagerThinksOncePerSlotShiftedByItsPhase()
        {
            // Phase(1) is the fractional part of the golden ratio, and Phase(-1) is 1 minus it. A
            // negative key wraps into 0..1, as the loop checks for every key from -500 to 500.
            Assert.Equal(0f, ThinkRules.Phase(0));
            Assert.Equal(0.618034f, ThinkRules.Phase(1), 5);
            Assert.Equal(0.381966f, ThinkRules.Phase(-1), 5);
            for (int key = -500; key <= 500; key++)
            {
                float phase = ThinkRules.Phase(key);
                Assert.True(phase >= 0f && phase < 1f, $"key {key}: {phase}");
            }

            // The slots fit floor(time / period + phase): 7.4/10 + 0.25 is 0.99, giving 0, and 7.5
            // reaches exactly 1. 17.5 gives 2, -3 with no phase gives -1, and a period of 0 gives
            // slot 0.
            Assert.Equal(0L, ThinkRules.Slot(7.4f, 10f, 0.25f));
            Assert.Equal(1L, ThinkRules.Slot(7.5f, 10f, 0.25f));
            Assert.Equal(2L, ThinkRules.Slot(17.5f, 10f, 0.25f));
            Assert.Equal(-1L, ThinkRules.Slot(-3f, 10f, 0f));
            Assert.Equal(0L, ThinkRules.Slot(55f, 0f, 0.5f));

            // A villager that is neither near nor urgent thinks only when its slot moves past the
            // last one (4 after 3, not 3 again). Being near, being urgent, or a third value of 0
            // each make it due regardless.
            Assert.False(ThinkRules.Due(false, false, 10f, 3, 3));
            Assert.True(ThinkRules.Due(false, false, 10f, 4, 3));
            Assert.True(ThinkRules.Due(near: true, false, 10f, 3, 3));
            Assert.True(ThinkRules.Due(false, urgent: true, 10f, 3, 3));
            Assert.True(ThinkRules.Due(false, false, 0f, 3, 3));
        }

        // ---- ToolRules ----

        [Fact]
        public void ABetterTierOutweighsDamageAndNearlyEqualToolsNeverSwap()
        {
            // Tier decides first: tier 2 with damage 1 beats tier 1 with 100. Within a tier, the
            // damage must exceed by a slack: 10.02 over 10 is better and 10.005 is not, so two
            // nearly equal tools do not swap back and forth.
            Assert.True(ToolRules.Better(2, 1f, 1, 100f));
            Assert.False(ToolRules.Better(1, 100f, 2, 1f));
            Assert.True(ToolRules.Better(1, 10.02f, 1, 10f));
            Assert.False(ToolRules.Better(1, 10.005f, 1, 10f));

            // A bar is met within the same slack, never by damage on a worse tier.
            Assert.True(ToolRules.AtLeast(1, 9.995f, 1, 10f));
            // 9.98 falls outside that slack below a bar of 10. A lower tier meets no damage bar,
            // and a higher tier meets any.
            Assert.False(ToolRules.AtLeast(1, 9.98f, 1, 10f));
            Assert.False(ToolRules.AtLeast(0, 1000f, 1, 0f));
            Assert.True(ToolRules.AtLeast(2, 0f, 1, 1000f));

            // A tool is spare only when it is not pinned, not inParty, not the weapon of choice
            // and not held by a keeper. Any one of these flags keeps it.
            Assert.True(ToolRules.Spare(false, false, false, false));
            Assert.False(ToolRules.Spare(pinned: true, false, false, false));
            Assert.False(ToolRules.Spare(false, inParty: true, false, false));
            Assert.False(ToolRules.Spare(false, false, weaponOfChoice: true, false));
            Assert.False(ToolRules.Spare(false, false, false, keeper: true));
        }

        // ---- VitalityRules ----

        [Fact]
        public void HealthGrowsWithArmourFoodAndSkillUpToItsCapAndStarvingLosesTheMeal()
        {
            // The health and regen rates are small per-unit factors, and the caps are far enough
            // off that only the capped case below reaches them.
            var t = new VitalityTuning
            {
                BaseHealth = 100f, HealthPerArmour = 0.01f, HealthPerFood = 0.01f, HealthPerSkillLevel = 0.02f, HealthCap = 500f,
                RegenPerArmour = 0.01f, RegenPerFood = 0.02f, RegenPerSkillLevel = 0.01f, RegenCap = 2f,
            };
            // The factors multiply: armour 20 at 0.01 and skill level 10 at 0.02 each give 1.2, so
            // 100 × 1.2 × 1.2 = 144. Food 50 at 0.01 adds × 1.5 for 216, and starving takes that
            // factor away, back to 144.
            Assert.Equal(144f, VitalityRules.MaxHealth(t, 20f, 0f, false, 10), 3);
            Assert.Equal(216f, VitalityRules.MaxHealth(t, 20f, 50f, false, 10), 3);
            Assert.Equal(144f, VitalityRules.MaxHealth(t, 20f, 50f, true, 10), 3);
            // Negative armour, food and level add nothing and leave the base 100. A cap of 150
            // holds the 216 case down to 150.
            Assert.Equal(100f, VitalityRules.MaxHealth(t, -20f, -5f, false, -5), 3);
            var capped = t;
            capped.HealthCap = 150f;
            Assert.Equal(150f, VitalityRules.MaxHealth(capped, 20f, 50f, false, 10), 3);
            // An untouched tuning still gives at least 1, never 0.
            Assert.Equal(1f, VitalityRules.MaxHealth(default, 20f, 50f, false, 10), 3);

            // Regen multiplies the same way: 1.2 for armour × 1.5 for food × 1.1 for skill = 1.98.
            // Armour 100 would give 3.3 and is held to the cap of 2. Starving leaves 1.2 × 1.1 =
            // 1.32, and a default tuning gives 1.
            Assert.Equal(1.98f, VitalityRules.RegenFactor(t, 20f, 25f, false, 10), 3);
            Assert.Equal(2f, VitalityRules.RegenFactor(t, 100f, 25f, false, 10), 3);
            Assert.Equal(1.32f, VitalityRules.RegenFactor(t, 20f, 25f, true, 10), 3);
            Assert.Equal(1f, VitalityRules.RegenFactor(default, 20f, 25f, false, 10), 3);

            // Health keeps its share of the new max.
            Assert.Equal(45f, VitalityRules.Rescaled(30f, 60f, 90f), 3);
            // 30 of 60 becomes 45 of 90. Health above the old max is held to the new one, negative
            // health reads as 0, and an old max of 0 gives the whole new max.
            Assert.Equal(90f, VitalityRules.Rescaled(80f, 60f, 90f), 3);
            Assert.Equal(0f, VitalityRules.Rescaled(-5f, 60f, 90f), 3);
            Assert.Equal(90f, VitalityRules.Rescaled(30f, 0f, 90f), 3);
        }

        // ---- FeastRules ----

        [Fact]
        public void AFeastNeedsThreePeopleAndAMealEachThenADayIfCalledOrItsIntervalInFreeTime()
        {
            // Three people, three meals, a day since the last and called: the feast may be held.
            // 0.99 days is too soon even when called, 2 people are too few, and 4 people with 3
            // meals lack a meal.
            Assert.True(FeastRules.MayHold(3, 3, 1f, called: true, freeTime: false));
            Assert.False(FeastRules.MayHold(3, 3, 0.99f, true, true));
            Assert.False(FeastRules.MayHold(2, 5, 10f, true, true));
            Assert.False(FeastRules.MayHold(4, 3, 10f, true, true));

            // Uncalled, a feast needs free time and its interval, 5 days by default and 7 when
            // passed. 4.9 days or no free time is not enough.
            Assert.True(FeastRules.MayHold(3, 3, 5f, called: false, freeTime: true));
            Assert.False(FeastRules.MayHold(3, 3, 4.9f, false, true));
            Assert.False(FeastRules.MayHold(3, 3, 10f, false, freeTime: false));
            Assert.False(FeastRules.MayHold(3, 3, 6f, false, true, everyDays: 7f));
            // An interval of none means no feasts unless called.
            Assert.False(FeastRules.MayHold(3, 3, 100f, false, true, everyDays: 0f));

            // WhyNot names the failing rule in a player's words, and gives the empty string when
            // the feast may be held.
            Assert.Equal("needs at least 3 villagers at home", FeastRules.WhyNot(2, 5, 3f));
            Assert.Equal("needs a meal for each of the 4 - the chests hold 2", FeastRules.WhyNot(4, 2, 3f));
            Assert.Equal("a feast was held today", FeastRules.WhyNot(3, 3, 0.5f));
            Assert.Equal(string.Empty, FeastRules.WhyNot(3, 3, 1f));
        }

        // ---- LifeTuningRules ----

        [Fact]
        public void APresetSeedsLifeAutoFollowsItAndAKnobSetByHandOverridesIt()
        {
            // Of gives each preset's baseline. Workers turn recreation, feasts, mourning and talk
            // off, and Full mourns longer than Light.
            LifeTuning workers = LifeTuningRules.Of(LifePreset.Workers);
            Assert.Equal(0f, workers.RecreationHours);
            Assert.Equal(0f, workers.FeastEveryDays);
            Assert.False(workers.Mourning);
            Assert.Equal(LifeLevel.Off, workers.Talk);
            LifeTuning light = LifeTuningRules.Of(LifePreset.Light);
            Assert.Equal(2f, light.RecreationHours);
            Assert.Equal(7f, light.FeastEveryDays);
            Assert.Equal(LifeLevel.Rare, light.Emotes);
            LifeTuning full = LifeTuningRules.Of(LifePreset.Full);
            Assert.Equal(3f, full.RecreationHours);
            Assert.Equal(5f, full.FeastEveryDays);
            Assert.True(full.MourningSeconds > light.MourningSeconds);
            Assert.Equal(LifeLevel.Normal, full.Talk);

            // With every knob on Auto and a mourning time of 0, Resolve returns exactly the
            // preset's tuning.
            foreach (LifePreset preset in new[] { LifePreset.Workers, LifePreset.Light, LifePreset.Full })
                Assert.Equal(LifeTuningRules.Of(preset), LifeTuningRules.Resolve(preset, LifeSwitch.Auto, RecreationLength.Auto,
                    LifeSwitch.Auto, FeastCadence.Auto, LifeSwitch.Auto, 0f, LifeLevel.Auto, LifeLevel.Auto, LifeSwitch.Auto));

            // Knobs set by hand override even Workers: four hours, feasts every three days,
            // mourning on for 90 seconds, Normal talk and Rare emotes. The three LifeSwitch knobs
            // set to Off read false.
            LifeTuning t = LifeTuningRules.Resolve(LifePreset.Workers, LifeSwitch.Off, RecreationLength.FourHours,
                LifeSwitch.Off, FeastCadence.EveryThreeDays, LifeSwitch.On, 90f, LifeLevel.Normal, LifeLevel.Rare, LifeSwitch.Off);
            Assert.False(t.Schedule);
            Assert.Equal(4f, t.RecreationHours);
            Assert.False(t.SleepWithoutBed);
            Assert.Equal(3f, t.FeastEveryDays);
            Assert.True(t.Mourning);
            Assert.Equal(90f, t.MourningSeconds);
            Assert.Equal(LifeLevel.Normal, t.Talk);
            Assert.Equal(LifeLevel.Rare, t.Emotes);
            Assert.False(t.MoodAffectsSpeed);

            // On Full, None and Never zero the hours and the feasts, and mourning Off reads false.
            // A mourning time of -1 leaves 75 seconds, talk Off gives Off, and Auto emotes give
            // Normal.
            t = LifeTuningRules.Resolve(LifePreset.Full, LifeSwitch.On, RecreationLength.None, LifeSwitch.On,
                FeastCadence.Never, LifeSwitch.Off, -1f, LifeLevel.Off, LifeLevel.Auto, LifeSwitch.On);
            Assert.Equal(0f, t.RecreationHours);
            Assert.Equal(0f, t.FeastEveryDays);
            Assert.False(t.Mourning);
            Assert.Equal(75f, t.MourningSeconds);
            Assert.Equal(LifeLevel.Off, t.Talk);
            Assert.Equal(LifeLevel.Normal, t.Emotes);

            // The other knobs are passed as 0 casts; each assert reads only the named knob.
            // OneHour gives 1, and the ten, seven and five day cadences give 10, 7 and 5.
            Assert.Equal(1f, LifeTuningRules.Resolve(LifePreset.Full, 0, RecreationLength.OneHour, 0, FeastCadence.EveryTenDays, 0, 0f, 0, 0, 0).RecreationHours);
            Assert.Equal(10f, LifeTuningRules.Resolve(LifePreset.Full, 0, 0, 0, FeastCadence.EveryTenDays, 0, 0f, 0, 0, 0).FeastEveryDays);
            Assert.Equal(7f, LifeTuningRules.Resolve(LifePreset.Full, 0, 0, 0, FeastCadence.EverySevenDays, 0, 0f, 0, 0, 0).FeastEveryDays);
            Assert.Equal(5f, LifeTuningRules.Resolve(LifePreset.Light, 0, 0, 0, FeastCadence.EveryFiveDays, 0, 0f, 0, 0, 0).FeastEveryDays);

            // Off gives positive infinity, so any comparison of elapsed time against it stays
            // unmet. Rare gives 3 and Normal 1.
            Assert.Equal(float.PositiveInfinity, LifeTuningRules.Gap(LifeLevel.Off));
            Assert.Equal(3f, LifeTuningRules.Gap(LifeLevel.Rare));
            Assert.Equal(1f, LifeTuningRules.Gap(LifeLevel.Normal));
        }

        // ---- MemoryRules ----

        [Fact]
        public void AMemoryLosesHalfItsPullEachHalfLifeAndNoneBeforeItHappened()
        {
            // A day of 100 s.
            Assert.Equal(6f, MemoryRules.Now(MemoryKind.Feast, 0, 150, 100f), 3);
            Assert.Equal(-10f, MemoryRules.Now(MemoryKind.FriendFell, 0, 200, 100f), 3);
            Assert.Equal(7.5f, MemoryRules.Now(MemoryKind.Partnered, 0, 300, 100f), 3);
            Assert.Equal(3f, MemoryRules.Now(MemoryKind.Newcomer, 500, 100, 100f), 3);
            // A day shorter than a second counts as one.
            Assert.Equal(3f, MemoryRules.Now(MemoryKind.Proud, 0, 1, 0f), 3);
            Assert.Equal(-6f, MemoryRules.Now(MemoryKind.RaidFoughtOff, 0, 0, 100f, -1f), 3);

            // An empty name reads as someone, and a given name is put into the phrase as it
            // stands.
            Assert.Equal("lost a friend, someone", MemoryRules.Words(MemoryKind.FriendFell, ""));
            Assert.Equal("became Astrid's partner", MemoryRules.Words(MemoryKind.Partnered, "Astrid"));
        }

        [Fact]
        public void OnlyTheEightMostFeltMemoriesAreKeptAndFadedOnesGo()
        {
            // The SleptRough memory at 700 is 3 days old with a 100 s day. It is gone once the
            // Feast is added, so Add also drops held memories whose pull has faded below a point.
            const double now = 1000;
            var memories = new List<Memory> { new Memory { Kind = MemoryKind.SleptRough, At = 700 } };
            MemoryRules.Add(memories, new Memory { Kind = MemoryKind.Feast, At = now }, now, 100f);
            Assert.Equal(new[] { MemoryKind.Feast }, memories.Select(m => m.Kind));
            // A new memory already under a point is not kept either.
            MemoryRules.Add(memories, new Memory { Kind = MemoryKind.Newcomer, At = 800 }, now, 100f);
            Assert.Single(memories);

            foreach (var kind in new[] { MemoryKind.Newcomer, MemoryKind.FriendFell, MemoryKind.Partnered, MemoryKind.NeighbourFell,
                         MemoryKind.RaidFoughtOff, MemoryKind.Proud, MemoryKind.Welcomed, MemoryKind.CameHome })
                MemoryRules.Add(memories, new Memory { Kind = kind, At = now }, now, 100f);
            // Eight fresh kinds added to the Feast make nine, and the list is trimmed to MostKept
            // by dropping the least felt: here the Newcomer goes and FriendFell stays.
            Assert.Equal(MemoryRules.MostKept, memories.Count);
            Assert.DoesNotContain(memories, m => m.Kind == MemoryKind.Newcomer);
            Assert.Contains(memories, m => m.Kind == MemoryKind.FriendFell);
        }

        // ---- MoodRules ----

        [Fact]
        public void MoodBandsHaveStrictLowerBoundsAndMoodEasesTowardItsTarget()
        {
            // 70 itself is Happy, while 30 and 15 each fall to the band below.
            Assert.Equal(MoodBand.Happy, MoodRules.Band(70f));
            Assert.Equal(MoodBand.Content, MoodRules.Band(69.9f));
            Assert.Equal(MoodBand.Content, MoodRules.Band(30.1f));
            Assert.Equal(MoodBand.Unhappy, MoodRules.Band(30f));
            Assert.Equal(MoodBand.Unhappy, MoodRules.Band(15.1f));
            Assert.Equal(MoodBand.Miserable, MoodRules.Band(15f));

            // Mood moves a fixed 12 per unit of the third argument and does not pass the target:
            // 40 moves by 6 in 0.5 to 46, 70 moves by 12 in 1 to 58, and 68 stops at 70. A
            // negative time moves nothing.
            Assert.Equal(46f, MoodRules.Step(40f, 70f, 0.5f), 3);
            Assert.Equal(58f, MoodRules.Step(70f, 40f, 1f), 3);
            Assert.Equal(70f, MoodRules.Step(68f, 70f, 0.5f), 3);
            Assert.Equal(40f, MoodRules.Step(40f, 70f, -1f), 3);

            // The pace fits 1 plus a band offset × the second argument. Miserable's -0.12 at 0.5
            // and Unhappy's -0.06 at 1 both give 0.94, and Happy's +0.1 gives 1.1. Content, or a
            // zero second argument, gives 1.
            Assert.Equal(0.94f, MoodRules.Pace(MoodBand.Miserable, 0.5f), 4);
            Assert.Equal(1.1f, MoodRules.Pace(MoodBand.Happy, 1f), 4);
            Assert.Equal(0.94f, MoodRules.Pace(MoodBand.Unhappy, 1f), 4);
            Assert.Equal(1f, MoodRules.Pace(MoodBand.Unhappy, 0f), 4);
            Assert.Equal(1f, MoodRules.Pace(MoodBand.Content, 1f), 4);
        }

        [Fact]
        public void TheTargetAddsEveryReasonStrongestFirstAndNamesWhatWouldMendIt()
        {
            // The why list is reused for each Target call below. Each time, why[0] is that call's
            // strongest reason, and Want reads the list for what would mend it.
            var why = new List<MoodReason>();
            float target = MoodRules.Target(new MoodFacts { Starving = true, Energy = 50f, Friends = 1 }, null, 0, why);
            Assert.Equal(30f, target, 3);
            Assert.Equal("starving", why[0].Words);
            Assert.Equal("food in the chests", MoodRules.Want(why));

            target = MoodRules.Target(new MoodFacts { Hungry = true, Energy = 10f, HasBed = true, BedSheltered = true, Comfort = 2 }, null, 0, why);
            Assert.Equal(45f, target, 3);

            // A glad glutton in a comfortable home, with memories held to 30, is capped at 100.
            target = MoodRules.Target(new MoodFacts
            {
                WellFed = true, GoodMeal = true, Energy = 80f, HasBed = true, BedSheltered = true, Comfort = 6,
                Friends = 1, HasPartner = true,
            }, T(Trait.Glutton, Trait.Cheerful), 50, why);
            // Memories of 50 are held to 30, shown as the strongest reason, and the sum is capped
            // at 100. The good meal counts 16 for this glutton, and with nothing to mend Want is
            // empty.
            Assert.Equal(100f, target, 3);
            Assert.Equal(30, why[0].Points);
            Assert.Contains(why, r => r.Words == "a good meal" && r.Points == 16);
            Assert.Equal(string.Empty, MoodRules.Want(why));

            // Memories pull as far down, and the mood never goes below 0.
            target = MoodRules.Target(new MoodFacts { Starving = true }, T(Trait.Neurotic), -100, why);
            // Memories of -100 are held to -30, and the total stops at 0.
            Assert.Equal(0f, target, 3);
            Assert.Equal(-30, why[0].Points);
        }

        [Fact]
        public void ANaturesCareForHomeAndCompanyWeighsOnMood()
        {
            var why = new List<MoodReason>();
            // Tidy minds no bed half again; a sociable one alone is lonely.
            float target = MoodRules.Target(new MoodFacts { Energy = 50f }, T(Trait.Tidy, Trait.Social), 0, why);
            // The bed is wanted first, with no bed at all.
            Assert.Equal(40f, target, 3);
            Assert.Equal("a bed of its own", MoodRules.Want(why));

            // Hardy minds a roof less; a loner dislikes a crowd; a grumpy nature pulls down.
            target = MoodRules.Target(new MoodFacts { Energy = 50f, HasBed = true, Comfort = 6, Company = 3 },
                T(Trait.Hardy, Trait.Loner, Trait.Grumpy), 0, why);
            // why[0] is the grumpy nature, the strongest pull here. Want names the roof, since the
            // bed is not sheltered.
            Assert.Equal(55f, target, 3);
            Assert.Equal("a grumpy nature", why[0].Words);
            Assert.Equal("a roof over its bed", MoodRules.Want(why));

            // A bare home, eased for a hardy wanderer.
            target = MoodRules.Target(new MoodFacts { Energy = 50f, HasBed = true, BedSheltered = true, Comfort = 1 },
                T(Trait.Wanderer, Trait.Hardy), 0, why);
            // With a sheltered bed and comfort 1, what is wanted is the furniture: a fire and a
            // chair.
            Assert.Equal(63f, target, 3);
            Assert.Equal("a fire and a chair near its bed", MoodRules.Want(why));
        }

        // ---- RelationRules ----

        [Fact]
        public void AffinityRisesWithSharedTraitsFallsWithClashesAndStaysInBounds()
        {
            // No traits gives 1. A shared Social adds 1 to make 2, and a shared Kind adds 1.3 to
            // make 2.3. Lazy against HardWorker drops it to 0.
            Assert.Equal(1f, RelationRules.Affinity(T(), T()), 4);
            Assert.Equal(2f, RelationRules.Affinity(T(Trait.Social), T(Trait.Social)), 4);
            Assert.Equal(2.3f, RelationRules.Affinity(T(Trait.Kind), T(Trait.Kind)), 4);
            Assert.Equal(0f, RelationRules.Affinity(T(Trait.HardWorker), T(Trait.Lazy)), 4);
            // Opposed hours are no clash of character.
            Assert.Equal(1f, RelationRules.Affinity(T(Trait.EarlyRiser), T(Trait.NightOwl)), 4);
            // One side's trait alone moves it: Grumpy to 0.5, Cheerful to 1.3, Abrasive to 0.4.
            Assert.Equal(0.5f, RelationRules.Affinity(T(), T(Trait.Grumpy)), 4);
            Assert.Equal(1.3f, RelationRules.Affinity(T(Trait.Cheerful), T()), 4);
            Assert.Equal(0.4f, RelationRules.Affinity(T(Trait.Abrasive), T()), 4);

            // These stacked cases land on 3 and -2, the ends of the range.
            Assert.Equal(3f, RelationRules.Affinity(T(Trait.Social, Trait.Kind, Trait.Cheerful), T(Trait.Social, Trait.Kind, Trait.Cheerful)), 4);
            Assert.Equal(-2f, RelationRules.Affinity(T(Trait.Abrasive, Trait.Grumpy, Trait.HardWorker, Trait.Social),
                T(Trait.Kind, Trait.Cheerful, Trait.Lazy, Trait.Loner)), 4);
        }

        [Fact]
        public void TimeTogetherWarmsTimeApartFadesWithoutCrossingZeroAndARivalryHalvesOnAMeeting()
        {
            // The numbers fit the rate per 120 seconds: 2 over 120 s adds 2, and -1 over 60 s
            // takes away 0.5. Results are held to ±100, so 99 + 15 gives 100.
            Assert.Equal(2f, RelationRules.Gain(0f, 120f, 2f), 4);
            Assert.Equal(9.5f, RelationRules.Gain(10f, 60f, -1f), 4);
            Assert.Equal(100f, RelationRules.Gain(99f, 600f, 3f), 4);
            Assert.Equal(-100f, RelationRules.Gain(-99f, 600f, -2f), 4);

            // 10 falls to 6 with an amount of 2, and -10 rises to -6. 3 and -3 stop at 0 instead
            // of crossing it, and a negative amount leaves the value as it was.
            Assert.Equal(6f, RelationRules.Fade(10f, 2f), 4);
            Assert.Equal(-6f, RelationRules.Fade(-10f, 2f), 4);
            Assert.Equal(0f, RelationRules.Fade(3f, 2f), 4);
            Assert.Equal(0f, RelationRules.Fade(-3f, 2f), 4);
            Assert.Equal(10f, RelationRules.Fade(10f, -1f), 4);

            // Only a negative value is halved; a positive one is returned unchanged.
            Assert.Equal(-30f, RelationRules.Reconcile(-60f), 4);
            Assert.Equal(40f, RelationRules.Reconcile(40f), 4);

            // At least 80 is close friend, 50 friend and 20 on good terms. At most -20 is on bad
            // terms and -50 rival. Anything between -20 and 20 has no label.
            Assert.Equal("close friend", RelationRules.Label(80f));
            Assert.Equal("friend", RelationRules.Label(79f));
            Assert.Equal("friend", RelationRules.Label(50f));
            Assert.Equal("on good terms", RelationRules.Label(49f));
            Assert.Equal("on good terms", RelationRules.Label(20f));
            Assert.Equal(string.Empty, RelationRules.Label(19f));
            Assert.Equal(string.Empty, RelationRules.Label(-19f));
            Assert.Equal("on bad terms", RelationRules.Label(-20f));
            Assert.Equal("on bad terms", RelationRules.Label(-49f));
            Assert.Equal("rival", RelationRules.Label(-50f));

            // Both sides need at least 85, and each of the three flags must hold.
            Assert.True(RelationRules.Partners(85f, 85f, true, true, true));
            Assert.False(RelationRules.Partners(90f, 84.9f, true, true, true));
            Assert.False(RelationRules.Partners(90f, 90f, false, true, true));
            Assert.False(RelationRules.Partners(90f, 90f, true, false, true));
            Assert.False(RelationRules.Partners(90f, 90f, true, true, false));
        }

        // ---- RoutineRules ----

        [Fact]
        public void TheEveningIsForRecreationAndTheNightWrapsPastMidnight()
        {
            // With no traits: recreation by 0.72, sleep from 0.86 through 0.1 past midnight, and
            // work again by 0.23.
            Assert.Equal(DayPhase.Work, RoutineRules.Phase(0.5f, null));
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(0.72f, null));
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(0.8f, null));
            Assert.Equal(DayPhase.Sleep, RoutineRules.Phase(0.86f, null));
            Assert.Equal(DayPhase.Sleep, RoutineRules.Phase(0.1f, null));
            Assert.Equal(DayPhase.Work, RoutineRules.Phase(0.23f, null));
            // Only the time of day counts.
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(3.8f, null));
            // -0.2 wraps to 0.8, the same recreation as 3.8.
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(-0.2f, null));

            // A night owl still has free time at 0.9 and sleeps at 0.25. An early riser's evening
            // starts by 0.7 and its sleep by 0.83. A hard worker is still at work at 0.75.
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(0.9f, T(Trait.NightOwl)));
            Assert.Equal(DayPhase.Sleep, RoutineRules.Phase(0.25f, T(Trait.NightOwl)));
            Assert.Equal(DayPhase.Recreation, RoutineRules.Phase(0.7f, T(Trait.EarlyRiser)));
            Assert.Equal(DayPhase.Sleep, RoutineRules.Phase(0.83f, T(Trait.EarlyRiser)));
            Assert.Equal(DayPhase.Work, RoutineRules.Phase(0.75f, T(Trait.HardWorker)));

            // A hard worker who rises early gets an evening at 0.74, sleep at 0.82 and waking at
            // 0.19.
            RoutineRules.Window(T(Trait.HardWorker, Trait.EarlyRiser), out float evening, out float sleep, out float wake);
            Assert.Equal(0.74f, evening, 4);
            Assert.Equal(0.82f, sleep, 4);
            Assert.Equal(0.19f, wake, 4);
        }

        [Fact]
        public void TheRoutineTakesOnlyAFreeEveningAndANightInABed()
        {
            // The work phase does not take the villager. Recreation takes it with or without a bed
            // unless night work, fighting or a party holds it, and sleep needs both a bed and
            // sleep-at-night.
            Assert.False(RoutineRules.Takes(DayPhase.Work, false, false, false, true, true));
            Assert.True(RoutineRules.Takes(DayPhase.Recreation, false, false, false, hasBed: false, sleepAtNight: false));
            Assert.False(RoutineRules.Takes(DayPhase.Recreation, nightWork: true, false, false, true, true));
            Assert.False(RoutineRules.Takes(DayPhase.Recreation, false, fighting: true, false, true, true));
            Assert.False(RoutineRules.Takes(DayPhase.Recreation, false, false, inParty: true, true, true));

            Assert.True(RoutineRules.Takes(DayPhase.Sleep, false, false, false, hasBed: true, sleepAtNight: true));
            Assert.False(RoutineRules.Takes(DayPhase.Sleep, false, false, false, hasBed: false, sleepAtNight: true));
            Assert.False(RoutineRules.Takes(DayPhase.Sleep, false, false, false, hasBed: true, sleepAtNight: false));
            Assert.False(RoutineRules.Takes(DayPhase.Sleep, nightWork: true, false, false, true, true));
            Assert.False(RoutineRules.Takes(DayPhase.Sleep, false, fighting: true, false, true, true));
        }

        // ---- ScheduleRules ----

        [Fact]
        public void ADayIsWorkThenItsLastFreeHoursThenSleepShapedByTraits()
        {
            // Checks Day's wake, sleep and free hours at once for a trait list and the free hours
            // asked for.
            void Is(float wake, float sleep, float free, IList<Trait> traits, float hours)
            {
                ScheduleRules.Day(traits, hours, out float w, out float s, out float f);
                Assert.Equal(wake, w, 4);
                Assert.Equal(sleep, s, 4);
                Assert.Equal(free, f, 4);
            }

            // No traits: wake at 6, sleep at 21, and the 3 free hours asked for. Lazy scales free
            // hours by 4/3 and HardWorker by 1/2, so both together give 3 × 4/3 × 1/2 = 2, and
            // Lazy with 0 hours still gets 0.
            Is(6, 21, 3, null, 3);
            Is(6, 21, 4, T(Trait.Lazy), 3);
            Is(6, 21, 1.5f, T(Trait.HardWorker), 3);
            Is(6, 21, 2, T(Trait.HardWorker, Trait.Lazy), 3);
            Is(6, 21, 0, T(Trait.Lazy), 0);
            // Negative hours give none. 20 hours asked for give 13, which is the 15 waking hours
            // minus the 2 kept for work.
            Is(6, 21, 0, null, -2);
            // At least two waking hours stay for work.
            Is(6, 21, 13, null, 20);
            // EarlyRiser moves the day two hours earlier, and with NightOwl the early riser's
            // hours stand. NightOwl alone wakes at 18 and sleeps at 8, DeepSleeper makes that 7,
            // and LightSleeper alone sleeps an hour later, at 22.
            Is(4, 19, 3, T(Trait.EarlyRiser), 3);
            Is(4, 19, 3, T(Trait.NightOwl, Trait.EarlyRiser), 3);
            Is(18, 8, 3, T(Trait.NightOwl), 3);
            Is(18, 7, 3, T(Trait.NightOwl, Trait.DeepSleeper), 3);
            Is(6, 22, 3, T(Trait.LightSleeper), 3);

            // With 3 free hours, 0.25 is 06:00 and already work, 0.75 is 18:00 and free time
            // starts, and 0.875 is 21:00 and sleep. With 0 free hours, 0.87 (20:53) is still work.
            Assert.Equal(DayPhase.Work, ScheduleRules.Phase(0.5f, null, 3));
            Assert.Equal(DayPhase.Work, ScheduleRules.Phase(0.25f, null, 3));
            Assert.Equal(DayPhase.Recreation, ScheduleRules.Phase(0.75f, null, 3));
            Assert.Equal(DayPhase.Sleep, ScheduleRules.Phase(0.875f, null, 3));
            Assert.Equal(DayPhase.Sleep, ScheduleRules.Phase(0.1f, null, 3));
            Assert.Equal(DayPhase.Recreation, ScheduleRules.Phase(-0.25f, null, 3));
            Assert.Equal(DayPhase.Work, ScheduleRules.Phase(0.87f, null, 0));
            // A night owl's day runs over midnight.
            Assert.Equal(DayPhase.Sleep, ScheduleRules.Phase(0.5f, T(Trait.NightOwl), 3));
            Assert.Equal(DayPhase.Work, ScheduleRules.Phase(0f, T(Trait.NightOwl), 3));
            Assert.Equal(DayPhase.Recreation, ScheduleRules.Phase(0.25f, T(Trait.NightOwl), 3));
        }

        [Fact]
        public void EachPhaseEndsOnTheClockAndTheDayReadsInWords()
        {
            // Sleep ends at the 6:00 waking and free time at 21:00. Work ends at 18:00, which is
            // 21 minus 3. A night owl's work ends at 05:00.
            Assert.Equal(6f, ScheduleRules.Ends(DayPhase.Sleep, null, 3), 4);
            Assert.Equal(21f, ScheduleRules.Ends(DayPhase.Recreation, null, 3), 4);
            Assert.Equal(18f, ScheduleRules.Ends(DayPhase.Work, null, 3), 4);
            Assert.Equal(5f, ScheduleRules.Ends(DayPhase.Work, T(Trait.NightOwl), 3), 4);

            // Clock rounds to the minute and wraps the day: 5.999 h shows 06:00, 23.9999 and 24
            // both show 00:00, and -3 shows 21:00.
            Assert.Equal("07:30", ScheduleRules.Clock(7.5f));
            Assert.Equal("06:00", ScheduleRules.Clock(5.999f));
            Assert.Equal("00:00", ScheduleRules.Clock(23.9999f));
            Assert.Equal("21:00", ScheduleRules.Clock(-3f));
            Assert.Equal("00:00", ScheduleRules.Clock(24f));

            // With no free hours the free part is left out, and work runs straight into sleep.
            Assert.Equal("works 06:00-18:00, free 18:00-21:00, sleeps 21:00-06:00", ScheduleRules.Describe(null, 3));
            Assert.Equal("works 06:00-21:00, sleeps 21:00-06:00", ScheduleRules.Describe(null, 0));
            Assert.Equal("works 18:00-05:00, free 05:00-08:00, sleeps 08:00-18:00", ScheduleRules.Describe(T(Trait.NightOwl), 3));

            // What a player reads of the early riser and the night owl is their real day.
            foreach (Trait t in new[] { Trait.EarlyRiser, Trait.NightOwl })
            {
                ScheduleRules.Day(T(t), 0, out float wake, out float sleep, out _);
                Assert.Contains(ScheduleRules.Clock(wake), TraitRules.Describe(t));
                Assert.Contains(ScheduleRules.Clock(sleep), TraitRules.Describe(t));
            }

            // Unlike RoutineRules.Takes, this check has no bed or night-work flag: only work,
            // fighting or a party keep the villager.
            Assert.False(ScheduleRules.Takes(DayPhase.Work, false, false));
            Assert.True(ScheduleRules.Takes(DayPhase.Sleep, false, false));
            Assert.True(ScheduleRules.Takes(DayPhase.Recreation, false, false));
            Assert.False(ScheduleRules.Takes(DayPhase.Recreation, fighting: true, false));
            Assert.False(ScheduleRules.Takes(DayPhase.Sleep, false, inParty: true));
        }

        // ---- TraitRules ----

        [Fact]
        public void RolledTraitsAreSteadyPerSeedNeverClashAndReachEveryTrait()
        {
            // Rolls 2000 seeds. Each roll must repeat for its seed, equal the roll at
            // TraitRules.Version, and hold 3 or 4 distinct defined traits with no opposed pair.
            // Version 1 rolls must hold 2 or 3.
            var seen = new HashSet<Trait>();
            int fours = 0, threes = 0, rolls = 2000;
            for (int seed = 0; seed < rolls; seed++)
            {
                List<Trait> traits = TraitRules.Roll(seed);
                Assert.Equal(traits, TraitRules.Roll(seed));
                Assert.Equal(traits, TraitRules.Roll(seed, TraitRules.Version));
                Assert.InRange(traits.Count, 3, 4);
                Assert.Equal(traits.Count, traits.Distinct().Count());
                foreach (Trait a in traits)
                {
                    Assert.True(Enum.IsDefined(typeof(Trait), a), $"seed {seed} rolled {(int)a}");
                    // The inner loop also pairs each trait with itself, so this requires Opposed
                    // to be false for a trait against itself.
                    foreach (Trait b in traits) Assert.False(TraitRules.Opposed(a, b), $"seed {seed}: {a} and {b}");
                    seen.Add(a);
                }
                if (traits.Count == 4) fours++;

                List<Trait> old = TraitRules.Roll(seed, 1);
                Assert.InRange(old.Count, 2, 3);
                if (old.Count == 3) threes++;
            }
            // Every trait turns up over the seeds. Of the 2000 rolls, 400 to 1000 hold four traits
            // and 250 to 666 version-1 rolls hold three.
            Assert.Equal(Enum.GetValues(typeof(Trait)).Length, seen.Count);
            Assert.InRange(fours, rolls / 5, rolls / 2);
            Assert.InRange(threes, rolls / 8, rolls / 3);

            // Opposition is not only between mirror words: Lazy is opposed to Tidy as well as to
            // HardWorker.
            Assert.True(TraitRules.Opposed(Trait.Lazy, Trait.HardWorker));
            Assert.True(TraitRules.Opposed(Trait.Lazy, Trait.Tidy));
            Assert.True(TraitRules.Opposed(Trait.Neurotic, Trait.Cheerful));
            Assert.False(TraitRules.Opposed(Trait.Cheerful, Trait.Social));
        }

        [Fact]
        public void TraitsSetPaceTiringAppetiteTalkAndHowARaidFeels()
        {
            // No traits give 1. HardWorker with Neurotic gives 1.21, and Lazy alone gives 0.9.
            // Lazy with HardWorker gives 1.1, not a product near 1.
            Assert.Equal(1f, TraitRules.Pace(null), 4);
            Assert.Equal(1.21f, TraitRules.Pace(T(Trait.HardWorker, Trait.Neurotic)), 4);
            Assert.Equal(0.9f, TraitRules.Pace(T(Trait.Lazy)), 4);
            Assert.Equal(1.1f, TraitRules.Pace(T(Trait.Lazy, Trait.HardWorker)), 4);

            // 0.765 fits two tiring factors multiplied, 0.9 × 0.85. TalkRest's 0.54 for Social
            // with Cheerful fits 0.6 × 0.9.
            Assert.Equal(0.765f, TraitRules.Tiring(T(Trait.HardWorker, Trait.StrongBack)), 4);
            Assert.Equal(1.15f, TraitRules.Tiring(T(Trait.Lazy)), 4);
            Assert.Equal(1.25f, TraitRules.Appetite(T(Trait.Frugal, Trait.Glutton)), 4);
            Assert.Equal(0.8f, TraitRules.Appetite(T(Trait.Frugal)), 4);
            Assert.Equal(0.54f, TraitRules.TalkRest(T(Trait.Social, Trait.Cheerful)), 4);
            Assert.Equal(1.8f, TraitRules.TalkRest(T(Trait.Loner)), 4);

            Assert.Equal(1.15f, TraitRules.WalkSpeed(T(Trait.Jogger)), 4);
            Assert.Equal(0.75f, TraitRules.DamageTaken(T(Trait.Tough)), 4);
            Assert.Equal(1.25f, TraitRules.BuildPace(T(Trait.Handy)), 4);
            Assert.Equal(0.8f, TraitRules.BuildPace(T(Trait.Clumsy)), 4);
            Assert.Equal(0.5f, TraitRules.MoodSwing(T(Trait.IronWilled)), 4);
            Assert.Equal(2f, TraitRules.MealJoy(T(Trait.Glutton)), 4);
            Assert.True(TraitRules.SleepsAnywhere(T(Trait.Hardy)));
            Assert.False(TraitRules.SleepsAnywhere(null));
            // Kind with Abrasive gives a warmth of -0.2. MoodBase works in whole points: Cheerful
            // with Neurotic gives -2, and Grumpy alone -8.
            Assert.Equal(-0.2f, TraitRules.Warmth(T(Trait.Kind, Trait.Abrasive)), 4);
            Assert.Equal(-2, TraitRules.MoodBase(T(Trait.Cheerful, Trait.Neurotic)));
            Assert.Equal(-8, TraitRules.MoodBase(T(Trait.Grumpy)));

            // Brave raises the raid factor to 1.5, Timid turns it negative at -1, and null traits
            // leave 1.
            Assert.Equal(1.5f, TraitRules.RaidFeeling(T(Trait.Brave)), 4);
            Assert.Equal(-1f, TraitRules.RaidFeeling(T(Trait.Timid)), 4);
            Assert.Equal(1f, TraitRules.RaidFeeling(null), 4);
        }

        [Fact]
        public void AGreenThumbSuitsFarmingAndForagingAndCuriosityHelpsEverySkill()
        {
            // GreenThumb gives 1.25 on Farming and Foraging only, and Curious gives 1.1 on any
            // skill. The factors multiply: 1.25 × 1.1 = 1.375, and StrongBack with Tidy on Hauling
            // is 1.15 × 1.15 = 1.3225.
            Assert.Equal(1.25f, TraitRules.SkillAffinity(T(Trait.GreenThumb), (int)Skill.Farming), 4);
            Assert.Equal(1.25f, TraitRules.SkillAffinity(T(Trait.GreenThumb), (int)Skill.Foraging), 4);
            Assert.Equal(1f, TraitRules.SkillAffinity(T(Trait.GreenThumb), (int)Skill.Mining), 4);
            Assert.Equal(1.375f, TraitRules.SkillAffinity(T(Trait.GreenThumb, Trait.Curious), (int)Skill.Foraging), 4);
            Assert.Equal(1.15f, TraitRules.SkillAffinity(T(Trait.StrongBack), (int)Skill.Mining), 4);
            Assert.Equal(1.3225f, TraitRules.SkillAffinity(T(Trait.StrongBack, Trait.Tidy), (int)Skill.Hauling), 4);
            Assert.Equal(1.15f, TraitRules.SkillAffinity(T(Trait.Brave), (int)Skill.Fighting), 4);
            Assert.Equal(1f, TraitRules.SkillAffinity(T(Trait.Brave), (int)Skill.Hunting), 4);
            Assert.Equal(1.25f, TraitRules.SkillAffinity(T(Trait.Handy), (int)Skill.Building), 4);
            Assert.Equal(1.1f, TraitRules.SkillAffinity(T(Trait.Curious), (int)Skill.Cooking), 4);
            Assert.Equal(1f, TraitRules.SkillAffinity(null, (int)Skill.Farming), 4);

            // Wanderer alone halves the care for home, and with Tidy it rises to 1.5.
            Assert.Equal(0.525f, TraitRules.HomeCare(T(Trait.Tidy, Trait.Frugal, Trait.Hardy)), 4);
            Assert.Equal(1.5f, TraitRules.HomeCare(T(Trait.Wanderer, Trait.Tidy)), 4);
            Assert.Equal(0.5f, TraitRules.HomeCare(T(Trait.Wanderer)), 4);

            // Loner with Homebody weights the four pastimes at 0.3 for gathering, 1.5 for the
            // fire, 1.95 for a seat and 0.75 for a stroll. Social with Wanderer pulls toward
            // gathering and strolling, 2 each, and leaves the seat at 1.
            TraitRules.Leisure(T(Trait.Loner, Trait.Homebody), out float gather, out float fire, out float seat, out float stroll);
            Assert.Equal(0.3f, gather, 4);
            Assert.Equal(1.5f, fire, 4);
            Assert.Equal(1.95f, seat, 4);
            Assert.Equal(0.75f, stroll, 4);
            TraitRules.Leisure(T(Trait.Social, Trait.Wanderer), out gather, out fire, out seat, out stroll);
            Assert.Equal(2f, gather, 4);
            Assert.Equal(2f, stroll, 4);
            Assert.Equal(1f, seat, 4);

            // A free bench is one share of the draw, not the whole of it.
            Assert.Equal(Pastime.Stroll, LeisureRules.Choose(new LeisureFacts { Seat = true }, 0.9f));
        }

        // ---- AgentRules / ApproachRules ----

        [Fact]
        public void OurAgentSlotIsFreeUntilTheListReachesItAndSomethingHoldsIt()
        {
            // Slot 77 is free even when occupied, while 78 is free only when nothing holds it. Use
            // needs both of its flags.
            Assert.True(AgentRules.SlotFree(77, occupied: true));
            Assert.False(AgentRules.SlotFree(78, occupied: true));
            Assert.True(AgentRules.SlotFree(78, occupied: false));

            Assert.True(AgentRules.Use(true, true));
            Assert.False(AgentRules.Use(true, false));
            Assert.False(AgentRules.Use(false, true));
        }

        [Fact]
        public void AnApproachReachesJustPastTheExtentWithinItsBoundsOrTouchesTheSurface()
        {
            // 3 gives 4.2, just past the extent. 0.5 rises to 2.6 and 5.5 is held to 6, so the
            // reach has a floor and a ceiling.
            Assert.Equal(4.2f, ApproachRules.FromExtent(3f), 4);
            Assert.Equal(2.6f, ApproachRules.FromExtent(0.5f), 4);
            Assert.Equal(6f, ApproachRules.FromExtent(5.5f), 4);

            // A distance equal to the reach counts as reached. At 3 against 2, a third value of
            // 1.2 still counts and 1.3 does not, which is the touching-the-surface case.
            Assert.True(ApproachRules.Reached(2f, 2f, 5f));
            Assert.True(ApproachRules.Reached(3f, 2f, 1.2f));
            Assert.False(ApproachRules.Reached(3f, 2f, 1.3f));
        }

        // ---- DirectRules ----

        [Fact]
        public void AStraightWalkNeedsAShortFlatClearWayAndSmoothSteps()
        {
            // The defaults are an eligible straight walk: enabled, 4 m flat, a rise of 0.5, a
            // stall of 0.2 and 5 s since the last drop.
            bool Eligible(bool enabled = true, float flat = 4f, float rise = 0.5f, bool travelling = false, bool aboard = false,
                bool swimming = false, bool aside = false, float stalled = 0.2f, float sinceDropped = 5f)
                => DirectRules.Eligible(enabled, flat, rise, travelling, aboard, swimming, aside, stalled, sinceDropped);

            // The flat distance must lie in 1..7 inclusive, the rise strictly inside ±1.2, and at
            // least 3 s must have passed since the last drop. Travelling, being aboard, swimming
            // or stepping aside each rule it out.
            Assert.True(Eligible());
            Assert.True(Eligible(flat: 1f));
            Assert.True(Eligible(flat: 7f));
            Assert.True(Eligible(rise: -1.19f));
            Assert.True(Eligible(sinceDropped: 3f));
            Assert.False(Eligible(enabled: false));
            Assert.False(Eligible(flat: 0.99f));
            Assert.False(Eligible(flat: 7.01f));
            Assert.False(Eligible(rise: -1.2f));
            Assert.False(Eligible(rise: 1.2f));
            Assert.False(Eligible(travelling: true));
            Assert.False(Eligible(aboard: true));
            Assert.False(Eligible(swimming: true));
            Assert.False(Eligible(aside: true));
            // A stall of 0.75 is where Drops turns true, and the same value makes the walk
            // ineligible.
            Assert.False(Eligible(stalled: 0.75f));
            Assert.False(Eligible(sinceDropped: 2.99f));
            Assert.True(DirectRules.Drops(0.75f));
            Assert.False(DirectRules.Drops(0.74f));

            // A step may rise up to 0.4 and fall up to 0.5. Continuous walks the heights in order:
            // 0.35 to 0.7 rises 0.35, but 0.7 to 0.1 falls 0.6 and breaks it.
            Assert.True(DirectRules.StepOk(0f, 0.4f));
            Assert.False(DirectRules.StepOk(0f, 0.41f));
            Assert.True(DirectRules.StepOk(0f, -0.5f));
            Assert.False(DirectRules.StepOk(0f, -0.6f));
            Assert.True(DirectRules.Continuous(0f, new[] { 0.35f, 0.7f, 0.25f }, 3));
            Assert.False(DirectRules.Continuous(0f, new[] { 0.35f, 0.7f, 0.1f }, 3));
            // Only the first count heights are walked.
            Assert.True(DirectRules.Continuous(0f, new[] { 0.1f, 5f }, 1));
            // A null list with a count of 0 is continuous.
            Assert.True(DirectRules.Continuous(0f, null, 0));
        }

        // ---- DoorPassRules ----

        [Fact]
        public void OnlyANearOpenableDoorTheWayNeedsIsPassedAndLookedForAgainOnItsCooldowns()
        {
            // A door is a candidate with a first value up to 20 and a second up to 40, both
            // inclusive, and not when keyed or interior.
            Assert.True(DoorPassRules.Candidate(20f, 40f, keyed: false, interior: false));
            Assert.False(DoorPassRules.Candidate(20.1f, 40f, false, false));
            Assert.False(DoorPassRules.Candidate(20f, 40.1f, false, false));
            Assert.False(DoorPassRules.Candidate(1f, 1f, keyed: true, false));
            Assert.False(DoorPassRules.Candidate(1f, 1f, false, interior: true));

            // A door is usable only when the near side has a path, the far side has none yet, and
            // the far side reaches the goal. Score adds its two values, 3 + 4 = 7.
            Assert.True(DoorPassRules.Usable(pathToNear: true, pathToFar: false, farReachesGoal: true));
            Assert.False(DoorPassRules.Usable(true, pathToFar: true, true));
            Assert.False(DoorPassRules.Usable(false, false, true));
            Assert.False(DoorPassRules.Usable(true, false, false));
            Assert.Equal(7f, DoorPassRules.Score(3f, 4f));

            // MayLook needs at least 6 and 10 on its two clocks and a count below 3: 2 passes and
            // 3 fails.
            Assert.True(DoorPassRules.MayLook(6f, 10f, 2));
            Assert.False(DoorPassRules.MayLook(5.9f, 10f, 2));
            Assert.False(DoorPassRules.MayLook(6f, 9.9f, 2));
            Assert.False(DoorPassRules.MayLook(6f, 10f, 3));
        }

        [Fact]
        public void ADoorPassGoesNearOpensAndGoesThroughAndAbortsOnItsClocks()
        {
            // Runs one step of the pass from a stage and checks the next stage and the abort flag.
            // By default both sides are 5 away, the door is shut and no time has passed.
            void Is(DoorPassRules.Stage want, bool aborts, DoorPassRules.Stage from, float since = 0f, float stalled = 0f,
                float toNear = 5f, float toFar = 5f, bool open = false)
            {
                Assert.Equal(want, DoorPassRules.Next(from, since, stalled, toNear, toFar, open, out bool abort));
                Assert.Equal(aborts, abort);
            }

            var none = DoorPassRules.Stage.None;
            var toNearStage = DoorPassRules.Stage.ToNear;
            var opening = DoorPassRules.Stage.Opening;
            var through = DoorPassRules.Stage.Through;

            // ToNear moves to Opening once 0.8 from the near side. It aborts at 25 s in the stage
            // or 6 s stalled, while values just under each keep it going.
            Is(opening, false, toNearStage, toNear: 0.8f);
            Is(toNearStage, false, toNearStage, since: 24.9f, stalled: 5.9f);
            Is(none, true, toNearStage, since: 25f);
            Is(none, true, toNearStage, stalled: 6f);

            // Opening goes Through once the door is open and more than 0.5 s have passed. A door
            // still shut at 1.5 s aborts the pass.
            Is(through, false, opening, since: 0.6f, open: true);
            Is(opening, false, opening, since: 0.5f, open: true);
            Is(opening, false, opening, since: 1.4f);
            Is(none, true, opening, since: 1.5f);

            // Through ends as None without an abort once within 0.7 of the far side, even at 10 s.
            // Otherwise 5 s in the stage aborts.
            Is(none, false, through, toFar: 0.7f, since: 10f);
            Is(through, false, through, since: 4.9f);
            Is(none, true, through, since: 5f);

            // Nothing starts a pass by itself.
            Is(none, false, none, toNear: 0f, open: true, since: 100f);
        }

        // ---- DoorRules ----

        [Fact]
        public void AStepCrossesADoorwayOnlyThroughItsPlaneAndWithinItsWidth()
        {
            // A doorway at (5, 5) facing +z, 0.6 m either side of its centre, plus 0.3 m slack.
            bool Crosses(float ax, float az, float bx, float bz) => DoorRules.CrossesDoorway(ax, az, bx, bz, 5f, 5f, 0f, 1f, 0.6f);

            // 5.85 lies 0.85 off centre, inside the slacked half-width of 0.9, while 6 lies
            // outside. A diagonal through the centre crosses, and a step that stays on one side
            // does not.
            Assert.True(Crosses(5f, 4f, 5f, 6f));
            Assert.True(Crosses(5f, 6f, 5f, 4f));
            Assert.True(Crosses(5.85f, 4f, 5.85f, 6f));
            Assert.False(Crosses(6f, 4f, 6f, 6f));
            Assert.True(Crosses(4f, 4f, 6f, 6f));
            Assert.False(Crosses(5f, 6f, 5f, 7f));
            // A step from the plane crosses; a step along it does not.
            Assert.True(Crosses(5f, 5f, 5f, 6f));
            Assert.False(Crosses(4f, 5f, 6f, 5f));
        }

        [Fact]
        public void AVillagerWaitsBrieflyAtAShutDoorAndClosesItBehindOnlyWhenClear()
        {
            // A shut door is waited at from within 1.3 and for under 2 s. An open door is waited
            // at only until 0.5 s after opening.
            Assert.True(DoorRules.WaitsAtDoor(1.3f, open: false, 0f, waited: 1.9f));
            Assert.False(DoorRules.WaitsAtDoor(1.31f, false, 0f, 0f));
            Assert.False(DoorRules.WaitsAtDoor(1f, false, 0f, waited: 2f));
            Assert.True(DoorRules.WaitsAtDoor(1f, open: true, sinceOpened: 0.5f, 0f));
            Assert.False(DoorRules.WaitsAtDoor(1f, open: true, sinceOpened: 0.6f, 0f));

            // With its first flag set, Refuses turns true at 6, Consults at 1.5 and Qualifies at
            // 8. A keyed or open door does not qualify, and a false first flag gives false at any
            // value.
            Assert.True(DoorRules.Refuses(true, 6f));
            Assert.False(DoorRules.Refuses(true, 5.9f));
            Assert.False(DoorRules.Refuses(false, 60f));
            Assert.True(DoorRules.Consults(true, 1.5f));
            Assert.False(DoorRules.Consults(true, 1.4f));
            Assert.False(DoorRules.Consults(false, 60f));
            Assert.True(DoorRules.Qualifies(true, false, 8f));
            Assert.False(DoorRules.Qualifies(true, false, 7.9f));
            Assert.False(DoorRules.Qualifies(true, keyed: true, 8f));
            Assert.False(DoorRules.Qualifies(closed: false, false, 8f));
            // A door swings away only for a value strictly below 0.
            Assert.True(DoorRules.SwingsAway(-0.1f));
            Assert.False(DoorRules.SwingsAway(0f));

            // A door is left out of the mesh only when the feature is on and the door is closed,
            // unkeyed, not interior and not refused.
            Assert.True(DoorRules.OmitFromMesh(true, true, false, false, false));
            Assert.False(DoorRules.OmitFromMesh(enabled: false, true, false, false, false));
            Assert.False(DoorRules.OmitFromMesh(true, closed: false, false, false, false));
            Assert.False(DoorRules.OmitFromMesh(true, true, keyed: true, false, false));
            Assert.False(DoorRules.OmitFromMesh(true, true, false, interior: true, false));
            Assert.False(DoorRules.OmitFromMesh(true, true, false, false, refused: true));

            // A door closes behind only if we opened it, it is still open, the doorway is clear
            // and it is not sealed open, once the second value of 2 is reached: 1.9 is too early.
            Assert.True(DoorRules.ClosesBehind(true, 2f, 2f, true, true, false));
            Assert.False(DoorRules.ClosesBehind(true, 100f, 0f, true, true, false));
            Assert.False(DoorRules.ClosesBehind(true, 1.9f, 2f, true, true, false));
            Assert.False(DoorRules.ClosesBehind(openedByUs: false, 3f, 2f, true, true, false));
            Assert.False(DoorRules.ClosesBehind(true, 3f, 2f, stillOpen: false, true, false));
            Assert.False(DoorRules.ClosesBehind(true, 3f, 2f, true, doorwayClear: false, false));
            Assert.False(DoorRules.ClosesBehind(true, 3f, 2f, true, true, sealedOpen: true));
        }

        // ---- RefreshRules / TripClockRules / TileRules ----

        [Fact]
        public void ATileIsRebuiltOnceQuietOrThreeSecondsAfterTheFirstPoke()
        {
            // The arguments read as now, first poke, last poke and quiet time. (5, 2, 4.5) is 3 s
            // after the first poke and due. (5, 2.5, 4.5) is neither 3 s from the first poke nor 1
            // s quiet. DoorQuietSeconds is longer than the 1 s gap in the last case.
            Assert.True(RefreshRules.Due(5f, 4.5f, 4f, 1f));
            Assert.True(RefreshRules.Due(5f, 2f, 4.5f, 1f));
            Assert.False(RefreshRules.Due(5f, 2.5f, 4.5f, 1f));
            Assert.False(RefreshRules.Due(5f, 4.5f, 4f, RefreshRules.DoorQuietSeconds));

            // A rebuild is worth it up to 10 and not past it.
            Assert.True(RefreshRules.Worth(10f));
            Assert.False(RefreshRules.Worth(10.1f));
        }

        [Fact]
        public void AnAnnouncedEndMayMoveFartherAndStillBeTheSameTrip()
        {
            // An unannounced end may move up to 2 and stay the same trip, and an announced one up
            // to 8.
            Assert.True(TripClockRules.SameTrip(2f, announced: false));
            Assert.False(TripClockRules.SameTrip(2.01f, announced: false));
            Assert.True(TripClockRules.SameTrip(8f, announced: true));
            Assert.False(TripClockRules.SameTrip(8.01f, announced: true));
        }

        [Fact]
        public void TileZeroIsCentredOnTheOriginAndASpanSortsItsBounds()
        {
            // With tiles of 4, tile 0 spans [-2, 2), so 2 is tile 1 and -2.01 is tile -1.
            Assert.Equal(0, TileRules.Index(-2f, 4f));
            Assert.Equal(0, TileRules.Index(1.99f, 4f));
            Assert.Equal(1, TileRules.Index(2f, 4f));
            Assert.Equal(-1, TileRules.Index(-2.01f, 4f));

            // The bounds come in as 5 and -5 and are sorted, giving tiles -1 to 1.
            TileRules.Span(5f, -5f, 4f, out int lo, out int hi);
            Assert.Equal(-1, lo);
            Assert.Equal(1, hi);
        }

        // ---- StepRules ----

        [Fact]
        public void UnsupportedLavaOutranksADropAndADropOutranksWater()
        {
            // The defaults are a floored step with no drop, lava or water, a swim value of 1 and
            // water not allowed. The maximum drop passed is 2.
            Hazard Judge(bool floor = true, float drop = 0f, bool lava = false, bool supported = false, float water = 0f,
                float swim = 1f, bool waterAllowed = false) => StepRules.Judge(floor, drop, 2f, lava, supported, water, swim, waterAllowed);

            // Unsupported lava wins even over a drop and deep water. Supported lava leaves the
            // drop of 3 over the max 2. No floor counts as a drop, and a drop of exactly 2 is
            // fine.
            Assert.Equal(Hazard.Lava, Judge(drop: 3f, lava: true, water: 5f));
            Assert.Equal(Hazard.Drop, Judge(drop: 3f, lava: true, supported: true, water: 5f));
            Assert.Equal(Hazard.Drop, Judge(floor: false));
            Assert.Equal(Hazard.None, Judge(drop: 2f));
            // With a swim value of 1, water counts above 0.6. With 0.3, even 0.01 counts. Allowed
            // water is not a hazard at any depth.
            Assert.Equal(Hazard.Water, Judge(water: 0.61f));
            Assert.Equal(Hazard.None, Judge(water: 0.59f));
            Assert.Equal(Hazard.Water, Judge(water: 0.01f, swim: 0.3f));
            Assert.Equal(Hazard.None, Judge(water: 0f, swim: 0.3f));
            Assert.Equal(Hazard.None, Judge(water: 5f, waterAllowed: true));

            // The maximum drop is 5 or 2 by the flag. A goal counts as below only past -1,
            // strictly.
            Assert.Equal(5f, StepRules.MaxDrop(true));
            Assert.Equal(2f, StepRules.MaxDrop(false));
            Assert.True(StepRules.GoalBelow(-1.01f));
            Assert.False(StepRules.GoalBelow(-1f));

            // One probe at 0, two at 0.6 and three from 1.3, held to 3 for longer spans.
            Assert.Equal(1, StepRules.ProbeCount(0f));
            Assert.Equal(2, StepRules.ProbeCount(0.6f));
            Assert.Equal(3, StepRules.ProbeCount(1.3f));
            Assert.Equal(3, StepRules.ProbeCount(100f));
        }

        // ---- UnstickRules ----

        [Fact]
        public void AStopAtTheSameSpotTriesTheOtherSideFirstAndAMovingCreatureIsWaitedOnBriefly()
        {
            // The same spot means within 3 and within 60, both inclusive.
            Assert.True(UnstickRules.SameSpot(3f, 60f));
            Assert.False(UnstickRules.SameSpot(3.01f, 60f));
            Assert.False(UnstickRules.SameSpot(3f, 61f));

            // With its flag set, Preferred flips the last side, and 0 is flipped to 1. Without the
            // flag it gives 1.
            Assert.Equal(-1, UnstickRules.Preferred(true, 1));
            Assert.Equal(1, UnstickRules.Preferred(true, -1));
            Assert.Equal(1, UnstickRules.Preferred(true, 0));
            Assert.Equal(1, UnstickRules.Preferred(false, 1));

            // The first flag frees side 1 and the second side -1. The preferred side is taken if
            // free, otherwise the other one, and 0 if neither is free.
            Assert.Equal(1, UnstickRules.Side(true, true, 1));
            Assert.Equal(-1, UnstickRules.Side(false, true, 1));
            Assert.Equal(-1, UnstickRules.Side(true, true, -1));
            Assert.Equal(1, UnstickRules.Side(true, false, -1));
            Assert.Equal(0, UnstickRules.Side(false, false, 1));
            Assert.Equal(0, UnstickRules.Side(false, false, -1));

            // AwayFrom gives the opposite sign, and 0 gives 1.
            Assert.Equal(-1, UnstickRules.AwayFrom(0.5f));
            Assert.Equal(1, UnstickRules.AwayFrom(-0.5f));
            Assert.Equal(1, UnstickRules.AwayFrom(0f));

            // A creature is waited on only while it moves and for under 2.5.
            Assert.True(UnstickRules.WaitsFor(2.4f, true));
            Assert.False(UnstickRules.WaitsFor(2.5f, true));
            Assert.False(UnstickRules.WaitsFor(0f, false));
        }

        // ---- Locomotor ----

        [Fact]
        public void OutdoorsAStalledWalkWithoutARouteIsPutBackWhereItCanStandAndRescuedOtherwise()
        {
            // A villager that is not travelling walks. Travelling over water with no route starts
            // a rescue, unless it is observed or a route exists.
            Assert.Equal(Locomotion.Walk, Decide());
            Assert.Equal(Locomotion.Walk, Decide(travelling: true, canStand: true));
            Assert.Equal(Locomotion.BeginRescue, Decide(travelling: true, water: true));
            Assert.Equal(Locomotion.Walk, Decide(travelling: true, water: true, observed: true));
            Assert.Equal(Locomotion.Walk, Decide(travelling: true, water: true, route: true));

            // A stall with a route keeps walking. Without one, a place to stand puts the body back
            // on the navmesh. Being observed blocks the put-back unless polite, and politeness
            // alone cannot put it back where there is nowhere to stand.
            Assert.Equal(Locomotion.Walk, Decide(travelling: true, stalled: true, route: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(travelling: true, stalled: true, canStand: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(travelling: true, stalled: true, canStand: true, observed: true, polite: true));
            Assert.Equal(Locomotion.BeginRescue, Decide(travelling: true, stalled: true, canStand: true, observed: true));
            Assert.Equal(Locomotion.BeginRescue, Decide(travelling: true, stalled: true, polite: true));
        }

        [Fact]
        public void ARescueCarriesOnOverOpenWaterAndOtherwiseEndsOnFootOrIsPutBack()
        {
            // A rescue ends on foot once it stops travelling, or when a route and a place to stand
            // both exist, even over water with the burst spent.
            Assert.Equal(Locomotion.BackOnFoot, Decide(rescuing: true, travelling: true, route: true, canStand: true, water: true, burstSpent: true));
            Assert.Equal(Locomotion.BackOnFoot, Decide(rescuing: true, water: true));
            // A route where the body cannot stand does not end it over water.
            Assert.Equal(Locomotion.CoverGround, Decide(rescuing: true, travelling: true, route: true, water: true));
            // Over water without a route, standing room near land is not enough on its own. Only
            // when observed as well is the villager put back on the navmesh, while observed
            // without near land still covers ground.
            Assert.Equal(Locomotion.CoverGround, Decide(rescuing: true, travelling: true, water: true, nearLand: true, canStand: true, burstSpent: true));
            Assert.Equal(Locomotion.CoverGround, Decide(rescuing: true, travelling: true, water: true, observed: true, canStand: true, burstSpent: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(rescuing: true, travelling: true, water: true, observed: true, nearLand: true, canStand: true, burstSpent: true));

            // Off water with the burst spent, a place to stand puts it back, and none ends on
            // foot. Before the burst is spent, only observed and polite together put it back.
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(rescuing: true, travelling: true, burstSpent: true, canStand: true));
            Assert.Equal(Locomotion.BackOnFoot, Decide(rescuing: true, travelling: true, burstSpent: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(rescuing: true, travelling: true, observed: true, polite: true, canStand: true));
            Assert.Equal(Locomotion.BackOnFoot, Decide(rescuing: true, travelling: true, polite: true, canStand: true));
            Assert.Equal(Locomotion.BackOnFoot, Decide(rescuing: true, travelling: true, observed: true, canStand: true));
        }

        [Fact]
        public void IndoorsNoRescueBeginsAndOnlyAStalledWalkWithoutARouteIsPutBack()
        {
            // Indoors a rescue ends on foot at once, over water or not. A stalled walk without a
            // route is put back when it can stand, unless observed without politeness; otherwise
            // it walks on, water included.
            Assert.Equal(Locomotion.BackOnFoot, Decide(indoors: true, rescuing: true, travelling: true, water: true, burstSpent: true, canStand: true));
            Assert.Equal(Locomotion.Walk, Decide(indoors: true, travelling: true, stalled: true, canStand: true, route: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(indoors: true, travelling: true, stalled: true, canStand: true));
            Assert.Equal(Locomotion.PutBackOnNavmesh, Decide(indoors: true, travelling: true, stalled: true, canStand: true, observed: true, polite: true));
            Assert.Equal(Locomotion.Walk, Decide(indoors: true, travelling: true, stalled: true, canStand: true, observed: true));
            Assert.Equal(Locomotion.Walk, Decide(indoors: true, travelling: true, stalled: true));
            Assert.Equal(Locomotion.Walk, Decide(indoors: true, travelling: true, water: true));
        }

        // ---- Arrival ----

        [Fact]
        public void AVillagerArrivesInsideTheStopOrSettledWithinReachAndGivesUpPastPatience()
        {
            // Not stopped, 1 from a stop of 1 has arrived. At 12 the villager keeps walking even
            // after a stall of 100, since only a stopped villager gives up.
            Assert.Equal(Approaching.Arrived, Arrival.Judge(false, 1f, 1f, 0f, 20f));
            Assert.Equal(Approaching.KeepWalking, Arrival.Judge(false, 12f, 1f, 100f, 20f));
            // Stopped within working reach, the stall is also the settling.
            Assert.Equal(Approaching.Arrived, Arrival.Judge(true, 10f, 1f, 3f, 20f));
            // A stall of 2.9 is short of settling. At 12 the villager is beyond working reach, and
            // a stall reaching the patience of 20 gives up.
            Assert.Equal(Approaching.KeepWalking, Arrival.Judge(true, 10f, 1f, 2.9f, 20f));
            Assert.Equal(Approaching.KeepWalking, Arrival.Judge(true, 12f, 1f, 3f, 20f));
            Assert.Equal(Approaching.GaveUp, Arrival.Judge(true, 12f, 1f, 20f, 20f));

            // With a reach of 5 and 3 s settled, 4 has arrived and 6 has not. At the patience of
            // 20 with only 1 s settled, the villager gives up inside reach.
            Assert.Equal(Approaching.Arrived, Arrival.Judge(true, 4f, 1f, 0f, 20f, settledFor: 3f, reach: 5f));
            Assert.Equal(Approaching.KeepWalking, Arrival.Judge(true, 6f, 1f, 0f, 20f, settledFor: 3f, reach: 5f));
            Assert.Equal(Approaching.GaveUp, Arrival.Judge(true, 4f, 1f, 20f, 20f, settledFor: 1f, reach: 5f));
        }

        // ---- Energy / Hunger ----

        [Fact]
        public void RestRecoversUpToItsMaxAndATiredVillagerRestsUntilPastTheOtherMark()
        {
            // The numbers fit energy + time × rate, held to the max: 50 + 10 × 2 = 70, and 90
            // stops at 100. A start above the max drops to it, and a negative start and rate give
            // 0.
            Assert.Equal(70f, Energy.Recovered(50f, 10f, 2f), 4);
            Assert.Equal(100f, Energy.Recovered(90f, 10f, 2f), 4);
            Assert.Equal(80f, Energy.Recovered(70f, 10f, 2f, max: 80f), 4);
            Assert.Equal(100f, Energy.Recovered(120f, 0f, 2f), 4);
            Assert.Equal(0f, Energy.Recovered(-5f, 10f, -1f), 4);

            // Spending takes away and stops at 0. A start above 100 is held to 100.
            Assert.Equal(30f, Energy.Spend(50f, 20f), 4);
            Assert.Equal(0f, Energy.Spend(10f, 20f), 4);
            Assert.Equal(100f, Energy.Spend(120f, 0f), 4);

            // Rest starts below 20 and, once resting, goes on until reaching 80. In between, the
            // villager keeps whatever state it had: 50 only rests if it was already resting.
            Assert.False(Energy.ShouldRest(25f, false, 20f, 80f));
            Assert.True(Energy.ShouldRest(19f, false, 20f, 80f));
            Assert.True(Energy.ShouldRest(50f, true, 20f, 80f));
            Assert.False(Energy.ShouldRest(80f, true, 20f, 80f));
        }

        [Fact]
        public void ATickChargesHalfAMinuteToAMinuteAndADeficitSinksNoLowerThanItsFloor()
        {
            // Under 30 s nothing is charged, 30 to 60 s is charged as it is, and anything longer
            // is held to 60.
            Assert.Equal(0f, Hunger.Step(29.9));
            Assert.Equal(30f, Hunger.Step(30));
            Assert.Equal(45f, Hunger.Step(45));
            Assert.Equal(60f, Hunger.Step(90));

            // 10 minus 25 is -15, above a floor of -20. A floor of -10 holds it there, and a
            // deficit already below the floor rises to it.
            Assert.Equal(-15f, Hunger.Left(10f, 25f, -20f), 4);
            Assert.Equal(-10f, Hunger.Left(10f, 25f, -10f), 4);
            Assert.Equal(-15f, Hunger.Left(10f, 25f, 0f), 4);
            Assert.Equal(-20f, Hunger.Left(-30f, 0f, -20f), 4);

            // Eating adds and is held to the max. A value above the max drops to it, and a
            // negative meal adds nothing.
            Assert.Equal(15f, Hunger.Ate(10f, 5f, 100f), 4);
            Assert.Equal(100f, Hunger.Ate(98f, 5f, 100f), 4);
            Assert.Equal(100f, Hunger.Ate(120f, 0f, 100f), 4);
            Assert.Equal(50f, Hunger.Ate(50f, -5f, 100f), 4);

            // Wanting food is strictly below the mark, and starving is at 0 or less. StarvingFor
            // is the depth below 0, and Starved turns true once that depth reaches the grace.
            Assert.True(Hunger.Wants(9f, 10f));
            Assert.False(Hunger.Wants(10f, 10f));
            Assert.True(Hunger.IsStarving(0f));
            Assert.False(Hunger.IsStarving(0.1f));
            Assert.Equal(5f, Hunger.StarvingFor(-5f));
            Assert.Equal(0f, Hunger.StarvingFor(5f));
            Assert.True(Hunger.Starved(-5f, 5f));
            Assert.False(Hunger.Starved(-4.9f, 5f));
            // No grace is a grace of one second.
            Assert.True(Hunger.Starved(-1f, 0f));
            Assert.False(Hunger.Starved(-0.5f, 0f));
        }

        // ---- TrophyTable ----

        [Fact]
        public void ATrophyIsWorthItsTiersXpAndABossTrophyTheBossXp()
        {
            // IsTrophy needs the exact-case Trophy prefix, so an unknown trophy counts while
            // lowercase, plain items, null and the empty string do not.
            Assert.True(TrophyTable.IsTrophy("TrophyDeer"));
            Assert.True(TrophyTable.IsTrophy("TrophySomethingNew"));
            Assert.False(TrophyTable.IsTrophy("trophydeer"));
            Assert.False(TrophyTable.IsTrophy("Wood"));
            Assert.False(TrophyTable.IsTrophy(null));
            Assert.False(TrophyTable.IsTrophy(""));

            // A known boss gives the Boss tier. Unknown names and null fall to tier 1.
            Assert.Equal(2, TrophyTable.Tier("TrophyTroll"));
            Assert.Equal(TrophyTable.Boss, TrophyTable.Tier("TrophyEikthyr"));
            Assert.Equal(1, TrophyTable.Tier("TrophySomethingNew"));
            Assert.Equal(1, TrophyTable.Tier(null));

            // Xp reads perTier at the trophy's tier: CharredMage's 70 sits at index 7 and an
            // unknown trophy gets tier 1's 10. A boss gets the boss xp of 500. A tier past the
            // array's end, or a null array, gives 0.
            var perTier = new double[] { 0, 10, 20, 30, 40, 50, 60, 70 };
            Assert.Equal(70, TrophyTable.Xp("TrophyCharredMage", perTier, 500));
            Assert.Equal(10, TrophyTable.Xp("TrophySomethingNew", perTier, 500));
            Assert.Equal(500, TrophyTable.Xp("TrophyFader", perTier, 500));
            Assert.Equal(0, TrophyTable.Xp("TrophyCharredMage", new double[] { 0, 10, 20 }, 500));
            Assert.Equal(0, TrophyTable.Xp("TrophyDeer", null, 500));
        }

        // ---- Hazards ----

        [Fact]
        public void WaterAndWetGoalsCountOnlyOutdoorsAndTheAshAnswerIsKeptNearbyForAWhile()
        {
            // Moves the zone system's water level and the world generator's biome to drive
            // Hazards, and restores both in finally whatever fails.
            Game.Ensure();
            ZoneSystem zones = ZoneSystem.instance;
            WorldGenerator world = WorldGenerator.instance;
            float water = zones.m_waterLevel;
            Heightmap.Biome biome = world.m_biome;
            try
            {
                zones.m_waterLevel = 30f;
                // With water at 30 and ground at 28.5 the depth is 1.5. Ground above the water
                // gives 0, and so does a point at 3001 over that ground.
                Assert.Equal(1.5f, Hazards.WaterDepth(new Vector3(0f, 28.5f, 0f), 28.5f), 4);
                Assert.Equal(0f, Hazards.WaterDepth(new Vector3(0f, 31f, 0f), 31f), 4);
                Assert.Equal(0f, Hazards.WaterDepth(new Vector3(0f, 3001f, 0f), 28.5f), 4);

                // The stand-in's ground lies at 0: wet only 0.3 m under the water.
                var goal = new Vector3(9000f, 0f, 9000f);
                zones.m_waterLevel = 0.35f;
                // With ground at 0, water at 0.35 makes the goal wet and 0.25 does not. A goal at
                // 3001 is not wet.
                Assert.True(Hazards.GoalWet(goal));
                Assert.False(Hazards.GoalWet(new Vector3(9000f, 3001f, 9000f)));
                zones.m_waterLevel = 0.25f;
                Assert.False(Hazards.GoalWet(goal));
                zones.m_waterLevel = water;

                world.m_biome = Heightmap.Biome.AshLands;
                // Ash at the point answers yes. Switched to Meadows, a point 20 m off still
                // answers yes from the kept answer and 40 m off does not. A point at 3500 is not
                // near even in ash.
                Assert.True(Hazards.AshlandsNear(new Vector3(-9000f, 0f, -9000f)));
                world.m_biome = Heightmap.Biome.Meadows;
                Assert.True(Hazards.AshlandsNear(new Vector3(-9020f, 0f, -9000f)));
                Assert.False(Hazards.AshlandsNear(new Vector3(-9040f, 0f, -9000f)));
                world.m_biome = Heightmap.Biome.AshLands;
                Assert.False(Hazards.AshlandsNear(new Vector3(-9000f, 3500f, -9000f)));
                world.m_biome = biome;
                // After 2.1 s the same spot, ash again, answers yes, so the kept no from the high
                // point does not outlast that wait.
                PlayerLoop.Seconds(2.1f);
                world.m_biome = Heightmap.Biome.AshLands;
                Assert.True(Hazards.AshlandsNear(new Vector3(-9000f, 0f, -9000f)));
            }
            finally
            {
                zones.m_waterLevel = water;
                world.m_biome = biome;
            }
        }

        // ---- Comfort ----

        [Fact]
        public void ShelterNeedsARoofAndCoverAndEachComfortGroupIsNamedOnce()
        {
            Game.Ensure();
            var here = new Vector3(7000f, 0f, 7000f);
            var made = new List<GameObject>();
            // Makes a box collider of the given size and records it so finally can destroy it.
            GameObject Block(Vector3 at, Vector3 size)
            {
                var go = new GameObject("block");
                go.transform.position = at;
                go.AddComponent<BoxCollider>().size = size;
                made.Add(go);
                return go;
            }
            // Makes a comfort-1 Piece in a group, spaced along x by dx, and records it for
            // destruction.
            void Furniture(string name, Piece.ComfortGroup group, float dx)
            {
                var go = new GameObject(name);
                go.transform.position = here + new Vector3(dx, 0f, 0f);
                var piece = go.AddComponent<Piece>();
                piece.m_name = name;
                piece.m_comfort = 1;
                piece.m_comfortGroup = group;
                made.Add(go);
            }

            try
            {
                // In the open, At reports unsheltered, with its reason.
                Comfort.Reading open = Comfort.At(here);
                Assert.False(open.Sheltered);
                Assert.Equal("no roof overhead, so furniture counts for nothing", open.Why);

                // A roof overhead alone leaves too much sky.
                GameObject roof = Block(here + new Vector3(0f, 5f, 0f), new Vector3(6f, 1f, 6f));
                Assert.False(Comfort.Sheltered(here));
                // Walls all round close it in.
                Block(here + new Vector3(3f, 10f, 0f), new Vector3(1f, 20f, 20f));
                Block(here + new Vector3(-3f, 10f, 0f), new Vector3(1f, 20f, 20f));
                Block(here + new Vector3(0f, 10f, 3f), new Vector3(20f, 20f, 1f));
                Block(here + new Vector3(0f, 10f, -3f), new Vector3(20f, 20f, 1f));
                Comfort.Reading bare = Comfort.At(here);
                Assert.True(bare.Sheltered);
                Assert.Equal("sheltered, but nothing comfortable nearby", bare.Why);

                // Two fires are named once as fire and the chair as chair. Pieces with group None
                // are named by their own names as given. Past five names the rest is shown as "and
                // more".
                Furniture("Fire A", Piece.ComfortGroup.Fire, 0.5f);
                Furniture("Fire B", Piece.ComfortGroup.Fire, 0.6f);
                Furniture("Chair", Piece.ComfortGroup.Chair, 0.7f);
                Furniture("Bench", Piece.ComfortGroup.None, 0.8f);
                Furniture("Stool", Piece.ComfortGroup.None, 0.9f);
                Assert.Equal("sheltered, with fire, chair, Bench, Stool", Comfort.At(here).Why);
                Furniture("Table", Piece.ComfortGroup.Table, 1.0f);
                Furniture("Rug", Piece.ComfortGroup.Carpet, 1.1f);
                Assert.Equal("sheltered, with fire, chair, Bench, Stool, table, and more", Comfort.At(here).Why);

                // A reading is kept while the villager stays within two metres and five seconds.
                var villager = new ZDOID(424242L, 7u);
                // For keeps a reading per villager id. With the roof gone, 1.5 m away still gets
                // the kept sheltered reading, while 2 m away is read fresh and unsheltered. That
                // new reading then stands, roof back or not, until 5.1 s pass.
                Assert.True(Comfort.For(villager, here).Sheltered);
                UnityEngine.Object.DestroyImmediate(roof);
                Assert.False(Comfort.Sheltered(here));
                Assert.True(Comfort.For(villager, here + new Vector3(1.5f, 0f, 0f)).Sheltered);
                Assert.False(Comfort.For(villager, here + new Vector3(0f, 0f, 2f)).Sheltered);
                Block(here + new Vector3(0f, 5f, 0f), new Vector3(6f, 1f, 6f));
                Assert.False(Comfort.For(villager, here + new Vector3(0f, 0f, 2f)).Sheltered);
                PlayerLoop.Seconds(5.1f);
                Assert.True(Comfort.For(villager, here + new Vector3(0f, 0f, 2f)).Sheltered);
            }
            finally
            {
                // Destroys every block and piece the test made, including the first roof, which
                // DestroyImmediate has already removed.
                foreach (GameObject go in made) UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
