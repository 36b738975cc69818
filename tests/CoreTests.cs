/*
 * Checks the mod's core rules by calling them with literal inputs and asserting exact answers. The
 * rules covered are ownership and hold timing, name formatting, per-frame budgets, a string-keyed
 * decode memo, reset callbacks tied to the world, circles and zone rings, the open heap of a path
 * search, chatter rate limits and lasting names for ZDO records. Tests that need a running world
 * call Game.Ensure first, move time with PlayerLoop.Frame or PlayerLoop.Seconds, and call
 * Game.Leave to check what a world change clears or keeps. Shared settings changed by a test are
 * saved first and put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnolor.Core;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    public class CoreTests
    {
        // ---- OwnershipRules ----

        [Fact]
        public void TheWheelCarriesUnlessAVillagerSteersThenLeadsOnlyWhereOwnedHere()
        {
            // With the first flag false the second is not read: both rows give Carry. Only with
            // the first flag true does the second decide, Lead when true and Yield when false.
            Assert.Equal(WheelAction.Carry, OwnershipRules.Wheel(false, true));
            Assert.Equal(WheelAction.Carry, OwnershipRules.Wheel(false, false));
            Assert.Equal(WheelAction.Lead, OwnershipRules.Wheel(true, true));
            Assert.Equal(WheelAction.Yield, OwnershipRules.Wheel(true, false));
        }

        [Fact]
        public void AClaimBlocksOthersUntilTheHostCouldAnswer()
        {
            // A claim time of -1 reads as no claim: the claim is open at any time and nothing is
            // contested.
            Assert.True(OwnershipRules.MayClaim(0f, -1f));
            Assert.False(OwnershipRules.Contested(0f, -1f));

            // The block lasts 4 s from the claim and its end counts as free. Claimed at 10, times
            // 10 through 13.99 are refused and contested; at 14 = 10 + 4 the claim is open and the
            // contest is over.
            Assert.False(OwnershipRules.MayClaim(10f, 10f));
            Assert.False(OwnershipRules.MayClaim(13.99f, 10f));
            Assert.True(OwnershipRules.Contested(13.99f, 10f));
            Assert.True(OwnershipRules.MayClaim(14f, 10f));
            Assert.False(OwnershipRules.Contested(14f, 10f));

            // A claim at 0 s is a claim, not "never claimed".
            Assert.False(OwnershipRules.MayClaim(3.99f, 0f));
        }

        [Fact]
        public void WhatWasTakenFromAPlayerSettlesAfterASecondAndAHalf()
        {
            // -1 means nothing was taken, so it is settled at once. Taken at 10, it settles at
            // 11.5 = 10 + 1.5 and not at 11.49; taken at 0 it is still unsettled at 1, so 0 is a
            // real time.
            Assert.True(OwnershipRules.Settled(0f, -1f));
            Assert.False(OwnershipRules.Settled(11.49f, 10f));
            Assert.True(OwnershipRules.Settled(11.5f, 10f));
            Assert.False(OwnershipRules.Settled(1f, 0f));
        }

        [Fact]
        public void OnlyALiveOwnerWhoseAreaReachesItBlocksAClaim()
        {
            // Of the four combinations of the two flags, only a live owner whose area reaches it
            // refuses the claim.
            Assert.False(OwnershipRules.MayClaim(ownerIsLivePeer: true, ownersAreaReachesIt: true));
            Assert.True(OwnershipRules.MayClaim(ownerIsLivePeer: false, ownersAreaReachesIt: true));
            Assert.True(OwnershipRules.MayClaim(ownerIsLivePeer: true, ownersAreaReachesIt: false));
            Assert.True(OwnershipRules.MayClaim(ownerIsLivePeer: false, ownersAreaReachesIt: false));
        }

        [Fact]
        public void WhatIsHeldHereIsAdoptedAndWhatIsOursNever()
        {
            // Held here wins over a live owner's area.
            Assert.True(OwnershipRules.ShouldAdopt(ownedByUs: false, ownerHoldsIt: true, inAPlayersArea: true, heldHere: true));
            // Not held by its owner and in no one's area.
            Assert.True(OwnershipRules.ShouldAdopt(false, false, false, false));
            // When the object is not held here, either an owner holding it or a player's area
            // around it is enough on its own to stop adoption.
            Assert.False(OwnershipRules.ShouldAdopt(false, true, false, false));
            Assert.False(OwnershipRules.ShouldAdopt(false, false, true, false));
            // Ours already: never.
            Assert.False(OwnershipRules.ShouldAdopt(true, false, false, true));
        }

        [Fact]
        public void WhatIsNotOursIsSimulatedWhileUnownedOrItsOwnerIsGoneOrAway()
        {
            Assert.False(OwnershipRules.ShouldSimulate(ownedByUs: false, owner: 7, ownerIsLivePeer: true, inOwnersArea: true));
            // Owner 0 counts as unowned and wins over the flags after it, which claim a live owner
            // in its area.
            Assert.True(OwnershipRules.ShouldSimulate(false, 0, true, true));
            Assert.True(OwnershipRules.ShouldSimulate(false, 7, false, true));
            Assert.True(OwnershipRules.ShouldSimulate(false, 7, true, false));
            // Owned by us gives false even with owner 0, which alone would have given true.
            Assert.False(OwnershipRules.ShouldSimulate(true, 0, false, false));
        }

        // ---- RemoteHoldRules ----

        [Fact]
        public void ASentValueHoldsWhileUnchangedAndYoungerThanTheHold()
        {
            Assert.False(RemoteHoldRules.Busy(5f, -1f, 1d, 1d, 2f));
            // A send at 0 s is a real send: at 1 s it is inside its 2 s hold.
            Assert.True(RemoteHoldRules.Busy(1f, 0f, 1d, 1d, 2f));
            // The hold covers [sent, sent + hold): 11.99 is 1.99 s after 10 and still holds, while
            // 12 is the full 2 s and releases.
            Assert.True(RemoteHoldRules.Busy(11.99f, 10f, 1d, 1d, 2f));
            Assert.False(RemoteHoldRules.Busy(12f, 10f, 1d, 1d, 2f));

            // A change ends the hold at once, in either direction; a drift within 1e-6 does not.
            Assert.False(RemoteHoldRules.Busy(10f, 10f, 1d, 1d + 2e-6, 2f));
            Assert.False(RemoteHoldRules.Busy(10f, 10f, 1d, 1d - 2e-6, 2f));
            // 5e-7 is under the 1e-6 tolerance, so the value counts as unchanged and the hold
            // stands.
            Assert.True(RemoteHoldRules.Busy(10f, 10f, 1d, 1d + 5e-7, 2f));
        }

        // ---- NameRules ----

        [Fact]
        public void BiomeCodesReadAsWordsEachNameOnce()
        {
            Assert.Equal(string.Empty, NameRules.Biome(null));
            Assert.Equal(string.Empty, NameRules.Biome(""));
            // Known codes are mapped to display words, not only split at capitals: AshLands
            // becomes Ashlands, Mountain gains its s, and BlackForest is split into two words.
            Assert.Equal("Ashlands", NameRules.Biome("AshLands"));
            Assert.Equal("Mountains", NameRules.Biome("Mountain"));
            Assert.Equal("Black Forest", NameRules.Biome("BlackForest"));

            Assert.Empty(NameRules.Biomes(null));
            Assert.Empty(NameRules.Biomes(""));
            // Entries are trimmed and mapped. None, the number and the empty entry are dropped,
            // and Mountain and Mountains both become Mountains, which is kept once. The second
            // BlackForest is dropped as well, so each name appears once, in the order it first
            // occurs.
            Assert.Equal(new[] { "Meadows", "Black Forest", "Mountains", "Ashlands" },
                NameRules.Biomes("Meadows, BlackForest,None, 895,,Mountain, Mountains, AshLands, BlackForest"));
        }

        [Fact]
        public void PrefabNamesReadSpacedWithOnlyTheFirstLetterUpper()
        {
            Assert.Equal(string.Empty, NameRules.Readable(null));
            Assert.Equal(string.Empty, NameRules.Readable(""));
            // Underscores alone leave nothing, so the result is empty rather than a space.
            Assert.Equal(string.Empty, NameRules.Readable("__"));
            // An underscore becomes a space, the first letter is raised and the rest lowered:
            // piece_workbench reads Piece workbench.
            Assert.Equal("Piece workbench", NameRules.Readable("piece_workbench"));
            Assert.Equal("Trophy deer", NameRules.Readable("TrophyDeer"));
            // Leading and trailing underscores are trimmed, not turned into spaces.
            Assert.Equal("Troll", NameRules.Readable("_Troll_"));
            // Digits and a run of capitals stay joined.
            Assert.Equal("Tier2sword", NameRules.Readable("Tier2Sword"));
            // A split falls where a capital follows a lower-case letter, giving Sword, Iron and
            // HP. Every word after the first is then lowered, HP included.
            Assert.Equal("Sword iron hp", NameRules.Readable("SwordIronHP"));
        }

        // ---- FrameBudget ----

        [Fact]
        public void AFrameGrantsUpToTheCapThenOnlyOverdueWork()
        {
            // A cap of 0 or below bounds nothing: 0, 100 and 5 used all pass.
            Assert.True(FrameBudgetRules.Grant(0, 0, false));
            Assert.True(FrameBudgetRules.Grant(100, 0, false));
            Assert.True(FrameBudgetRules.Grant(5, -1, false));
            // With a cap of 8 the eighth take is the last. 7 used passes, 8 used is refused unless
            // the work is overdue, and overdue work passes at any count, 50 included.
            Assert.True(FrameBudgetRules.Grant(7, 8, false));
            Assert.False(FrameBudgetRules.Grant(8, 8, false));
            Assert.True(FrameBudgetRules.Grant(8, 8, true));
            Assert.True(FrameBudgetRules.Grant(50, 8, true));
        }

        [Fact]
        public void WorkIsOverdueAfterThreeIntervalsButNeverBeforeHalfASecond()
        {
            // The limit is the larger of 0.5 s and three intervals. With interval 0 or 0.1 it is
            // 0.5, because 3 × 0.1 = 0.3 is less; with interval 1 it is 3, so 2.99 waits and 3 is
            // overdue.
            Assert.False(FrameBudgetRules.Overdue(0.49f, 0f));
            Assert.True(FrameBudgetRules.Overdue(0.5f, 0f));
            Assert.False(FrameBudgetRules.Overdue(0.49f, 0.1f));
            Assert.True(FrameBudgetRules.Overdue(0.5f, 0.1f));
            Assert.False(FrameBudgetRules.Overdue(2.99f, 1f));
            Assert.True(FrameBudgetRules.Overdue(3f, 1f));
        }

        [Fact]
        public void TakeHoldsEachKindToItsOwnCapForOneFrame()
        {
            Game.Ensure();
            // Each budget kind is paired with its config entry and a cap that no other kind uses.
            var settings = new[]
            {
                (kind: Budget.Think, entry: ModConfig.VillagerThinksPerStep, cap: 5),
                (kind: Budget.Plan, entry: ModConfig.PathPlansPerFrame, cap: 3),
                (kind: Budget.Sweep, entry: ModConfig.SweepsPerFrame, cap: 1),
                (kind: Budget.Scan, entry: ModConfig.CharacterScansPerFrame, cap: 2),
            };
            // The configured values are saved before any change, so the finally block restores
            // them even when an assert fails midway.
            int[] bound = settings.Select(s => s.entry.Value).ToArray();
            try
            {
                // Caps set apart, so each kind is seen reading its own setting.
                foreach (var s in settings) s.entry.Value = s.cap;
                // A fresh frame is begun, so takes already made in this frame do not count against
                // the new caps.
                PlayerLoop.Frame();
                foreach (var (kind, _, cap) in settings)
                {
                    // Each kind grants exactly its cap, 5, 3, 1 and 2 in turn, and refuses the
                    // next take in the same frame.
                    for (int i = 0; i < cap; i++) Assert.True(FrameBudget.Take(kind), $"{kind} #{i + 1} of {cap}");
                    Assert.False(FrameBudget.Take(kind), $"{kind} past its cap of {cap}");
                }

                // Overdue work goes past the cap and does not reopen it for the rest.
                Assert.True(FrameBudget.Take(Budget.Think, overdue: true));
                Assert.False(FrameBudget.Take(Budget.Think));

                // The next frame starts afresh, and overdue work under the cap uses a share too.
                PlayerLoop.Frame();
                Assert.True(FrameBudget.Take(Budget.Think));
                // Sweep's cap is 1: the overdue take uses that share, so the plain take right
                // after it is refused.
                Assert.True(FrameBudget.Take(Budget.Sweep, overdue: true));
                Assert.False(FrameBudget.Take(Budget.Sweep));

                // A cap of 0 is no bound.
                ModConfig.SweepsPerFrame.Value = 0;
                // With the setting at 0, fifty takes in the same frame all pass, far past the
                // former cap of 1, and no new frame is needed to read the change.
                for (int i = 0; i < 50; i++) Assert.True(FrameBudget.Take(Budget.Sweep));
            }
            finally
            {
                // Each entry gets back the value saved before the test.
                for (int i = 0; i < settings.Length; i++) settings[i].entry.Value = bound[i];
            }
        }

        // ---- DecodeMemo ----

        [Fact]
        public void OnlyTheVerySameStoredStringIsAHitAndNoAnswerOutlivesTheWorld()
        {
            Game.Ensure();
            var seen = new List<string>();
            // The decoder records each text it is handed and returns the count so far, so each
            // result shows which decoder call produced it; a repeated number means the memo
            // answered.
            var memo = new DecodeMemo<int>(s => { seen.Add(s); return seen.Count; });

            // new string builds a separate instance each time. stored and equal match in content
            // but not in identity, while same is the very reference stored. equal misses and is
            // decoded as call 2, so the memo keys on the reference.
            string stored = new string('x', 3);
            string same = stored;
            string equal = new string('x', 3);
            Assert.Equal(1, memo.Get(stored));
            Assert.Equal(1, memo.Get(same));
            Assert.Equal(2, memo.Get(equal));

            // A null text is read as an empty one, and kept like any other.
            Assert.Equal(3, memo.Get(null));
            // The decoder received string.Empty, not null.
            Assert.Equal(string.Empty, seen[2]);
            Assert.Equal(3, memo.Get(null));

            // Leaving the world drops every answer, so the very reference from the first call is
            // decoded afresh as call 4.
            Game.Leave();
            Assert.Equal(4, memo.Get(stored));
        }

        [Fact]
        public void AnAnswerIsDecodedAgainOnceItIsFiveSecondsOld()
        {
            Game.Ensure();
            int decoded = 0;
            var memo = new DecodeMemo<int>(_ => ++decoded);
            // A Guid makes the text unique, so no earlier answer for it can exist.
            string text = "kept " + Guid.NewGuid();

            float at = Time.realtimeSinceStartup;
            Assert.Equal(1, memo.Get(text));
            // Frames are run until five real seconds have passed since the first decode, and every
            // call in that span is answered with 1.
            while (Time.realtimeSinceStartup - at < 5f)
            {
                Assert.Equal(1, memo.Get(text));
                PlayerLoop.Frame();
            }
            // At five seconds old the answer is decoded again as 2, and that new answer is then
            // served from the memo.
            Assert.Equal(2, memo.Get(text));
            Assert.Equal(2, memo.Get(text));
        }

        [Fact]
        public void AFullTableIsEmptiedUnlessStaleEntriesMakeRoom()
        {
            Game.Ensure();

            // The default limit is 512: the 512th entry still fits, the 513th empties the table.
            int decoded = 0;
            var memo = new DecodeMemo<int>(_ => ++decoded);
            string[] texts = Enumerable.Range(0, 513).Select(i => "text " + i).ToArray();
            // Texts 0 to 511 fill the 512 places, and texts[0] is still answered with 1.
            for (int i = 0; i < 512; i++) memo.Get(texts[i]);
            Assert.Equal(1, memo.Get(texts[0]));
            // texts[512] is the 513th distinct text and is decoded as 513. With nothing stale to
            // sweep, the table is emptied, so texts[0] misses and is decoded as 514.
            memo.Get(texts[512]);
            Assert.Equal(514, memo.Get(texts[0]));

            // Stale entries are swept out first, so fresh ones are kept.
            var missed = new List<string>();
            // Entries are kept 1 s and at most 4 are held.
            var small = new DecodeMemo<string>(s => { missed.Add(s); return s; }, keepSeconds: 1f, most: 4);
            string a = "a", b = "b", c = "c", d = "d", e = "e", f = "f", g = "g";
            small.Get(a);
            small.Get(b);
            // 1.1 s passes the 1 s keep time, so a and b are stale when c, d and e arrive.
            PlayerLoop.Seconds(1.1f);
            small.Get(c);
            small.Get(d);
            // e would be the fifth entry. Sweeping the stale a and b makes room, so c, d and e
            // stay and all three are answered without decoding.
            small.Get(e);
            missed.Clear();
            small.Get(c);
            small.Get(d);
            small.Get(e);
            Assert.Empty(missed);

            // With nothing stale at the limit, the whole table goes.
            small.Get(f);
            // f brings the table to four fresh entries, and g would be the fifth with none stale,
            // so the table is emptied and c is decoded again.
            small.Get(g);
            missed.Clear();
            small.Get(c);
            Assert.Equal(new[] { c }, missed);
        }

        [Fact]
        public void ACopyOfASharedAnswerIsTheCallersOwn()
        {
            var shared = new List<int> { 1, 2 };
            // Adding to the copy leaves the shared list at 1, 2.
            List<int> copy = DecodeMemo.Copy(shared);
            copy.Add(3);
            Assert.Equal(new[] { 1, 2 }, shared);
            Assert.Equal(new[] { 1, 2, 3 }, copy);

            // A null source gives a new empty list that can be added to.
            List<int> none = DecodeMemo.Copy<int>(null);
            none.Add(1);
            Assert.Equal(new[] { 1 }, none);
        }

        // ---- WorldScoped ----

        private sealed class Counter
        {
            /// <summary>
            /// Each Bump adds one, so Runs counts how often a reset called it.
            /// </summary>
            internal int Runs;
            internal void Bump() => Runs++;
        }

        [Fact]
        public void AResetRunsEachRegisteredForgettingOnce()
        {
            var first = new Counter();
            var second = new Counter();
            // Count is read first because other code may already have registered callbacks.
            int before = WorldScoped.Count;

            WorldScoped.OnReset(first.Bump);
            WorldScoped.OnReset(first.Bump);
            WorldScoped.OnReset(null);
            WorldScoped.OnReset(second.Bump);
            // Registering first.Bump twice and null once still grows the count by 2: a repeated
            // delegate and null add nothing.
            Assert.Equal(before + 2, WorldScoped.Count);

            // Each leave runs each callback once, and registrations are kept: the second leave
            // brings first to 2.
            Game.Leave();
            Assert.Equal(1, first.Runs);
            Assert.Equal(1, second.Runs);
            Game.Leave();
            Assert.Equal(2, first.Runs);
        }

        // ---- Circle ----

        [Fact]
        public void ACircleHoldsItsRimReadsOnlyTheGroundAndNeverNarrows()
        {
            var circle = new Circle(new Vector3(10f, 0f, 20f), 5f);
            // (13, 24) lies 3 and 4 off the centre, exactly 5 away, and the rim counts as inside.
            Assert.True(circle.Contains(new Vector3(13f, 0f, 24f)));
            // Height is ignored, so a point 500 up is still inside.
            Assert.True(circle.Contains(new Vector3(13f, 500f, 24f)));
            Assert.False(circle.Contains(new Vector3(13f, 0f, 24.01f)));
            Assert.False(circle.Contains(new Vector3(20f, 0f, 10f)));

            // The wider radius of the two is kept: 3 leaves 5 unchanged, and 8 widens the circle
            // about the same centre.
            Assert.Equal(5f, circle.NoNarrowerThan(3f).Radius);
            Circle wider = circle.NoNarrowerThan(8f);
            Assert.Equal(8f, wider.Radius);
            Assert.Equal(circle.Centre, wider.Centre);
        }

        [Fact]
        public void AReachTouchesEveryZoneAnyPointOfWhichItReaches()
        {
            // The circle's radius of 1000 is set far from every reach tested, so only the reach
            // argument can decide the zones.
            HashSet<Vector2s> Zones(Vector3 centre, float reach)
            {
                var into = new HashSet<Vector2s>();
                new Circle(centre, 1000f).ZonesInto(into, reach);
                return into;
            }

            // The reach, not the radius: 0 is the centre's zone alone.
            Assert.Equal(new[] { new Vector2s(0, 0) }, Zones(Vector3.zero, 0f));
            // A side neighbour's edge is 32 m off, a corner neighbour's corner 45.25 m.
            Assert.Equal(new[] { new Vector2s(0, 0) }, Zones(Vector3.zero, 31.9f));
            // At 32.5 the four side neighbours join the centre zone, 5 in all. At 45 the 45.25
            // corners are still out, and at 45.3 they join, 9 in all.
            Assert.Equal(5, Zones(Vector3.zero, 32.5f).Count);
            Assert.DoesNotContain(new Vector2s(1, 1), Zones(Vector3.zero, 45f));
            Assert.Equal(9, Zones(Vector3.zero, 45.3f).Count);
            // Off centre, only the near side is reached, on the right axis.
            Assert.Equal(new HashSet<Vector2s> { new Vector2s(0, 0), new Vector2s(1, 0) },
                Zones(new Vector3(20f, 0f, 0f), 20f));
            // At x = 20 the edge at 32 is 12 m off, so a reach of 20 crosses into (1, 0), while
            // the far edge is 52 m off. The corner at (32, 32) is about 34 m off and stays out.
            // The same on z reaches (0, -1), so the second component follows z.
            Assert.Equal(new HashSet<Vector2s> { new Vector2s(0, 0), new Vector2s(0, -1) },
                Zones(new Vector3(0f, 0f, -20f), 20f));

            // Adds to what is there and clears nothing.
            var held = new HashSet<Vector2s> { new Vector2s(9, 9) };
            // A zero radius and zero reach still add the centre's zone, and the zone already in
            // the set is kept.
            new Circle(Vector3.zero, 0f).ZonesInto(held, 0f);
            Assert.Equal(new HashSet<Vector2s> { new Vector2s(9, 9), new Vector2s(0, 0) }, held);
        }

        // ---- ZoneRings ----

        [Fact]
        public void RingsAddTheSquareAroundAZoneAndCountWhatIsNewOrMissing()
        {
            var zones = new HashSet<Vector2s>();
            // The count is of zones newly added. Radius -1 adds none, radius 0 adds the centre
            // alone, and radius 1 adds the 3 × 3 square less the centre already there, which is 8.
            Assert.Equal(0, ZoneRings.Add(zones, new Vector2s(0, 0), -1));
            Assert.Empty(zones);
            Assert.Equal(1, ZoneRings.Add(zones, new Vector2s(0, 0), 0));
            Assert.Equal(8, ZoneRings.Add(zones, new Vector2s(0, 0), 1));
            Assert.Equal(0, ZoneRings.Add(zones, new Vector2s(0, 0), 1));

            // The square of radius 1 around (1, 0) spans x 0 to 2. Columns 0 and 1 are held
            // already, so only the three zones at x = 2 are missing.
            Assert.Equal(3, ZoneRings.Missing(zones, new Vector2s(1, 0), 1));
            Assert.Equal(0, ZoneRings.Missing(zones, new Vector2s(5, 5), -1));
            Assert.Equal(3, ZoneRings.Add(zones, new Vector2s(1, 0), 1));
            Assert.Equal(0, ZoneRings.Missing(zones, new Vector2s(1, 0), 1));
            Assert.Contains(new Vector2s(2, -1), zones);

            var two = new HashSet<Vector2s>();
            // Radius 2 is the 5 × 5 square, 25 zones, spanning x -5 to -1 and y 2 to 6. (-5, 6) is
            // its corner, and (-6, 4) lies one column outside.
            Assert.Equal(25, ZoneRings.Add(two, new Vector2s(-3, 4), 2));
            Assert.Contains(new Vector2s(-5, 6), two);
            Assert.DoesNotContain(new Vector2s(-6, 4), two);
        }

        // ---- OpenHeap ----

        [Fact]
        public void TheOpenSetGivesLeastFThenLeastHThenFirstPushed()
        {
            var heap = new OpenHeap();
            // Popping an empty heap throws rather than returning a default id.
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => heap.Pop());
            heap.Push(1, 5f, 1f);
            heap.Push(2, 3f, 9f);
            heap.Push(3, 3f, 2f);
            heap.Push(4, 3f, 2f);
            heap.Push(5, 1f, 100f);
            // id 5 has the least f. Ids 2, 3 and 4 tie at f 3; 3 and 4 come before 2 by their
            // smaller h, and 3 before 4 because it was pushed first. id 1 with f 5 comes last.
            Assert.Equal(new[] { 5, 3, 4, 2, 1 }, Enumerable.Range(0, 5).Select(_ => heap.Pop()));

            // Many pushes and pops interleaved, with many ties, against a plain sort.
            var rng = new System.Random(7);
            // Each entry carries its push order, so the plain sort breaks ties the way the heap
            // must.
            var pending = new List<(float f, float h, int seq, int id)>();
            heap.Clear();
            int seq = 0;
            // The generator is seeded, so the same run repeats. About two steps in three push and
            // the rest pop; f has 10 values and h has 3, which forces many ties.
            for (int step = 0; step < 3000; step++)
            {
                if (pending.Count == 0 || rng.Next(3) > 0)
                {
                    float f = rng.Next(10), h = rng.Next(3);
                    heap.Push(seq, f, h);
                    pending.Add((f, h, seq, seq));
                    seq++;
                }
                else
                {
                    var least = pending.OrderBy(p => p.f).ThenBy(p => p.h).ThenBy(p => p.seq).First();
                    pending.Remove(least);
                    Assert.Equal(least.id, heap.Pop());
                }
            }
            // The entries still pending are drained in sorted order, which must empty the heap.
            foreach (var least in pending.OrderBy(p => p.f).ThenBy(p => p.h).ThenBy(p => p.seq).ToList())
                Assert.Equal(least.id, heap.Pop());
            Assert.Equal(0, heap.Count);

            // Clear empties it.
            heap.Push(1, 1f, 1f);
            heap.Push(2, 2f, 1f);
            heap.Clear();
            Assert.Equal(0, heap.Count);
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => heap.Pop());
        }

        // ---- Chatter ----

        private static string Captured(Action act)
        {
            // Console.Out is swapped for a writer and put back in finally, so a failing action
            // cannot leave output redirected.
            TextWriter was = System.Console.Out;
            var into = new StringWriter();
            System.Console.SetOut(into);
            try
            {
                act();
            }
            finally
            {
                System.Console.SetOut(was);
            }
            return into.ToString();
        }

        [Fact]
        public void AKeySpeaksOnceAMinute()
        {
            Game.Ensure();
            // A fresh Guid gives a key that no earlier test or run has made quiet.
            string key = "[test] " + Guid.NewGuid();
            // The tag marks this run's lines, so the checks cannot match older output.
            string tag = Guid.NewGuid().ToString("N");

            // Asking is not speaking.
            Assert.True(Chatter.Due(key));
            Assert.True(Chatter.Due(key));

            string said = Captured(() =>
            {
                // Only the first line speaks. The Say and the Warn after it share the key and are
                // held back, so Warn counts against the same quiet spell as Say.
                Chatter.Say(key, "first " + tag);
                Chatter.Say(key, "second " + tag);
                Chatter.Warn(key, "third " + tag);
            });
            Assert.Contains("first " + tag, said);
            Assert.DoesNotContain("second " + tag, said);
            Assert.DoesNotContain("third " + tag, said);

            // A line held back in the quiet spell does not lengthen it.
            float at = Time.time;
            bool triedMidway = false;
            // If the line tried at 30 s had restarted the spell, the key would stay quiet until 90
            // s; the check after the loop finds it due at 60 s.
            while (Time.time - at < 60f)
            {
                Assert.False(Chatter.Due(key));
                if (!triedMidway && Time.time - at >= 30f)
                {
                    Assert.DoesNotContain("midway " + tag, Captured(() => Chatter.Say(key, "midway " + tag)));
                    triedMidway = true;
                }
                PlayerLoop.Frame();
            }
            Assert.True(Chatter.Due(key));
            Assert.Contains("again " + tag, Captured(() => Chatter.Warn(key, "again " + tag)));
            // Speaking again starts a new quiet spell at once.
            Assert.False(Chatter.Due(key));
        }

        [Fact]
        public void EachObjectIsHeldQuietOnItsOwnUntilForgottenOrTheWorldIsLeft()
        {
            Game.Ensure();
            string what = "[test] " + Guid.NewGuid();
            // Keys built from the same text with different ZDOIDs are held quiet apart, and
            // building the key again from the same parts matches it.
            string one = Chatter.Key(what, new ZDOID(1L, 1U));
            string other = Chatter.Key(what, new ZDOID(1L, 2U));

            Chatter.Say(one, "one");
            Assert.False(Chatter.Due(Chatter.Key(what, new ZDOID(1L, 1U))));
            Assert.True(Chatter.Due(other));
            Assert.True(Chatter.Due("[test] " + Guid.NewGuid()));

            // Forget ends the quiet spell for that key alone, so it speaks at once.
            Chatter.Forget(one);
            Assert.True(Chatter.Due(one));
            Assert.Contains("spoken again", Captured(() => Chatter.Say(one, "spoken again")));

            Chatter.Say(other, "other");
            Assert.False(Chatter.Due(other));
            // Leaving the world clears every quiet spell.
            Game.Leave();
            Assert.True(Chatter.Due(one));
            Assert.True(Chatter.Due(other));
        }

        // ---- PersistentZdoReference ----

        [Fact]
        public void ARecordKeepsTheNameItIsGivenOrAdopts()
        {
            Game.Ensure();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1);
            ZDO another = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1);

            // A null record gives null, and a fresh record has no name until Ensure gives it one.
            Assert.Null(PersistentZdoReference.Get(null));
            Assert.Null(PersistentZdoReference.Ensure(null));
            Assert.Null(PersistentZdoReference.Get(zdo));

            // Ensure returns a non-empty name, returns the same name on later calls, and gives
            // another record a different name.
            string name = PersistentZdoReference.Ensure(zdo);
            Assert.False(string.IsNullOrEmpty(name));
            Assert.Equal(name, PersistentZdoReference.Ensure(zdo));
            Assert.Equal(name, PersistentZdoReference.Get(zdo));
            Assert.NotEqual(name, PersistentZdoReference.Ensure(another));

            // A villager back from the dead carries its old name on its new record.
            ZDO revived = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1);
            // A null or empty name, or a null record, leaves the revived record unnamed.
            PersistentZdoReference.Adopt(revived, null);
            PersistentZdoReference.Adopt(revived, string.Empty);
            PersistentZdoReference.Adopt(null, name);
            Assert.Null(PersistentZdoReference.Get(revived));
            // Once adopted, the name is both read back and kept by Ensure, which does not replace
            // it.
            PersistentZdoReference.Adopt(revived, name);
            Assert.Equal(name, PersistentZdoReference.Get(revived));
            Assert.Equal(name, PersistentZdoReference.Ensure(revived));
        }

        [Fact]
        public void ANameResolvesToTheLiveRecordThatCarriesIt()
        {
            Game.Ensure();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), 1);
            ZDO unnamed = ZDOMan.instance.CreateNewZDO(new Vector3(6f, 0f, 5f), 1);
            string name = PersistentZdoReference.Ensure(zdo);
            // The hint is an id the test makes no record for, so returning it shows the name was
            // not found.
            var hint = new ZDOID(99L, 12345U);

            // A null, empty or unknown name gives back the hint as it was passed.
            Assert.Equal(hint, PersistentZdoReference.Resolve(null, hint));
            Assert.Equal(hint, PersistentZdoReference.Resolve(string.Empty, hint));
            Assert.Equal(hint, PersistentZdoReference.Resolve("nobody " + Guid.NewGuid(), hint));

            // A found name wins over the hint, even when the hint points at another live record.
            Assert.Equal(zdo.m_uid, PersistentZdoReference.Resolve(name));
            Assert.Equal(zdo.m_uid, PersistentZdoReference.Resolve(name, zdo.m_uid));
            Assert.Equal(zdo.m_uid, PersistentZdoReference.Resolve(name, unnamed.m_uid));

            // After the world is left and loaded again, the name is found in the records.
            Game.Leave();
            // The name still resolves after the world is left, without the hint's help.
            Assert.Equal(zdo.m_uid, PersistentZdoReference.Resolve(name, unnamed.m_uid));

            // The name moves with a revival; the dead record is not given back.
            ZDO revived = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), 1);
            PersistentZdoReference.Adopt(revived, name);
            ZDOMan.instance.DestroyZDO(zdo);
            // With the first record destroyed and its name adopted, the revived record is
            // returned, not the hint to the dead one.
            Assert.Equal(revived.m_uid, PersistentZdoReference.Resolve(name, zdo.m_uid));

            ZDOMan.instance.DestroyZDO(revived);
            // With no live record carrying the name, the hint comes back, or ZDOID.None when there
            // is no hint.
            Assert.Equal(hint, PersistentZdoReference.Resolve(name, hint));
            Assert.Equal(ZDOID.None, PersistentZdoReference.Resolve(name));
        }
    }
}
