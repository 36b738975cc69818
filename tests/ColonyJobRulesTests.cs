/*
 * Pins down, case by case, the pure rule functions behind colonies, jobs and the job state
 * machines. Each test calls one static rules class with hand-built numbers, flags or lists and
 * asserts the exact verdict, index, count or ordering it returns. The builders R and H turn
 * positional arguments into ranking records, and the three Is overloads check both halves of a
 * transition step. The tests share no state; only the cadence test starts the game and steps
 * frames. Most flags are passed by position, so the order of each argument list is part of what
 * these tests hold fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Forage;
using Jalnolor.Jobs.Haul;
using Jalnolor.Jobs.Hunt;
using Jalnolor.Jobs.Lines;
using Jalnolor.Jobs.Make;
using Jalnolor.Jobs.Mine;
using Jalnolor.Jobs.Tend;
using Jalnolor.Jobs.Yield;
using Jalnolor.Resources;
using Xunit;

namespace Jalnolor.Tests
{
    public class ColonyJobRulesTests
    {
        /// <summary>
        /// Positive infinity as a settlement distance; both fill comparisons rank it behind any
        /// finite distance, as the cases with 5 against Far show.
        /// </summary>
        private const float Far = float.PositiveInfinity;

        /// <summary>
        /// Builds a ChestRank from score, settlement distance, the chest's own distance and id key,
        /// in that order, so each comparison below fits on one line.
        /// </summary>
        private static ChestRank R(int score, float place, float own, string key) => new ChestRank(score, place, own, key);

        /// <summary>
        /// Builds a haul candidate from pile size and distance; the at-risk and needed flags
        /// default to false, so only the case under test sets them.
        /// </summary>
        private static HaulCandidate H(int pile, float distance, bool atRisk = false, bool needed = false)
            => new HaulCandidate { Pile = pile, Distance = distance, AtRisk = atRisk, Needed = needed };

        /// <summary>
        /// Checks both the action and the next state of a step, so a transition that picks the
        /// right action but lands in the wrong state still fails. The forage and tend overloads
        /// below do the same.
        /// </summary>
        private static void Is(HaulAction action, HaulState next, HaulStep step)
        {
            Assert.Equal(action, step.Action);
            Assert.Equal(next, step.Next);
        }

        private static void Is(ForageAction action, ForageState next, ForageStep step)
        {
            Assert.Equal(action, step.Action);
            Assert.Equal(next, step.Next);
        }

        private static void Is(TendAction action, TendState next, TendStep step)
        {
            Assert.Equal(action, step.Action);
            Assert.Equal(next, step.Next);
        }

        // ---- Colonies ----

        [Fact]
        public void CategoryNumbersStartAtAHundredPassEveryOneInUseAndGoneOnesAreStripped()
        {
            // New numbers pass the highest in use rather than filling gaps: with 104 and 100 taken
            // and a floor of 50 the next is 105, though 101 to 103 are free. The second argument
            // acts as a floor, so 110 wins over 90 and 105. With nothing in use and a floor of 0,
            // the first is 100.
            Assert.Equal(105, CategoryRules.NextId(new[] { 104, 100 }, 50));
            // A null list of numbers in use counts as empty, so only the floor and 100 decide.
            Assert.Equal(110, CategoryRules.NextId(null, 110));
            Assert.Equal(110, CategoryRules.NextId(new[] { 90, 105 }, 110));
            Assert.Equal(100, CategoryRules.NextId(new int[0], 0));
            // The order of the numbers in use does not matter.
            Assert.Equal(102, CategoryRules.NextId(new[] { 101, 100 }, 0));
            Assert.Equal(102, CategoryRules.NextId(new[] { 100, 101 }, 0));
            // Numbers below 100 count as retired: 99 does, 100 does not, which matches the lowest
            // number NextId hands out.
            Assert.True(CategoryRules.Retired(99));
            Assert.False(CategoryRules.Retired(100));

            // Strip removes, in place, each id the predicate rejects and reports whether anything
            // went. A second pass that finds nothing, a null list and a null predicate all return
            // false and leave the list as it was, two entries here.
            var ids = new List<int> { 100, 101, 102 };
            Assert.True(CategoryRules.Strip(ids, id => id != 101));
            Assert.Equal(new[] { 100, 102 }, ids);
            Assert.False(CategoryRules.Strip(ids, id => id != 101));
            Assert.False(CategoryRules.Strip(null, id => false));
            Assert.False(CategoryRules.Strip(ids, null));
            Assert.Equal(2, ids.Count);
        }

        [Fact]
        public void FillingRanksByScoreThenSettlementThenChestAndEmptyingTakesTheFarthestChestFirst()
        {
            // Filling: the higher score wins even from farther away; then the nearer settlement, then the nearer chest.
            Assert.True(FillRules.Compare(R(2, 50, 9, "z"), R(1, 0, 0, "a")) < 0);
            // At an equal score the nearer settlement wins, even against a chest that is nearer in
            // its own right. Once the settlement is level, the nearer chest wins: own 1 before own
            // 2.
            Assert.True(FillRules.Compare(R(1, 5, 9, "z"), R(1, Far, 0, "a")) < 0);
            Assert.True(FillRules.Compare(R(1, Far, 0, "a"), R(1, 5, 9, "z")) > 0);
            Assert.True(FillRules.Compare(R(1, 5, 1, "z"), R(1, 5, 2, "a")) < 0);
            // Level on both: the id, ordinal, a null one as empty.
            Assert.True(FillRules.Compare(R(1, 5, 1, "B"), R(1, 5, 1, "a")) < 0);
            // A null key sorts as an empty string, ahead of any non-empty one. The case above
            // relies on ordinal order, where upper-case B comes before lower-case a.
            Assert.True(FillRules.Compare(R(1, 5, 1, null), R(1, 5, 1, "a")) < 0);
            // Only a full tie on all four fields gives zero.
            Assert.Equal(0, FillRules.Compare(R(1, 5, 1, "a"), R(1, 5, 1, "a")));

            // Emptying: score plays no part; the nearer settlement, then the farther chest within it.
            Assert.True(FillRules.CompareSource(R(0, 5, 1, "a"), R(9, 6, 1, "a")) < 0);
            // When emptying, an infinite settlement distance still ranks last, behind 5.
            Assert.True(FillRules.CompareSource(R(0, Far, 1, "a"), R(0, 5, 1, "a")) > 0);
            // Within one settlement the farther chest is emptied first (own 2 before own 1), the
            // reverse of filling. On a full tie the larger key goes first, so b ranks ahead of a.
            Assert.True(FillRules.CompareSource(R(0, 5, 1, "a"), R(0, 5, 2, "a")) > 0);
            Assert.True(FillRules.CompareSource(R(0, 5, 1, "a"), R(0, 5, 1, "b")) > 0);
        }

        [Fact]
        public void AChestPoursOnlyIntoTheOneAheadOfItInItsPlaceThatWantsTheItemAsMuch()
        {
            // Gathers takes the two chests' want levels, a shared-place flag, then each chest's
            // own distance and id. The chest at own 5 pours into the one at own 1, which is ahead
            // of it, but not the other way round. It also does not pour when the levels differ (1
            // against 2), when both are 0, or when the place flag is false.
            Assert.True(FillRules.Gathers(2, 2, true, 5, "b", 1, "a"));
            Assert.False(FillRules.Gathers(2, 2, true, 1, "a", 5, "b"));
            Assert.False(FillRules.Gathers(0, 0, true, 5, "b", 1, "a"));
            Assert.False(FillRules.Gathers(1, 2, true, 5, "b", 1, "a"));
            Assert.False(FillRules.Gathers(2, 2, false, 5, "b", 1, "a"));
            // Same own place: the id decides, and never both ways.
            Assert.True(FillRules.Gathers(2, 2, true, 1, "b", 1, "a"));
            Assert.False(FillRules.Gathers(2, 2, true, 1, "a", 1, "b"));
            Assert.False(FillRules.Gathers(2, 2, true, 1, "a", 1, "a"));
        }

        [Fact]
        public void ANewHearthIsRefusedOnAnothersGroundBeforeItJoinsAndOnlyAFreshOneMeetsTheLimit()
        {
            // The fourth flag refuses before anything else, even with both join flags set and no
            // limit. With the first two flags set, the hearth joins whatever the count and the
            // limit.
            Assert.Equal(SortVerdict.RefuseGround, KolonyRules.Sort(true, true, true, true, 0, 0));
            Assert.Equal(SortVerdict.Join, KolonyRules.Sort(true, true, true, false, 5, 5));
            Assert.Equal(SortVerdict.Join, KolonyRules.Sort(true, true, false, false, 5, 5));
            // If it does not join and the third flag is set, the count is held to the limit: 5 of
            // 5 and 6 of 5 are refused, 4 of 5 founds. With the third flag clear, 9 of 5 still
            // founds, so the limit binds only under that flag.
            Assert.Equal(SortVerdict.Refuse, KolonyRules.Sort(true, false, true, false, 5, 5));
            Assert.Equal(SortVerdict.Refuse, KolonyRules.Sort(false, false, true, false, 6, 5));
            Assert.Equal(SortVerdict.Found, KolonyRules.Sort(true, false, false, false, 9, 5));
            Assert.Equal(SortVerdict.Found, KolonyRules.Sort(true, false, true, false, 4, 5));
            // A limit of zero is none.
            Assert.Equal(SortVerdict.Found, KolonyRules.Sort(true, false, true, false, 50, 0));
            // With the first flag clear, the Kolony is founded unclaimed. The second flag alone
            // does not make it join, as the last case shows.
            Assert.Equal(SortVerdict.FoundUnclaimed, KolonyRules.Sort(false, false, true, false, 4, 5));
            Assert.Equal(SortVerdict.FoundUnclaimed, KolonyRules.Sort(false, true, false, false, 0, 0));

            // The limit is reached when the count meets it. A limit of zero or below is never
            // reached, which agrees with Sort treating a zero limit as none.
            Assert.True(KolonyRules.AtLimit(5, 5));
            Assert.False(KolonyRules.AtLimit(4, 5));
            Assert.False(KolonyRules.AtLimit(9, 0));
            Assert.False(KolonyRules.AtLimit(9, -1));
        }

        [Fact]
        public void KoloniesSortByPeopleThenAgeAndOnlyTheOldestWorksWhileMergesStayUnderTheCeiling()
        {
            // Nearest returns the index of the smallest non-negative distance, the earlier index
            // on ties (3 at index 2 beats 3 at index 3). Negatives are skipped, so all-negative or
            // null input gives -1.
            Assert.Equal(2, KolonyRules.Nearest(new[] { -1f, 5f, 3f, 3f }));
            Assert.Equal(0, KolonyRules.Nearest(new[] { 0f }));
            Assert.Equal(-1, KolonyRules.Nearest(new[] { -1f, -2f }));
            Assert.Equal(-1, KolonyRules.Nearest(null));

            // More people sorts first, whatever the second number. With equal people the smaller
            // second number goes first (50 before 100). Equal on both is not before, so the
            // ordering is strict.
            Assert.True(KolonyRules.SortsBefore(3, 100, 2, 50));
            Assert.False(KolonyRules.SortsBefore(2, 50, 3, 100));
            Assert.True(KolonyRules.SortsBefore(3, 50, 3, 100));
            Assert.False(KolonyRules.SortsBefore(3, 100, 3, 100));

            // The lower founding number comes first. On a tie the ordinal key decides, B before a,
            // and an identical pair is not before itself.
            Assert.True(KolonyRules.FoundedBefore(1, "b", 2, "a"));
            Assert.False(KolonyRules.FoundedBefore(2, "a", 1, "b"));
            Assert.True(KolonyRules.FoundedBefore(1, "B", 1, "a"));
            Assert.False(KolonyRules.FoundedBefore(1, "a", 1, "a"));

            // A Kolony works when either flag is set. The four WakesHere cases fix its answers for
            // those inputs: true for (true, true, false) and (false, false, true), false for the
            // other two.
            Assert.True(KolonyRules.Works(false, true));
            Assert.True(KolonyRules.Works(true, false));
            Assert.False(KolonyRules.Works(false, false));
            Assert.True(KolonyRules.WakesHere(true, true, false));
            Assert.False(KolonyRules.WakesHere(true, false, true));
            Assert.True(KolonyRules.WakesHere(false, false, true));
            Assert.False(KolonyRules.WakesHere(false, true, false));

            // A merge needs the leading flag. With everything else equal, a fourth number of 0
            // instead of 1 blocks it.
            Assert.True(KolonyRules.MayMerge(true, 3, 2, 1, 4));
            Assert.False(KolonyRules.MayMerge(true, 3, 2, 0, 4));
            Assert.False(KolonyRules.MayMerge(false, 0, 0, 0, 4));
        }

        [Fact]
        public void TheLedgerEvictsTheLongestDeadWokenOnePastItsCapAndFailingThatTheLongestDead()
        {
            // A ledger pass is due once the first time reaches the second: 10 against 10 is due,
            // 9.99 is not.
            Assert.True(LedgerRules.Due(10, 10));
            Assert.False(LedgerRules.Due(9.99, 10));

            // A ledger of exactly Cap entries evicts nothing (-1), and neither does an empty one.
            // Eviction starts only past the cap.
            var woken = Enumerable.Repeat(false, LedgerRules.Cap).ToList();
            var died = Enumerable.Range(0, LedgerRules.Cap).Select(i => 100d + i).ToList();
            Assert.Equal(-1, LedgerRules.EvictIndex(woken, died));
            Assert.Equal(-1, LedgerRules.EvictIndex(new bool[0], new double[0]));

            // One entry over the cap, dead since time 1, is the longest dead and is evicted. It
            // sits at index Cap, so the expected 20 means Cap is 20. Index 5, dead since 2, is
            // next in line but is not taken.
            woken.Add(false); died.Add(1d);
            died[5] = 2d;
            Assert.Equal(20, LedgerRules.EvictIndex(woken, died));
            // A woken one goes before an older one still to wake; on equal times the earlier.
            woken[12] = true; died[12] = 50d;
            woken[7] = true; died[7] = 50d;
            // The two woken entries tie at 50, so the earlier index, 7, goes.
            Assert.Equal(7, LedgerRules.EvictIndex(woken, died));
            // Once index 12 has died earlier (49), it is the longest-dead woken entry and goes
            // instead.
            died[12] = 49d;
            Assert.Equal(12, LedgerRules.EvictIndex(woken, died));
        }

        [Fact]
        public void AnInviteFailsOnItsFirstCheckInOrderAndStandsFiveMinutes()
        {
            // Invite returns the first failure in a fixed order. It checks the first flag (not a
            // member), then the third (yourself) even when the second is false, then the second
            // (not here), then the fourth (already in a Kolony). Only then does it compare the
            // count with the limit: 5 of 5 is full, 4 of 5 is Ok. The 99 of 1 in the early cases
            // shows those checks win over a full Kolony.
            Assert.Equal(InviteVerdict.NotAMember, MembershipRules.Invite(false, false, true, true, 99, 1));
            Assert.Equal(InviteVerdict.Yourself, MembershipRules.Invite(true, false, true, true, 99, 1));
            Assert.Equal(InviteVerdict.NotHere, MembershipRules.Invite(true, false, false, true, 99, 1));
            Assert.Equal(InviteVerdict.InAKolony, MembershipRules.Invite(true, true, false, true, 99, 1));
            Assert.Equal(InviteVerdict.Full, MembershipRules.Invite(true, true, false, false, 5, 5));
            Assert.Equal(InviteVerdict.Ok, MembershipRules.Invite(true, true, false, false, 4, 5));

            // An invite made at 10 still stands at 310, exactly 300 seconds later, and has lapsed
            // at 310.5.
            Assert.True(MembershipRules.Stands(10f, 310f));
            Assert.False(MembershipRules.Stands(10f, 310.5f));

            // Joining needs the leading flag clear and the count below the limit. Unlike the
            // Kolony limit, a limit of 0 here admits no one. Removing needs both flags.
            Assert.True(MembershipRules.MayJoin(false, 4, 5));
            Assert.False(MembershipRules.MayJoin(false, 5, 5));
            Assert.False(MembershipRules.MayJoin(true, 0, 5));
            Assert.False(MembershipRules.MayJoin(false, 0, 0));
            Assert.True(MembershipRules.MayRemove(true, true));
            Assert.False(MembershipRules.MayRemove(false, true));
            Assert.False(MembershipRules.MayRemove(true, false));
        }

        [Fact]
        public void EachOwnerKindStarvesByItsOwnSwitchAndEverythingOffscreenHolds()
        {
            // Starving picks one switch by owner kind. With the leading flag true the third
            // argument decides; with it false the second does, so each kind ignores the other's
            // switch. Every hold rule answers true for both kinds.
            Assert.True(NpcOffscreenRules.StarvingKills(true, false, true));
            Assert.False(NpcOffscreenRules.StarvingKills(true, true, false));
            Assert.True(NpcOffscreenRules.StarvingKills(false, true, false));
            Assert.False(NpcOffscreenRules.StarvingKills(false, false, true));
            foreach (bool npc in new[] { true, false })
            {
                Assert.True(NpcOffscreenRules.HoldsHearthCircle(npc));
                Assert.True(NpcOffscreenRules.HoldsFlagCircle(npc));
                Assert.True(NpcOffscreenRules.HoldsStructure(npc));
                Assert.True(NpcOffscreenRules.HoldsLoadedVillager(npc));
                Assert.True(NpcOffscreenRules.HoldsUnloadedVillager(npc));
            }
        }

        [Fact]
        public void WorkWhoseKolonyIsGoneIsReapedOnlyOnTheSecondMissInARow()
        {
            // The reaper's own bookkeeping: a Wait counts a miss, anything else clears it.
            int misses = 0;
            // A local function capturing misses, so each verdict feeds the next call and the calls
            // below run as one scenario in order.
            OrphanVerdict Pass(bool token, bool raw, bool exists)
            {
                var v = OrphanRules.Assess(token, raw, exists, misses, false);
                misses = v == OrphanVerdict.Wait ? misses + 1 : 0;
                return v;
            }
            // A Kolony gone at the first look waits; the same miss on the next pass reaps, and the
            // reap resets the count.
            Assert.Equal(OrphanVerdict.Wait, Pass(true, true, false));
            Assert.Equal(OrphanVerdict.Reap, Pass(true, true, false));
            // A Kolony briefly not found keeps its work.
            Assert.Equal(OrphanVerdict.Wait, Pass(true, false, false));
            // Finding the Kolony again skips and clears the count, so the following miss waits
            // again instead of reaping.
            Assert.Equal(OrphanVerdict.Skip, Pass(true, false, true));
            Assert.Equal(OrphanVerdict.Wait, Pass(true, false, false));

            // A Kolony that exists is skipped, however many misses came before.
            Assert.Equal(OrphanVerdict.Skip, OrphanRules.Assess(true, true, true, 9, false));
            // Only a raw pointer, or nothing at all, is left alone.
            Assert.Equal(OrphanVerdict.Skip, OrphanRules.Assess(false, true, false, 5, false));
            // With the leading flag clear the verdict is Skip, even with five misses counted.
            Assert.Equal(OrphanVerdict.Skip, OrphanRules.Assess(false, false, false, 5, false));
        }

        [Fact]
        public void AHearthIsRefusedDuringACooldownFirstThenInSingleColonyModeOnceOneStands()
        {
            // The cooldown, the third argument, refuses first, even when no hearth stands and the
            // mode flag is off. With the leading flag set, one standing hearth refuses and none
            // allows. With it clear, three standing hearths still allow.
            Assert.Equal(PlacementVerdict.Allow, PlacementRules.CanPlaceHearth(false, 3, false));
            Assert.Equal(PlacementVerdict.Allow, PlacementRules.CanPlaceHearth(true, 0, false));
            Assert.Equal(PlacementVerdict.RefusedExists, PlacementRules.CanPlaceHearth(true, 1, false));
            Assert.Equal(PlacementVerdict.RefusedCooldown, PlacementRules.CanPlaceHearth(true, 1, true));
            Assert.Equal(PlacementVerdict.RefusedCooldown, PlacementRules.CanPlaceHearth(false, 0, true));
        }

        [Fact]
        public void RegisteringHitsTheAimedAtStructureWhenItCoversElseTheNearestThatDoes()
        {
            var covers = new[] { false, true, true };
            var dist = new[] { 1f, 5f, 3f };
            // An aimed-at index that covers wins outright, even over a nearer covering one.
            // Otherwise the nearest covering index is taken (index 2 at 3 beats index 1 at 5).
            // That happens when the aimed index does not cover, is -1, or lies past the list.
            Assert.Equal(1, RegisterRules.Pick(covers, dist, 1));
            Assert.Equal(2, RegisterRules.Pick(covers, dist, 0));
            Assert.Equal(2, RegisterRules.Pick(covers, dist, -1));
            Assert.Equal(2, RegisterRules.Pick(covers, dist, 7));
            // Equal distances go to the earlier index. Nothing covering, or a null covers list,
            // gives -1.
            Assert.Equal(0, RegisterRules.Pick(new[] { true, true }, new[] { 2f, 2f }, -1));
            Assert.Equal(-1, RegisterRules.Pick(new[] { false, false }, new[] { 1f, 1f }, 0));
            Assert.Equal(-1, RegisterRules.Pick(null, dist, 1));
            // Only indices in both lists count, but an aimed-at one needs only to cover.
            Assert.Equal(-1, RegisterRules.Pick(new[] { false, false, true }, new[] { 1f, 1f }, -1));
            // The aimed index 1 has no distance, but it covers, so it is still picked.
            Assert.Equal(1, RegisterRules.Pick(new[] { false, true }, new[] { 1f }, 1));
        }

        [Fact]
        public void StandingStaysWithinAHundredAndItsBandsTurnAtTwentyAndSixty()
        {
            // Standing is clamped to -100..100. The boundary cases fix the bands: up to -60
            // Hostile, -59 to -20 Wary, -19 to 19 Neutral, 20 to 59 Friendly, 60 and up Ally.
            Assert.Equal(-100, RelationRules.Clamp(-150));
            Assert.Equal(100, RelationRules.Clamp(150));
            Assert.Equal(7, RelationRules.Clamp(7));

            Assert.Equal(RelationBand.Hostile, RelationRules.Band(-60));
            Assert.Equal(RelationBand.Wary, RelationRules.Band(-59));
            Assert.Equal(RelationBand.Wary, RelationRules.Band(-20));
            Assert.Equal(RelationBand.Neutral, RelationRules.Band(-19));
            Assert.Equal(RelationBand.Neutral, RelationRules.Band(19));
            Assert.Equal(RelationBand.Friendly, RelationRules.Band(20));
            Assert.Equal(RelationBand.Friendly, RelationRules.Band(59));
            Assert.Equal(RelationBand.Ally, RelationRules.Band(60));

            // Friendly and Ally both send caravans and answer calls for help; Neutral does
            // neither.
            foreach (var band in new[] { RelationBand.Friendly, RelationBand.Ally })
            {
                Assert.True(RelationRules.Caravans(band));
                Assert.True(RelationRules.AnswersHelp(band));
            }
            Assert.False(RelationRules.Caravans(RelationBand.Neutral));
            Assert.False(RelationRules.AnswersHelp(RelationBand.Neutral));
        }

        [Fact]
        public void OnlyAHostileKolonyWithTwoFightersOffCooldownRaidsAndAFirstImpressionIsFixedByThePair()
        {
            // A raid needs all three: Hostile, at least two fighters (one is not enough) and the
            // cooldown flag set. Wary does not raid, even with five fighters.
            Assert.True(RelationRules.Raids(RelationBand.Hostile, 2, true));
            Assert.False(RelationRules.Raids(RelationBand.Hostile, 1, true));
            Assert.False(RelationRules.Raids(RelationBand.Hostile, 2, false));
            Assert.False(RelationRules.Raids(RelationBand.Wary, 5, true));

            // The result depends only on the hash's bucket by ten. Buckets 0 and 1 give -70, 2 and
            // 3 give 40 (13 falls in 3), and 4 and 9 give 0.
            Assert.Equal(-70, RelationRules.FirstImpression(0));
            Assert.Equal(-70, RelationRules.FirstImpression(1));
            Assert.Equal(40, RelationRules.FirstImpression(2));
            Assert.Equal(40, RelationRules.FirstImpression(13));
            Assert.Equal(0, RelationRules.FirstImpression(4));
            Assert.Equal(0, RelationRules.FirstImpression(9));
            // A negative hash lands in 0..9 too: -13 in bucket 7, -19 in 1, -8 in 2.
            Assert.Equal(0, RelationRules.FirstImpression(-13));
            Assert.Equal(-70, RelationRules.FirstImpression(-19));
            Assert.Equal(40, RelationRules.FirstImpression(-8));
            // In C#, int.MinValue leaves -8 as its remainder by 10, so it falls in bucket 2 like
            // -8 and gets 40.
            Assert.Equal(40, RelationRules.FirstImpression(int.MinValue));
            // -70 lies in the Hostile band and 40 in the Friendly one, while 0 is Neutral.
            Assert.Equal(RelationBand.Hostile, RelationRules.Band(RelationRules.FirstImpression(0)));
            Assert.Equal(RelationBand.Friendly, RelationRules.Band(RelationRules.FirstImpression(2)));
        }

        [Fact]
        public void AnOrderWantsMoreWhileAnUndoneWantIsShortOfWhatIsCarried()
        {
            var flint = new StructureOrder { Item = "Flint", Count = 3 };
            var orders = new List<StructureOrder>
            {
                new StructureOrder { Item = "Wood", Count = 10 },
                null,
                new StructureOrder { Item = "Stone", Count = 5, Done = true },
                flint,
            };
            // Wood is met at 10 of 10, and the null entry is skipped. Stone counts as settled
            // through Done even though none is held. Flint is short at 2 of 3, so Flint alone is
            // outstanding.
            var held = new Dictionary<string, int> { ["Wood"] = 10, ["Stone"] = 0, ["Flint"] = 2 };
            Func<string, int> have = item => held.TryGetValue(item, out int n) ? n : 0;

            Assert.True(Orders.WantsMore(orders, have));
            Assert.Equal(new[] { flint }, Orders.Outstanding(orders, have));
            // Raising Flint to its count of 3 settles the last order, so nothing more is wanted.
            held["Flint"] = 3;
            Assert.False(Orders.WantsMore(orders, have));
            Assert.Empty(Orders.Outstanding(orders, have));

            // Nothing listed wants nothing, and never asks what is held.
            Assert.False(Orders.WantsMore(null, null));
            Assert.False(Orders.WantsMore(new List<StructureOrder>(), null));
            // For null input, Outstanding returns an empty list rather than null.
            Assert.NotNull(Orders.Outstanding(null, null));
            Assert.Empty(Orders.Outstanding(null, null));
        }

        // ---- Jobs ----

        [Fact]
        public void ABookingHoldsTwoSecondsAndNeverLeavesLessThanNoRoom()
        {
            // Room left is capacity minus bookings, floored at 0, so 10 and 12 give 0. A negative
            // booking counts as none, not as extra room. A capacity of int.MaxValue stays
            // int.MaxValue.
            Assert.Equal(6, BookingRules.RoomLeft(10, 4));
            Assert.Equal(0, BookingRules.RoomLeft(10, 12));
            Assert.Equal(10, BookingRules.RoomLeft(10, -3));
            Assert.Equal(int.MaxValue, BookingRules.RoomLeft(int.MaxValue, 5));
            // A booking made at 10 is live at 12, exactly two seconds on, and has lapsed by 12.5.
            Assert.True(BookingRules.Live(12f, 10f));
            Assert.False(BookingRules.Live(12.5f, 10f));
        }

        [Fact]
        public void AScopeWhoseFlagIsGoneIsDroppedAndOnlyAJobNamingNoneFallsBackToBase()
        {
            // DropGone removes, in place, each named scope missing from the set of existing flags,
            // and returns how many went: gone and lost, so 2. Empty and null entries are kept. A
            // null list or a null set removes nothing.
            var areas = new List<string> { "a", "", "gone", "b", null, "lost" };
            Assert.Equal(2, JobAreaRules.DropGone(areas, new HashSet<string> { "a", "b" }));
            Assert.Equal(new[] { "a", "", "b", null }, areas);
            Assert.Equal(0, JobAreaRules.DropGone(null, new HashSet<string>()));
            Assert.Equal(0, JobAreaRules.DropGone(areas, null));
            Assert.Equal(4, areas.Count);

            // Only a job with no scopes and the flag clear falls back to the base. One scope, or
            // the flag set, stops it.
            Assert.True(JobAreaRules.FallsBackToBase(0, false));
            Assert.False(JobAreaRules.FallsBackToBase(1, false));
            Assert.False(JobAreaRules.FallsBackToBase(0, true));
        }

        [Fact]
        public void ACopyTakesTheNextFreeNumberCountingOnFromItsOwn()
        {
            // A copy's name trims the source. It counts on from a trailing number above zero (Mill
            // 3 gives Mill 4), or from 2 when there is none. It skips names already taken,
            // compared without case, so mill 2 and MILL 3 push Mill to 4.
            Assert.Equal("Mill 2", JobCopyRules.NameFor("Mill", new List<string>()));
            Assert.Equal("Mill 2", JobCopyRules.NameFor("  Mill  ", null));
            Assert.Equal("Mill 4", JobCopyRules.NameFor("Mill", new List<string> { "mill 2", "MILL 3" }));
            Assert.Equal("Mill 4", JobCopyRules.NameFor("Mill 3", null));
            Assert.Equal("Mill 5", JobCopyRules.NameFor("Mill 3", new List<string> { "Mill 4" }));
            // Neither 0 nor -1 is read as a copy number: the whole name is kept and 2 is added.
            Assert.Equal("Mill 0 2", JobCopyRules.NameFor("Mill 0", null));
            Assert.Equal("Mill -1 2", JobCopyRules.NameFor("Mill -1", null));
            // A null or empty name falls back to Job.
            Assert.Equal("Job 3", JobCopyRules.NameFor(null, new List<string> { "Job 2" }));
            Assert.Equal("Job 2", JobCopyRules.NameFor("", null));
        }

        [Fact]
        public void MergedNameListsKeepMineFirstWithoutRepeatsUpToTheMost()
        {
            // The merged list keeps mine first, then theirs. It drops empty names, null names and
            // repeats, comparing with case, so A stays beside a. It stops at the given most: 2
            // keeps only a and b, and 0 gives an empty list. A null mine list gives theirs,
            // filtered.
            var mine = new[] { "a", "b", "" };
            var theirs = new[] { "b", "c", null, "A", "a" };
            Assert.Equal(new[] { "a", "b", "c", "A" }, JobCopyRules.Merge(mine, theirs, 10));
            Assert.Equal(new[] { "a", "b" }, JobCopyRules.Merge(mine, theirs, 2));
            Assert.Equal(new[] { "b", "c", "A", "a" }, JobCopyRules.Merge(null, theirs, 10));
            Assert.Empty(JobCopyRules.Merge(mine, theirs, 0));
        }

        [Fact]
        public void LimitsAreAllMetOnlyWhenEveryPositiveTargetIsAndAtLeastOneIsSet()
        {
            // Targets of 0 are ignored, so 9 against 0 passes. Each positive target must be met at
            // its own index, and a have list shorter than the targets fails. All-zero targets,
            // null lists and empty targets give false, since at least one target must be set.
            Assert.True(LimitRules.AllMet(new[] { 5, 9, 3 }, new[] { 5, 0, 3 }));
            Assert.True(LimitRules.AllMet(new[] { 5, 0, 3 }, new[] { 5, 0, 3 }));
            Assert.False(LimitRules.AllMet(new[] { 5 }, new[] { 5, 0, 3 }));
            Assert.False(LimitRules.AllMet(new[] { 4 }, new[] { 5 }));
            Assert.False(LimitRules.AllMet(new[] { 9, 9 }, new[] { 0, 0 }));
            Assert.False(LimitRules.AllMet(null, new[] { 1 }));
            Assert.False(LimitRules.AllMet(new[] { 1 }, null));
            Assert.False(LimitRules.AllMet(new[] { 1 }, new int[0]));
            // Met needs a positive target that is reached, so 0 of 0 is not met.
            Assert.True(LimitRules.Met(5, 5));
            Assert.False(LimitRules.Met(0, 0));
            Assert.False(LimitRules.Met(4, 5));
        }

        [Fact]
        public void ASiblingIsWantedUnlessEveryYieldWithAStopHasMetIt()
        {
            // YieldWanted takes the yields, which of them have a stop, and which have met it. Only
            // a has a stop, so once a is met the sibling is not wanted. If a is unmet, or no yield
            // has a stop, the sibling is wanted. With every yield stopped, b still unmet keeps it
            // wanted.
            var yields = new[] { "a", "b" };
            Func<string, bool> onlyA = y => y == "a";
            Assert.False(LimitRules.YieldWanted(yields, onlyA, y => true));
            Assert.True(LimitRules.YieldWanted(yields, onlyA, y => false));
            Assert.True(LimitRules.YieldWanted(yields, y => false, y => true));
            Assert.True(LimitRules.YieldWanted(yields, y => true, y => y == "a"));
            // Nameless yields are never asked about.
            Assert.False(LimitRules.YieldWanted(new[] { "", null, "a" },
                y => string.IsNullOrEmpty(y) ? throw new ArgumentException() : true, y => true));
            // Missing inputs never hold a sibling back.
            Assert.True(LimitRules.YieldWanted(null, onlyA, y => true));
            Assert.True(LimitRules.YieldWanted(new string[0], onlyA, y => true));
            Assert.True(LimitRules.YieldWanted(yields, null, y => true));
            Assert.True(LimitRules.YieldWanted(yields, onlyA, null));
        }

        [Fact]
        public void AWalkSettledWithinSixMetresForTwoSecondsCountsAsArrived()
        {
            // Arrival needs both conditions: within 6 metres, inclusive, and settled for at least
            // 2 seconds. 6.01 metres or 1.99 seconds fail.
            Assert.True(ReachRules.CloseEnough(6f, 2f));
            Assert.True(ReachRules.CloseEnough(0f, 50f));
            Assert.False(ReachRules.CloseEnough(6.01f, 2f));
            Assert.False(ReachRules.CloseEnough(1f, 1.99f));
        }

        [Fact]
        public void AStockLineWantsBelowItsLimitAndAOneShotSettlesOnceAndThenWantsNothing()
        {
            // standing has a limit of 50, once is a one-shot still to settle, spent is a settled
            // one-shot, and keepOnly has a keep-back but no limit.
            var standing = new StockEntry { Item = "Wood", StopAt = 50 };
            var once = new StockEntry { Item = "Wood", StopAt = 50, Once = true };
            var spent = new StockEntry { Item = "Wood", StopAt = 50, Once = true, Done = true };
            var keepOnly = new StockEntry { Item = "Wood", KeepBack = 5, Once = true, Done = true };

            // A standing line is wanted below 50 and not at 50. An unsettled one-shot is wanted; a
            // settled one is not, even with nothing held. A keep-back-only line is still wanted at
            // 1000, despite its once and done flags.
            Assert.True(StockRules.Wanted(49, standing));
            Assert.False(StockRules.Wanted(50, standing));
            Assert.True(StockRules.Wanted(10, once));
            Assert.False(StockRules.Wanted(0, spent));
            Assert.True(StockRules.Wanted(1000, keepOnly));

            // Only an unsettled one-shot settles, and only once the held count reaches its limit:
            // 50 does, 49 does not. Settled, standing and keep-back-only lines do not settle here.
            Assert.True(StockRules.Settled(50, once));
            Assert.False(StockRules.Settled(49, once));
            Assert.False(StockRules.Settled(99, spent));
            Assert.False(StockRules.Settled(99, standing));
            Assert.False(StockRules.Settled(99, keepOnly));
        }

        [Fact]
        public void OnlyAStandingLimitHasExcessOrCapsADeliveryAndOnlyWhatIsAboveAKeepBackIsTaken()
        {
            var standing = new StockEntry { Item = "Wood", StopAt = 50 };
            var once = new StockEntry { Item = "Wood", StopAt = 50, Once = true };
            var none = new StockEntry { Item = "Wood", KeepBack = 5 };

            // Excess is what lies above a standing limit, so 70 over 50 leaves 20. One-shots and
            // keep-back-only lines have none.
            Assert.Equal(20, StockRules.Excess(70, standing));
            Assert.Equal(0, StockRules.Excess(40, standing));
            Assert.Equal(0, StockRules.Excess(70, once));
            Assert.Equal(0, StockRules.Excess(70, none));

            // Room caps a delivery at what the standing limit still takes: 50 less 42 leaves 8 of
            // the 20 offered, while 5 offered with 40 free stays 5. At or over the limit, room is
            // 0. One-shots and keep-back-only lines pass the offer through, and an offer of zero
            // or less gives 0.
            Assert.Equal(8, StockRules.Room(42, standing, 20));
            Assert.Equal(5, StockRules.Room(10, standing, 5));
            Assert.Equal(0, StockRules.Room(60, standing, 20));
            Assert.Equal(20, StockRules.Room(60, once, 20));
            Assert.Equal(20, StockRules.Room(60, none, 20));
            Assert.Equal(0, StockRules.Room(0, none, 0));
            Assert.Equal(0, StockRules.Room(0, none, -5));

            // Spare is what lies above the keep-back, floored at 0, so a negative count with no
            // keep-back gives 0. Taking needs more than the keep-back: a count of 20 with a
            // keep-back of 20 may not be taken from.
            Assert.Equal(10, StockRules.Spare(30, 20));
            Assert.Equal(0, StockRules.Spare(10, 20));
            Assert.Equal(7, StockRules.Spare(7, 0));
            Assert.Equal(0, StockRules.Spare(-5, 0));
            Assert.False(StockRules.MayTake(20, 20));
            Assert.True(StockRules.MayTake(21, 20));

            // A line with neither a limit nor a keep-back counts as empty.
            Assert.True(StockRules.Empty(new StockEntry { Item = "Wood" }));
            Assert.False(StockRules.Empty(none));
            Assert.False(StockRules.Empty(standing));

            // The editing step is 1 below 20, 5 from 20 to 99, and 10 from 100 on.
            Assert.Equal(1, StockRules.StepFor(19));
            Assert.Equal(5, StockRules.StepFor(20));
            Assert.Equal(5, StockRules.StepFor(99));
            Assert.Equal(10, StockRules.StepFor(100));
        }

        [Fact]
        public void MergingAStockLineRaisesItAndAnyStandingLimitMakesItStanding()
        {
            // The merges below run in sequence, and each assertion sees the line as the earlier
            // merges left it. Two one-shot Wood merges make a single line with the higher limit,
            // 30, and both flags set.
            var list = new List<StockEntry>();
            StockRules.Merge(list, "Wood", 20, 0, true, true);
            StockRules.Merge(list, "Wood", 30, 0, true, true);
            Assert.Single(list);
            Assert.Equal(30, list[0].StopAt);
            Assert.True(list[0].Once && list[0].Done);
            // A lower standing limit keeps the higher number but ends the one-shot.
            StockRules.Merge(list, "Wood", 10, 0, false, false);
            Assert.Equal(30, list[0].StopAt);
            Assert.False(list[0].Once);
            Assert.False(list[0].Done);
            // Once standing, a one-shot merged in leaves it standing.
            StockRules.Merge(list, "Wood", 40, 0, true, true);
            Assert.Equal(40, list[0].StopAt);
            Assert.False(list[0].Once || list[0].Done);
            // Keep-backs merge to the higher value, 15 over 5. Merging a keep-back leaves the
            // limit and the flags alone.
            StockRules.Merge(list, "Wood", 0, 15, true, true);
            StockRules.Merge(list, "Wood", 0, 5, false, false);
            Assert.Equal(15, list[0].KeepBack);
            Assert.Equal(40, list[0].StopAt);
            Assert.False(list[0].Once);

            // A keep-back-only line carries no limit; a limit merged in later brings its own flags.
            StockRules.Merge(list, "Flint", 0, 5, true, true);
            // Flint's keep-back-only line clears the once and done flags passed with it.
            Assert.Equal(0, list[1].StopAt);
            Assert.False(list[1].Once || list[1].Done);
            // A later one-shot limit sets once, but with done passed false it leaves done false. A
            // further merge with done true does not set it, and the earlier keep-back of 5
            // survives.
            StockRules.Merge(list, "Flint", 10, 0, true, false);
            Assert.True(list[1].Once);
            Assert.False(list[1].Done);
            StockRules.Merge(list, "Flint", 10, 0, true, true);
            Assert.False(list[1].Done);
            Assert.Equal(5, list[1].KeepBack);

            // Lines that keep nothing, or have no item, are never stored.
            StockRules.Merge(list, "Stone", 0, 0, true, true);
            // A line with an empty item name is not stored, and a null list does not throw; the
            // count stays at 2.
            StockRules.Merge(list, "", 5, 5, false, false);
            StockRules.Merge(null, "Stone", 5, 5, false, false);
            Assert.Equal(2, list.Count);
        }

        [Fact]
        public void TurnsGoByNeedBandThenLongestWaitingThenNearestThenTheCallersOrder()
        {
            // Order sorts by band, lower first, then by the second array, lower first, then by
            // distance, nearer first, then by index. Index 0 is alone in band 1 and goes last. Of
            // the rest, 2 and 3 at 5 come before 1 at 9, though 1 is nearer, and 2 precedes 3 on a
            // full tie.
            Assert.Equal(new[] { 2, 3, 1, 0 },
                TurnOrderRules.Order(new[] { 1, 0, 0, 0 }, new[] { 5f, 9f, 5f, 5f }, new[] { 0f, 0f, 3f, 3f }));
            // A missing distance is 0, a missing band is 0.
            Assert.Equal(new[] { 1, 2, 0 }, TurnOrderRules.Order(new[] { 5f, 5f, 5f }, new[] { 4f }));
            // Here index 1 has no band, counts as 0, and sorts ahead of index 0 in band 3. In the
            // case above, indices 1 and 2 have no distance and go ahead of index 0 at 4.
            Assert.Equal(new[] { 1, 0 }, TurnOrderRules.Order(new[] { 3 }, new[] { 1f, 1f }, null));
            Assert.Empty(TurnOrderRules.Order(null, null));
            // Many level ones keep the caller's order.
            var level = Enumerable.Repeat(7f, 40).ToArray();
            // Forty level entries come back as 0 to 39, so ties keep the caller's order at any
            // count.
            Assert.Equal(Enumerable.Range(0, 40), TurnOrderRules.Order(level, level));

            // Need bands step every 60. Below 60, negatives included, is band 0; 60 is 1, 150 is 2
            // and 299 is 4. From 300 up, and for NaN or infinity, the comfort band is returned.
            Assert.Equal(0, TurnOrderRules.NeedBand(0));
            Assert.Equal(0, TurnOrderRules.NeedBand(-5));
            Assert.Equal(0, TurnOrderRules.NeedBand(59));
            Assert.Equal(1, TurnOrderRules.NeedBand(60));
            Assert.Equal(2, TurnOrderRules.NeedBand(150));
            Assert.Equal(4, TurnOrderRules.NeedBand(299));
            Assert.Equal(TurnOrderRules.ComfortBand, TurnOrderRules.NeedBand(300));
            Assert.Equal(TurnOrderRules.ComfortBand, TurnOrderRules.NeedBand(double.NaN));
            Assert.Equal(TurnOrderRules.ComfortBand, TurnOrderRules.NeedBand(double.PositiveInfinity));
        }

        [Fact]
        public void TheRotaStepsPastTheLastServedToTheNextThatServesAndWraps()
        {
            var options = new[] { "a", "b", "c" };
            // Next starts after the last served option and wraps, so after c comes a. A null
            // predicate lets every option serve. An unknown or null last option starts at index 0.
            Assert.Equal(0, TurnOrderRules.Next(options, "c", null));
            Assert.Equal(1, TurnOrderRules.Next(options, "a", o => true));
            Assert.Equal(2, TurnOrderRules.Next(options, "a", o => o != "b"));
            Assert.Equal(0, TurnOrderRules.Next(options, "zz", null));
            Assert.Equal(0, TurnOrderRules.Next(options, null, null));
            // The last one itself comes round at the end.
            Assert.Equal(1, TurnOrderRules.Next(options, "b", o => o == "b"));
            Assert.Equal(-1, TurnOrderRules.Next(options, "a", o => false));
            Assert.Equal(-1, TurnOrderRules.Next(new string[0], "a", null));
        }

        [Fact]
        public void ATargetIsGoneOnlyWithoutItsRecordAndAWaitOnItRunsOutAfterFifteenSeconds()
        {
            // No record means Gone, whatever the second flag says. A record with the second flag
            // set is Standing; without it, Pending.
            Assert.Equal(Presence.Gone, TargetPresence.Of(false, true));
            Assert.Equal(Presence.Gone, TargetPresence.Of(false, false));
            Assert.Equal(Presence.Standing, TargetPresence.Of(true, true));
            Assert.Equal(Presence.Pending, TargetPresence.Of(true, false));

            // Patience runs out 15 seconds after the wait began, inclusive (100 to 115). A
            // negative start never runs out, even at 1000.
            Assert.True(TargetPresence.OutOfPatience(100f, 115f));
            Assert.False(TargetPresence.OutOfPatience(100f, 114.9f));
            Assert.True(TargetPresence.OutOfPatience(0f, 15f));
            Assert.False(TargetPresence.OutOfPatience(-1f, 1000f));
        }

        [Fact]
        public void TriesCountOnAtTheSameTargetAndStartAgainAtAnother()
        {
            // The two ids differ only in their second part, which is enough to make them different
            // targets.
            var rock = new ZDOID(1L, 7U);
            var tree = new ZDOID(1L, 8U);
            // Spent returns the updated attempts, so calls chain; three on the rock give a count
            // of 3.
            var tries = default(Attempts).Spent(rock).Spent(rock).Spent(rock);
            Assert.Equal(3, tries.Count);
            Assert.Equal(rock, tries.On);
            // A different target restarts the count at 1. Going back to the rock afterwards
            // restarts it again rather than resuming at 3.
            tries = tries.Spent(tree);
            Assert.Equal(1, tries.Count);
            Assert.Equal(tree, tries.On);
            Assert.Equal(1, tries.Spent(rock).Count);
        }

        [Fact]
        public void ACadenceIsDueOnceItsSecondsHavePassedAndAtOnceAfterAReset()
        {
            // The cadence only moves as frames are stepped, and stepping frames needs the running
            // game.
            Game.Ensure();
            // A default cadence is due at once, before any rearm.
            var cadence = default(Cadence);
            Assert.True(cadence.Due);
            cadence.Rearm(0.1f);
            Assert.False(cadence.Due);
            // After Rearm(0.1), four frames are not enough and seven are; these counts depend on
            // how much time each stepped frame advances.
            for (int i = 0; i < 4; i++) UnityEngine.PlayerLoop.Frame();
            Assert.False(cadence.Due);
            Assert.False(cadence.Overdue(0f));
            for (int i = 0; i < 3; i++) UnityEngine.PlayerLoop.Frame();
            Assert.True(cadence.Due);
            // Overdue reports being past due by more than its argument: 0.01 is exceeded at this
            // point, 0.1 is not.
            Assert.True(cadence.Overdue(0.01f));
            Assert.False(cadence.Overdue(0.1f));
            // Reset makes the cadence due at once, even straight after a 60-second rearm.
            cadence.Rearm(60f);
            cadence.Reset();
            Assert.True(cadence.Due);
        }

        [Fact]
        public void AMissingReferenceDropsAfterThirtySecondsAndNeverFromAnEmptyCatalogue()
        {
            // A missing reference is dropped 30 seconds after it was first missed, inclusive. A
            // negative start time never drops. A catalogue of 0 entries is not readable, so
            // nothing is judged missing from it.
            Assert.True(QueuePrune.Due(10f, 40f));
            Assert.False(QueuePrune.Due(10f, 39.9f));
            Assert.True(QueuePrune.Due(0f, 30f));
            Assert.False(QueuePrune.Due(-1f, 1000f));
            Assert.False(QueuePrune.Readable(0));
            Assert.True(QueuePrune.Readable(1));
        }

        [Fact]
        public void ARepairReservesOnlyWhatItWasAskedForAndCraftingNeedsTheRecipeAndTheClaim()
        {
            // With the leading repair flag set, only the item asked for is reserved, and the three
            // flags are ignored. Without it, the item match plays no part. The four cases require
            // the fourth flag together with at least one of the last two.
            Assert.True(ReservationRules.Reserves(true, "Wood", "Wood", false, false, false));
            Assert.False(ReservationRules.Reserves(true, "Wood", "Stone", true, true, true));
            Assert.True(ReservationRules.Reserves(false, "Wood", "Stone", true, true, false));
            Assert.True(ReservationRules.Reserves(false, "Wood", "Stone", true, false, true));
            Assert.False(ReservationRules.Reserves(false, "Wood", "Wood", true, false, false));
            Assert.False(ReservationRules.Reserves(false, "Wood", "Wood", false, true, true));
        }

        [Fact]
        public void AFreshBerryIsScoopedWithinTwoAndAHalfMetresAndSixSecondsOfThePick()
        {
            // Scooping needs all three conditions: within 2.5 metres, inclusive; between 0 and 6
            // seconds since the pick, inclusive; and the fresh flag. A berry is forgotten only
            // after more than 6 seconds.
            Assert.True(ForageRules.Scoops(2.5f, 6f, true));
            Assert.True(ForageRules.Scoops(0f, 0f, true));
            Assert.False(ForageRules.Scoops(2.51f, 1f, true));
            Assert.False(ForageRules.Scoops(1f, 6.01f, true));
            Assert.False(ForageRules.Scoops(1f, -0.1f, true));
            Assert.False(ForageRules.Scoops(1f, 1f, false));
            Assert.False(ForageRules.Forget(6f));
            Assert.True(ForageRules.Forget(6.01f));
        }

        [Fact]
        public void HaulingGoesToWhatIsAtRiskThenWhatIsNeededThenTheBetterYieldAndWithinTenPercentTheNearer()
        {
            // A pile is at risk from 2700 on, and only with all three flags clear. Any one of them
            // set removes the risk, even at 9999.
            Assert.True(HaulChoiceRules.AtRisk(2700, false, false, false));
            Assert.False(HaulChoiceRules.AtRisk(2699.9, false, false, false));
            Assert.False(HaulChoiceRules.AtRisk(9999, true, false, false));
            Assert.False(HaulChoiceRules.AtRisk(9999, false, true, false));
            Assert.False(HaulChoiceRules.AtRisk(9999, false, false, true));

            // The yields fit pile over distance plus ten, so 20 over 40 is 0.5. An empty pile at a
            // negative distance gives 0.1, so the pile counts as at least 1 and the distance as at
            // least 0.
            Assert.Equal(0.5, HaulChoiceRules.Yield(20, 30f), 6);
            Assert.Equal(0.1, HaulChoiceRules.Yield(0, -5f), 6);

            // At risk beats needed, even a 1-pile at 500 against a 100-pile at 0. Needed beats a
            // plain pile in the same way.
            Assert.Equal(-1, HaulChoiceRules.Compare(H(1, 500, atRisk: true), H(100, 0, needed: true)));
            Assert.Equal(1, HaulChoiceRules.Compare(H(100, 0), H(1, 500, needed: true)));
            // 0.46 against 0.5 is within the band: the nearer goes though it yields less.
            Assert.Equal(-1, HaulChoiceRules.Compare(H(46, 90), H(100, 190)));
            // 0.4 against 0.5 is not: the better yield goes though it is farther.
            Assert.Equal(1, HaulChoiceRules.Compare(H(40, 90), H(100, 190)));
            // The band is ten percent of the better yield: 0.46 falls within it, 0.4 does not.
            // Identical candidates compare equal.
            Assert.Equal(0, HaulChoiceRules.Compare(H(5, 5), H(5, 5)));
        }

        [Fact]
        public void TidyingNeverTakesFromASourceAndTheHaulModeRoundTripsThroughItsFlags()
        {
            // Tidying goes first when the first flag is set and the second clear. A tidy turn is
            // earned by the reverse.
            Assert.True(HaulChoiceRules.TidyFirst(true, false));
            Assert.False(HaulChoiceRules.TidyFirst(true, true));
            Assert.False(HaulChoiceRules.TidyFirst(false, false));
            Assert.True(HaulChoiceRules.EarnsTidyTurn(false, true));
            Assert.False(HaulChoiceRules.EarnsTidyTurn(true, true));
            Assert.False(HaulChoiceRules.EarnsTidyTurn(false, false));

            // Moving from overflow to a kind spot is a tidy. A kind-to-kind move counts only when
            // the chest gathers, and not when the third flag is set, even if it gathers. Moving
            // from the ground into a refusing spot is not a tidy.
            Assert.True(HaulChoiceRules.TakeForTidy(Placement.Overflow, Placement.Kind, false));
            Assert.False(HaulChoiceRules.TakeForTidy(Placement.Kind, Placement.Kind, false));
            Assert.True(HaulChoiceRules.TakeForTidy(Placement.Kind, Placement.Kind, false, gathers: true));
            Assert.False(HaulChoiceRules.TakeForTidy(Placement.Overflow, Placement.Kind, true, gathers: true));
            Assert.False(HaulChoiceRules.TakeForTidy(Placement.Ground, Placement.Refused, false));
            // Overflow to kind gains 2, whatever the flag. Kind to kind gains 1 only with the flag
            // set, and a gain of 0 marks the tidy as wasted.
            Assert.Equal(2, HaulChoiceRules.TidyGain(Placement.Overflow, Placement.Kind, false));
            Assert.Equal(2, HaulChoiceRules.TidyGain(Placement.Overflow, Placement.Kind, true));
            Assert.Equal(1, HaulChoiceRules.TidyGain(Placement.Kind, Placement.Kind, true));
            Assert.Equal(0, HaulChoiceRules.TidyGain(Placement.Kind, Placement.Kind, false));
            Assert.True(HaulChoiceRules.TidyWasted(0));
            Assert.False(HaulChoiceRules.TidyWasted(1));

            // The loop below rebuilds every HaulMode value from its own pick-up and tidy flags, so
            // any new mode needs a flag pair of its own to pass.
            Assert.Equal(HaulMode.Ground, HaulChoiceRules.ModeOf(true, false));
            Assert.Equal(HaulMode.Tidy, HaulChoiceRules.ModeOf(false, true));
            Assert.Equal(HaulMode.Both, HaulChoiceRules.ModeOf(true, true));
            Assert.False(HaulChoiceRules.Tidies(HaulMode.Ground));
            Assert.False(HaulChoiceRules.PicksUp(HaulMode.Tidy));
            foreach (HaulMode mode in Enum.GetValues(typeof(HaulMode)))
                Assert.Equal(mode, HaulChoiceRules.ModeOf(HaulChoiceRules.PicksUp(mode), HaulChoiceRules.Tidies(mode)));
        }

        [Fact]
        public void ASpawnEntryFitsOnlyWhereEveryOneOfItsTermsHolds()
        {
            // ok meets every term: biomes 1 and 4, area bit 2, daytime, altitude 0 to 50, and the
            // environment check. Each case below breaks one term, using a with expression to copy
            // ok with one field changed.
            var ok = new SpawnFacts
            {
                Enabled = true, IsGame = true, Biomes = 1 | 4, BiomeAreas = 2, AtDay = true,
                MinAltitude = 0f, MaxAltitude = 50f, EnvironmentOk = true,
            };
            // The biome must be one of the mask's bits: 4 is, 2 is not. The area mask must share a
            // bit: 2 | 8 shares 2, 1 does not. Altitude is inclusive, so 0 and 50 fit while -0.01
            // and 50.01 do not.
            Assert.True(HuntSpawnRules.Fits(ok, 4, 2 | 8, true, 0f));
            Assert.True(HuntSpawnRules.Fits(ok, 1, 2, true, 50f));
            Assert.False(HuntSpawnRules.Fits(ok, 1, 2, true, 50.01f));
            Assert.False(HuntSpawnRules.Fits(ok, 1, 2, true, -0.01f));
            Assert.False(HuntSpawnRules.Fits(ok, 2, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok, 1, 1, true, 10f));
            // At night a daytime-only entry fails; setting AtNight lets it in.
            Assert.False(HuntSpawnRules.Fits(ok, 1, 2, false, 10f));
            Assert.True(HuntSpawnRules.Fits(ok with { AtNight = true }, 1, 2, false, 10f));
            // An entry never fits if it is disabled, not a game entry, at sea, event-bound or
            // lava-only, or if its environment check fails. An entry needing a key fits only when
            // the key is held.
            Assert.False(HuntSpawnRules.Fits(ok with { Enabled = false }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { IsGame = false }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { AtSea = true }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { NeedsEvent = true }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { LavaOnly = true }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { EnvironmentOk = false }, 1, 2, true, 10f));
            Assert.False(HuntSpawnRules.Fits(ok with { NeedsKey = true }, 1, 2, true, 10f));
            Assert.True(HuntSpawnRules.Fits(ok with { NeedsKey = true, HasKey = true }, 1, 2, true, 10f));
        }

        [Fact]
        public void AGroupIsDrawnWithinItsSizeAndNeverOvershootsTheCap()
        {
            // With 0 of a cap of 10, a roll of 0.5 between 2 and 4 draws 3. At 8 of 10 only 2 fit,
            // so the headroom caps the draw.
            Assert.Equal(3, HuntSpawnRules.GroupSize(0, 10, 2, 4, 0.5));
            Assert.Equal(2, HuntSpawnRules.GroupSize(8, 10, 2, 4, 0.5));
            // Reversed bounds are ordered; a roll of 1 stays at the top, below 0 at the bottom.
            Assert.Equal(4, HuntSpawnRules.GroupSize(0, 10, 4, 2, 1.0));
            // Bounds of 0 and 0 still draw 1. At or over the cap, the group is 0.
            Assert.Equal(2, HuntSpawnRules.GroupSize(0, 10, 4, 2, -1.0));
            Assert.Equal(1, HuntSpawnRules.GroupSize(0, 10, 0, 0, 0.5));
            Assert.Equal(0, HuntSpawnRules.GroupSize(10, 10, 2, 4, 0.5));
            Assert.Equal(0, HuntSpawnRules.GroupSize(12, 10, 2, 4, 0.5));
            // A bad negative count does not grow the headroom.
            Assert.Equal(3, HuntSpawnRules.GroupSize(-5, 3, 4, 4, 0.0));
        }

        [Fact]
        public void AtMostFourLootSitesAreKeptAndEachLastsThroughItsUntil()
        {
            // Five sites with Until 1 to 5 go in, and only the last four stay, so the oldest drops
            // as the fifth arrives.
            var sites = new List<LootSite>();
            var drops = new List<string> { "Leather" };
            for (int i = 1; i <= 5; i++) LootSiteRules.Add(sites, i, 0, 0, i, drops);
            Assert.Equal(new[] { 2f, 3f, 4f, 5f }, sites.Select(s => s.Until));
            // The stored site holds the same drop list object that was passed in.
            Assert.Same(drops, sites[3].Drops);
            // Pruning at 3 drops the site ending at 2 and keeps the one ending at 3, so a site
            // lasts through its Until.
            LootSiteRules.Prune(sites, 3f);
            Assert.Equal(new[] { 3f, 4f, 5f }, sites.Select(s => s.Until));
            // Both calls accept a null list without throwing, and Add's drop list may be left out.
            LootSiteRules.Add(null, 0, 0, 0, 0);
            LootSiteRules.Prune(null, 0);

            // Takes matches a named item against the drop list. A null or empty item, or a null
            // list, takes nothing.
            Assert.True(LootSiteRules.Takes("Leather", drops));
            Assert.False(LootSiteRules.Takes("Stone", drops));
            Assert.False(LootSiteRules.Takes(null, drops));
            Assert.False(LootSiteRules.Takes("", new List<string> { "" }));
            Assert.False(LootSiteRules.Takes("Leather", null));
            // Gathering comes first only with the flag clear and a positive count.
            Assert.True(LootSiteRules.GatherFirst(false, 1));
            Assert.False(LootSiteRules.GatherFirst(true, 1));
            Assert.False(LootSiteRules.GatherFirst(false, 0));
        }

        [Fact]
        public void AHunterWorksEachAreaForTwoLegsRoamsWithinItsBoundAndPausesBetweenItsBounds()
        {
            // Each area is worked for two legs in turn, wrapping after the last, so legs 0 to 6
            // over three areas give 0,0,1,1,2,2,0. A negative leg, or no areas, gives area 0.
            Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 0 }, Enumerable.Range(0, 7).Select(l => PatrolRules.AreaFor(l, 3)));
            Assert.Equal(0, PatrolRules.AreaFor(-4, 3));
            Assert.Equal(0, PatrolRules.AreaFor(7, 0));
            // A lap is done after two legs per area, six for three areas. With no areas, two legs
            // count as a lap.
            Assert.False(PatrolRules.LapDone(5, 3));
            Assert.True(PatrolRules.LapDone(6, 3));
            Assert.False(PatrolRules.LapDone(1, 0));
            Assert.True(PatrolRules.LapDone(2, 0));

            // Bow-only needs the flag clear, the first count at 0 and the second above 0.
            Assert.True(PatrolRules.BowOnly(false, 0, 2));
            Assert.False(PatrolRules.BowOnly(true, 0, 2));
            Assert.False(PatrolRules.BowOnly(false, 1, 2));
            Assert.False(PatrolRules.BowOnly(false, 0, 0));
            // A roam is over once the distance reaches the bound, and a bound of 0 never ends it.
            // FreshRoam holds when its first argument is negative or later than now, not when the
            // two are equal.
            Assert.True(PatrolRules.RoamedOut(5f, 5f));
            Assert.False(PatrolRules.RoamedOut(4.9f, 5f));
            Assert.False(PatrolRules.RoamedOut(100f, 0f));
            Assert.True(PatrolRules.FreshRoam(-1f, 10f));
            Assert.False(PatrolRules.FreshRoam(10f, 10f));
            Assert.True(PatrolRules.FreshRoam(10.5f, 10f));

            // The pause lies between the two bounds, given in either order, with the roll clamped
            // to 0..1. So 0.5 between 2 and 6 gives 4, 2.0 gives 6 and -1.0 gives 2.
            Assert.Equal(4f, PatrolRules.Pause(0.5, 2f, 6f));
            Assert.Equal(4f, PatrolRules.Pause(0.5, 6f, 2f));
            Assert.Equal(6f, PatrolRules.Pause(2.0, 2f, 6f));
            Assert.Equal(2f, PatrolRules.Pause(-1.0, 2f, 6f));
        }

        [Fact]
        public void TheRotationGoesOnAfterTheLastLineByNameOrElseFromThePlaceItHeld()
        {
            var items = new[] { "a", "b", "c" };
            // After b comes c, at index 2; after c the rotation wraps to 0.
            Assert.Equal(2, PointerRules.Next(items, "b", 0, 0));
            Assert.Equal(0, PointerRules.Next(items, "c", 2, 1));
            // Reordered: the name wins over the stored place.
            Assert.Equal(2, PointerRules.Next(new[] { "c", "a", "b" }, "a", 0, 0));
            // Removed: the line that followed it now holds its place.
            Assert.Equal(1, PointerRules.Next(new[] { "a", "c" }, "b", 1, 0));
            // A name not in the list leaves the stored place to decide, so 5 on two lines gives 1.
            // An empty or null list gives -1.
            Assert.Equal(1, PointerRules.Next(new[] { "a", "c" }, "x", 5, 0));
            Assert.Equal(2, PointerRules.Next(items, "x", -1, -1));
            Assert.Equal(1, PointerRules.Next(items, null, 0, 4));
            Assert.Equal(-1, PointerRules.Next(new string[0], "a", 0, 0));
            Assert.Equal(-1, PointerRules.Next(null, "a", 0, 0));

            // Start spreads seeds over 0..count-1. The same seed gives the same start, and a count
            // of 0 gives 0. All five starts appear across seeds -500 to 499, and int.MinValue
            // still lands in range.
            Assert.Equal(0, PointerRules.Start(42, 0));
            Assert.Equal(PointerRules.Start(42, 7), PointerRules.Start(42, 7));
            var starts = Enumerable.Range(-500, 1000).Select(seed => PointerRules.Start(seed, 5)).ToList();
            Assert.All(starts, s => Assert.InRange(s, 0, 4));
            Assert.Equal(5, starts.Distinct().Count());
            Assert.InRange(PointerRules.Start(int.MinValue, 3), 0, 2);
        }

        [Fact]
        public void APickPrefersAnUntakenDoableLineAndATurnEndsAtItsPiecesOrAFullBag()
        {
            // Lap lists every line once, wrapping from its start; a start of -1 on three lines
            // begins at 2. With no lines the lap is empty.
            Assert.Equal(new[] { 2, 0, 1 }, PointerRules.Lap(-1, 3));
            Assert.Empty(PointerRules.Lap(0, 0));

            Func<int, bool> doable = line => line != 3;
            Assert.Equal(0, PointerRules.Pick(2, 4, doable, line => line == 2));
            Assert.Equal(2, PointerRules.Pick(2, 4, doable, line => true));
            Assert.Equal(-1, PointerRules.Pick(2, 4, line => false, line => false));

            // A turn ends when the pieces done reach the pieces planned; with none planned, one
            // done ends it. A full bag ends the turn only once at least one piece is done.
            Assert.True(PointerRules.TurnOver(3, 3, false));
            Assert.False(PointerRules.TurnOver(2, 3, false));
            Assert.True(PointerRules.TurnOver(1, 0, false));
            Assert.False(PointerRules.TurnOver(0, 0, false));
            Assert.True(PointerRules.TurnOver(2, 5, true));
            Assert.False(PointerRules.TurnOver(0, 5, true));
        }

        [Fact]
        public void ALineTargetsAQualityTheItemCanCarryAndAStationCountsAtMostLevelFour()
        {
            // The target quality is clamped between 1 and the item's maximum, and a maximum of 0
            // still allows 1.
            Assert.Equal(3, UpgradeRules.Clamp(5, 3));
            Assert.Equal(2, UpgradeRules.Clamp(2, 3));
            Assert.Equal(1, UpgradeRules.Clamp(0, 3));
            Assert.Equal(1, UpgradeRules.Clamp(2, 0));
            // Below holds when the first number is under both of the others: 2 is under 3 and 4, 3
            // is not under 3, and 2 is not under a cap of 2.
            Assert.True(UpgradeRules.Below(2, 3, 4));
            Assert.False(UpgradeRules.Below(3, 3, 4));
            Assert.False(UpgradeRules.Below(2, 5, 2));

            Assert.Equal(5, UpgradeRules.Amount(5, 3, 1));
            Assert.Equal(5, UpgradeRules.Amount(5, 3, 0));
            Assert.Equal(6, UpgradeRules.Amount(5, 3, 3));

            Assert.Equal(1, UpgradeRules.LevelFor(0, 1));
            Assert.Equal(4, UpgradeRules.LevelFor(2, 3));
            Assert.Equal(2, UpgradeRules.LevelFor(2, 0));
            // A station above level four counts as four, so level 6 meets a need of 4 but not 5,
            // while level 2 misses a need of 3.
            Assert.True(UpgradeRules.LevelOk(3, 3));
            Assert.False(UpgradeRules.LevelOk(2, 3));
            Assert.True(UpgradeRules.LevelOk(6, 4));
            Assert.False(UpgradeRules.LevelOk(6, 5));
        }

        [Fact]
        public void ABuriedVeinIsDugAtMostSixTimesAwayFromPiecesAndOutdoors()
        {
            // Buried holds for 9.5 against 10, but not for equal values or for 0 against 0.3.
            Assert.True(DigRules.Buried(9.5f, 10f));
            Assert.False(DigRules.Buried(0f, 0.3f));
            Assert.False(DigRules.Buried(10f, 10f));
            // A dig needs the buried flag, fewer than six digs so far, and both later flags clear;
            // the sixth dig is refused.
            Assert.True(DigRules.Digs(true, 5, false, false));
            Assert.False(DigRules.Digs(true, 6, false, false));
            Assert.False(DigRules.Digs(false, 0, false, false));
            Assert.False(DigRules.Digs(true, 0, true, false));
            Assert.False(DigRules.Digs(true, 0, false, true));
        }

        [Fact]
        public void APickYieldsTheScaledAmountNeverBelowItsMinimumAndABagFitsByItsEmptySlots()
        {
            // With the leading flag set, the last argument raises the amount from 3 at 0 to 4 at
            // 1. With it clear, a last argument of -4 leaves 8, and negative or zero inputs give
            // 0.
            Assert.Equal(3, YieldRules.Amount(true, 3, 5, 8, 0));
            Assert.Equal(4, YieldRules.Amount(true, 3, 5, 8, 1));
            Assert.Equal(5, YieldRules.Amount(false, 3, 5, 2, 0));
            Assert.Equal(10, YieldRules.Amount(false, 3, 5, 8, 2));
            Assert.Equal(8, YieldRules.Amount(false, 3, 5, 8, -4));
            Assert.Equal(0, YieldRules.Amount(true, -3, 0, 0, 0));

            // A bag fits when its empty slots reach what is needed: 2 of 2 fits, 1 of 2 does not.
            // With the flag clear, even 5 empty slots with none needed do not fit.
            Assert.True(YieldRules.Fits(2, 2, true));
            Assert.False(YieldRules.Fits(1, 2, true));
            Assert.False(YieldRules.Fits(5, 0, false));
        }

        [Fact]
        public void TheMineBreaksDepositsAndBouldersButNothingLivingCarriedPickedBuiltOrWoody()
        {
            // (creature, item, mineRock, pickaxeBites, yieldsOre, picked, woody, natural, materialsOnly, built)
            Assert.Equal(MineKind.None, MineRules.Kind(true, false, true, true, true));
            // An item, like a creature, is not mined even with every mining flag set. In the long
            // form, a picked piece and a built piece are not mined either.
            Assert.Equal(MineKind.None, MineRules.Kind(false, true, true, true, true));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, true, true, true, true, false, true, true, false));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, true, true, true, false, false, true, true, true));
            // Natural: mine_rock is a deposit as it is; otherwise the pickaxe must bite and it must not be wood.
            Assert.Equal(MineKind.Deposit, MineRules.Kind(false, false, true, false, false));
            // Without mine_rock, a bitten piece is a deposit when it yields ore and a boulder when
            // it does not.
            Assert.Equal(MineKind.Deposit, MineRules.Kind(false, false, false, true, true));
            Assert.Equal(MineKind.Boulder, MineRules.Kind(false, false, false, true, false));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, false, false, true));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, false, true, true, false, true, true, false, false));
            // Not natural: only materials, not wood, and only ore makes a deposit.
            Assert.Equal(MineKind.Boulder, MineRules.Kind(false, false, true, false, false, false, false, false, true, false));
            // Not natural: mine_rock without ore is a boulder, and a bite with ore is a deposit.
            // Without the materials-only flag, with wood, or without a bite or mine_rock, it is
            // nothing.
            Assert.Equal(MineKind.Deposit, MineRules.Kind(false, false, false, true, true, false, false, false, true, false));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, true, true, true, false, false, false, false, false));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, true, true, true, false, true, false, true, false));
            Assert.Equal(MineKind.None, MineRules.Kind(false, false, false, false, true, false, false, false, true, false));
        }

        // ---- The job cycles ----

        [Fact]
        public void AHaulerFetchesCollectsAndDeliversAndBringsAPartBagHomeUnlessItFillsTheBagFirst()
        {
            // (hasSource, hasDestination, atSource, atDestination, carrying, bagFull, fillBagFirst)
            Is(HaulAction.ChooseWork, HaulState.Fetching, HaulTransitions.Next(HaulState.Choosing, new HaulFacts(false, false, false, false, false, false)));
            // With a source but no destination, the hauler still moves to the source. With a
            // source, a destination and a load already carried, it goes straight to delivering.
            Is(HaulAction.MoveToSource, HaulState.Fetching, HaulTransitions.Next(HaulState.Choosing, new HaulFacts(true, false, false, false, false, false)));
            Is(HaulAction.MoveToDestination, HaulState.Delivering, HaulTransitions.Next(HaulState.Choosing, new HaulFacts(true, true, true, false, true, false)));
            // Reaching the source while fetching collects. Losing the source while fetching
            // chooses again but stays in Fetching.
            Is(HaulAction.Collect, HaulState.Collecting, HaulTransitions.Next(HaulState.Fetching, new HaulFacts(true, false, true, false, false, false)));
            Is(HaulAction.ChooseWork, HaulState.Fetching, HaulTransitions.Next(HaulState.Fetching, new HaulFacts(false, false, false, false, false, false)));

            // A full bag goes home even with the source gone; a part bag too, unless it is to be filled first.
            Is(HaulAction.MoveToDestination, HaulState.Delivering, HaulTransitions.Next(HaulState.Collecting, new HaulFacts(false, true, true, false, true, true, true)));
            Is(HaulAction.ChooseWork, HaulState.Fetching, HaulTransitions.Next(HaulState.Collecting, new HaulFacts(false, true, true, false, true, false, true)));
            // A load carried at the destination is deposited. With nothing carried, the hauler
            // chooses more work even though the destination stands.
            Is(HaulAction.Deposit, HaulState.Depositing, HaulTransitions.Next(HaulState.Collecting, new HaulFacts(false, true, true, true, true, false)));
            Is(HaulAction.ChooseWork, HaulState.Fetching, HaulTransitions.Next(HaulState.Collecting, new HaulFacts(false, true, true, false, false, false, true)));

            // Delivering without a destination chooses another but stays Delivering, keeping the
            // load. Reaching the destination empty-handed completes and returns to Choosing.
            Is(HaulAction.ChooseWork, HaulState.Delivering, HaulTransitions.Next(HaulState.Delivering, new HaulFacts(true, false, false, false, true, false)));
            Is(HaulAction.Complete, HaulState.Choosing, HaulTransitions.Next(HaulState.Delivering, new HaulFacts(true, true, false, true, false, false)));
            // A store lost mid-deposit asks for another; an emptied bag completes.
            Is(HaulAction.ChooseWork, HaulState.Delivering, HaulTransitions.Next(HaulState.Depositing, new HaulFacts(false, false, false, true, true, false)));
            // While depositing, with a load and a destination, the deposit goes on.
            Is(HaulAction.Deposit, HaulState.Depositing, HaulTransitions.Next(HaulState.Depositing, new HaulFacts(false, true, false, true, true, false)));
            Is(HaulAction.Complete, HaulState.Choosing, HaulTransitions.Next(HaulState.Depositing, new HaulFacts(false, true, false, true, false, false)));
            // An unknown state starts again at choosing.
            Is(HaulAction.Deposit, HaulState.Depositing, HaulTransitions.Next((HaulState)99, new HaulFacts(false, true, false, true, true, false)));
        }

        [Fact]
        public void AForagerPicksOnArrivalInTheSameTickStopsAtItsLimitAndCompletesABareBush()
        {
            // (hasTarget, ripe, atTarget, enough)
            Is(ForageAction.Yield, ForageState.Choosing, ForageTransitions.Next(ForageState.Choosing, new ForageFacts(true, true, true, true)));
            // Enough gathered goes back to choosing even with a ripe target in reach, so the limit
            // is checked first. No target, or an unripe one, chooses again; a ripe target out of
            // reach is walked to.
            Is(ForageAction.ChooseWork, ForageState.Approaching, ForageTransitions.Next(ForageState.Choosing, new ForageFacts(false, false, false, false)));
            Is(ForageAction.ChooseWork, ForageState.Approaching, ForageTransitions.Next(ForageState.Choosing, new ForageFacts(true, false, true, false)));
            Is(ForageAction.MoveToTarget, ForageState.Approaching, ForageTransitions.Next(ForageState.Choosing, new ForageFacts(true, true, false, false)));
            // A ripe target already in reach is picked in the same step, from Choosing or from
            // Approaching.
            Is(ForageAction.Pick, ForageState.Picking, ForageTransitions.Next(ForageState.Choosing, new ForageFacts(true, true, true, false)));
            Is(ForageAction.Pick, ForageState.Picking, ForageTransitions.Next(ForageState.Approaching, new ForageFacts(true, true, true, false)));
            Is(ForageAction.Yield, ForageState.Choosing, ForageTransitions.Next(ForageState.Approaching, new ForageFacts(false, false, false, true)));
            Is(ForageAction.ChooseWork, ForageState.Approaching, ForageTransitions.Next(ForageState.Approaching, new ForageFacts(true, false, true, false)));

            // A bush picked bare, or a lost target, completes. A ripe target out of reach while
            // picking is walked to without leaving Picking. An unknown state behaves as Choosing
            // and picks.
            Is(ForageAction.Complete, ForageState.Choosing, ForageTransitions.Next(ForageState.Picking, new ForageFacts(true, false, true, false)));
            Is(ForageAction.Complete, ForageState.Choosing, ForageTransitions.Next(ForageState.Picking, new ForageFacts(false, true, true, false)));
            Is(ForageAction.MoveToTarget, ForageState.Picking, ForageTransitions.Next(ForageState.Picking, new ForageFacts(true, true, false, false)));
            Is(ForageAction.Pick, ForageState.Picking, ForageTransitions.Next((ForageState)9, new ForageFacts(true, true, true, false)));
        }

        [Fact]
        public void ATenderDeliversWhatItCarriesFirstClearsOutputBeforeFeedingAndFetchesOnlyWhatIsWanted()
        {
            // (hasSupply, hasStation, atSupply, atStation, carrying, stationWants, stationHasOutput, cooking, workBeside, moreToFetch)
            Is(TendAction.Feed, TendState.Feeding, TendTransitions.Next(TendState.Choosing, new TendFacts(true, true, true, true, true, true, false, false)));
            // Output waiting at the station is taken before feeding, even with a load in hand. If
            // the station is out of reach, the tender walks to it in Clearing.
            Is(TendAction.TakeOutput, TendState.Clearing, TendTransitions.Next(TendState.Choosing, new TendFacts(true, true, true, true, true, true, true, false)));
            // No station, no supply, or a station that wants nothing all lead to choosing again in
            // Fetching. A station that wants something, with nothing carried, sends the tender to
            // the supply.
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Choosing, new TendFacts(true, false, true, true, false, true, false, false)));
            Is(TendAction.MoveToStation, TendState.Clearing, TendTransitions.Next(TendState.Choosing, new TendFacts(true, true, true, false, false, true, true, false)));
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Choosing, new TendFacts(false, true, false, false, false, true, false, false)));
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Choosing, new TendFacts(true, true, false, false, false, false, false, false)));
            Is(TendAction.MoveToSupply, TendState.Fetching, TendTransitions.Next(TendState.Choosing, new TendFacts(true, true, false, false, false, true, false, false)));

            // Several loads while there is more to fetch; then to the station.
            Is(TendAction.Collect, TendState.Collecting, TendTransitions.Next(TendState.Fetching, new TendFacts(true, true, true, false, true, true, false, false, false, true)));
            // At the supply with a load and moreToFetch clear, the tender heads for the station;
            // with it set, it collects again.
            Is(TendAction.MoveToStation, TendState.Delivering, TendTransitions.Next(TendState.Fetching, new TendFacts(true, true, true, false, true, true, false, false)));
            // Supply gone: what is carried is still delivered; empty hands choose again.
            Is(TendAction.Feed, TendState.Feeding, TendTransitions.Next(TendState.Collecting, new TendFacts(false, true, false, true, true, true, false, false)));
            // With nothing left and nothing carried, the tender chooses again. With the supply
            // still there it heads back to it, and an unknown state acts as Choosing and does the
            // same.
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Collecting, new TendFacts(false, false, false, false, false, false, false, false)));
            Is(TendAction.MoveToSupply, TendState.Fetching, TendTransitions.Next(TendState.Collecting, new TendFacts(true, true, false, false, false, true, false, false)));
            Is(TendAction.MoveToSupply, TendState.Fetching, TendTransitions.Next((TendState)77, new TendFacts(true, true, false, false, false, true, false, false)));
        }

        [Fact]
        public void ATenderWatchesWhatCooksAndKeepsItsLoadWhenTheStationTakesNoMore()
        {
            // Delivering with the station gone, or no longer wanting, chooses other work but stays
            // in Delivering, so the load is kept. A cooking station is watched, and an empty hand
            // completes.
            Is(TendAction.ChooseWork, TendState.Delivering, TendTransitions.Next(TendState.Delivering, new TendFacts(true, false, false, false, true, true, false, false)));
            Is(TendAction.ChooseWork, TendState.Delivering, TendTransitions.Next(TendState.Delivering, new TendFacts(true, true, false, true, true, false, false, false)));
            Is(TendAction.Wait, TendState.Watching, TendTransitions.Next(TendState.Delivering, new TendFacts(true, true, false, true, true, false, false, true)));
            Is(TendAction.Complete, TendState.Choosing, TendTransitions.Next(TendState.Delivering, new TendFacts(true, true, false, true, false, true, false, false)));

            // Feeding follows the same rules as Delivering and walks back to the station when out
            // of reach. With nothing carried it completes, or watches if the station is cooking.
            Is(TendAction.ChooseWork, TendState.Delivering, TendTransitions.Next(TendState.Feeding, new TendFacts(true, false, false, true, true, true, false, false)));
            Is(TendAction.MoveToStation, TendState.Feeding, TendTransitions.Next(TendState.Feeding, new TendFacts(true, true, false, false, true, true, false, false)));
            Is(TendAction.ChooseWork, TendState.Delivering, TendTransitions.Next(TendState.Feeding, new TendFacts(true, true, false, true, true, false, false, false)));
            Is(TendAction.Complete, TendState.Choosing, TendTransitions.Next(TendState.Feeding, new TendFacts(true, true, false, true, false, false, false, false)));
            Is(TendAction.Wait, TendState.Watching, TendTransitions.Next(TendState.Feeding, new TendFacts(true, true, false, true, false, false, false, true)));

            // Watching hands over to other work when there is work beside, walks back when out of
            // reach, and clears output once it appears. If the station is gone, it chooses again.
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Watching, new TendFacts(true, true, false, true, false, false, false, true, workBeside: true)));
            Is(TendAction.MoveToStation, TendState.Watching, TendTransitions.Next(TendState.Watching, new TendFacts(true, true, false, false, false, false, false, true)));
            Is(TendAction.TakeOutput, TendState.Clearing, TendTransitions.Next(TendState.Watching, new TendFacts(true, true, false, true, false, false, true, true)));
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Watching, new TendFacts(true, false, false, false, false, false, false, true)));
            // Clearing with something still cooking goes back to watching; with nothing cooking,
            // the tender chooses work.
            Is(TendAction.Wait, TendState.Watching, TendTransitions.Next(TendState.Clearing, new TendFacts(true, true, false, true, false, false, false, true)));
            Is(TendAction.ChooseWork, TendState.Fetching, TendTransitions.Next(TendState.Clearing, new TendFacts(true, true, false, true, false, false, false, false)));
        }
    }
}
