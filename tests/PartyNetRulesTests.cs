/*
 * Pins the pure decision functions behind networking, NPC villages, parties, expeditions, voyages,
 * keep-alive zones and the GUI, with one xUnit fact per area of rules. Each fact calls static rule
 * methods with literal inputs and compares the results against fixed expected values. None of them
 * sets up a game world, socket or scene, and the class holds no fields, so the facts share no
 * state. Thresholds are usually probed in pairs just either side of a boundary, such as 304.9 and
 * 305 seconds, so turning a strict comparison into an inclusive one, or the reverse, fails a case.
 * A few facts sweep seeds, grids or flag combinations to check determinism and spread, and small
 * private helpers compare floats to a fixed number of decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Gui.Rules;
using Jalnolor.KeepAlive;
using Jalnolor.Net;
using Jalnolor.Npc;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Ui;
using Xunit;
using GuiWords = Jalnolor.Gui.Rules.Words;

namespace Jalnolor.Tests
{
    /// <summary>
    /// Banner comments split the facts into Net, Npc, Party, Voyages, KeepAlive and Gui rules
    /// sections; the facts read and write nothing outside their own locals.
    /// </summary>
    public class PartyNetRulesTests
    {
        // ================================================================ Net

        [Fact]
        public void ACommandTravelsAsItsPlaceInTheListAndTheReplyVerbIsSeventeen()
        {
            // ColonyCommands writes (int)what and reads (Command)int; Answer hard-codes 17 as the reply verb.
            // Only appending keeps the numbers other builds send.
            string[] wire =
            {
                "None", "RenameColony", "SetQueue", "SetReserve", "RemoveVillager", "Watching", "SetBands",
                "RemoveStructure", "SetHearthValue", "TakeParty", "ReleaseParty", "RecordDeath", "ToggleFollow",
                "RegisterStructure", "AssignFlag", "GiveItem", "TakeItem", "Reply", "VillagerValue", "MoveVillager",
                "HireVillager", "Alarm", "Witness", "RenameFlag", "SetMarkerRadius", "HistoryRequest", "EditCategory",
                "EditQueue", "HearthPlaced", "InviteMember", "AnswerInvite", "RemoveMember", "ClaimKolony",
                "Expedition", "Overflow", "Voyage", "Resync", "WorkArea", "Feast", "MoveHearth",
            };
            // Each array position is the wire number: casting that int to Command and calling
            // ToString must give the name at the same index, so inserting, removing or reordering
            // an enum member shifts every later name and fails here.
            for (int number = 0; number < wire.Length; number++)
                Assert.Equal(wire[number], ((Command)number).ToString());
            // Checked apart from the loop so that a failure names the reply verb directly, even if
            // the array above and the enum had been edited in step.
            Assert.Equal(Command.Reply, (Command)17);
        }

        [Fact]
        public void AFullGoesOutOnAJoinAtFirstAndEveryFiveMinutesAndOtherRoundsOnlyWhenChanged()
        {
            // Reading the arguments as time now, time of the last full and a join flag: -1 counts
            // as never sent, so a full goes out at 10; at 10 after a full at 0 nothing is due; a
            // join forces one; 304.9 after 5 is 299.9 seconds and too soon, while 305 is exactly
            // 300 and counts.
            Assert.True(BroadcastRules.FullDue(10f, -1f, false));
            Assert.False(BroadcastRules.FullDue(10f, 0f, false));
            Assert.True(BroadcastRules.FullDue(10f, 5f, true));
            Assert.False(BroadcastRules.FullDue(304.9f, 5f, false));
            Assert.True(BroadcastRules.FullDue(305f, 5f, false));

            // A full round always sends; a round never sent before sends even if unchanged; a
            // changed one sends; only the pair sent before and unchanged is held back.
            Assert.True(BroadcastRules.Send(full: true, sentBefore: true, same: true));
            Assert.True(BroadcastRules.Send(false, false, true));
            Assert.True(BroadcastRules.Send(false, true, false));
            Assert.False(BroadcastRules.Send(false, true, true));
        }

        [Fact]
        public void AnEditIsWrittenAgainstTheHigherOfTheShownAndTheExpectedRevision()
        {
            // The base revision is the larger of the two: 4 and 5 give 5, 6 and 5 give 6, and a
            // tie gives that value.
            Assert.Equal(5, EditRevisions.Based(4, 5));
            Assert.Equal(6, EditRevisions.Based(6, 5));
            Assert.Equal(5, EditRevisions.Based(5, 5));
        }

        [Fact]
        public void ARemotePlayerIsToldWhyThereIsNoKolonyOrHowFarOffItIs()
        {
            // In both pinned cases the result is the opposite of the flag passed in.
            Assert.True(RemoteRules.Remote(false));
            Assert.False(RemoteRules.Remote(true));

            // Not heard from the server yet wins over an empty mirror.
            Assert.Equal(RemoteRules.NotHeardYet, RemoteRules.WhyNone(false, 3));
            // Once heard from, zero Kolonies gives the NoneAtAll text, while a count of 2 gives an
            // empty string, so there is nothing to explain.
            Assert.Equal(RemoteRules.NoneAtAll, RemoteRules.WhyNone(true, 0));
            Assert.Equal(string.Empty, RemoteRules.WhyNone(true, 2));

            // Only differing values with the flag set count as forged; equal values, or the flag
            // cleared, pass.
            Assert.False(RemoteRules.Forged(5, 5, true));
            Assert.True(RemoteRules.Forged(5, 6, true));
            Assert.False(RemoteRules.Forged(5, 6, false));

            // Under 1000 m the distance reads in whole metres; from 1000 it reads in kilometres
            // with one decimal, dropping a trailing zero, so 3400 gives 3.4 km and 1000 gives 1
            // km.
            Assert.Equal("80 m away", RemoteRules.Far(80f));
            Assert.Equal("3.4 km away", RemoteRules.Far(3400f));
            Assert.Equal("1 km away", RemoteRules.Far(1000f));
            // A null name becomes "Your Kolony" and an empty direction drops both the word and its
            // space, so the two sentences differ only in those parts.
            Assert.Equal("Oak is 80 m away north - too far to manage. Go closer to it.", RemoteRules.TooFar("Oak", 80f, "north"));
            Assert.Equal("Your Kolony is 2 km away - too far to manage. Go closer to it.", RemoteRules.TooFar(null, 2000f, ""));
        }

        // ================================================================ Npc

        [Fact]
        public void AHamletIsTheSameForItsSeedSleepsAndFeedsSomeoneAndStaysInsideItsRadius()
        {
            // Set once any seed's piece count differs from the seed before it, which shows the
            // seed actually drives the layout and not just a fixed plan.
            bool anyDiffer = false;
            for (int seed = 0; seed < 300; seed++)
            {
                // Two calls with the same seed must agree on the villager count and on every
                // piece's prefab, position and loot, so generation may draw on nothing outside the
                // seed.
                Hamlet hamlet = HamletPlan.Generate(seed), again = HamletPlan.Generate(seed);
                Assert.Equal(hamlet.Villagers, again.Villagers);
                Assert.Equal(hamlet.Pieces.Count, again.Pieces.Count);
                for (int i = 0; i < hamlet.Pieces.Count; i++)
                {
                    Assert.Equal(hamlet.Pieces[i].Prefab, again.Pieces[i].Prefab);
                    Assert.Equal(hamlet.Pieces[i].X, again.Pieces[i].X);
                    Assert.Equal(hamlet.Pieces[i].Z, again.Pieces[i].Z);
                    Assert.Equal(hamlet.Pieces[i].Loot, again.Pieces[i].Loot);
                }

                var pieces = hamlet.Pieces;
                // Beds are counted by role so the villager count can be held to the number of
                // beds.
                int beds = pieces.Count(p => p.Role == PieceRole.Bed);
                // Every seed from 0 to 299 must house between one and five villagers.
                Assert.InRange(hamlet.Villagers, 1, 5);
                Assert.True(hamlet.Villagers <= beds, "seed " + seed + " houses more than it has beds");
                // At least one chest must carry food loot, exactly one fire is allowed, and a
                // crafting piece may appear once at most.
                Assert.Contains(pieces, p => p.Role == PieceRole.Chest && p.Loot == LootTheme.Food);
                Assert.Single(pieces, p => p.Role == PieceRole.Fire);
                Assert.InRange(pieces.Count(p => p.Role == PieceRole.Crafting), 0, 1);
                for (int i = 0; i < pieces.Count; i += 2)
                    if (pieces[i].Role == PieceRole.Chest) Assert.Equal(LootTheme.Food, pieces[i].Loot);
                // Doors range from none to four.
                Assert.InRange(pieces.Count(p => p.Role == PieceRole.Door), 0, 4);
                // Chests are collected so their positions can be compared: the count of distinct
                // (X, Z) pairs must equal the chest count, so no two chests share a spot.
                var loose = pieces.Where(p => p.Role == PieceRole.Chest).ToList();
                Assert.Equal(loose.Count, loose.Select(p => (p.X, p.Z)).Distinct().Count());
                // The 0.01 allowance absorbs float rounding at the rim; anything further out names
                // the seed in the failure message.
                Assert.All(pieces, p => Assert.True(p.DistanceFromCentre <= HamletPlan.Radius + 0.01f, "seed " + seed + " reaches past its edge"));
                // The HasCooking, HasCrafting and HasField flags must agree with whether a piece
                // of that role exists, so the flags and the piece list cannot drift apart.
                Assert.Equal(hamlet.HasCooking, pieces.Any(p => p.Role == PieceRole.Cooking));
                Assert.Equal(hamlet.HasCrafting, pieces.Any(p => p.Role == PieceRole.Crafting));
                Assert.Equal(hamlet.HasField, pieces.Any(p => p.Role == PieceRole.Field));

                // Skipped for seed 0, which has no neighbour below it.
                if (seed > 0 && pieces.Count != HamletPlan.Generate(seed - 1).Pieces.Count) anyDiffer = true;
            }
            // Fails only if all 300 seeds produced the same number of pieces.
            Assert.True(anyDiffer);

            // A world already rolled keeps its hamlets: the same seed draws the same layout in every build.
            foreach (var (seed, count, folk, sumX, sumZ) in new[] { (1, 27, 2, 86.048f, -117.700f), (2, 51, 4, 78.990f, 70.749f), (2024, 60, 5, 20.099f, 26.468f) })
            {
                // Piece count, villager count and the sums of X and Z are compared with recorded
                // values; the sums are checked to two decimals, so rounding noise passes but any
                // moved piece fails.
                var hamlet = HamletPlan.Generate(seed);
                Assert.Equal(count, hamlet.Pieces.Count);
                Assert.Equal(folk, hamlet.Villagers);
                Assert.Equal(sumX, hamlet.Pieces.Sum(p => p.X), 2);
                Assert.Equal(sumZ, hamlet.Pieces.Sum(p => p.Z), 2);
            }
        }

        [Fact]
        public void AZonesDispositionIsFixedBySeedSplitTwoTwoOneAndHostileIsWaryWhileOff()
        {
            // Two rolls with the same seed and coordinates must agree.
            Assert.Equal(NpcRules.Roll(7, 3, -2), NpcRules.Roll(7, 3, -2));
            // The grid runs x and y from -50 to 49, which is 10,000 zones in all.
            int friendly = 0, wary = 0, hostile = 0, changed = 0;
            for (int x = -50; x < 50; x++)
                for (int y = -50; y < 50; y++)
                {
                    // Rolled once under seed 0, then compared against seed 12345 at the same
                    // coordinates.
                    var rolled = NpcRules.Roll(0, x, y);
                    if (rolled == NpcDisposition.Friendly) friendly++;
                    else if (rolled == NpcDisposition.Wary) wary++;
                    else hostile++;
                    if (rolled != NpcRules.Roll(12345, x, y)) changed++;
                }
            // The expected split of two to two to one gives 4000, 4000 and 2000 zones; each count
            // may stray 300 either way.
            Assert.InRange(friendly, 3700, 4300);
            Assert.InRange(wary, 3700, 4300);
            Assert.InRange(hostile, 1700, 2300);
            // More than 5000 of the 10,000 zones must change disposition when only the seed
            // changes.
            Assert.True(changed > 5000);

            // A hostile zone is treated as wary while the flag is off and as hostile while it is
            // on; friendly stays friendly.
            Assert.Equal(NpcDisposition.Wary, NpcRules.Effective(NpcDisposition.Hostile, false));
            Assert.Equal(NpcDisposition.Hostile, NpcRules.Effective(NpcDisposition.Hostile, true));
            Assert.Equal(NpcDisposition.Friendly, NpcRules.Effective(NpcDisposition.Friendly, false));
        }

        [Fact]
        public void AVillageSpotIsFixedBySeedAndAttemptSpreadEvenlyOverTheBandAndKeptOnlyOnAllowedLand()
        {
            // Seed and attempt number fix the spot: the same pair returns the same X and Z, and
            // changing either one moves X.
            var first = NpcSeedRules.At(42, 0, 500f, 3000f);
            Assert.Equal(first.X, NpcSeedRules.At(42, 0, 500f, 3000f).X);
            Assert.Equal(first.Z, NpcSeedRules.At(42, 0, 500f, 3000f).Z);
            Assert.NotEqual(first.X, NpcSeedRules.At(42, 1, 500f, 3000f).X);
            Assert.NotEqual(first.X, NpcSeedRules.At(43, 0, 500f, 3000f).X);

            // Equal area: half the spots fall inside the circle that halves the band's area.
            float halfArea = (float)Math.Sqrt((500.0 * 500.0 + 3000.0 * 3000.0) / 2.0);
            // With a 500 to 3000 band, halfArea is sqrt((250,000 + 9,000,000) / 2), about 2150.6
            // m, the radius whose circle splits the band's area in two.
            int inner = 0;
            // Of 2000 spots about 1000 should fall inside halfArea if spots are spread evenly by
            // area; 850 to 1150 is accepted.
            for (int n = 0; n < 2000; n++)
            {
                var spot = NpcSeedRules.At(42, n, 500f, 3000f);
                // Each spot must lie within the band, allowing half a metre either side.
                Assert.InRange(spot.DistanceFromCentre, 499.5f, 3000.5f);
                if (spot.DistanceFromCentre < halfArea) inner++;
            }
            Assert.InRange(inner, 850, 1150);

            // Both band edges are accepted and 0.1 m past either is rejected; a disallowed biome
            // or a spot off land is rejected even well inside the band.
            Assert.True(NpcSeedRules.Accepts(500f, 500f, 3000f, true, true));
            Assert.True(NpcSeedRules.Accepts(3000f, 500f, 3000f, true, true));
            Assert.False(NpcSeedRules.Accepts(499.9f, 500f, 3000f, true, true));
            Assert.False(NpcSeedRules.Accepts(3000.1f, 500f, 3000f, true, true));
            Assert.False(NpcSeedRules.Accepts(1000f, 500f, 3000f, biomeAllowed: false, onLand: true));
            Assert.False(NpcSeedRules.Accepts(1000f, 500f, 3000f, biomeAllowed: true, onLand: false));

            // The point (3, 4) is exactly 5 from the centre and counts as inside; (3, 4.01) is
            // about 5.008 away and does not.
            Assert.True(NpcSeedRules.InsideCircle(3f, 4f, 0f, 0f, 5f));
            Assert.False(NpcSeedRules.InsideCircle(3f, 4.01f, 0f, 0f, 5f));
        }

        [Fact]
        public void AHostileSettlementStartsAFightOnlyInsideAndKeepsItSixMetresPast()
        {
            // A fight starts only when all three flags are true.
            Assert.True(HostileRules.Engages(true, true, true));
            Assert.False(HostileRules.Engages(false, true, true));
            Assert.False(HostileRules.Engages(true, false, true));
            Assert.False(HostileRules.Engages(true, true, false));

            // While already fighting the reach is the radius plus six, 22 for a radius of 16,
            // inclusive; before a fight it is the radius itself, also inclusive.
            Assert.True(HostileRules.StaysEngaged(22f, 16f, alreadyFighting: true));
            Assert.False(HostileRules.StaysEngaged(22.1f, 16f, true));
            Assert.True(HostileRules.StaysEngaged(16f, 16f, false));
            Assert.False(HostileRules.StaysEngaged(16.1f, 16f, false));

            // DamagePasses returns its flag as given, and ShouldTame returns the opposite.
            Assert.True(HostileRules.DamagePasses(true));
            Assert.False(HostileRules.DamagePasses(false));
            Assert.True(HostileRules.ShouldTame(false));
            Assert.False(HostileRules.ShouldTame(true));
        }

        [Fact]
        public void AVisitorBacksOffWithinEightAndOnceBackingKeepsOnUntilSixteen()
        {
            // At ease, the visitor backs off only below 8 m; once backing it keeps on until 16 m,
            // so between 8 and 16 the answer depends on the last state.
            Assert.Equal(Wariness.Backing, WaryRules.Decide(7.9f, 8f, 16f, false));
            Assert.Equal(Wariness.AtEase, WaryRules.Decide(8f, 8f, 16f, false));
            Assert.Equal(Wariness.AtEase, WaryRules.Decide(12f, 8f, 16f, false));
            Assert.Equal(Wariness.Backing, WaryRules.Decide(15.9f, 8f, 16f, true));
            Assert.Equal(Wariness.AtEase, WaryRules.Decide(16f, 8f, 16f, true));
            // A rest distance given below the trigger is raised to it.
            Assert.Equal(Wariness.Backing, WaryRules.Decide(10f, 12f, 4f, true));
            // With the rest distance raised to the trigger of 12, a backing visitor stops exactly
            // at 12.
            Assert.Equal(Wariness.AtEase, WaryRules.Decide(12f, 12f, 4f, true));
        }

        [Fact]
        public void AVillageWantsABedsWorthNeverUnderTwoAndRefillsOnlyOnceTheReviveTimeIsOut()
        {
            // A village wants one villager per bed but never fewer than two, so zero beds still
            // wants 2.
            Assert.Equal(2, ReplenishRules.Wanted(0));
            Assert.Equal(5, ReplenishRules.Wanted(5));
            // The pinned cases fit wanted less the two other counts: 5 - 2 - 1 gives 2, and 3 - 4
            // - 0 is held at 0 instead of going negative.
            Assert.Equal(2, ReplenishRules.Shortfall(5, 2, 1));
            Assert.Equal(0, ReplenishRules.Shortfall(3, 4, 0));

            // With no shortfall nothing spawns whatever the times. With a last time of 0 the case
            // at 5 seconds is allowed, while with a last time of 10 and a revive time of 600
            // spawning waits until 610, inclusive.
            Assert.False(ReplenishRules.MaySpawn(0, 100d, 0d, 10d));
            Assert.True(ReplenishRules.MaySpawn(1, 5d, 0d, 600d));
            Assert.False(ReplenishRules.MaySpawn(1, 609.9d, 10d, 600d));
            Assert.True(ReplenishRules.MaySpawn(1, 610d, 10d, 600d));
        }

        // ================================================================ Party

        [Fact]
        public void ACampListsOnlyWhatIsShortAndSitsBeyondTheStandOffWithinHalfTheParty()
        {
            // Wood wants 5, Stone 3, Resin 2; the held stock below has no Resin at all.
            var needs = new List<CampRules.Shortage>
            {
                new CampRules.Shortage("Wood", 5), new CampRules.Shortage("Stone", 3), new CampRules.Shortage("Resin", 2),
            };
            var held = new Dictionary<string, int> { { "Wood", 2 }, { "Stone", 3 } };
            // Stone is fully held and drops out, Wood is 5 - 2 = 3 short, and Resin, missing from
            // the dictionary, is 2 short; the needs list's order is kept.
            var missing = CampRules.Shortfall(needs, held);
            Assert.Equal(new[] { "Wood", "Resin" }, missing.Select(s => s.Item));
            Assert.Equal(new[] { 3, 2 }, missing.Select(s => s.Missing));

            // A site must lie strictly beyond the stand-off of 4 and strictly inside half the
            // party radius, 15 for a radius of 30.
            Assert.False(CampRules.SiteOk(4f, 4f, 30f));
            Assert.True(CampRules.SiteOk(4.1f, 4f, 30f));
            Assert.True(CampRules.SiteOk(14.9f, 4f, 30f));
            Assert.False(CampRules.SiteOk(15f, 4f, 30f));
        }

        [Fact]
        public void ASwingWaitsOutItsIntervalAndAFightIsOverAfterFiveQuietSeconds()
        {
            // Last swing at 10 with an interval of 2: at 12 it is not ready, just after 12 it is.
            // A fight is over once five seconds pass with nothing new, inclusive, so 15 after 10
            // counts.
            Assert.False(FightRules.SwingReady(12f, 10f, 2f));
            Assert.True(FightRules.SwingReady(12.01f, 10f, 2f));
            Assert.False(FightRules.CombatOver(14.99f, 10f));
            Assert.True(FightRules.CombatOver(15f, 10f));
        }

        [Fact]
        public void AnArrowStopsOnlyOnTheGroundRockAndBuildings()
        {
            // Only the exact layer names "terrain", "static_solid" and "piece" stop an arrow; the
            // match is case-sensitive, and null or empty stop nothing.
            Assert.True(ArrowLineRules.Stops("terrain"));
            Assert.True(ArrowLineRules.Stops("static_solid"));
            Assert.True(ArrowLineRules.Stops("piece"));
            Assert.False(ArrowLineRules.Stops("character"));
            Assert.False(ArrowLineRules.Stops("Terrain"));
            Assert.False(ArrowLineRules.Stops(null));
            Assert.False(ArrowLineRules.Stops(""));
        }

        [Fact]
        public void AMemberBehindADoorOrFarOffIsOfferedTheWayBackAndTheWalkIsFlooredThenCapped()
        {
            // With the first flag set, the second flag decides: set, and the door does not count
            // as crossed.
            Assert.True(RejoinRules.AcrossDoor(true, false));
            Assert.False(RejoinRules.AcrossDoor(true, true));

            // With a limit of 30, exactly 30 m still walks back and 30.1 m offers the way back;
            // being across a door offers it even at 1 m.
            Assert.Equal(RejoinRules.Rejoin.Go, RejoinRules.Mode(30f, false, false, 30f));
            Assert.Equal(RejoinRules.Rejoin.Offer, RejoinRules.Mode(30.1f, false, false, 30f));
            Assert.Equal(RejoinRules.Rejoin.Offer, RejoinRules.Mode(1f, true, false, 30f));

            // The pinned values fit distance over five, floored at 3 seconds and then capped: 10 m
            // gives 2, raised to 3; 100 m gives 20; 1000 m gives 200, capped at 60. With a cap of
            // 2 even the floor is cut to 2.
            Assert.Equal(3f, RejoinRules.ArrivalSeconds(10f, 60f));
            Assert.Equal(20f, RejoinRules.ArrivalSeconds(100f, 60f));
            Assert.Equal(60f, RejoinRules.ArrivalSeconds(1000f, 60f));
            Assert.Equal(2f, RejoinRules.ArrivalSeconds(0f, 2f));
            // Across a door the walk takes no time at all, while the same 500 m without a door
            // takes the full 60 seconds.
            Assert.Equal(0f, RejoinRules.ArrivalSeconds(500f, 60f, acrossDoor: true));
            Assert.Equal(60f, RejoinRules.ArrivalSeconds(500f, 60f, acrossDoor: false));
        }

        [Fact]
        public void RescuesWaitOutTheirPatienceAndAStrandedMemberMustBePastTheLine()
        {
            // Help aboard needs its flag and at least 10 seconds; help ashore needs 8 seconds;
            // arrival is allowed at once with the flag set, else from 20 seconds on.
            Assert.True(RescueRules.HelpAboard(true, 10f));
            Assert.False(RescueRules.HelpAboard(true, 9.9f));
            Assert.False(RescueRules.HelpAboard(false, 100f));

            Assert.False(RescueRules.HelpAshore(7.9f));
            Assert.True(RescueRules.HelpAshore(8f));

            Assert.True(RescueRules.MayArrive(true, 0f));
            Assert.False(RescueRules.MayArrive(false, 19.9f));
            Assert.True(RescueRules.MayArrive(false, 20f));

            // A distance of 48 is not enough and 48.1 is, provided the second value is at least
            // 15; a third argument of 20 lowers the distance needed, so 20.1 passes.
            Assert.False(RescueRules.CatchUp(48f, 100f));
            Assert.True(RescueRules.CatchUp(48.1f, 15f));
            Assert.False(RescueRules.CatchUp(48.1f, 14.9f));
            Assert.True(RescueRules.CatchUp(20.1f, 15f, 20f));
        }

        [Fact]
        public void AMuleShedsTheHeaviestLooseStacksUntilUnderItsLimitAndTakesLargestFirst()
        {
            // A stack moves only when both flags are clear.
            Assert.True(MuleRules.Transferable(false, false));
            Assert.False(MuleRules.Transferable(true, false));
            Assert.False(MuleRules.Transferable(false, true));

            // Four flags, one per bag slot; a slot without a flag is not sheddable.
            var all = new[] { true, true, true, true };
            // A load of exactly 300 against a limit of 300 is not over, so nothing is shed.
            Assert.Empty(MuleRules.Shed(new float[] { 8, 5 }, all, 300f, 300f));
            // 302 is still over, so both go.
            Assert.Equal(new[] { 0, 1 }, MuleRules.Shed(new float[] { 8, 5 }, all, 310f, 300f));
            // Heaviest first, ties in bag order, and it stops once under.
            Assert.Equal(new[] { 0, 3 }, MuleRules.Shed(new float[] { 8, 5, 2, 8 }, all, 310f, 300f));
            // Shedding the 8 from 308 leaves exactly 300, which is not over, so the 5 stays: over
            // means strictly above the limit.
            Assert.Equal(new[] { 0 }, MuleRules.Shed(new float[] { 8, 5 }, all, 308f, 300f));
            // Equipped or hotbar stacks, stacks past the flags and weightless ones are never shed.
            Assert.Equal(new[] { 1 }, MuleRules.Shed(new float[] { 50, 8, 0, 40 }, new[] { false, true, true }, 310f, 300f));

            // Indexes come back by value from largest to smallest, ties in list order: the two 7s
            // at 1 and 3, then the 3s at 0 and 2, then the 1 at 4.
            Assert.Equal(new[] { 1, 3, 0, 2, 4 }, MuleRules.PlanOrder(new[] { 3, 7, 3, 7, 1 }));
        }

        [Fact]
        public void AGleanerWorksTheRingBetweenItsStandOffAndThePartyRadius()
        {
            // The stand-off is kept at least 2 inside the party radius and never below zero: 40
            // against 30 becomes 28, -3 becomes 0, and a radius of 1 forces 0.
            Assert.Equal(5f, GleanerRules.StandOffFor(5f, 30f));
            Assert.Equal(28f, GleanerRules.StandOffFor(40f, 30f));
            Assert.Equal(0f, GleanerRules.StandOffFor(-3f, 30f));
            Assert.Equal(0f, GleanerRules.StandOffFor(5f, 1f));

            // An item must lie strictly beyond the stand-off and no further than the radius,
            // inclusive; an item claimed by another, refused before, or met with a full bag is
            // never eligible.
            Assert.True(GleanerRules.Eligible(10f, 5f, 30f, false, false, true));
            Assert.False(GleanerRules.Eligible(5f, 5f, 30f, false, false, true));
            Assert.True(GleanerRules.Eligible(30f, 5f, 30f, false, false, true));
            Assert.False(GleanerRules.Eligible(30.1f, 5f, 30f, false, false, true));
            Assert.False(GleanerRules.Eligible(10f, 5f, 30f, claimedByOther: true, refused: false, bagHasRoom: true));
            Assert.False(GleanerRules.Eligible(10f, 5f, 30f, false, refused: true, bagHasRoom: true));
            Assert.False(GleanerRules.Eligible(10f, 5f, 30f, false, false, bagHasRoom: false));

            // Either flag on its own is enough to take the item.
            Assert.True(GleanerRules.Takes(true, false));
            Assert.True(GleanerRules.Takes(false, true));
            Assert.False(GleanerRules.Takes(false, false));
        }

        [Fact]
        public void AVillagerClosesPastItsAllowanceAndOnceClosingKeepsOnIntoComfort()
        {
            // The pinned pairs fit the larger of the first value and the second plus eight: 20
            // against 30 gives 38, while 50 stays 50.
            Assert.Equal(38f, Following.LeashFor(20f, 30f));
            Assert.Equal(50f, Following.LeashFor(50f, 30f));

            // Busy: out to the leash. Idle: comfort plus four.
            Assert.Equal(Keeping.Holding, Following.Decide(38f, 38f, 5f, false, busy: true));
            // A busy villager closes only once past the full leash of 38.
            Assert.Equal(Keeping.Closing, Following.Decide(38.1f, 38f, 5f, false, busy: true));
            // An idle villager with a comfort of 5 holds out to 9 m and closes past it.
            Assert.Equal(Keeping.Holding, Following.Decide(9f, 38f, 5f, false, busy: false));
            Assert.Equal(Keeping.Closing, Following.Decide(9.1f, 38f, 5f, false, busy: false));
            // Once closing, only inside comfort holds.
            Assert.Equal(Keeping.Closing, Following.Decide(5.1f, 38f, 5f, true));
            // Once closing, a villager keeps on until it is within comfort, here 5 m, inclusive.
            Assert.Equal(Keeping.Holding, Following.Decide(5f, 38f, 5f, true));
            // Comfort never past the leash, and the idle slack never past it either.
            Assert.Equal(Keeping.Closing, Following.Decide(10f, 8f, 20f, true));
            // A comfort of 20 against a leash of 8 is cut to 8, so a closing villager stops at 8
            // m.
            Assert.Equal(Keeping.Holding, Following.Decide(8f, 8f, 20f, true));
            // Idle slack of 6 + 4 = 10 is cut to the leash of 7, so 7.5 m already closes.
            Assert.Equal(Keeping.Closing, Following.Decide(7.5f, 7f, 6f, false, busy: false));
            // A gatherer settles as far as the leash less eight, and counts as busy.
            Assert.Equal(Keeping.Holding, Following.Decide(29f, 38f, 5f, true, false, gathering: true));
            // A gatherer that is already closing holds at 29 m and closes at 31, so it settles at
            // the leash less eight, 30 m, and not only inside comfort.
            Assert.Equal(Keeping.Closing, Following.Decide(31f, 38f, 5f, true, false, gathering: true));
            // A gatherer not yet closing is treated as busy and holds right out to the leash of
            // 38.
            Assert.Equal(Keeping.Holding, Following.Decide(38f, 38f, 5f, false, false, gathering: true));
        }

        [Fact]
        public void AMarksmanWithoutALineClosesInThenGivesUpAndRepeatedMissesEndItAnyway()
        {
            // Only these two range values are pinned: 10 gives a stand of 6 and 30 gives 12.
            Assert.Equal(6f, ShotRules.Stand(10f));
            Assert.Equal(12f, ShotRules.Stand(30f));

            // With a line of fire, three misses end the shot even close in, while two misses still
            // shoot at 50 m.
            Assert.Equal(ShotPlan.GiveUp, ShotRules.Plan(true, 5f, 6f, 0f, 3));
            Assert.Equal(ShotPlan.Shoot, ShotRules.Plan(true, 50f, 6f, 100f, 2));
            // Without a line and short of the stand, the marksman closes while the elapsed time is
            // under 8 and gives up at 8.
            Assert.Equal(ShotPlan.Close, ShotRules.Plan(false, 10f, 6f, 7.9f, 0));
            Assert.Equal(ShotPlan.GiveUp, ShotRules.Plan(false, 10f, 6f, 8f, 0));
            // At the stand: two seconds' grace, then fold.
            Assert.Equal(ShotPlan.Close, ShotRules.Plan(false, 5f, 6f, 1.9f, 0));
            // At the stand, from the two seconds on, the marksman gives up.
            Assert.Equal(ShotPlan.GiveUp, ShotRules.Plan(false, 6f, 6f, 2f, 0));
        }

        /// <summary>
        /// Defaults describe a hostile, untamed target 10 m off, a leader 1000 m away, a radius of
        /// 20, a defensive stance and no reason to fight, so each case names only what it changes.
        /// </summary>
        private static TargetCall Judge(Stance stance = Stance.Defensive, bool hostile = true, bool tamed = false,
            float near = 10f, float leader = 1000f, float radius = 20f, bool attackedMe = false, bool attackedLeader = false,
            bool leaderAttackedIt = false, bool approaching = false, bool homeAttacked = false, bool engaged = false,
            bool seeks = false, bool runs = false, bool hunting = false, bool party = false)
            => TargetRules.Judge(stance, hostile, tamed, near, leader, radius, attackedMe, attackedLeader, leaderAttackedIt,
                approaching, homeAttacked, engaged, seeks, runs, hunting, party);

        [Fact]
        public void APassiveVillagerOnlyHitsBackAndOthersNeedAReasonAndPastTheirRadiusAHurt()
        {
            // A passive villager strikes back at anything that hurt it, even a tame, non-hostile
            // target 500 m off, and ignores every other reason.
            Assert.Equal(TargetCall.Engage, Judge(Stance.Passive, hostile: false, tamed: true, near: 500f, attackedMe: true));
            Assert.Equal(TargetCall.Ignore, Judge(Stance.Passive, approaching: true, attackedLeader: true, seeks: true));
            // Outside the passive stance, non-hostile and tamed targets are ignored even after
            // they attacked.
            Assert.Equal(TargetCall.Ignore, Judge(hostile: false, attackedMe: true));
            Assert.Equal(TargetCall.Ignore, Judge(tamed: true, attackedMe: true));

            // Inside the radius (its rim included): defensive needs a reason, any one will do; aggressive seeks unless it runs.
            Assert.Equal(TargetCall.Ignore, Judge());
            // Exactly 20 m with a radius of 20 is still inside.
            Assert.Equal(TargetCall.Engage, Judge(near: 20f, approaching: true));
            Assert.Equal(TargetCall.Engage, Judge(attackedMe: true));
            Assert.Equal(TargetCall.Engage, Judge(attackedLeader: true));
            Assert.Equal(TargetCall.Engage, Judge(leaderAttackedIt: true));
            Assert.Equal(TargetCall.Engage, Judge(homeAttacked: true));
            Assert.Equal(TargetCall.Engage, Judge(engaged: true));
            Assert.Equal(TargetCall.Engage, Judge(hunting: true, party: true));
            // Seeking alone does not move a defensive villager.
            Assert.Equal(TargetCall.Ignore, Judge(seeks: true));
            Assert.Equal(TargetCall.Engage, Judge(Stance.Aggressive, seeks: true));
            Assert.Equal(TargetCall.Ignore, Judge(Stance.Aggressive, seeks: true, runs: true));
            // A runner draws only by hits.
            Assert.Equal(TargetCall.Ignore, Judge(approaching: true, engaged: true, runs: true));
            // An attack on home counts as a hit, so it draws a villager even against a runner.
            Assert.Equal(TargetCall.Engage, Judge(homeAttacked: true, runs: true));
            Assert.Equal(TargetCall.Engage, Judge(attackedMe: true, runs: true));
            Assert.Equal(TargetCall.Engage, Judge(attackedLeader: true, runs: true));
            Assert.Equal(TargetCall.Engage, Judge(leaderAttackedIt: true, runs: true));
            // The leader's distance counts as well as the villager's.
            Assert.Equal(TargetCall.Engage, Judge(near: 100f, leader: 10f, approaching: true));

            // Past the radius: a hurt, only within the reach a party lends.
            Assert.Equal(TargetCall.Ignore, Judge(near: 25f, attackedMe: true));
            // With a party the reach doubles the radius of 20 to 40, so a hurt at 40 m still draws
            // a fight; 41 m does not.
            Assert.Equal(TargetCall.Engage, Judge(near: 40f, attackedMe: true, party: true));
            Assert.Equal(TargetCall.Engage, Judge(near: 25f, attackedLeader: true, party: true));
            Assert.Equal(TargetCall.Engage, Judge(near: 25f, leaderAttackedIt: true, party: true));
            Assert.Equal(TargetCall.Ignore, Judge(near: 41f, attackedMe: true, party: true));
            // Past the radius a mere approach never counts, even with a party.
            Assert.Equal(TargetCall.Ignore, Judge(near: 25f, approaching: true, party: true));
            // Being already engaged carries past the radius with a party, unless the target runs.
            Assert.Equal(TargetCall.Engage, Judge(near: 25f, engaged: true, party: true));
            Assert.Equal(TargetCall.Ignore, Judge(near: 25f, engaged: true, party: true, runs: true));
            // A party hunt reaches 30 m but not 35 m.
            Assert.Equal(TargetCall.Engage, Judge(near: 30f, hunting: true, party: true));
            Assert.Equal(TargetCall.Ignore, Judge(near: 35f, hunting: true, party: true));

            // For a radius of 20 a party gives 40, for 50 it gives 50, and without a party the
            // radius is left as it is.
            Assert.Equal(40f, TargetRules.Reach(20f, true));
            Assert.Equal(50f, TargetRules.Reach(50f, true));
            Assert.Equal(20f, TargetRules.Reach(20f, false));
            // Widening never shrinks: the larger of the two values wins.
            Assert.Equal(35f, TargetRules.Widened(20f, 35f));
            Assert.Equal(20f, TargetRules.Widened(20f, 10f));
            // With a maximum of 100, 34 is wounded and 35 is not; a maximum of zero never counts
            // as wounded.
            Assert.True(TargetRules.LeaderWounded(34f, 100f));
            Assert.False(TargetRules.LeaderWounded(35f, 100f));
            Assert.False(TargetRules.LeaderWounded(0f, 0f));
            // With the flag set the smaller of the two distances is used, 5 either way round;
            // without it the first value is kept.
            Assert.Equal(5f, TargetRules.RingDistance(10f, 5f, true));
            Assert.Equal(10f, TargetRules.RingDistance(10f, 5f, false));
            Assert.Equal(5f, TargetRules.RingDistance(5f, 10f, true));
        }

        [Fact]
        public void AnExpeditionGoesOutWorksAndComesHomeAsItsGoalSaysAndTheZoneSetsItsDistances()
        {
            // One table row is looked up per goal so the later rules can be fed rows and not raw
            // goals.
            var scout = ExpeditionGoalTable.Of(ExpeditionGoal.Scout);
            var gather = ExpeditionGoalTable.Of(ExpeditionGoal.Gather);
            var patrol = ExpeditionGoalTable.Of(ExpeditionGoal.Patrol);
            var guard = ExpeditionGoalTable.Of(ExpeditionGoal.Guard);
            var supply = ExpeditionGoalTable.Of(ExpeditionGoal.Supply);
            // A goal value outside the enum, here 99, falls back to the Scout row.
            Assert.Equal(ExpeditionGoal.Scout, ExpeditionGoalTable.Of((ExpeditionGoal)99).Goal);
            // Supply runs as a route, while Gather runs as an expedition.
            Assert.Equal(PartyKind.Route, ExpeditionGoalTable.KindOf(ExpeditionGoal.Supply));
            Assert.Equal(PartyKind.Expedition, ExpeditionGoalTable.KindOf(ExpeditionGoal.Gather));

            // Preparing goes Outbound unless the third flag is set, which sends the band straight
            // Home.
            Assert.Equal(ExpeditionPhase.Outbound, ExpeditionRules.After(ExpeditionPhase.Preparing, gather, false, false));
            Assert.Equal(ExpeditionPhase.Home, ExpeditionRules.After(ExpeditionPhase.Preparing, gather, true, false));
            // From Outbound the third flag turns the band Homebound; otherwise Patrol keeps
            // walking, Scout heads home at once, and Gather, Guard and Supply begin Working.
            Assert.Equal(ExpeditionPhase.Homebound, ExpeditionRules.After(ExpeditionPhase.Outbound, gather, true, false));
            Assert.Equal(ExpeditionPhase.Outbound, ExpeditionRules.After(ExpeditionPhase.Outbound, patrol, false, false));
            Assert.Equal(ExpeditionPhase.Homebound, ExpeditionRules.After(ExpeditionPhase.Outbound, scout, false, false));
            Assert.Equal(ExpeditionPhase.Working, ExpeditionRules.After(ExpeditionPhase.Outbound, gather, false, false));
            Assert.Equal(ExpeditionPhase.Working, ExpeditionRules.After(ExpeditionPhase.Outbound, guard, false, false));
            Assert.Equal(ExpeditionPhase.Working, ExpeditionRules.After(ExpeditionPhase.Outbound, supply, false, false));
            // A guard whose work ends turns Homebound.
            Assert.Equal(ExpeditionPhase.Homebound, ExpeditionRules.After(ExpeditionPhase.Working, guard, false, false));
            // Homebound with the fourth flag and without the third goes back to Preparing for
            // another trip; the third flag, or a missing fourth, ends it Home, and Home stays
            // Home.
            Assert.Equal(ExpeditionPhase.Preparing, ExpeditionRules.After(ExpeditionPhase.Homebound, gather, false, true));
            Assert.Equal(ExpeditionPhase.Home, ExpeditionRules.After(ExpeditionPhase.Homebound, gather, true, true));
            Assert.Equal(ExpeditionPhase.Home, ExpeditionRules.After(ExpeditionPhase.Homebound, gather, false, false));
            Assert.Equal(ExpeditionPhase.Home, ExpeditionRules.After(ExpeditionPhase.Home, gather, false, true));

            // The first flag ends work at once; Guard ends on time, 5 of 5 counting; Gather ends
            // when its progress reaches the target, not at half.
            Assert.True(ExpeditionRules.WorkDone(gather, true, 0f, 1f, 0d, 5d));
            Assert.True(ExpeditionRules.WorkDone(guard, false, 0f, 1f, 5d, 5d));
            Assert.True(ExpeditionRules.WorkDone(gather, false, 1f, 1f, 0d, 5d));
            Assert.False(ExpeditionRules.WorkDone(gather, false, 0.5f, 1f, 0d, 5d));
            // Guard ignores progress, so full progress at time 0 is not done.
            Assert.False(ExpeditionRules.WorkDone(guard, false, 1f, 1f, 0d, 5d));
            // Supply is done only once unloaded, and Scout has no work to finish.
            Assert.False(ExpeditionRules.WorkDone(supply, false, 0f, 1f, 0d, 5d, unloaded: false));
            Assert.True(ExpeditionRules.WorkDone(supply, false, 0f, 1f, 0d, 5d, unloaded: true));
            Assert.True(ExpeditionRules.WorkDone(scout, false, 0f, 1f, 0d, 5d));

            // A band may be recalled while out but not once Home, and not with the flag set.
            Assert.True(ExpeditionRules.MayRecall(ExpeditionPhase.Outbound, false));
            Assert.False(ExpeditionRules.MayRecall(ExpeditionPhase.Home, false));
            Assert.False(ExpeditionRules.MayRecall(ExpeditionPhase.Outbound, true));
            // Rerouting is allowed for a working Gather band but not for Supply, not once
            // Homebound, and not with the flag set.
            Assert.True(ExpeditionRules.MayReroute(gather, ExpeditionPhase.Working, false));
            Assert.False(ExpeditionRules.MayReroute(supply, ExpeditionPhase.Outbound, false));
            Assert.False(ExpeditionRules.MayReroute(gather, ExpeditionPhase.Homebound, false));
            Assert.False(ExpeditionRules.MayReroute(gather, ExpeditionPhase.Outbound, true));
            // Scout, Gather and Supply may repeat; Patrol and Guard may not.
            Assert.Equal(new[] { true, true, false, false, true },
                new[] { scout, gather, patrol, guard, supply }.Select(ExpeditionRules.MayRepeat));

            // For 50: the leash is 40, which is 0.8 of it; the work reach is 35, or 30 with the
            // flag; comfort is 20. With the flag a zone of 30 gives a work reach of 21.
            Assert.Equal(40f, ExpeditionRules.Leash(50f), 3);
            Assert.Equal(35f, ExpeditionRules.WorkReach(50f, false), 3);
            Assert.Equal(30f, ExpeditionRules.WorkReach(50f, true));
            Assert.Equal(21f, ExpeditionRules.WorkReach(30f, true), 3);
            Assert.Equal(20f, ExpeditionRules.Comfort(50f), 3);
            // Each of the first two flags is needed for the target to be dropped.
            Assert.True(ExpeditionRules.DropsTargetOnRecall(true, true, true, true));
            Assert.False(ExpeditionRules.DropsTargetOnRecall(false, true, true, true));
            Assert.False(ExpeditionRules.DropsTargetOnRecall(true, false, true, true));
        }

        [Fact]
        public void ABandWalksItsRoadHeldPastTheRadiusUnlessAtSeaAndReadsTheWayBackBackwards()
        {
            // The road is flattened x, z pairs: (0,0) to (3,4) is 5 m and (3,4) to (3,10) is 6 m,
            // so 11 m in all.
            var road = new List<float> { 0, 0, 3, 4, 3, 10 };
            Assert.Equal(11f, ExpeditionRules.Length(road), 3);

            // At 8 m the band is 3 m into the second leg, at (3,7), heading along +z as (0,1).
            ExpeditionRules.PointAlong(road, 8f, out float x, out float z, out float hx, out float hz);
            Assert.Equal((3f, 7f, 0f, 1f), (x, z, hx, hz));
            // Any distance past the end clamps to the last point and keeps the last leg's heading.
            ExpeditionRules.PointAlong(road, 100f, out x, out z, out hx, out hz);
            Assert.Equal((3f, 10f, 0f, 1f), (x, z, hx, hz));
            // A negative distance clamps to the start with the first leg's heading, (0.6, 0.8).
            ExpeditionRules.PointAlong(road, -5f, out x, out z, out hx, out hz);
            Assert.Equal((0f, 0f), (x, z));
            Assert.Equal(0.6f, hx, 4);
            // A null road leaves the band at the origin facing +z.
            ExpeditionRules.PointAlong(null, 5f, out x, out z, out hx, out hz);
            Assert.Equal((0f, 0f, 0f, 1f), (x, z, hx, hz));
            // Exactly at the joint, 5 m, the heading still belongs to the first leg.
            ExpeditionRules.PointAlong(road, 5f, out x, out z, out hx, out hz);
            Assert.Equal(0.6f, hx, 4);
            // A road of one point keeps the band on that point with the default heading.
            ExpeditionRules.PointAlong(new List<float> { 5, 6 }, 3f, out x, out z, out hx, out hz);
            Assert.Equal((5f, 6f, 0f, 1f), (x, z, hx, hz));
            // A repeated point is no leg: it neither turns the band nor breaks its heading.
            ExpeditionRules.PointAlong(new List<float> { 0, 0, 0, 0, 4, 0 }, 2f, out x, out z, out hx, out hz);
            // The zero-length first leg is skipped, so 2 m lands on (2,0) with the heading of the
            // real leg.
            Assert.Equal((2f, 0f, 1f, 0f), (x, z, hx, hz));
            // Even at 0 m the heading is taken from the first real leg and not from the repeated
            // point.
            ExpeditionRules.PointAlong(new List<float> { 0, 0, 0, 0, 4, 0 }, 0f, out x, out z, out hx, out hz);
            Assert.Equal((0f, 0f, 1f, 0f), (x, z, hx, hz));

            // From 5 m at a speed of 3 for 1 second the band reaches 8; for 2 seconds it reaches
            // 11, the road's end.
            Assert.Equal(8f, ExpeditionRules.Step(5f, 11f, 1f, 3f, 10f, 20f));
            Assert.Equal(11f, ExpeditionRules.Step(5f, 11f, 2f, 3f, 10f, 20f));
            // A value of 25 past the radius of 20 holds the band where it is; exactly 20 still
            // moves, and over water it moves even at 25.
            Assert.Equal(5f, ExpeditionRules.Step(5f, 11f, 1f, 3f, 25f, 20f));
            Assert.Equal(8f, ExpeditionRules.Step(5f, 11f, 1f, 3f, 20f, 20f));
            Assert.Equal(8f, ExpeditionRules.Step(5f, 11f, 1f, 3f, 25f, 20f, overWater: true));
            // A position already past the road's length is pulled back to 11, and a negative time
            // step leaves it unmoved.
            Assert.Equal(11f, ExpeditionRules.Step(15f, 11f, 1f, 3f, 25f, 20f));
            Assert.Equal(5f, ExpeditionRules.Step(5f, 11f, -1f, 3f, 0f, 20f));

            // Arrival counts within half a metre of the end, inclusive.
            Assert.True(ExpeditionRules.Arrived(10.5f, 11f));
            Assert.False(ExpeditionRules.Arrived(10.4f, 11f));
            // Preparation is done at once with the flag set, else when the waited time reaches the
            // needed time, inclusive.
            Assert.True(ExpeditionRules.Prepared(true, 0d, 60d));
            Assert.False(ExpeditionRules.Prepared(false, 59.9d, 60d));
            Assert.True(ExpeditionRules.Prepared(false, 60d, 60d));

            // Walked keeps the points up to the spot reached, ending at (3,7) for 8 m; at exactly
            // a joint it ends on that point without a duplicate.
            Near(new float[] { 0, 0, 3, 4, 3, 7 }, ExpeditionRules.Walked(road, 8f));
            Near(new float[] { 0, 0, 3, 4 }, ExpeditionRules.Walked(road, 5f));
            // WayBack is the walked part reversed, starting from the spot reached and ending at
            // the road's start.
            Near(new float[] { 3, 7, 3, 4, 0, 0 }, ExpeditionRules.WayBack(road, 8f));
            // A null road walks nothing.
            Assert.Empty(ExpeditionRules.Walked(null, 3f));
            Near(new float[] { 3, 4, 0, 0 }, ExpeditionRules.WayBack(road, 5f));
            // A single point walks to itself, and its way back repeats it as a leg of zero length.
            Near(new float[] { 5, 6 }, ExpeditionRules.Walked(new List<float> { 5, 6 }, 3f));
            Near(new float[] { 5, 6, 5, 6 }, ExpeditionRules.WayBack(new List<float> { 5, 6 }, 3f));
            // A list with one number holds no whole x, z pair, so there is no way back.
            Assert.Empty(ExpeditionRules.WayBack(new List<float> { 1 }, 3f));
        }

        [Fact]
        public void ACaravanLoadsWhatTheTripAndTheErrandAllowAndAnEmptyOneOffStandsDown()
        {
            // Only these cases are pinned; the last argument caps the load, so the same trip that
            // would load 4 loads 3 under a cap of 3.
            Assert.Equal(8, ExpeditionRules.ToLoad(10, 0, 0, 2, 100));
            Assert.Equal(4, ExpeditionRules.ToLoad(10, 10, 4, 2, 100));
            Assert.Equal(3, ExpeditionRules.ToLoad(10, 10, 4, 2, 3));
            Assert.Equal(0, ExpeditionRules.ToLoad(10, 5, 8, 0, 100));
            Assert.Equal(2, ExpeditionRules.ToLoad(2, 10, 0, 0, 100));

            // ExpeditionDriver: Wait keeps the car at home, SetOut sends it, StandDown ends the trip
            // "had nothing to carry".
            Assert.Equal(RouteCall.Wait, ExpeditionRules.Loaded(carrying: true, moreToLoad: true, repeat: false));
            // Carrying with nothing more to load sets out, whether or not the trip repeats.
            Assert.Equal(RouteCall.SetOut, ExpeditionRules.Loaded(true, false, false));
            Assert.Equal(RouteCall.SetOut, ExpeditionRules.Loaded(true, false, true));
            // Empty and with nothing to load, a repeating route waits while a one-off stands down.
            Assert.Equal(RouteCall.Wait, ExpeditionRules.Loaded(false, false, repeat: true));
            Assert.Equal(RouteCall.StandDown, ExpeditionRules.Loaded(false, false, repeat: false));
        }

        [Fact]
        public void ATiredPartyPitchesCampRestsByItsFireAndStrikesItWhenRestedOrCalled()
        {
            // Fixes the thresholds at 30 to pitch, 80 to strike and 60 to skip re-pitching, so
            // each case varies only the state.
            CampCall Camp(bool camping, bool fire, float lowest, bool mustGo = false, bool mayPitch = true)
                => ExpeditionRules.Camp(camping, fire, lowest, 30f, 80f, 60f, mustGo, mayPitch);

            // A band not camping pitches only below 30, and never while it must go or may not
            // pitch.
            Assert.Equal(CampCall.Pitch, Camp(false, false, 29f));
            Assert.Equal(CampCall.None, Camp(false, false, 30f));
            Assert.Equal(CampCall.None, Camp(false, false, 10f, mustGo: true));
            Assert.Equal(CampCall.None, Camp(false, false, 10f, mayPitch: false));

            // With the fire lit the band rests until it reaches 80, then strikes; having to go
            // strikes at once.
            Assert.Equal(CampCall.Rest, Camp(true, true, 79f));
            Assert.Equal(CampCall.Strike, Camp(true, true, 80f));
            Assert.Equal(CampCall.Strike, Camp(true, true, 10f, mustGo: true));
            // Having to go with no fire left moves on, since there is nothing to strike.
            Assert.Equal(CampCall.MoveOn, Camp(true, false, 10f, mustGo: true));
            // The fire is gone: pitch again unless rested enough or not allowed.
            Assert.Equal(CampCall.Pitch, Camp(true, false, 59f));
            // With no fire, 60 or more is rested enough to move on instead of pitching again.
            Assert.Equal(CampCall.MoveOn, Camp(true, false, 60f));
            Assert.Equal(CampCall.MoveOn, Camp(true, false, 10f, mayPitch: false));
        }

        [Fact]
        public void ARaiderRunsInFromFarAimingAheadOnItsOwnSideThenLiesByTrailsPeelsOffOrRunsAlongside()
        {
            // Only the pinned speeds are fixed here: 100 m gives 9, 30 m gives 6.5, 120 m gives
            // 9.8 and 130 m runs at the maximum of 20. A maximum of 8 caps the 100 m case, and a
            // base of zero or a maximum of 2 both give 3.
            Assert.Equal(9f, PursuitRules.Speed(100f, 5f, 20f), 3);
            Assert.Equal(6.5f, PursuitRules.Speed(30f, 5f, 20f), 3);
            Assert.Equal(20f, PursuitRules.Speed(130f, 5f, 20f));
            Assert.Equal(9.8f, PursuitRules.Speed(120f, 5f, 20f), 3);
            Assert.Equal(8f, PursuitRules.Speed(100f, 5f, 8f));
            Assert.Equal(3f, PursuitRules.Speed(10f, 0f, 20f));
            Assert.Equal(3f, PursuitRules.Speed(10f, 5f, 2f));

            // The prey sits at the origin; north moves at 5 along +z and still does not move.
            Flat prey = new Flat(0f, 0f), north = new Flat(0f, 5f), still = new Flat(0f, 0f);
            // The aim sits 25 to the side the raider comes from, +25 for x = 30 and -25 for x =
            // -30, and ahead of moving prey.
            AtFlat(25f, 25f, PursuitRules.Aim(new Flat(30f, -40f), prey, north, 10f));
            AtFlat(-25f, 25f, PursuitRules.Aim(new Flat(-30f, -40f), prey, north, 10f));
            AtFlat(25f, 100f, PursuitRules.Aim(new Flat(30f, -40f), prey, north, 1f));
            AtFlat(25f, 100f, PursuitRules.Aim(new Flat(30f, -40f), prey, north, 0f));
            AtFlat(25f, 0f, PursuitRules.Aim(prey, prey, still, 10f));
            // Prey at 0.5 is aimed 2.5 ahead where prey at 5 is aimed 25 ahead, so the lead scales
            // with the prey's speed.
            AtFlat(25f, 2.5f, PursuitRules.Aim(new Flat(30f, -40f), prey, new Flat(0f, 0.5f), 10f));
            // Against still prey the aim stays 25 from it, in the raider's direction.
            Assert.Equal(25f, (PursuitRules.Aim(new Flat(30f, 0f), prey, still, 10f) - prey).Length, 3);

            Flat going = new Flat(0f, 8f);
            // From 100 m behind moving prey the raider is Closing at 12, aiming at (25, 80).
            Station far = PursuitRules.Hold(new Flat(0f, -100f), prey, going, 10f, 20f, true);
            Assert.Equal(HuntPhase.Closing, far.Phase);
            Assert.Equal(12f, far.Speed, 3);
            AtFlat(25f, 80f, far.Aim);

            // Beside slow prey, at 0.2, the raider lies by: it rests at speed 3 and keeps 25 off.
            Station lying = PursuitRules.Hold(new Flat(30f, 0f), prey, new Flat(0f, 0.2f), 10f, 20f, true);
            Assert.Equal(HuntPhase.Lying, lying.Phase);
            Assert.True(lying.Rest);
            Assert.Equal(3f, lying.Speed);
            Assert.Equal(25f, (lying.Aim - prey).Length, 3);

            // At 0.5 the prey is fast enough that the raider runs alongside, aiming at (25, 1.5).
            Station slow = PursuitRules.Hold(new Flat(30f, 0f), prey, new Flat(0f, 0.5f), 10f, 20f, true);
            Assert.Equal(HuntPhase.Alongside, slow.Phase);
            AtFlat(25f, 1.5f, slow.Aim);
            // Both 12 m and 60 m to the side count as alongside.
            Assert.Equal(HuntPhase.Alongside, PursuitRules.Hold(new Flat(12f, 0f), prey, going, 10f, 20f, true).Phase);
            Assert.Equal(HuntPhase.Alongside, PursuitRules.Hold(new Flat(60f, 0f), prey, going, 10f, 20f, true).Phase);
            // Dead ahead counts as starboard: it peels off to the right, never across her bow.
            AtFlat(35f, 24f, PursuitRules.Hold(new Flat(0f, 5f), prey, going, 10f, 20f, true).Aim);
            // Inside 6 the raider is TooClose and peels off to the same spot as above at speed 6.
            Station tooClose = PursuitRules.Hold(new Flat(5f, 0f), prey, going, 10f, 6f, true);
            Assert.Equal(HuntPhase.TooClose, tooClose.Phase);
            AtFlat(35f, 24f, tooClose.Aim);
            Assert.Equal(6f, tooClose.Speed);

            // With the last flag off the raider trails 10 behind the prey, at (0, -30), at 9.5.
            Station trailing = PursuitRules.Hold(new Flat(0f, -40f), prey, going, 10f, 20f, false);
            Assert.Equal(HuntPhase.Trailing, trailing.Phase);
            AtFlat(0f, -30f, trailing.Aim);
            Assert.Equal(9.5f, trailing.Speed, 3);

            // Running alongside from (25, 10) aims 10 ahead and 25 off, at 6.5; the mirror
            // position aims to the other side.
            Station alongside = PursuitRules.Hold(new Flat(25f, 10f), prey, going, 10f, 20f, true);
            Assert.Equal(HuntPhase.Alongside, alongside.Phase);
            AtFlat(25f, 24f, alongside.Aim);
            Assert.Equal(6.5f, alongside.Speed, 3);
            Assert.Equal(10f, alongside.Ahead, 3);
            Assert.Equal(25f, alongside.Off, 3);
            AtFlat(-25f, 24f, PursuitRules.Hold(new Flat(-25f, 10f), prey, going, 10f, 20f, true).Aim);
        }

        /// <summary>
        /// Compares both coordinates of a Flat to three decimals, so float rounding in the aim
        /// maths passes.
        /// </summary>
        private static void AtFlat(float x, float z, Flat at)
        {
            Assert.Equal(x, at.X, 3);
            Assert.Equal(z, at.Z, 3);
        }

        /// <summary>
        /// Compares a tuple aim to three decimals and its crossed flag exactly.
        /// </summary>
        private static void Aimed(float x, float z, bool cross, (float x, float z, bool cross) aim)
        {
            Assert.Equal(x, aim.x, 3);
            Assert.Equal(z, aim.z, 3);
            Assert.Equal(cross, aim.cross);
        }

        /// <summary>
        /// The counts are compared first, so the loop never reads past the end of the shorter list.
        /// </summary>
        private static void Near(IReadOnlyList<float> expected, IReadOnlyList<float> actual)
        {
            Assert.Equal(expected.Count, actual.Count);
            for (int i = 0; i < expected.Count; i++) Assert.Equal(expected[i], actual[i], 3);
        }

        [Fact]
        public void AFormationPutsBladesInFrontAndBowsBehindEachInItsShapeAndTheBackLineKeepsItsRange()
        {
            // Custom shares Normal's gap of 3 here; the spacing rows below are what tell them
            // apart.
            Assert.Equal(2f, FormationRules.Gap(Closeness.Tight));
            Assert.Equal(3f, FormationRules.Gap(Closeness.Normal));
            Assert.Equal(5f, FormationRules.Gap(Closeness.Spread));
            Assert.Equal(3f, FormationRules.Gap(Closeness.Custom));
            // Normal keeps its own distances; Custom takes the Settings'.
            Assert.True(Bands.HasSpacing(Closeness.Normal));
            Assert.False(Bands.HasSpacing(Closeness.Custom));

            // Asks for one slot's offset with a gap of 3 and checks the right and back distances
            // to three decimals.
            void Is(Formation shape, int slot, int count, float right, float back)
            {
                FormationRules.Offset(shape, slot, count, 3f, out float r, out float b);
                Assert.Equal(right, r, 3);
                Assert.Equal(back, b, 3);
            }
            // A column stacks one gap per slot from the first, so slot 2 is 9 back. The wedge
            // alternates sides: slot 0 at 3 right and 3 back, slot 1 mirrored, slot 2 one gap
            // further at 6 and 6.
            Is(Formation.Column, 2, 5, 0f, 9f);
            Is(Formation.Wedge, 0, 5, 3f, 3f);
            Is(Formation.Wedge, 1, 5, -3f, 3f);
            Is(Formation.Wedge, 2, 5, 6f, 6f);
            // Four in a ring sit at 4.5 from the centre, while twenty with a gap of 3 make a
            // 60-unit round of radius 60 / 2π, about 9.55.
            Is(Formation.Ring, 0, 4, 0f, -4.5f);
            Is(Formation.Ring, 1, 4, 4.5f, 0f);
            Is(Formation.Ring, 0, 20, 0f, -(float)(60 / (2 * Math.PI)));
            // Loose gives no offset, and so do a negative slot and an empty ring.
            Is(Formation.Loose, 3, 5, 0f, 0f);
            Is(Formation.Column, -1, 5, 0f, 0f);
            Is(Formation.Ring, 0, 0, 0f, 0f);

            // The first value in each member picks the back line; the number orders members within
            // a line.
            var members = new[]
            {
                new FormationMember(true, 5f), new FormationMember(false, 1f), new FormationMember(false, 3f),
                new FormationMember(true, 5f), new FormationMember(false, 3f),
            };
            FormationRules.Order(members, out int[] slots, out FormationLine[] lines);
            // The front line holds members 1, 2 and 4 and takes slots 0 to 2 by descending value,
            // member 2 before 4 on the tie of 3 and member 1 with 1 last; the back members 0 and 3
            // follow in slots 3 and 4.
            Assert.Equal(new[] { 3, 2, 0, 4, 1 }, slots);
            Assert.Equal(new[] { FormationLine.Back, FormationLine.Front, FormationLine.Front, FormationLine.Back, FormationLine.Front }, lines);

            // Past 2 a member returns to its slot; at 2 it does not, and the flag stops it at any
            // distance.
            Assert.True(FormationRules.Returns(2.1f, false));
            Assert.False(FormationRules.Returns(2f, false));
            Assert.False(FormationRules.Returns(10f, true));
            // Only the back line steps back, and only under 5.
            Assert.True(FormationRules.StepsBack(FormationLine.Back, 4.9f));
            Assert.False(FormationRules.StepsBack(FormationLine.Back, 5f));
            Assert.False(FormationRules.StepsBack(FormationLine.Front, 1f));

            // The fraction is clamped to 0 to 1 along the line from (0,0) to (10,0): 0.84 gives
            // 8.4, 2 gives 10 and -1 gives 0.
            FormationRules.Intercept(0f, 0f, 10f, 0f, 0.84f, out float x, out float z);
            Assert.Equal(8.4f, x, 3);
            FormationRules.Intercept(0f, 0f, 10f, 0f, 2f, out x, out z);
            Assert.Equal(10f, x);
            FormationRules.Intercept(0f, 0f, 10f, 0f, -1f, out x, out z);
            Assert.Equal(0f, x);

            // With the target at (4,0) and a range of 20 the spot is a gap of 3 behind, at (-3,0);
            // a range of 5 gives -0.5 and a range of 0 gives 3, while identical points leave the
            // spot in place.
            FormationRules.BackSpot(0f, 0f, 4f, 0f, 20f, 3f, out x, out z);
            Assert.Equal((-3f, 0f), (x, z));
            FormationRules.BackSpot(0f, 0f, 4f, 0f, 5f, 3f, out x, out z);
            Assert.Equal(-0.5f, x, 3);
            FormationRules.BackSpot(0f, 0f, 4f, 0f, 0f, 3f, out x, out z);
            Assert.Equal(3f, x, 3);
            FormationRules.BackSpot(1f, 2f, 1f, 2f, 20f, 3f, out x, out z);
            Assert.Equal((1f, 2f), (x, z));

            // A bearing turns a sixth of the way in a quarter second of walking, not while standing.
            Assert.True(FormationRules.Steer(0f, 1f, 1f, 0f, 0.25f, out x, out z));
            // The new bearing equals (0.2, 1) normalized, 0.2 / sqrt(1.04) and 1 / sqrt(1.04).
            Assert.Equal(0.1961f, x, 3);
            Assert.Equal(0.9806f, z, 3);
            // A speed of 0.25 still steers and 0.2 does not; a zero time step, or a negative value
            // in the fourth place, leaves the bearing at (0,1).
            Assert.True(FormationRules.Steer(0f, 1f, 0.25f, 0f, 0.25f, out x, out z));
            Assert.False(FormationRules.Steer(0f, 1f, 0.2f, 0f, 0.25f, out x, out z));
            Assert.Equal((0f, 1f), (x, z));
            Assert.False(FormationRules.Steer(0f, 1f, 1f, 0f, 0f, out x, out z));
            Assert.False(FormationRules.Steer(0f, 1f, 0f, -1.5f, 0.75f, out x, out z));
            Assert.Equal((0f, 1f), (x, z));
        }

        [Fact]
        public void IndoorsTheLeashAndComfortShrinkAndAMemberOnAnotherFloorIsNeverArrived()
        {
            // The second flag alone makes indoors here.
            Assert.True(IndoorRules.Indoors(false, true));
            Assert.False(IndoorRules.Indoors(false, false));
            // Indoors, comfort is cut to at most 2, the leash and the work radius to at most 8,
            // and the refresh to 1.5; smaller values pass through, and outdoors nothing changes.
            Assert.Equal(2f, IndoorRules.ComfortOf(true, 5f));
            Assert.Equal(1.5f, IndoorRules.ComfortOf(true, 1.5f));
            Assert.Equal(5f, IndoorRules.ComfortOf(false, 5f));
            Assert.Equal(8f, IndoorRules.LeashOf(true, 30f));
            Assert.Equal(30f, IndoorRules.LeashOf(false, 30f));
            Assert.Equal(8f, IndoorRules.WorkRadiusOf(true, 30f));
            Assert.Equal(6f, IndoorRules.WorkRadiusOf(true, 6f));
            Assert.Equal(1.5f, IndoorRules.Refresh(true, 5f));
            Assert.Equal(5f, IndoorRules.Refresh(false, 5f));

            // Outdoors the flat distance stands; indoors a height gap of 3 changes nothing, while
            // -3.1 turns 5 into 9, and 20 stays 20.
            Assert.Equal(5f, IndoorRules.Distance(false, 5f, 10f, 8f));
            Assert.Equal(5f, IndoorRules.Distance(true, 5f, 3f, 8f));
            Assert.Equal(9f, IndoorRules.Distance(true, 5f, -3.1f, 8f));
            Assert.Equal(20f, IndoorRules.Distance(true, 20f, 4f, 8f));

            // These pairs mark the pinned edges: 12.1 is stranded and 12 is not with 2 and 2,
            // while 3.1 is stranded with 2 and 6.
            Assert.True(IndoorRules.Stranded(12.1f, 2f, 2f));
            Assert.False(IndoorRules.Stranded(12f, 2f, 2f));
            Assert.True(IndoorRules.Stranded(3.1f, 2f, 6f));
            Assert.False(IndoorRules.Stranded(3f, 2f, 100f));
            // Closing is allowed only beyond 4.
            Assert.False(IndoorRules.MayClose(4f));
            Assert.True(IndoorRules.MayClose(4.1f));
        }

        [Fact]
        public void AGoodIsGatheredTheOneWayAndAnOrderEnlistsOnlyForOpenLinesSomeoneCanWork()
        {
            // With every way open, chopping wins; without chopping, foraging wins when it regrows,
            // and mining wins when it does not, unless mining wild is off.
            Assert.Equal(OrderJob.Chop, OrderRules.JobFor(true, true, true, true));
            Assert.Equal(OrderJob.Forage, OrderRules.JobFor(true, false, true, true, forageRegrows: true));
            Assert.Equal(OrderJob.Mine, OrderRules.JobFor(true, false, true, true, forageRegrows: false));
            Assert.Equal(OrderJob.Forage, OrderRules.JobFor(true, false, true, true, false, mineWild: false));
            // Hunting comes before mining once mining wild is off, and with nothing open the job
            // is None.
            Assert.Equal(OrderJob.Hunt, OrderRules.JobFor(true, false, false, true, false, mineWild: false));
            Assert.Equal(OrderJob.Mine, OrderRules.JobFor(true, false, false, false, false, mineWild: false));
            Assert.Equal(OrderJob.None, OrderRules.JobFor(false, false, false, false));

            // Ways lists every way in the same preference, JobFor's pick first.
            var ways = new List<OrderJob> { OrderJob.Hunt };
            // All 64 combinations of the six flags are tried; the list starts with a stray Hunt,
            // so Ways must clear it before filling, and its first entry must always match JobFor.
            for (int bits = 0; bits < 64; bits++)
            {
                bool mine = (bits & 1) != 0, chop = (bits & 2) != 0, forage = (bits & 4) != 0, hunt = (bits & 8) != 0,
                    regrows = (bits & 16) != 0, wild = (bits & 32) != 0;
                OrderRules.Ways(mine, chop, forage, hunt, regrows, wild, ways);
                Assert.Equal(OrderRules.JobFor(mine, chop, forage, hunt, regrows, wild), ways.Count == 0 ? OrderJob.None : ways[0]);
            }
            // With every way open and both extra flags off, the full order is chop, forage, hunt,
            // mine.
            OrderRules.Ways(true, true, true, true, false, false, ways);
            Assert.Equal(new[] { OrderJob.Chop, OrderJob.Forage, OrderJob.Hunt, OrderJob.Mine }, ways);

            // With a workable list given, enlisting needs an open line that is also workable; with
            // none given, any open line is enough, and a null open list never enlists.
            Assert.False(OrderRules.Enlists(new[] { false, true, true }, new[] { true, false }));
            Assert.True(OrderRules.Enlists(new[] { false, true }, new[] { false, true }));
            Assert.True(OrderRules.Enlists(new[] { false, true }, null));
            Assert.False(OrderRules.Enlists(new[] { false, false }, null));
            Assert.False(OrderRules.Enlists(null, null));

            // All open lines blocked in the second array gives true, and a shorter second array or
            // no open line gives false.
            Assert.True(OrderRules.NoneWorkable(new[] { true, false, true }, new[] { true, false, true }));
            Assert.False(OrderRules.NoneWorkable(new[] { true, false, true }, new[] { true, false }));
            Assert.False(OrderRules.NoneWorkable(new[] { false, false }, new[] { true, true }));
            Assert.False(OrderRules.NoneWorkable(new[] { true }, null));

            // Only the pinned results are fixed: three lines against a 2 by 3 table give good
            // false, true, false and blocked true, false, false; without a table good copies the
            // open flags and nothing is blocked.
            var good = OrderRules.Workable(new[] { true, true, false }, new[,] { { false, true, true }, { false, false, true } }, out bool[] blocked);
            Assert.Equal(new[] { false, true, false }, good);
            Assert.Equal(new[] { true, false, false }, blocked);
            good = OrderRules.Workable(new[] { true, true }, new[,] { { true }, { false } }, out blocked);
            Assert.Equal(new[] { true, false }, good);
            Assert.Equal(new[] { false, true }, blocked);
            good = OrderRules.Workable(new[] { true, false }, null, out blocked);
            Assert.Equal(new[] { true, false }, good);
            Assert.Equal(new[] { false, false }, blocked);
        }

        [Fact]
        public void ATripEndsForAnyReasonGoesAgainOnlyIfFruitfulAndSearchesRingsOfGrowingPoints()
        {
            // These pairs mark where a dry spell clears: just past 10 against 10, or once 60 of 60
            // has passed, and 1.1 against 0.5 but not 1.
            Assert.True(OrderRules.DryClears(10.1f, 10f, 0f, 60f));
            Assert.False(OrderRules.DryClears(10f, 10f, 59f, 60f));
            Assert.True(OrderRules.DryClears(1.1f, 0.5f, 0f, 60f));
            Assert.False(OrderRules.DryClears(1f, 0.5f, 0f, 60f));
            Assert.True(OrderRules.DryClears(0f, 10f, 60f, 60f));

            // Any one of the four reasons ends a trip.
            Assert.False(OrderRules.TripDone(false, false, false, false));
            Assert.True(OrderRules.TripDone(true, false, false, false));
            Assert.True(OrderRules.TripDone(false, true, false, false));
            Assert.True(OrderRules.TripDone(false, false, true, false));
            Assert.True(OrderRules.TripDone(false, false, false, true));
            // A trip goes again only when the first flag is set and none of the other three is.
            Assert.True(OrderRules.GoesAgain(true, false, false, false));
            Assert.False(OrderRules.GoesAgain(false, false, false, false));
            Assert.False(OrderRules.GoesAgain(true, true, false, false));
            Assert.False(OrderRules.GoesAgain(true, false, true, false));
            Assert.False(OrderRules.GoesAgain(true, false, false, true));

            // The next stop wraps within the route: 0 to 1, and 2 to 0 on three stops. -5 also
            // lands on 1, and an empty route gives 0.
            Assert.Equal(1, OrderRules.NextStop(0, 3));
            Assert.Equal(0, OrderRules.NextStop(2, 3));
            Assert.Equal(1, OrderRules.NextStop(-5, 3));
            Assert.Equal(0, OrderRules.NextStop(1, 0));
            // A route is done at its last stop, index 2 of 3, and worked out once 3 of 3 are
            // spent; an empty route is neither.
            Assert.True(OrderRules.RouteDone(2, 3));
            Assert.False(OrderRules.RouteDone(1, 3));
            Assert.False(OrderRules.RouteDone(0, 0));
            Assert.True(OrderRules.RouteWorkedOut(3, 3));
            Assert.False(OrderRules.RouteWorkedOut(2, 3));
            Assert.False(OrderRules.RouteWorkedOut(0, 0));

            // 1.375 halves at 1000 m and is divided by 1.5 at 500 m, which fits dividing by 1 +
            // distance / 1000. A negative distance does not raise the score, and counts of zero or
            // below, or none, score 0.
            Assert.Equal(1.375f, OrderRules.SiteScore(new[] { 3, 20 }, 0f), 4);
            Assert.Equal(0.6875f, OrderRules.SiteScore(new[] { 3, 20 }, 1000f), 4);
            Assert.Equal(1.375f / 1.5f, OrderRules.SiteScore(new[] { 3, 20 }, 500f), 4);
            Assert.Equal(1f, OrderRules.SiteScore(new[] { 8 }, -100f), 4);
            Assert.Equal(0f, OrderRules.SiteScore(new[] { 0, -4 }, 0f));
            Assert.Equal(0f, OrderRules.SiteScore(null, 0f));

            // Pinned cases only: 40 at a spacing of 10 gives 14 steps, 45 gives 24, and anything
            // under about 15 gives none.
            Assert.Equal(14, OrderRules.SearchSteps(40f, 10f));
            Assert.Equal(24, OrderRules.SearchSteps(45f, 10f));
            Assert.Equal(0, OrderRules.SearchSteps(14.9f, 10f));
            Assert.Equal(0, OrderRules.SearchSteps(0f, 10f));

            // Fetches one search offset at a spacing of 10 and checks it to three decimals.
            void Spot(int step, float x, float z)
            {
                OrderRules.SearchOffset(step, 10f, out float sx, out float sz);
                Assert.Equal(x, sx, 3);
                Assert.Equal(z, sz, 3);
            }
            // Step 0 is the centre; steps 1 to 6 lie on the first ring at 15 m, 60° apart, so step
            // 2 sits at (15 sin 60°, 7.5) and step 4 opposite step 1; step 7 starts the next ring
            // at 30 m.
            Spot(0, 0f, 0f);
            Spot(1, 0f, 15f);
            Spot(2, 15f * (float)Math.Sin(Math.PI / 3), 7.5f);
            Spot(4, 0f, -15f);
            Spot(7, 0f, 30f);
        }

        [Fact]
        public void ARaiderGoesOnLoadWhenOldAloneOrShiplessAndAShipOnceNobodyIsAliveAboard()
        {
            // A crewman that is young, near a player and still has a ship has no reason to go,
            // until the world-loaded flag gives one.
            var crewman = new RaiderFacts { Age = 100d, NearestPlayer = 50f, ShipExists = true };
            Assert.Null(RaiderRules.Why(crewman, false));
            Assert.False(RaiderRules.Remove(crewman, false));
            Assert.Equal("the world loaded", RaiderRules.Why(crewman, true));
            Assert.True(RaiderRules.Remove(crewman, true));

            // An age of exactly 1200 stays, 1200.1 is too old, and a negative age counts as too
            // old while 0 does not.
            Assert.Null(RaiderRules.Why(crewman with { Age = 1200d }, false));
            Assert.Equal("too old", RaiderRules.Why(crewman with { Age = 1200.1d, NearestPlayer = 999f }, false));
            Assert.Equal("too old", RaiderRules.Why(crewman with { Age = -1d }, false));
            Assert.Null(RaiderRules.Why(crewman with { Age = 0d }, false));
            // Exactly 400 m to the nearest player keeps the raider; 400.1 sends it off.
            Assert.Null(RaiderRules.Why(crewman with { NearestPlayer = 400f }, false));
            Assert.Equal("nobody near", RaiderRules.Why(crewman with { NearestPlayer = 400.1f }, false));
            Assert.Equal("her ship is gone", RaiderRules.Why(crewman with { ShipExists = false }, false));

            // A ship goes once nobody aboard has been alive for 60 seconds; 59.9 seconds, or one
            // living crewman, keeps it.
            var ship = new RaiderFacts { Ship = true, Age = 100d, NearestPlayer = 50f, CrewAlive = 0, EmptyFor = 60d };
            Assert.Equal("nobody alive aboard", RaiderRules.Why(ship, false));
            Assert.Null(RaiderRules.Why(ship with { EmptyFor = 59.9d }, false));
            Assert.Null(RaiderRules.Why(ship with { CrewAlive = 1, EmptyFor = 100d }, false));
        }

        [Fact]
        public void ARaidComesAtItsRateWhenNothingBarsItAndItsRaidersDressToTheBestKitWorn()
        {
            // Every condition passes here, so each case below changes one field to find the reason
            // that bars it.
            var open = new RaidFacts
            {
                AtSea = true, Ocean = true, Speed = 2f, Depth = 10f, Hull = 0.5f, SinceLast = 600d, Running = 2,
            };
            Assert.Null(RaidRules.Barred(open, 600d));
            // With both at-sea off and a full server, the answer is "not at sea", so that check
            // comes before the raid count.
            Assert.Equal("not at sea", RaidRules.Barred(open with { AtSea = false, Running = 3 }, 600d));
            Assert.Equal("not the open Ocean", RaidRules.Barred(open with { Ocean = false }, 600d));
            Assert.Equal("not under way", RaidRules.Barred(open with { Speed = 1.9f }, 600d));
            Assert.Equal("shallow water", RaidRules.Barred(open with { Depth = 9.9f }, 600d));
            Assert.Equal("land near", RaidRules.Barred(open with { NearLand = true }, 600d));
            Assert.Equal("home waters", RaidRules.Barred(open with { Home = true }, 600d));
            Assert.Equal("hull damaged", RaidRules.Barred(open with { Hull = 0.49f }, 600d));
            Assert.Equal("cooling down", RaidRules.Barred(open with { SinceLast = 599d }, 600d));
            Assert.Equal("a raid already near", RaidRules.Barred(open with { RaidNear = true }, 600d));
            // Two running raids pass and three fill the server.
            Assert.Equal("the server's raids are all out", RaidRules.Barred(open with { Running = 3 }, 600d));

            // The pinned values fit 1 - (1 - p)^(t / 60): 0.75 over 30 gives 1 - 0.25^0.5 = 0.5,
            // and 0.5 over 60 stays 0.5. Zero or negative chances give 0 and a chance of 1 gives
            // 1.
            Assert.Equal(0d, RaidRules.ChanceEachLook(0d, 10d));
            Assert.Equal(0d, RaidRules.ChanceEachLook(-1d, 10d));
            Assert.Equal(1d, RaidRules.ChanceEachLook(1d, 10d));
            Assert.Equal(0.5d, RaidRules.ChanceEachLook(0.5d, 60d), 6);
            Assert.Equal(0.5d, RaidRules.ChanceEachLook(0.75d, 30d), 6);
            // A roll strictly below the chance brings a raid, so 0.49 does and 0.5 does not; a
            // barred raid never comes, even with a chance of 1 and a roll of 0.
            Assert.True(RaidRules.Comes(open, 600d, 0.5d, 60d, 0.49d));
            Assert.False(RaidRules.Comes(open, 600d, 0.5d, 60d, 0.5d));
            Assert.False(RaidRules.Comes(open with { Home = true }, 600d, 1d, 60d, 0d));

            // The raider count is held between 2 and 5.
            Assert.Equal(2, RaidRules.Raiders(0));
            Assert.Equal(3, RaidRules.Raiders(3));
            Assert.Equal(5, RaidRules.Raiders(9));

            // Null, and names these rules do not know, give no tier; the recognised armour, helmet
            // and bow names map to their tiers.
            Assert.Null(RaidRules.TierOf(null));
            Assert.Null(RaidRules.TierOf("SwordIron"));
            Assert.Null(RaidRules.TierOf("ArmorFooChest"));
            Assert.Equal(GearTier.Iron, RaidRules.TierOf("ArmorIronChest"));
            Assert.Equal(GearTier.Troll, RaidRules.TierOf("HelmetTrollLeather"));
            Assert.Equal(GearTier.Troll, RaidRules.TierOf("BowFineWood"));
            Assert.Equal(GearTier.Wolf, RaidRules.TierOf("HelmetDrake"));
            // Nothing worn reads as Rags, and of several items the best tier wins.
            Assert.Equal(GearTier.Rags, RaidRules.Best(new string[0]));
            Assert.Equal(GearTier.Bronze, RaidRules.Best(new[] { "SwordFlametal", "ArmorBronzeChest", "HelmetLeather" }));
            // Whatever a raider wears reads back as its own tier.
            foreach (GearTier tier in Enum.GetValues(typeof(GearTier)))
                Assert.Equal(tier, RaidRules.Best(RaidRules.Kit(tier)));
            // The Rags kit has no helmet.
            Assert.DoesNotContain(RaidRules.Kit(GearTier.Rags), k => k.StartsWith("Helmet"));
        }

        [Fact]
        public void AManSitsStandsOrIsRefusedAndStepsOnAndOffOnlyAtAStandstill()
        {
            // A free seat wins whatever else is true; otherwise a man stands while fewer than the
            // limit stand, and at the limit there is no room.
            Assert.Equal(Berth.Seat, SailRules.Choose(true, 99, 0));
            Assert.Equal(Berth.Stand, SailRules.Choose(false, 4, 5));
            Assert.Equal(Berth.NoRoom, SailRules.Choose(false, 5, 5));

            // Only the pinned sizes are fixed: 2 by 5 fits 5, 10 by 10 fits 26, and even a
            // 0.5-wide hull fits one.
            Assert.Equal(5, SailRules.StandingRoom(2f, 5f));
            Assert.Equal(26, SailRules.StandingRoom(10f, 10f));
            Assert.Equal(1, SailRules.StandingRoom(0.5f, 5f));

            // Fetches one place's offset on a hull 2 wide and 5 long, checked to three decimals.
            void Seat(int index, float x, float z)
            {
                SailRules.SeatOffset(index, 2f, 5f, out float sx, out float sz);
                Assert.Equal(x, sx, 3);
                Assert.Equal(z, sz, 3);
            }
            // Places 0 and 1 sit at the same height on either side, and place 2 a metre further
            // back.
            Seat(0, -0.7f, 2.25f);
            Seat(1, 0.5f, 2.25f);
            Seat(2, 0.7f, 1.25f);
            // A hull too narrow for a rail stands everyone near the middle.
            SailRules.SeatOffset(0, 0.5f, 5f, out float nx, out float nz);
            // A 0.5-wide hull puts everyone on the centre.
            Assert.Equal((0f, 0f), (nx, nz));
            // From index 9 up every place stays within 0.3 of the centre.
            for (int index = 9; index < 40; index++)
            {
                SailRules.SeatOffset(index, 2f, 5f, out float ox, out float oz);
                Assert.True(Math.Sqrt(ox * ox + oz * oz) <= 0.3f);
            }

            // A hop needs a speed under 4 and a height gap under 2 either way.
            Assert.True(SailRules.CanHop(3.9f, 1.9f));
            Assert.True(SailRules.CanHop(1f, -1.9f));
            Assert.False(SailRules.CanHop(4f, 0f));
            Assert.False(SailRules.CanHop(1f, 2f));
            // A man is off his place more than 0.3 to the side, more than 0.6 below, or more than
            // 1.5 above.
            Assert.False(SailRules.OffItsPlace(0.3f, 0f));
            Assert.True(SailRules.OffItsPlace(0.31f, 0f));
            Assert.False(SailRules.OffItsPlace(0f, -0.6f));
            Assert.True(SailRules.OffItsPlace(0f, -0.61f));
            Assert.False(SailRules.OffItsPlace(0f, 1.5f));
            Assert.True(SailRules.OffItsPlace(0f, 1.51f));
            // Any time above zero counts as called aboard.
            Assert.False(SailRules.CalledAboard(0d));
            Assert.True(SailRules.CalledAboard(0.1d));

            // A follower leaves a strange boat only beyond 30 m, and only with the first flag set
            // and the second clear.
            Assert.True(SailRules.FollowsOffAStrangeBoat(true, false, 30.1f));
            Assert.False(SailRules.FollowsOffAStrangeBoat(true, false, 30f));
            Assert.False(SailRules.FollowsOffAStrangeBoat(true, true, 100f));
            Assert.False(SailRules.FollowsOffAStrangeBoat(false, false, 100f));
            // A man wants to board only with the first two flags set and the third clear.
            Assert.True(SailRules.WantsToBoard(true, true, false));
            Assert.False(SailRules.WantsToBoard(true, true, true));
            Assert.False(SailRules.WantsToBoard(true, false, false));
            // A man disembarks only with the second flag set and the other two clear.
            Assert.True(SailRules.ShouldDisembark(false, true, false));
            Assert.False(SailRules.ShouldDisembark(true, true, false));
            Assert.False(SailRules.ShouldDisembark(false, true, true));
            Assert.False(SailRules.ShouldDisembark(false, false, false));
            // A stranded man steps off at 2 or closer, and only with the flag set.
            Assert.True(SailRules.StrandedStepsOff(2f, true));
            Assert.False(SailRules.StrandedStepsOff(2.1f, true));
            Assert.False(SailRules.StrandedStepsOff(0f, false));
        }

        [Fact]
        public void TheHirdHuntEveryoneButTheirOwnAndKoloniesFightOnlyUnderAWarBanner()
        {
            // Four sides: the hird are raiding villagers aboard, the crew are Kolony villagers
            // aboard, plus a player and a plain creature.
            var hird = new SeaSide { Villager = true, Raider = true, Aboard = true };
            var crew = new SeaSide { Villager = true, Aboard = true, Kolony = true };
            var player = new SeaSide { Player = true };
            var creature = new SeaSide();

            // The hird hunt crews and players but not their own kind or creatures, and a crew does
            // not hunt the hird.
            Assert.True(SeaWarRules.Hunts(hird, crew));
            Assert.True(SeaWarRules.Hunts(hird, player));
            Assert.False(SeaWarRules.Hunts(hird, hird));
            Assert.False(SeaWarRules.Hunts(crew, hird));
            Assert.False(SeaWarRules.Hunts(hird, creature));
            Assert.True(SeaWarRules.Enemies(crew, hird, false, false));
            Assert.False(SeaWarRules.Enemies(hird, hird, false, false));

            // Two crews fight only when one flies a war banner, never on the same ship or the same
            // Kolony, and only while aboard.
            var banner = crew with { Banner = true };
            Assert.False(SeaWarRules.Enemies(crew, crew, false, false));
            Assert.True(SeaWarRules.Enemies(crew, banner, false, false));
            Assert.False(SeaWarRules.Enemies(crew, banner, sameShip: true, sameKolony: false));
            Assert.False(SeaWarRules.Enemies(crew, banner, sameShip: false, sameKolony: true));
            Assert.False(SeaWarRules.Enemies(crew with { Aboard = false }, banner, false, false));
            // Raiders on both sides are not rivals even under banners.
            Assert.False(SeaWarRules.Rivals(hird with { Banner = true }, banner with { Raider = true }, false, false));
        }

        [Fact]
        public void AVillagerDrawsMeleeWhenCaughtTheBowFarOffNeverFlipFlopsAndCarriesShieldAndTorchOnlyWhenFree()
        {
            // Defaults give both weapon kinds, nothing in hand, ten seconds since the last swap
            // and no other conditions, so each case changes only what it tests.
            WeaponKind Choose(float distance, WeaponKind inHand = WeaponKind.Any, bool backLine = false, bool attacked = false,
                bool aboard = false, float sinceSwap = 10f, bool melee = true, bool ranged = true)
                => WeaponChoiceRules.Choose(distance, melee, ranged, inHand, backLine, attacked, aboard, sinceSwap);

            // With no weapon the answer is Any; with one kind only that kind is used at any
            // distance; aboard a ship the bow is used even at 1 m.
            Assert.Equal(WeaponKind.Any, Choose(1f, melee: false, ranged: false));
            Assert.Equal(WeaponKind.Ranged, Choose(1f, melee: false));
            Assert.Equal(WeaponKind.Melee, Choose(100f, ranged: false));
            Assert.Equal(WeaponKind.Ranged, Choose(1f, aboard: true));

            // A bow in hand switches to melee at 5 m, and a blade in hand is kept at 6 m where an
            // empty hand picks the bow; at 8 m a blade gives way to the bow.
            Assert.Equal(WeaponKind.Melee, Choose(5f, WeaponKind.Ranged));
            Assert.Equal(WeaponKind.Melee, Choose(6f, WeaponKind.Melee));
            Assert.Equal(WeaponKind.Ranged, Choose(6f, WeaponKind.Any));
            Assert.Equal(WeaponKind.Ranged, Choose(8f, WeaponKind.Melee));
            // Within a second of the last swap the blade is kept at 8 m; 1.5 seconds is long
            // enough to swap. An empty hand is free to pick at once.
            Assert.Equal(WeaponKind.Melee, Choose(8f, WeaponKind.Melee, sinceSwap: 1f));
            Assert.Equal(WeaponKind.Ranged, Choose(8f, WeaponKind.Melee, sinceSwap: 1.5f));
            Assert.Equal(WeaponKind.Melee, Choose(3f, WeaponKind.Any, sinceSwap: 0f));

            // A back-line bow holds down to 4 m and gives way at 3; once attacked it gives way
            // already at 5 but still holds at 6.
            Assert.Equal(WeaponKind.Ranged, Choose(4f, WeaponKind.Ranged, backLine: true));
            Assert.Equal(WeaponKind.Melee, Choose(3f, WeaponKind.Ranged, backLine: true));
            Assert.Equal(WeaponKind.Melee, Choose(5f, WeaponKind.Ranged, backLine: true, attacked: true));
            Assert.Equal(WeaponKind.Ranged, Choose(6f, WeaponKind.Ranged, backLine: true, attacked: true));

            // A shield is drawn only when all three flags are true.
            Assert.True(ShieldRules.Draw(true, true, true));
            Assert.False(ShieldRules.Draw(false, true, true));
            Assert.False(ShieldRules.Draw(true, false, true));
            Assert.False(ShieldRules.Draw(true, true, false));

            // A torch is carried only at night, out of a fight, with the left hand free and a
            // torch owned.
            Assert.True(TorchRules.Carry(night: true, fighting: false, leftHandClaimed: false, torchOwned: true));
            Assert.False(TorchRules.Carry(false, false, false, true));
            Assert.False(TorchRules.Carry(true, true, false, true));
            Assert.False(TorchRules.Carry(true, false, true, true));
            Assert.False(TorchRules.Carry(true, false, false, false));
        }

        // ================================================================ Voyages

        [Fact]
        public void ABoatSlowsForHerHeadingHerBendsAndHerBerthAndNeverSweepsPastContactSpeed()
        {
            // Straight ahead the boat wants 6; at 75° either way 3; at 150° only 0.4. The first
            // flag drops it to 1.2, and nearing the berth gives 5 at 30 m and 1.2 at 3 m.
            Assert.Equal(6f, HelmRules.Wanted(0f, false, false, 100f), 3);
            Assert.Equal(3f, HelmRules.Wanted(75f, false, false, 100f), 3);
            Assert.Equal(3f, HelmRules.Wanted(-75f, false, false, 100f), 3);
            Assert.Equal(0.4f, HelmRules.Wanted(150f, false, false, 100f), 3);
            Assert.Equal(1.2f, HelmRules.Wanted(0f, true, false, 100f), 3);
            Assert.Equal(5f, HelmRules.Wanted(0f, false, true, 30f), 3);
            Assert.Equal(1.2f, HelmRules.Wanted(0f, false, true, 3f), 3);
            Assert.Equal(6f, HelmRules.Wanted(0f, false, false, 3f), 3);

            // The reach adds twice the speed, either sign, to the base: 10 + 12 = 22. A speed of
            // 20 stops at 30.
            Assert.Equal(22f, HelmRules.Reach(6f, 10f));
            Assert.Equal(22f, HelmRules.Reach(-6f, 10f));
            Assert.Equal(10f, HelmRules.Reach(0f, 10f));
            Assert.Equal(30f, HelmRules.Reach(20f, 10f));
            // Up to 15° the corner speed is 6 and from 90° it is 1.8; 52.5° lies halfway between,
            // so 3.9 lies halfway between 6 and 1.8.
            Assert.Equal(6f, HelmRules.CornerSpeed(-15f));
            Assert.Equal(3.9f, HelmRules.CornerSpeed(52.5f), 3);
            Assert.Equal(1.8f, HelmRules.CornerSpeed(90f), 3);
            Assert.Equal(1.8f, HelmRules.CornerSpeed(170f), 3);
            // Only these pairs are pinned: a speed of 0 with 12 gives 6, and 2 with -5 gives 2.
            Assert.Equal(6f, HelmRules.Braking(0f, 12f), 3);
            Assert.Equal(2f, HelmRules.Braking(2f, -5f), 3);
            // Speed changes by 1.5 per second either way: 0 toward 6 gives 1.5 after a second, 6
            // toward 0 gives 3 after two; a target within reach is met exactly.
            Assert.Equal(1.5f, HelmRules.Accelerate(0f, 6f, 1f), 3);
            Assert.Equal(3f, HelmRules.Accelerate(6f, 0f, 2f), 3);
            Assert.Equal(5.5f, HelmRules.Accelerate(5f, 5.5f, 1f), 3);
            // The fan speed falls from 1.2 straight ahead to 0.6 at 60° and 0.4 at 120°.
            Assert.Equal(1.2f, HelmRules.FanSpeed(0f), 3);
            Assert.Equal(0.6f, HelmRules.FanSpeed(60f), 3);
            Assert.Equal(0.4f, HelmRules.FanSpeed(120f), 3);

            // A 90° turn yaws at 0.35 under way and 0.21 at a standstill; a small 10° turn takes
            // 0.8 of its angle in radians.
            Assert.Equal(0.35f, HelmRules.Yaw(90f, 3f), 3);
            Assert.Equal(0.21f, HelmRules.Yaw(90f, 0f), 3);
            Assert.Equal(-0.35f, HelmRules.Yaw(-90f, 3f), 3);
            Assert.Equal(10f * (float)Math.PI / 180f * 0.8f, HelmRules.Yaw(10f, 3f), 4);
            // These pairs pin the safe limits: a yaw of 0.35 is cut to 0.24 at 5, while 0.5 leaves
            // -0.35 alone; speed is cut to 1.4 either way when not turning, to 0.2 while turning,
            // and 0.1 stands.
            Assert.Equal(0.24f, HelmRules.SafeYaw(0.35f, 5f), 3);
            Assert.Equal(-0.35f, HelmRules.SafeYaw(-0.35f, 0.5f), 3);
            Assert.Equal(0.2f, HelmRules.SafeSpeed(6f, 0.24f, 5f), 3);
            Assert.Equal(1.4f, HelmRules.SafeSpeed(6f, 0f, 5f), 3);
            Assert.Equal(-1.4f, HelmRules.SafeSpeed(-6f, 0f, 5f), 3);
            Assert.Equal(0.2f, HelmRules.SafeSpeed(1f, 0.5f, 5f), 3);
            Assert.Equal(0.1f, HelmRules.SafeSpeed(0.1f, 0f, 5f), 3);
            // A speed of 6 over a base of 10 sweeps 22; 3 and -3 over 4 give 11 and 8, so the sign
            // matters here.
            Assert.Equal(22f, HelmRules.SweepReach(6f, 10f), 3);
            Assert.Equal(8f, HelmRules.SweepReach(-3f, 4f), 3);
            Assert.Equal(11f, HelmRules.SweepReach(3f, 4f), 3);
        }

        [Fact]
        public void TheHelmAimsAheadAlongHerCourseAndCountsANodeCrossedWhenPastOrNearIt()
        {
            // Pursue looks a set distance ahead along the course: from 50 m with a look-ahead of
            // 20 the aim is (0, 70) and the node is not yet crossed.
            var straight = new List<(float x, float z)> { (0f, 0f), (0f, 100f) };
            Aimed(0f, 70f, false, HelmRules.Pursue(straight, 1, 5f, 50f, 20f));
            // The node counts as crossed when the boat is past it or close enough; at 92 m it is
            // not yet.
            Assert.True(HelmRules.Pursue(straight, 1, 10f, 100f, 20f).cross);
            Assert.False(HelmRules.Pursue(straight, 1, 0f, 92f, 20f).cross);
            var bend = new List<(float x, float z)> { (0f, 0f), (0f, 10f), (20f, 10f) };
            // On a bend the aim wraps onto the next leg, (5, 10), and the node counts as crossed.
            Aimed(5f, 10f, true, HelmRules.Pursue(bend, 1, 0f, 5f, 10f));
            var shortLeg = new List<(float x, float z)> { (0f, 0f), (0f, 10f) };
            // Past the end of a short leg the aim stays on its last point.
            Aimed(0f, 10f, true, HelmRules.Pursue(shortLeg, 1, 0f, 12f, 5f));
            var ahead = new List<(float x, float z)> { (10f, 0f), (20f, 0f) };
            // Behind the first node at the origin, the aim is the look-ahead of 4 along the line
            // toward the course.
            Aimed(4f, 0f, false, HelmRules.Pursue(ahead, 0, 0f, 0f, 4f));

            // Turning from north to east at the corner reads -90; the first and last nodes have no
            // turn.
            Assert.Equal(-90f, HelmRules.TurnAt(bend, 1), 3);
            Assert.Equal(0f, HelmRules.TurnAt(bend, 0));
            Assert.Equal(0f, HelmRules.TurnAt(bend, 2));
            // Headings near due west flip across the compass wrap; the turn must come out small,
            // within 2°, and not close to 360.
            var wrap = new List<(float x, float z)> { (0f, 0f), (-10f, -0.1f), (-20f, 0f) };
            Assert.InRange(HelmRules.TurnAt(wrap, 1), -2f, 2f);

            // Fan angles alternate sides and widen: 0, then -15 and 15, -30 and 30, up to -60 and
            // 60 for indexes 7 and 8, nine in all.
            Assert.Equal(new[] { 0f, -15f, 15f, -30f, 30f, -60f, 60f },
                new[] { 0, 1, 2, 3, 4, 7, 8 }.Select(HelmRules.FanAngle));
            Assert.Equal(9, HelmRules.FanCount);
        }

        [Fact]
        public void ABoatIsStuckOnlyWhilePushingKedgesOnlyIntoOpenWaterAndTheHelmsmanIsChosenAlikeEverywhere()
        {
            // Stuck needs a push of 1, a speed under 0.5 and 3 seconds; 0.6 of push, or 2.9
            // seconds, is not stuck.
            Assert.True(HelmRules.Stuck(1f, 0.4f, 3f));
            Assert.False(HelmRules.Stuck(1f, 0.5f, 3f));
            Assert.False(HelmRules.Stuck(0.6f, 0f, 10f));
            Assert.False(HelmRules.Stuck(1f, 0f, 2.9f));
            // Shallow water blocks, but not while departing.
            Assert.False(HelmRules.Blocks(true, shallow: true, departing: true));
            Assert.True(HelmRules.Blocks(true, true, false));
            Assert.False(HelmRules.Blocks(false, false, false));
            // Moored needs both flags and under 30 m.
            Assert.True(HelmRules.Moored(true, true, 29.9f));
            Assert.False(HelmRules.Moored(true, false, 1f));
            Assert.False(HelmRules.Moored(true, true, 30f));
            // Three tries give up and two do not.
            Assert.True(HelmRules.GiveUp(3));
            Assert.False(HelmRules.GiveUp(2));
            // Up to 15 the roll is kept in full, beyond it halved.
            Assert.Equal(1f, HelmRules.RollKept(15f));
            Assert.Equal(0.5f, HelmRules.RollKept(15.1f));
            // A speed of 12 or more glides.
            Assert.True(HelmRules.Glides(12f));
            Assert.False(HelmRules.Glides(11.9f));

            // These cases pin when a kedge is allowed: departing and stuck, stuck with a blocked
            // stern, beached, or while giving up, in each case only with open water within reach.
            Assert.True(HelmRules.Kedges(departing: true, stuck: true, givingUp: false, openWithinReach: true));
            Assert.False(HelmRules.Kedges(false, true, false, true));
            Assert.True(HelmRules.Kedges(false, true, false, true, beached: false, sternBlocked: true));
            Assert.True(HelmRules.Kedges(false, false, false, true, beached: true));
            Assert.True(HelmRules.Kedges(false, false, true, true));
            Assert.False(HelmRules.Kedges(true, true, true, false, true, true));

            // The first flag outranks the second, and ties are settled by name, so "a" beats "c"
            // and every machine picks the same helmsman from the same list. In the third list the
            // smaller value and the earlier name both point to "a". An empty list gives -1.
            Assert.Equal(1, HelmRules.ChooseHelmsman(new[] { ("b", false, true, 1f), ("a", true, false, 9f), ("c", true, false, 9f) }));
            Assert.Equal(0, HelmRules.ChooseHelmsman(new[] { ("b", true, false, 9f), ("a", false, true, 1f) }));
            Assert.Equal(1, HelmRules.ChooseHelmsman(new[] { ("b", false, true, 5f), ("a", false, true, 2f), ("c", false, false, 0f) }));
            Assert.Equal(1, HelmRules.ChooseHelmsman(new[] { ("b", false, false, 1f), ("a", false, false, 1f) }));
            Assert.Equal(-1, HelmRules.ChooseHelmsman(new (string, bool, bool, float)[0]));
        }

        [Fact]
        public void ABoatComesInFromBehindHerBerthAndIsBerthedCloseSlowAndStraight()
        {
            // Heading 0 with a length of 10 puts the approach point 15 behind, at (0, -15);
            // heading 90 puts it at (-15, 0); a length of 2 from (5, 5) puts z at -1.
            MooringRules.Approach(0f, 0f, 0f, 10f, out float x, out float z);
            Assert.Equal(0f, x, 3);
            Assert.Equal(-15f, z, 3);
            MooringRules.Approach(0f, 0f, 90f, 10f, out x, out z);
            Assert.Equal(-15f, x, 3);
            Assert.Equal(0f, z, 3);
            MooringRules.Approach(5f, 5f, 0f, 2f, out x, out z);
            Assert.Equal(-1f, z, 3);

            // A berth needs within 3 m, a speed under 0.3 either way and an angle within 15°
            // either way.
            Assert.True(MooringRules.Berthed(3f, 0.29f, 15f));
            Assert.True(MooringRules.Berthed(3f, -0.29f, -15f));
            Assert.False(MooringRules.Berthed(3.1f, 0f, 0f));
            Assert.False(MooringRules.Berthed(3f, 0.3f, 0f));
            Assert.False(MooringRules.Berthed(1f, 0f, 15.1f));
            // A line snaps at 60 or less; protection holds at 27 against 12 but not at 27.1.
            Assert.True(MooringRules.Snaps(60f));
            Assert.False(MooringRules.Snaps(60.1f));
            Assert.True(MooringRules.Protects(27f, 12f));
            Assert.False(MooringRules.Protects(27.1f, 12f));

            // The turn is the shortest signed angle: 350 to 10 is +20, 10 to 350 is -20, opposite
            // headings give 180, and whole extra turns such as 720 or 630 are reduced first.
            Assert.Equal(20f, MooringRules.Turn(350f, 10f), 3);
            Assert.Equal(-20f, MooringRules.Turn(10f, 350f), 3);
            Assert.Equal(180f, MooringRules.Turn(-90f, 90f), 3);
            Assert.Equal(0f, MooringRules.Turn(720f, 0f), 3);
            Assert.Equal(-90f, MooringRules.Turn(0f, 630f), 3);
        }

        [Fact]
        public void AShipTakesOnlyNewerCommandsInItsFormatAndIsHandedToARiderOrTheServer()
        {
            // Only a strictly newer sequence applies; equal or older is stale, and any other
            // format is unknown before the sequence is looked at.
            Assert.Equal(ShipApply.Apply, ShipRules.Accept(ShipRules.Format, 5, 4));
            Assert.Equal(ShipApply.Stale, ShipRules.Accept(ShipRules.Format, 4, 4));
            Assert.Equal(ShipApply.Stale, ShipRules.Accept(ShipRules.Format, 3, 4));
            Assert.Equal(ShipApply.UnknownFormat, ShipRules.Accept(ShipRules.Format + 1, 9, 0));
            // A course is new only when the two numbers differ.
            Assert.False(ShipRules.NewCourse(3, 3));
            Assert.True(ShipRules.NewCourse(2, 3));
            // A resend needs an unacknowledged sequence and at least 2 seconds; once acknowledged,
            // nothing is resent.
            Assert.True(ShipRules.Resend(5, 4, 2d));
            Assert.False(ShipRules.Resend(5, 4, 1.9d));
            Assert.False(ShipRules.Resend(5, 5, 10d));
            // The next number is one past the larger of the two, 6 from 3 and 5 either way round.
            Assert.Equal(6, ShipRules.Next(3, 5));
            Assert.Equal(6, ShipRules.Next(5, 3));
            Assert.True(ShipRules.InStep(2, 2));
            Assert.False(ShipRules.InStep(2, 3));

            // These eight flag patterns pin the hand-over: some cases hand the ship to a rider,
            // some to the server, and the rest keep it where it is.
            Assert.Equal(ShipHand.ToRider, ShipRules.Hand(true, false, mineAboard: false, anyAboard: true, holderLive: true, voyage: false));
            Assert.Equal(ShipHand.Keep, ShipRules.Hand(true, true, true, true, true, true));
            Assert.Equal(ShipHand.Keep, ShipRules.Hand(true, true, false, false, false, true));
            Assert.Equal(ShipHand.ToServer, ShipRules.Hand(false, true, false, false, holderLive: false, voyage: true));
            Assert.Equal(ShipHand.ToServer, ShipRules.Hand(false, true, false, true, false, false));
            Assert.Equal(ShipHand.Keep, ShipRules.Hand(false, true, false, true, holderLive: true, voyage: true));
            Assert.Equal(ShipHand.Keep, ShipRules.Hand(false, false, false, true, false, true));
            Assert.Equal(ShipHand.Keep, ShipRules.Hand(false, true, false, false, false, false));
        }

        [Fact]
        public void AShipSailsHerPointsCarryingTimeOverAndHerDeckTurnsWithHer()
        {
            // At 4 for 5 seconds the ship covers 20 m, the full 10 up and 10 across, and ends on
            // index 2 facing east, 90°.
            var points = new List<(float x, float z)> { (0f, 10f), (10f, 10f) };
            float x = 0f, z = 0f, heading = 0f;
            Assert.Equal(2, TimetableRules.Advance(points, 0, ref x, ref z, 5f, _ => 4f, ref heading));
            Near(new[] { 10f, 10f, 90f }, new[] { x, z, heading });

            x = 0f; z = 0f; heading = 0f;
            // One second covers 4 m of the first leg; the index stays 0 and the heading stays
            // north.
            Assert.Equal(0, TimetableRules.Advance(points, 0, ref x, ref z, 1f, _ => 4f, ref heading));
            Assert.Equal((0f, 4f, 0f), (x, z, heading));

            // Time left over past the last point is simply not spent.
            x = 0f; z = 0f;
            // At 5 for 5 seconds the 25 m exceeds the 20 m route, and the ship stops on the last
            // point.
            Assert.Equal(2, TimetableRules.Advance(points, 0, ref x, ref z, 5f, _ => 5f, ref heading));
            Near(new[] { 10f, 10f }, new[] { x, z });

            // A long stall spends five seconds at most; a standstill speed still creeps.
            var far = new List<(float x, float z)> { (0f, 100f) };
            x = 0f; z = 0f;
            // With no speed given, 100 seconds moves 5 m, and a speed of zero for 5 seconds still
            // moves 0.5; negative time moves nothing.
            TimetableRules.Advance(far, 0, ref x, ref z, 100f, null, ref heading);
            Assert.Equal(5f, z, 3);
            x = 0f; z = 0f;
            TimetableRules.Advance(far, 0, ref x, ref z, 5f, _ => 0f, ref heading);
            Assert.Equal(0.5f, z, 3);
            x = 0f; z = 0f;
            TimetableRules.Advance(far, 0, ref x, ref z, -1f, null, ref heading);
            Assert.Equal(0f, z);

            // Points she stands on are passed without turning her bow.
            var close = new List<(float x, float z)> { (0.3f, 0f), (0f, -10f) };
            x = 0f; z = 0f; heading = 45f;
            // A point within 0.3 of the ship is passed at once and leaves the heading of 45
            // untouched.
            Assert.Equal(1, TimetableRules.Advance(close, 0, ref x, ref z, 0f, null, ref heading));
            Assert.Equal(45f, heading);
            // An empty or null route returns the index it was given.
            Assert.Equal(3, TimetableRules.Advance(new List<(float x, float z)>(), 3, ref x, ref z, 5f, null, ref heading));
            Assert.Equal(2, TimetableRules.Advance(null, 2, ref x, ref z, 5f, null, ref heading));

            // Headings are compass degrees: +z is 0, +x is 90, and they run clockwise.
            Assert.Equal(0f, TimetableRules.Heading(0f, 1f), 3);
            Assert.Equal(90f, TimetableRules.Heading(1f, 0f), 3);
            Assert.Equal(180f, TimetableRules.Heading(0f, -1f), 3);
            Assert.Equal(270f, TimetableRules.Heading(-1f, 0f), 3);

            // On a ship turned to 90 at the origin, a deck point 1 forward lies at world (1, 0).
            var onDeck = TimetableRules.OnDeck(0f, 0f, 90f, 0f, 1f);
            Assert.Equal(1f, onDeck.x, 4);
            Assert.Equal(0f, onDeck.z, 4);
            var world = TimetableRules.OnDeck(5f, -3f, 37f, 2f, 4f);
            // DeckOf undoes OnDeck: the world point made from deck (2, 4) on a ship at (5, -3)
            // turned 37 reads back as (2, 4).
            var back = TimetableRules.DeckOf(5f, -3f, 37f, world.x, world.z);
            Assert.Equal(2f, back.x, 4);
            Assert.Equal(4f, back.z, 4);
        }

        [Fact]
        public void ABoatCastsOffWithHerHelmsmanAndAPartyVoyageWaitsWhenTheLeaderStepsOffThenEndsAshore()
        {
            // With a helmsman the boat casts off as soon as everyone is aboard, else after 120
            // seconds; with no helmsman it never casts off.
            Assert.True(VoyageRules.CastsOff(true, 3, 3, 0d));
            Assert.False(VoyageRules.CastsOff(true, 2, 3, 119d));
            Assert.True(VoyageRules.CastsOff(true, 2, 3, 120d));
            Assert.False(VoyageRules.CastsOff(false, 3, 3, 500d));
            // Having no helmsman is declared after 240 seconds without one.
            Assert.True(VoyageRules.NoHelmsman(false, 240d));
            Assert.False(VoyageRules.NoHelmsman(false, 239d));
            Assert.False(VoyageRules.NoHelmsman(true, 1000d));

            // The home leg ends ashore; the outward leg ends moored.
            Assert.Equal(VoyagePhase.Ashore, VoyageRules.Arrived(VoyageLeg.Home));
            Assert.Equal(VoyagePhase.Moored, VoyageRules.Arrived(VoyageLeg.Out));
            var phases = new[] { VoyagePhase.Idle, VoyagePhase.Charting, VoyagePhase.Boarding, VoyagePhase.Sailing, VoyagePhase.Moored, VoyagePhase.Ashore };
            // Boarding, Sailing and Moored count as aboard; only Idle and Moored take orders.
            Assert.Equal(new[] { false, false, true, true, true, false }, phases.Select(VoyageRules.Aboard));
            Assert.Equal(new[] { true, false, false, false, true, false }, phases.Select(VoyageRules.TakesOrders));
            // With 30 as the second value, 29.1 swims and 29.3 does not.
            Assert.False(VoyageRules.Swimming(29.3f, 30f));
            Assert.True(VoyageRules.Swimming(29.1f, 30f));

            // A party voyage waits from 2 seconds after the leader steps off, unless the flag is
            // set.
            Assert.True(VoyageRules.PartyVoyageWaits(false, 2d));
            Assert.False(VoyageRules.PartyVoyageWaits(false, 1.9d));
            Assert.False(VoyageRules.PartyVoyageWaits(true, 100d));
            // A party voyage ends ashore after 5 seconds with the second flag set and the first
            // clear.
            Assert.True(VoyageRules.PartyVoyageEnds(false, true, 5d));
            Assert.False(VoyageRules.PartyVoyageEnds(false, true, 4.9d));
            Assert.False(VoyageRules.PartyVoyageEnds(true, true, 100d));
            Assert.False(VoyageRules.PartyVoyageEnds(false, false, 100d));
        }

        [Fact]
        public void AHaltedBoatGoesOnAtTheSecondPressAndOnlyForItsOwnPlayer()
        {
            // Only a party boat halts, in Charting, Boarding or Sailing, and only with the flag
            // set; moored or Kolony boats do not.
            Assert.True(VoyageRules.Halts(VoyageKind.Party, VoyagePhase.Charting, true));
            Assert.True(VoyageRules.Halts(VoyageKind.Party, VoyagePhase.Boarding, true));
            Assert.True(VoyageRules.Halts(VoyageKind.Party, VoyagePhase.Sailing, true));
            Assert.False(VoyageRules.Halts(VoyageKind.Party, VoyagePhase.Moored, true));
            Assert.False(VoyageRules.Halts(VoyageKind.Kolony, VoyagePhase.Sailing, true));
            Assert.False(VoyageRules.Halts(VoyageKind.Party, VoyagePhase.Sailing, false));

            // The halt key halts a sailing party boat, resumes a moored one only with both flags
            // set, and does nothing for Kolony or idle boats.
            Assert.Equal(HaltKey.Halt, VoyageRules.OnHaltKey(VoyageKind.Party, VoyagePhase.Sailing, false, true));
            Assert.Equal(HaltKey.Resume, VoyageRules.OnHaltKey(VoyageKind.Party, VoyagePhase.Moored, true, true));
            Assert.Equal(HaltKey.Nothing, VoyageRules.OnHaltKey(VoyageKind.Party, VoyagePhase.Moored, false, true));
            Assert.Equal(HaltKey.Nothing, VoyageRules.OnHaltKey(VoyageKind.Party, VoyagePhase.Moored, true, false));
            Assert.Equal(HaltKey.Nothing, VoyageRules.OnHaltKey(VoyageKind.Kolony, VoyagePhase.Moored, true, true));
            Assert.Equal(HaltKey.Nothing, VoyageRules.OnHaltKey(VoyageKind.Party, VoyagePhase.Idle, true, true));

            // An idle Kolony boat takes a new course; a sailing party boat does so only with the
            // flag set, and a sailing Kolony boat never does.
            Assert.True(VoyageRules.TakesNewCourse(VoyageKind.Kolony, VoyagePhase.Idle, false));
            Assert.True(VoyageRules.TakesNewCourse(VoyageKind.Party, VoyagePhase.Sailing, true));
            Assert.False(VoyageRules.TakesNewCourse(VoyageKind.Party, VoyagePhase.Sailing, false));
            Assert.False(VoyageRules.TakesNewCourse(VoyageKind.Kolony, VoyagePhase.Sailing, true));

            // HelmCall: an idle boat is offered to anyone aboard; a paused party boat is steered on by its own player.
            Assert.Equal(TillerOffer.None, VoyageRules.Tiller(false, VoyagePhase.Idle, true, true, true));
            // An idle boat lets its rider steer whatever the other flags say; a moored boat offers
            // steering on only with all three flags.
            Assert.Equal(TillerOffer.LetSteer, VoyageRules.Tiller(true, VoyagePhase.Idle, false, false, false));
            Assert.Equal(TillerOffer.None, VoyageRules.Tiller(true, VoyagePhase.Sailing, true, true, false));
            Assert.Equal(TillerOffer.SteerOn, VoyageRules.Tiller(true, VoyagePhase.Moored, true, true, true));
            Assert.Equal(TillerOffer.None, VoyageRules.Tiller(true, VoyagePhase.Moored, true, false, true));
            Assert.Equal(TillerOffer.None, VoyageRules.Tiller(true, VoyagePhase.Moored, false, true, true));
            // An idle boat takes the wheel only with the flag set, a moored one always, and a
            // sailing one never.
            Assert.False(VoyageRules.TakesWheel(VoyagePhase.Idle, false));
            Assert.True(VoyageRules.TakesWheel(VoyagePhase.Moored, false));
            Assert.False(VoyageRules.TakesWheel(VoyagePhase.Sailing, true));
        }

        [Fact]
        public void AStalledBoatRechartsArrivesOnHerLastLegOrGivesUpAfterThreeFruitlessCharts()
        {
            // A stall charts again from 120 seconds on; on the last leg it arrives instead; after
            // three charts it gives up at any time.
            Assert.Equal(StallAction.None, VoyageRules.Stalled(119d, 0, false));
            Assert.Equal(StallAction.Rechart, VoyageRules.Stalled(120d, 0, false));
            Assert.Equal(StallAction.Arrive, VoyageRules.Stalled(120d, 2, true));
            Assert.Equal(StallAction.GiveUp, VoyageRules.Stalled(0d, 3, false));
            Assert.Equal(StallAction.GiveUp, VoyageRules.Stalled(500d, 3, true));

            // Only equal values arrive after giving up, and -1 never matches.
            Assert.False(VoyageRules.GaveUpArrives(5, -1));
            Assert.True(VoyageRules.GaveUpArrives(5, 5));
            Assert.True(VoyageRules.GaveUpArrives(0, 0));
            Assert.False(VoyageRules.GaveUpArrives(4, 5));
        }

        [Fact]
        public void ABoatsStateAndTimeToGoReadInWords()
        {
            // Under 20 reads "close by", under 60 "under a minute", and from 60 the minutes are
            // rounded up, so 61 reads ~2 min.
            Assert.Equal("close by", VoyageRules.Away(19f));
            Assert.Equal("under a minute away", VoyageRules.Away(20f));
            Assert.Equal("under a minute away", VoyageRules.Away(59f));
            Assert.Equal("~1 min away", VoyageRules.Away(60f));
            Assert.Equal("~2 min away", VoyageRules.Away(61f));
            Assert.Equal("~2 min away", VoyageRules.Away(120f));

            // A given reason replaces the phase text, as for "no helmsman" and "you called a
            // halt".
            Assert.Equal("at its mooring", VoyageRules.Words(VoyagePhase.Idle, VoyageLeg.Out, null, 0f, false));
            Assert.Equal("no helmsman", VoyageRules.Words(VoyagePhase.Idle, VoyageLeg.Out, "no helmsman", 0f, false));
            Assert.Equal("charting the way home", VoyageRules.Words(VoyagePhase.Charting, VoyageLeg.Home, null, 0f, false));
            Assert.Equal("charting the way", VoyageRules.Words(VoyagePhase.Charting, VoyageLeg.Out, null, 0f, false));
            Assert.Equal("the crew are going aboard", VoyageRules.Words(VoyagePhase.Boarding, VoyageLeg.Out, null, 0f, false));
            // 1250 m reads 1.3 km; under 1000 it reads in whole metres, and the slowing warning
            // goes before the distance.
            Assert.Equal("sailing out - 1.3 km to go", VoyageRules.Words(VoyagePhase.Sailing, VoyageLeg.Out, null, 1250f, false));
            Assert.Equal("sailing home - slowing, something ahead - 999 m to go", VoyageRules.Words(VoyagePhase.Sailing, VoyageLeg.Home, null, 999f, true));
            Assert.Equal("moored - waiting for orders", VoyageRules.Words(VoyagePhase.Moored, VoyageLeg.Out, null, 0f, false));
            Assert.Equal("stopped - you called a halt", VoyageRules.Words(VoyagePhase.Moored, VoyageLeg.Out, "you called a halt", 0f, false));
            Assert.Equal("home - the crew are stepping ashore", VoyageRules.Words(VoyagePhase.Ashore, VoyageLeg.Home, null, 0f, false));
        }

        // ================================================================ KeepAlive

        [Fact]
        public void TheKeepHoldsEveryZoneItsCircleTouchesIdlesInAnEmptyWorldAndTrustsBuiltFlagsOnlyWhereSure()
        {
            // The reach adds 64 to the radius: 100 gives 164. A circle of 0 holds a 3 by 3 block,
            // 9 zones, and a radius of 100 holds 37.
            Assert.Equal(164f, KeepAliveZoneRules.Reach(100f));
            Assert.Equal(9, KeepAliveZoneRules.ZonesHeld(0f));
            Assert.Equal(37, KeepAliveZoneRules.ZonesHeld(100f));
            // 96 away with 64 holds, inclusive; 96.1 does not.
            Assert.True(KeepAliveZoneRules.Holds(96f, 0f, 64f));
            Assert.False(KeepAliveZoneRules.Holds(96.1f, 0f, 64f));

            // Any one of the three flags sends a villager.
            Assert.False(KeepAliveZoneRules.SendsVillager(false, false, false));
            Assert.True(KeepAliveZoneRules.SendsVillager(true, false, false));
            Assert.True(KeepAliveZoneRules.SendsVillager(false, true, false));
            Assert.True(KeepAliveZoneRules.SendsVillager(false, false, true));

            // Idling needs the first two flags, a count of zero or below, the time reaching the
            // limit, and no order to run while empty.
            Assert.True(KeepAliveZoneRules.IdleEmptyWorld(true, true, 0, 30f, 30f));
            Assert.True(KeepAliveZoneRules.IdleEmptyWorld(true, true, -1, 0f, 0f));
            Assert.False(KeepAliveZoneRules.IdleEmptyWorld(false, true, 0, 30f, 30f));
            Assert.False(KeepAliveZoneRules.IdleEmptyWorld(true, false, 0, 30f, 30f));
            Assert.False(KeepAliveZoneRules.IdleEmptyWorld(true, true, 0, 30f, 30f, runsWhenEmpty: true));
            Assert.False(KeepAliveZoneRules.IdleEmptyWorld(true, true, 1, 30f, 30f));
            Assert.False(KeepAliveZoneRules.IdleEmptyWorld(true, true, 0, 29.9f, 30f));

            // Villagers stay loaded only with the first two flags set and the third clear.
            Assert.True(KeepAliveZoneRules.VillagersStayLoaded(true, true, false));
            Assert.False(KeepAliveZoneRules.VillagersStayLoaded(false, true, false));
            Assert.False(KeepAliveZoneRules.VillagersStayLoaded(true, false, false));
            Assert.False(KeepAliveZoneRules.VillagersStayLoaded(true, true, true));

            // built, groundLoaded, groundHeld, ownedHere, withParty
            Assert.True(KeepAliveZoneRules.VillagerBuiltHere(false, true, false, true, false));
            // Ground loaded with a party alone is not enough.
            Assert.False(KeepAliveZoneRules.VillagerBuiltHere(false, false, true, false, true));
            Assert.True(KeepAliveZoneRules.VillagerBuiltHere(true, false, true, true, false));
            Assert.True(KeepAliveZoneRules.VillagerBuiltHere(true, false, false, false, false));
            Assert.True(KeepAliveZoneRules.VillagerBuiltHere(true, false, false, true, true));
            Assert.False(KeepAliveZoneRules.VillagerBuiltHere(true, false, false, true, false));
        }

        // ================================================================ Gui rules

        [Fact]
        public void TheFeedPutsTheWorstNeedFirstThenTheBiggerPileThenTheLabel()
        {
            // Ten entries go in, and Down with a count of 0 does not come out, so nine are
            // expected.
            var feed = AttentionFeed.Order(new[]
            {
                new AttentionItem(Attention.NoWork, 5, "b"), new AttentionItem(Attention.Stuck, 2, "a"),
                new AttentionItem(Attention.Starving, 1, "z"), new AttentionItem(Attention.OverflowFull, 1, "y"),
                new AttentionItem(Attention.Down, 0, "x"), new AttentionItem(Attention.Held, 9, "h"),
                new AttentionItem(Attention.NoBed, 3, "n"), new AttentionItem(Attention.StructureProblem, 4, "s"),
                new AttentionItem(Attention.WaitingOn, 1, "w"), new AttentionItem(Attention.Stuck, 5, "a2"),
            });
            // OverflowFull and Starving lead; Stuck and NoWork share a rank, so Stuck 5 and NoWork
            // 5 both come before Stuck 2, with the label settling the tie; NoBed, StructureProblem
            // and Held follow.
            Assert.Equal(new[] { "y", "z", "w", "a2", "b", "a", "n", "s", "h" }, feed.Select(i => i.Label));

            // Starving and Down read as danger, WaitingOn as accent, Stuck and NobodyRuns as
            // warning.
            Assert.Equal(Tone.Danger, AttentionFeed.ToneOf(Attention.Starving));
            Assert.Equal(Tone.Danger, AttentionFeed.ToneOf(Attention.Down));
            Assert.Equal(Tone.Accent, AttentionFeed.ToneOf(Attention.WaitingOn));
            Assert.Equal(Tone.Warn, AttentionFeed.ToneOf(Attention.Stuck));
            Assert.Equal(Tone.Warn, AttentionFeed.ToneOf(Attention.NobodyRuns));
        }

        [Fact]
        public void ARetiredWordIsFoundOnlyWholeAndNoHelpTextUsesOneOrRunsOverBudget()
        {
            // Retired words match case-insensitively and come back in lower case, but only as
            // whole words: "kindling" does not match "kind", and "Kolony" is not "colony".
            Assert.Equal("colony", Glossary.RetiredIn("Colony name"));
            Assert.Equal("colony", Glossary.RetiredIn("RENAME COLONY"));
            Assert.Null(Glossary.RetiredIn("kindling"));
            Assert.Equal("kind", Glossary.RetiredIn("kindling of this kind"));
            Assert.Null(Glossary.RetiredIn("Kolony"));
            Assert.Null(Glossary.RetiredIn(null));

            // Every help text must fit the budget and must use no retired word.
            foreach (string text in HelpTexts.All)
            {
                Assert.True(text.Length <= HelpTexts.Budget, "over budget: " + text);
                Assert.Null(Glossary.RetiredIn(text));
            }
        }

        [Fact]
        public void AVillagerIsOnItsOwnHomeWithYouOrWithSomeoneAndAPartyShowsItsMostPressingMember()
        {
            // The flag marks a villager on its own; a first id of 0 is home; matching ids are with
            // you; any other id is with someone.
            Assert.Equal(PartyWhere.OnItsOwn, PartyStates.Of(5L, 5L, true));
            Assert.Equal(PartyWhere.Home, PartyStates.Of(0L, 5L, false));
            Assert.Equal(PartyWhere.WithYou, PartyStates.Of(5L, 5L, false));
            Assert.Equal(PartyWhere.WithSomeone, PartyStates.Of(6L, 5L, false));
            Assert.Equal(PartyWhere.WithSomeone, PartyStates.Of(7L, 0L, false));

            // No states read as home; OnItsOwn outranks WithSomeone and Home, and WithYou outranks
            // OnItsOwn.
            Assert.Equal(PartyWhere.Home, PartyStates.Of(null));
            Assert.Equal(PartyWhere.Home, PartyStates.Of(new PartyWhere[0]));
            Assert.Equal(PartyWhere.OnItsOwn, PartyStates.Of(new[] { PartyWhere.Home, PartyWhere.WithSomeone, PartyWhere.OnItsOwn }));
            Assert.Equal(PartyWhere.WithSomeone, PartyStates.Of(new[] { PartyWhere.Home, PartyWhere.WithSomeone, PartyWhere.Home }));
            Assert.Equal(PartyWhere.OnItsOwn, PartyStates.Of(new[] { PartyWhere.OnItsOwn, PartyWhere.WithSomeone }));
            Assert.Equal(PartyWhere.WithYou, PartyStates.Of(new[] { PartyWhere.OnItsOwn, PartyWhere.WithYou }));

            // Only Home counts as not out.
            Assert.False(PartyStates.Out(PartyWhere.Home));
            Assert.True(PartyStates.Out(PartyWhere.WithSomeone));
            Assert.Equal(Tone.Muted, PartyStates.ToneOf(PartyWhere.Home));
            Assert.Equal(Tone.Good, PartyStates.ToneOf(PartyWhere.WithYou));
            Assert.Equal(Tone.Accent, PartyStates.ToneOf(PartyWhere.OnItsOwn));
        }

        [Fact]
        public void APickSetHoldsOneKindUpToSixtyFourAndAlwaysLetsGo()
        {
            // Removing always works, even at 64; no kind refuses, a different kind refuses while
            // the set holds anything, and adding stops at 64.
            Assert.Equal(PickAnswer.Removed, PickSetRules.Toggle(1, 2, true, 64));
            Assert.Equal(PickAnswer.NoKind, PickSetRules.Toggle(1, -1, false, 0));
            Assert.Equal(PickAnswer.OtherKind, PickSetRules.Toggle(1, 2, false, 3));
            Assert.Equal(PickAnswer.Added, PickSetRules.Toggle(1, 2, false, 0));
            Assert.Equal(PickAnswer.Added, PickSetRules.Toggle(0, 0, false, 5));
            Assert.Equal(PickAnswer.Added, PickSetRules.Toggle(2, 2, false, 63));
            Assert.Equal(PickAnswer.Full, PickSetRules.Toggle(2, 2, false, 64));
        }

        [Fact]
        public void WhatCannotBeUndoneIsGuardedByMoreThanUndoAndDisbandingAsksOnlyWhileMembersAreOut()
        {
            // Dismissing asks with a dialog; disbanding needs two presses, or a dialog while
            // members are out.
            Assert.Equal(Guard.Dialog, SafetyRules.For(Risky.DismissVillager));
            Assert.Equal(Guard.TwoPress, SafetyRules.For(Risky.Disband, membersOut: false));
            Assert.Equal(Guard.Dialog, SafetyRules.For(Risky.Disband, membersOut: true));
            Assert.Equal(Guard.TwoPress, SafetyRules.For(Risky.DeleteJob));
            Assert.Equal(Guard.UndoOnly, SafetyRules.For(Risky.RemoveOrder));
            Assert.True(SafetyRules.Undoable(Risky.RemoveOrder));
            Assert.False(SafetyRules.Undoable(Risky.EndRoute));

            // Every action that cannot be undone must be guarded by more than undo, whether
            // members are out or not.
            foreach (Risky action in Enum.GetValues(typeof(Risky)))
                if (!SafetyRules.Undoable(action))
                {
                    Assert.NotEqual(Guard.UndoOnly, SafetyRules.For(action, false));
                    Assert.NotEqual(Guard.UndoOnly, SafetyRules.For(action, true));
                }
        }

        [Fact]
        public void SectionsHideWithTheirFeatureAndNumberKeysAndStepsSkipTheHiddenOnes()
        {
            // With both features off eight sections show; the second flag shows Dev, and Parties
            // stays hidden without the first.
            Assert.Equal(8, SectionRules.Visible(false, false).Count);
            Assert.DoesNotContain(Section.Parties, SectionRules.Visible(false, true));
            Assert.Contains(Section.Dev, SectionRules.Visible(false, true));

            // Key 6 opens Parties only when shown, and 0 opens Dev only when shown; keys outside 0
            // to 10 give nothing.
            Assert.Null(SectionRules.ForKey(6, false, false));
            Assert.Equal(Section.Parties, SectionRules.ForKey(6, true, false));
            Assert.Equal(Section.Dev, SectionRules.ForKey(0, false, true));
            Assert.Null(SectionRules.ForKey(0, false, false));
            Assert.Null(SectionRules.ForKey(-1, true, true));
            Assert.Null(SectionRules.ForKey(11, true, true));
            Assert.Equal(Section.Home, SectionRules.ForKey(1, false, false));

            // Steps wrap at both ends and skip hidden sections, so Items steps to History and
            // Parties to Home. With eight visible, -9 lands where -1 does.
            Assert.Equal(Section.Settings, SectionRules.Step(Section.Home, -1, false, false));
            Assert.Equal(Section.Home, SectionRules.Step(Section.Settings, 1, false, false));
            Assert.Equal(Section.History, SectionRules.Step(Section.Items, 1, false, false));
            Assert.Equal(Section.Home, SectionRules.Step(Section.Parties, 1, false, false));
            Assert.Equal(Section.Settings, SectionRules.Step(Section.Home, -9, false, false));

            // Dev is key 0 and Home key 1; the enum value 0 has no key.
            Assert.Equal("0", SectionRules.KeyLabel(Section.Dev));
            Assert.Equal("3", SectionRules.KeyLabel(Section.Jobs));
            Assert.Equal("1", SectionRules.KeyLabel(Section.Home));
            Assert.Equal(string.Empty, SectionRules.KeyLabel((Section)0));
        }

        [Fact]
        public void SettingsShowOnlyWhatThePlayerMayEditWithSpacedNamesAndARoundStep()
        {
            // A hidden setting is editable only if one of the other two flags allows it.
            Assert.True(SettingsRules.Editable(false, false, false));
            Assert.False(SettingsRules.Editable(true, false, false));
            Assert.True(SettingsRules.Editable(true, true, false));
            Assert.True(SettingsRules.Editable(true, false, true));

            // The release section is never shown and the development section only with the flag.
            // The label drops a leading "N - ".
            Assert.False(SettingsRules.Shown(SettingsRules.ReleaseSection, true));
            Assert.False(SettingsRules.Shown(SettingsRules.DevelopmentSection, false));
            Assert.True(SettingsRules.Shown(SettingsRules.DevelopmentSection, true));
            Assert.True(SettingsRules.Shown("5 - Combat", false));
            Assert.Equal("Combat", SettingsRules.SectionLabel("5 - Combat"));
            Assert.Equal("Combat", SettingsRules.SectionLabel("Combat"));
            Assert.Equal(string.Empty, SettingsRules.SectionLabel(null));

            // Words and Spaced split at capitals, keep runs of capitals such as NPC and HP,
            // capitalise the first letter only in Words, and turn underscores into spaces.
            Assert.Equal("Keep full level", SettingsRules.Words("KeepFullLevel"));
            Assert.Equal("NPC hostile", SettingsRules.Words("NPCHostile"));
            Assert.Equal("NPC", SettingsRules.Words("NPC"));
            Assert.Equal("Keep", SettingsRules.Words("keep"));
            Assert.Equal(string.Empty, SettingsRules.Words(""));
            Assert.Equal("Iron nails", GuiWords.Spaced("IronNails"));
            Assert.Equal("iron nails", GuiWords.Spaced("iron_nails"));
            Assert.Equal("HP", GuiWords.Spaced("HP"));
            Assert.Equal(string.Empty, GuiWords.Spaced(null));

            // A step fits about a fiftieth of the range, rounded to a round number: 100 gives 2, 1
            // gives 0.02, 30 gives 0.5 and 600 gives 10. An empty or reversed range gives 1.
            Assert.Equal(2f, SettingsRules.Step(0f, 100f), 4);
            Assert.Equal(0.02f, SettingsRules.Step(0f, 1f), 4);
            Assert.Equal(0.5f, SettingsRules.Step(0f, 30f), 4);
            Assert.Equal(10f, SettingsRules.Step(0f, 600f), 4);
            Assert.Equal(1f, SettingsRules.Step(5f, 5f));
            Assert.Equal(1f, SettingsRules.Step(10f, 0f));
        }

        [Fact]
        public void AVillagerShowsWorkOrPartyWorkNeverBothAndARowForEachFeatureThatApplies()
        {
            // In all four combinations exactly one of the work rows shows.
            foreach (bool enabled in new[] { false, true })
                foreach (bool inAParty in new[] { false, true })
                    Assert.NotEqual(VillagerRows.Work(enabled, inAParty), VillagerRows.PartyWork(enabled, inAParty));
            Assert.True(VillagerRows.PartyWork(true, true));
            Assert.False(VillagerRows.PartyWork(false, true));

            // inAParty, partyEnabled, combatEnabled, loaded, hasBed, anyFreeBed, bedMeasurable
            Assert.Equal(10, VillagerRows.Count(new VillagerFacts(false, false, true, true, true, false, true)));
            Assert.Equal(7, VillagerRows.Count(new VillagerFacts(false, false, false, false, false, false)));
            Assert.Equal(9, VillagerRows.Count(new VillagerFacts(true, true, false, true, false, true, true)));
            Assert.Equal(7, VillagerRows.Count(new VillagerFacts(true, false, false, true, false, false, true)));

            // Switching Kolony shows only with two or more; the status row shows when the flag is
            // clear.
            Assert.False(HomeRows.SwitchKolony(1));
            Assert.True(HomeRows.SwitchKolony(2));
            Assert.False(StructureRows.Status(true));
            Assert.True(StructureRows.Status(false));
            Assert.True(StructureRows.WorkAreaAspect(false, true));
            Assert.False(StructureRows.WorkAreaAspect(false, false));
        }
    }
}
