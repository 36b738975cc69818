/*
 * Drives the villager code directly in a loaded world, one fact at a time. Each fact builds only
 * what it needs: collider slabs and blocks, a hearth placed as a player would place it, a hired or
 * spawned villager, or a bare ZDO record. It then calls the code under test or lets frames pass
 * through PlayerLoop, and asserts on return values, stored state, inventories and captured log
 * text. The private helpers are shared by the facts: There moves the player and clears up, Found
 * and Hire go through the hearth and the Kolony panel, and TakeDown and Gone remove what was made.
 * Facts that change a ModConfig value read it first and set it back in a finally block, so a
 * failed assert does not leave the setting changed for later facts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Tend;
using Jalnolor.KeepAlive;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Resources;
using Jalnolor.Resources.Mining;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation;
using Jalnolor.Villagers.Navigation.Grid;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    // The villager, its jobs and what the world offers them, as the start joins them: a villager's
    // record, its think and its walk, the job dispatcher and the helpers the jobs rest on, the
    // ground indexes, mining, stations, the sea chart's search and the keep-alive of villager
    // ground. Each test works at its own x (9000 + k * 200, z 9000) and takes down what it made.
    public class VillagerJobTests
    {
        // ---- The places tests work in ----

        // The local player goes to x, z (so the ground there is loaded) and does what is asked; what
        // stands within 80 m afterwards is taken away and the player put back.
        private static void There(float x, float z, Action act)
        {
            // The position is read before the move so that Game.Clear can put the player back
            // where the fact found them.
            var was = Game.Player.transform.position;
            GameHost.Goto(Game.Player, x, z);
            // The clear-up sits in finally, so it still runs when act throws a failed assertion.
            try { act(); }
            finally
            {
                // Only what stands within 80 m of x, z is removed. The keep-alive fact makes a
                // record 400 m off its spot, so it takes that record down itself with Gone.
                Game.Clear(x, z, 80f, was);
            }
        }

        // The stand-in's ground is no collider: a flat slab of terrain, its top at 0, for what
        // looks for a floor under it.
        private static GameObject Slab(float x, float z, float side = 120f)
        {
            // The layer is looked up by name, and the slab is given the terrain layer so that it
            // counts as ground rather than as a built piece.
            var slab = new GameObject("VillagerJobTests_Ground") { layer = LayerMask.NameToLayer("terrain") };
            // The centre sits half a metre down and the box is one metre tall, so its top face
            // lies at y = 0, where the facts put their bodies, hearths and targets.
            slab.transform.position = new Vector3(x, -0.5f, z);
            // The default side of 120 m covers a square 60 m each way from x, z. Facts that carry
            // a body 100 m pass 200.
            slab.AddComponent<BoxCollider>().size = new Vector3(side, 1f, side);
            return slab;
        }

        // A built block (a wall, a roof, a platform) on the piece layer, its corner-to-corner box.
        private static GameObject Block(Vector3 from, Vector3 to, string layer = "piece")
        {
            // The layer defaults to piece. The island fact passes "terrain" so that its blocks
            // serve as ground with edges.
            var block = new GameObject("VillagerJobTests_Block") { layer = LayerMask.NameToLayer(layer) };
            // The centre is the midpoint of the two corners and the size is their absolute
            // difference, so the corners may come in either order. For example, (x+4, 0, z-3) to
            // (x+4.5, 2.5, z+3) gives a 0.5 by 2.5 by 6 box centred at (x+4.25, 1.25, z).
            block.transform.position = (from + to) * 0.5f;
            block.AddComponent<BoxCollider>().size = new Vector3(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y), Mathf.Abs(to.z - from.z));
            return block;
        }

        private static void TakeDown(params GameObject[] things)
        {
            // Null entries are skipped, so a fact can pass everything it meant to make even when
            // the making stopped partway.
            foreach (var thing in things)
                if (thing != null)
                {
                    // Objects with a ZNetView go through ZNetScene so that their networked record
                    // goes with them. Plain colliders and walkers are destroyed as ordinary Unity
                    // objects.
                    if (thing.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(thing);
                    else UnityEngine.Object.Destroy(thing);
                }
            // Unity's Object.Destroy takes effect at the end of the frame, so one frame is run to
            // let the removals land before the next fact looks at the world.
            PlayerLoop.Frame();
        }

        /// <summary>
        /// Throws a NullReferenceException on an object without a ZNetView, because GetComponent
        /// then returns null.
        /// </summary>
        private static ZDO Zdo(GameObject thing) => thing.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Looks the item prefab up by name in ObjectDB. The facts use it for station fuel,
        /// conversions, drop tables and piece costs.
        /// </summary>
        private static ItemDrop Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();

        // The local player builds a hearth, and frames run until the sorter has taken it up.
        private static GameObject Found(float x, float z)
        {
            // Place is asserted true, so a refused placement fails here rather than later, at
            // Near.
            Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
            var hearth = Game.Near("Jalnolor_ColonyHearth", x, z);
            // Runs up to 1500 frames and stops as soon as Kolony.Sorted reports the hearth's
            // record taken up. The assert after the loop fails the fact if the cap ran out first.
            for (int frame = 0; frame < 1500 && !Kolony.Sorted(Zdo(hearth)); frame++) PlayerLoop.Frame();
            Assert.True(Kolony.Sorted(Zdo(hearth)));
            return hearth;
        }

        // The player hires a villager for coins at the hearth, through the Kolony's panel.
        private static Villager Hire(GameObject hearth)
        {
            // The cost is read from config, so the coins given and the button's label both follow
            // whatever value the config holds.
            int cost = ModConfig.NewVillagerCost.Value;
            Assert.True(GameHost.Give(Game.Player, "Coins", cost));
            // The panel is opened on its "villagers" page and given a frame to build before the
            // button is looked for.
            KolonyApp.Open(hearth.GetComponent<Colony>(), "villagers");
            PlayerLoop.Frame();
            // The button is found by its label, which carries the cost; with a cost of 50 it reads
            // "Hire (50)". The panel is closed in finally, so a missing button does not leave it
            // open for the next fact.
            try { Assert.True(GameHost.Click($"Hire ({cost})")); }
            finally { KolonyApp.Close(); }
            PlayerLoop.Frame();
            // Single demands exactly one villager within 10 m of the hearth. A villager left near
            // this spot by another run fails the lookup rather than being taken for the new one.
            return GameHost.Objects(VillagerLifecycle.PrefabName)
                .Single(v => Utils.DistanceXZ(v.transform.position, hearth.transform.position) < 10f).GetComponent<Villager>();
        }

        // What the plug-in's log said while the action ran.
        private static string Logged(Action act)
        {
            // Console.Out is swapped for a StringWriter and restored in finally. Only what goes
            // through System.Console while act runs is captured.
            var said = new StringWriter();
            var was = System.Console.Out;
            System.Console.SetOut(said);
            try { act(); }
            finally { System.Console.SetOut(was); }
            return said.ToString();
        }

        // ---- The villager (issue 7) ----

        [Fact]
        public void AVillagersRecordReadsBackWhatWasWritten()
        {
            Game.Ensure();
            // A record on its own, with no game object, is enough here: VillagerState reads and
            // writes through the ZDO it is given.
            var record = ZDOMan.instance.CreateNewZDO(new Vector3(9100f, 0f, 9300f), "VillagerJobTests_Villager".GetStableHashCode());
            try
            {
                var state = new VillagerState(record);
                state.SetName("Hild");
                state.SetHome(new Vector3(9100f, 2f, 9300f));
                state.SetQueue(new List<string> { "j1", "j2" });
                state.SetPartyQueue(new List<string> { "p1" });
                state.SetQueuePosition(1);
                state.SetTarget(new ZDOID(77L, 5U));
                state.SetWorkState(3);
                state.AddCargo("Wood");
                state.AddCargo("Stone");
                state.AddCargo("Wood");
                state.SetItemPointer("j1", "Wood", 2);
                state.SetToolRun(true, ToolKind.Pickaxe, 2);
                state.SetPartyRoles(PartyRole.Gleaner | PartyRole.CampKeeper);
                state.SetFormation(Formation.Wedge, 3, 5, FormationLine.Back);
                state.SetShipChair(-2);
                state.SetSeat(new Vector3(1f, 0.5f, -2f));
                state.SetVoyage(new ZDOID(88L, 1U), true);
                state.SetMission("fetch|x|1");

                // A second VillagerState over the same record shows that each value lives on the
                // ZDO and not in the first wrapper's fields.
                var back = new VillagerState(record);
                Assert.Equal("Hild", back.Name);
                Assert.Equal(new Vector3(9100f, 2f, 9300f), back.Home);
                Assert.Equal(new[] { "j1", "j2" }, back.GetQueue());
                Assert.Equal(new[] { "p1" }, back.GetPartyQueue());
                Assert.Equal(1, back.QueuePosition);
                Assert.Equal(new ZDOID(77L, 5U), back.Target);
                Assert.Equal(3, back.WorkState);
                // Wood, Stone, Wood reads back as "Wood,Stone": the cargo holds each item name
                // once, in the order first added.
                Assert.Equal("Wood,Stone", back.Cargo);
                back.ItemPointer("j1", out string item, out int index);
                Assert.Equal(("Wood", 2), (item, index));
                // OnToolRun returns true with the kind and tier that SetToolRun(true, Pickaxe, 2)
                // stored.
                Assert.True(back.OnToolRun(out ToolKind kind, out int tier));
                Assert.Equal((ToolKind.Pickaxe, 2), (kind, tier));
                Assert.Equal(PartyRole.Gleaner | PartyRole.CampKeeper, back.PartyRoles);
                Assert.Equal((Formation.Wedge, 3, 5, FormationLine.Back), (back.Formation, back.FormationSlot, back.FormationCount, back.FormationLine));
                Assert.Equal((-2, new Vector3(1f, 0.5f, -2f)), (back.ShipChair, back.Seat));
                Assert.Equal((new ZDOID(88L, 1U), true), (back.VoyageShip, back.Helmsman));
                Assert.Equal("fetch|x|1", back.Mission);
            }
            finally
            {
                // The record is destroyed in finally, so a failed read-back does not leave it in
                // the world.
                ZDOMan.instance.DestroyZDO(record);
            }
        }

        [Fact]
        public void AJobLetGoKeepsItsCargoAndInAPartyThePartysListIsTheOneWorked()
        {
            Game.Ensure();
            var record = ZDOMan.instance.CreateNewZDO(new Vector3(9100f, 0f, 9320f), "VillagerJobTests_Villager".GetStableHashCode());
            try
            {
                // Target, step and one cargo item are set first, so that the restart has something
                // to let go and something to keep.
                var state = new VillagerState(record);
                state.SetTarget(new ZDOID(77L, 5U));
                state.SetWorkState(4);
                state.AddCargo("Wood");
                // A new turn lets go of the job's target and step, and keeps what is in the bag.
                state.RestartQueue(1);
                Assert.True(state.Target.IsNone());
                Assert.Equal(0, state.WorkState);
                Assert.Equal((1, "Wood"), (state.QueuePosition, state.Cargo));
                // The restart stamps TurnSince with a positive time, so a value above zero shows
                // that the new turn was recorded.
                Assert.True(state.TurnSince > 0d);

                state.SetQueue(new List<string> { "home", "both" });
                state.SetPartyQueue(new List<string> { "both", "away" });
                // With no party owner set, ReadActiveQueue returns the home list.
                Assert.Equal(new[] { "home", "both" }, state.ReadActiveQueue());
                state.SetPartyOwner(Game.Player.GetPlayerID());
                // Once a party owner is set, the party list is returned instead. "both" sits in
                // both lists so that the drop below can be seen to take it from each.
                Assert.Equal(new[] { "both", "away" }, state.ReadActiveQueue());
                // A job gone from the Kolony leaves both lists.
                Assert.True(state.DropJobs(id => id == "both"));
                Assert.Equal(new[] { "home" }, state.GetQueue());
                Assert.Equal(new[] { "away" }, state.GetPartyQueue());
                // The second drop finds nothing and returns false, so the result tells whether
                // either list changed.
                Assert.False(state.DropJobs(id => id == "both"));
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(record);
            }
        }

        [Fact]
        public void AJobsPlaceInItsLinesIsKeptOnceAndOnlyForTheLastSixteenJobs()
        {
            Game.Ensure();
            var record = ZDOMan.instance.CreateNewZDO(new Vector3(9100f, 0f, 9340f), "VillagerJobTests_Villager".GetStableHashCode());
            try
            {
                var state = new VillagerState(record);
                // Seventeen pointers are written, j0 to j16, one more than the sixteen kept, each
                // with its own index.
                for (int job = 0; job <= 16; job++) state.SetItemPointer("j" + job, "Wood", job);
                // Writing j5 again replaces its pointer rather than adding a second entry for the
                // same job.
                state.SetItemPointer("j5", "Stone", 1);
                state.ItemPointer("j0", out string gone, out int goneAt);
                // j0, the oldest, has been pushed out and reads back as the empty string and -1.
                Assert.Equal((string.Empty, -1), (gone, goneAt));
                state.ItemPointer("j5", out string item, out int index);
                Assert.Equal(("Stone", 1), (item, index));
                state.ItemPointer("j16", out item, out index);
                // j16, the newest, is kept with the index it was written with.
                Assert.Equal(("Wood", 16), (item, index));
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(record);
            }
        }

        [Fact]
        public void AVillagerWithAQueueTakesTheAisTickAndWalksToItsTarget()
        {
            Game.Ensure();
            var slab = Slab(9000f, 9000f);
            // The schedule setting is read first and restored in finally, so the fact leaves it as
            // it found it.
            var schedule = ModConfig.VillagerSchedule.Value;
            // Without the day's schedule the villager works at any hour, as before it existed.
            ModConfig.VillagerSchedule.Value = LifeSwitch.Off;
            try
            {
                There(9000f, 9000f, () =>
                {
                    // The hearth stands at the middle of the slab and the bush 25 m east of it, so
                    // the villager has a clear walk of some metres to make.
                    var hearth = Found(9000f, 9000f);
                    var villager = Hire(hearth);
                    var bush = Content.Spawn("RaspberryBush", new Vector3(9025f, 0f, 9000f));
                    var pick = new JobDefinition { Id = "VillagerJobTests_pick", Name = "Pick berries", Kind = JobKind.Forage };
                    pick.AddLine("Raspberry", 50);
                    pick.Areas.Add(string.Empty);
                    // The job list is written straight onto the hearth's record and the queue onto
                    // the villager's, without going through the panel.
                    new ColonyState(Zdo(hearth)).SetJobs(new List<JobDefinition> { pick });
                    villager.State.SetQueue(new List<string> { pick.Id });

                    float before = Utils.DistanceXZ(villager.transform.position, bush.transform.position);
                    // Three seconds of frames give the villager's think time to take the queue,
                    // pick the bush as its target and start walking.
                    PlayerLoop.Seconds(3f);
                    Assert.Equal("queue", villager.TookTheTick);
                    Assert.True(villager.BusyWithWork);
                    Assert.Equal(Zdo(bush).m_uid, villager.State.Target);
                    // The villager must have closed at least 5 m on the bush since the start, not
                    // just turned towards it.
                    Assert.True(Utils.DistanceXZ(villager.transform.position, bush.transform.position) < before - 5f);
                });
            }
            finally
            {
                // The schedule is restored before the slab is taken down, as the finally runs
                // whether or not There threw.
                ModConfig.VillagerSchedule.Value = schedule;
                TakeDown(slab);
            }
        }

        // A body the walk can move: a character with its AI, standing at the point.
        private static MonsterAI Walker(Vector3 at)
        {
            // The object is built from bare components, not from a prefab, so the Character's
            // rigidbody and run speed and the AI's character link are set by hand below.
            var body = new GameObject("VillagerJobTests_Walker", typeof(Rigidbody), typeof(Character), typeof(MonsterAI));
            body.transform.position = at;
            var character = body.GetComponent<Character>();
            character.m_body = body.GetComponent<Rigidbody>();
            // A run speed of 5 is what the carry tests use for their arithmetic: one second of
            // Advance moves the body 5 m.
            character.m_runSpeed = 5f;
            var ai = body.GetComponent<MonsterAI>();
            ai.m_character = character;
            return ai;
        }

        [Fact]
        public void AFarTargetIsWalkedALegAtATimeAndANearOneIsAPlainWalk()
        {
            Game.Ensure();
            var ai = Walker(new Vector3(9200f, 0f, 9000f));
            try
            {
                // The walker starts at x 9200 and the far target is 100 m east, well past one leg.
                var journey = new Journey(ai);
                var far = new Vector3(9300f, 0f, 9000f);
                journey.Prepare(far, 2f);
                Assert.True(journey.Travelling);
                // The first waypoint is 40 m along the line, at 9240, and Travelling says that the
                // leg-by-leg mode is on.
                Assert.Equal(9240f, journey.Waypoint.x, 2);
                // The same target, a little moved, is the same journey.
                journey.Prepare(far + new Vector3(0f, 0f, 3f), 2f);
                // A target moved 3 m keeps the waypoint where it was, so small drifts of a moving
                // target do not restart the journey.
                Assert.Equal(9240f, journey.Waypoint.x, 2);
                // At the waypoint the next leg is set; within a leg of the end, the end itself.
                ai.transform.position = new Vector3(9237f, 0f, 9000f);
                journey.Prepare(far, 2f);
                // Standing at 9237, 3 m short of the waypoint, counts as having reached it. The
                // next leg is measured from where the body stands: 9237 + 40 = 9277.
                Assert.Equal(9277f, journey.Waypoint.x, 1);
                ai.transform.position = new Vector3(9265f, 0f, 9000f);
                journey.Prepare(far, 2f);
                // From 9265 the end is 35 m away, under one leg, so the waypoint becomes the
                // target itself.
                Assert.Equal(far, journey.Waypoint);

                journey.Prepare(new Vector3(9290f, 0f, 9010f), 2f);
                // From 9265 the point (9290, 9010) is about 27 m off, under a leg, so Prepare sets
                // a plain walk: Travelling is false and the waypoint is the target.
                Assert.False(journey.Travelling);
                Assert.Equal(new Vector3(9290f, 0f, 9010f), journey.Waypoint);
            }
            finally
            {
                TakeDown(ai.gameObject);
            }
        }

        [Fact]
        public void ACarriedBodyGoesAlongItsLineHeldStillAndIsLetGoOnItsFeet()
        {
            Game.Ensure();
            // The 200 m slab reaches 100 m each way, so the whole carry to x 9300 stays over
            // ground.
            var slab = Slab(9200f, 9000f, 200f);
            var ai = Walker(new Vector3(9200f, 0f, 9000f));
            var character = ai.m_character;
            try
            {
                var journey = new Journey(ai);
                var far = new Vector3(9300f, 0f, 9000f);
                journey.Prepare(far, 2f);
                Assert.False(journey.Advance(character, far, 1f));
                // One second at the run speed of 5 moves the body from 9200 to 9205. While it is
                // carried, its rigidbody is kinematic, so physics does not pull it off the line.
                Assert.Equal(9205f, character.transform.position.x, 2);
                Assert.True(character.m_body.isKinematic);
                // A long step stops at the waypoint and takes up the next leg.
                Assert.False(journey.Advance(character, far, 60f));
                // Sixty seconds would be 300 m, but the step stops at the waypoint at 9240 and
                // sets the next one at 9240 + 40 = 9280.
                Assert.Equal(9240f, character.transform.position.x, 2);
                Assert.Equal(9280f, journey.Waypoint.x, 1);

                // Resume hands the body back to physics: kinematic off and gravity on, so it
                // stands on its own feet again.
                Assert.True(journey.Resume(character));
                Assert.False(character.m_body.isKinematic);
                Assert.True(character.m_body.useGravity);

                // A carry dropped halfway lets the body go too.
                journey.Advance(character, far, 1f);
                Assert.True(character.m_body.isKinematic);
                // Forget both drops the journey and releases the body, so the kinematic flag
                // cannot be left on after a carry ends.
                journey.Forget();
                Assert.False(character.m_body.isKinematic);
                Assert.False(journey.Travelling);

                // Within the stop of the target the carry is over.
                character.transform.position = new Vector3(9299f, 0f, 9000f);
                journey.Prepare(far, 2f);
                // At 9299 the body is 1 m from the target, inside the stop of 2, so Advance
                // reports the carry finished.
                Assert.True(journey.Advance(character, far, 1f));
            }
            finally
            {
                TakeDown(ai.gameObject, slab);
            }
        }

        [Fact]
        public void DeepWaterOnTheLineIsSeenOnAJourneyAndABodyInItCannotStand()
        {
            Game.Ensure();
            var ai = Walker(new Vector3(9200f, 0f, 9100f));
            var slab = Slab(9200f, 9100f, 200f);
            // The world's water level is read first and put back both in the body of the fact and
            // in finally.
            float water = ZoneSystem.instance.m_waterLevel;
            try
            {
                // With the slab's top at 0, a water level of 5 makes the whole slab 5 m deep.
                ZoneSystem.instance.m_waterLevel = 5f;
                var journey = new Journey(ai);
                journey.Prepare(new Vector3(9300f, 0f, 9100f), 2f);
                // The 100 m journey looks ahead along its line and sees the deep water.
                Assert.True(journey.WaterAhead(ai.transform.position));
                // A plain walk leaves the water to the walk itself.
                var wading = new Journey(ai);
                wading.Prepare(new Vector3(9230f, 0f, 9100f), 2f);
                // The 30 m target is under a leg, so this is a plain walk, and WaterAhead does not
                // report water for it.
                Assert.False(wading.WaterAhead(ai.transform.position));
                Assert.False(journey.CanStand(ai.m_character, out bool near));
                Assert.False(near);
                // Carried over it, the body keeps its head above the surface.
                journey.Advance(ai.m_character, new Vector3(9300f, 0f, 9100f), 1f);
                // While carried over the water, the body is held at the surface less the
                // character's swim depth, so y = 5 - m_swimDepth.
                Assert.Equal(5f - ai.m_character.m_swimDepth, ai.transform.position.y, 2);

                ZoneSystem.instance.m_waterLevel = water;
                // With the water back at its old level and the body on the slab's top, CanStand
                // and its out flag both turn true.
                ai.transform.position = new Vector3(9200f, 0f, 9100f);
                Assert.True(journey.CanStand(ai.m_character, out near));
                Assert.True(near);
            }
            finally
            {
                ZoneSystem.instance.m_waterLevel = water;
                TakeDown(ai.gameObject, slab);
            }
        }

        [Fact]
        public void TheGroundSaysWhereABodyFitsWhetherTheWayIsClearAndWhereTheFloorIs()
        {
            Game.Ensure();
            const float x = 9200f, z = 8900f;
            // A 40 m slab, 20 m each way, so x + 30 lies off it and has no floor.
            var slab = Slab(x, z, 40f);
            // A wall half a metre thick, 2.5 m tall, spanning z - 3 to z + 3 at x + 4 to x + 4.5.
            var wall = Block(new Vector3(x + 4f, 0f, z - 3f), new Vector3(x + 4.5f, 2.5f, z + 3f));
            // A thin roof from y 3 to 3.2 over x - 6 to x - 2, high enough to stand under.
            var roof = Block(new Vector3(x - 6f, 3f, z - 2f), new Vector3(x - 2f, 3.2f, z + 2f));
            try
            {
                var body = Journey.Body.Standard;
                Assert.True(Journey.BodyFits(new Vector3(x, 0f, z), body));
                // x + 4.2 lies inside the wall's footprint, so a standard body cannot fit there.
                Assert.False(Journey.BodyFits(new Vector3(x + 4.2f, 0f, z), body));
                // The line along z runs through the wall, and the hit it reports is the wall's own
                // collider.
                Assert.False(Journey.ClearLine(new Vector3(x, 0f, z), new Vector3(x + 8f, 0f, z), body, out RaycastHit hit));
                Assert.Same(wall.GetComponent<BoxCollider>(), hit.collider);
                // Five metres over, at z + 5, the line passes beyond the wall's end at z + 3 and
                // is clear.
                Assert.True(Journey.ClearLine(new Vector3(x, 0f, z + 5f), new Vector3(x + 8f, 0f, z + 5f), body, out _));

                // x - 4 lies under the roof and x does not, so Covered separates the two.
                Assert.True(Journey.Covered(new Vector3(x - 4f, 0f, z)));
                Assert.False(Journey.Covered(new Vector3(x, 0f, z)));
                // The floor under a point is the one below it, not the roof above it.
                Assert.True(Journey.Floor(new Vector3(x - 4f, 0.3f, z), out float floor));
                Assert.Equal(0f, floor, 3);
                Assert.True(Journey.FloorFrom(new Vector3(x - 4f, 0f, z), 5f, out floor));
                // Given 5, FloorFrom reports the roof's top, 3.2, where Floor reports the slab at
                // 0 for the same spot.
                Assert.Equal(3.2f, floor, 3);
                // Off the slab there is nothing below, and Floor returns false.
                Assert.False(Journey.Floor(new Vector3(x + 30f, 0.3f, z), out _));

                // Points 1 m apart sideways and 1 m apart in height count as the same place within
                // 1.5.
                Assert.True(Journey.At(new Vector3(x, 1f, z), new Vector3(x + 1f, 0f, z), 1.5f));
                Assert.False(Journey.At(new Vector3(x, 2f, z), new Vector3(x + 1f, 0f, z), 1.5f));
                // Two metres apart sideways is too far for 1.5, even level; two metres of height
                // with one sideways was too far on the line above.
                Assert.False(Journey.At(new Vector3(x, 0f, z), new Vector3(x + 2f, 0f, z), 1.5f));
            }
            finally
            {
                TakeDown(wall, roof, slab);
            }
        }

        // The grid over the ground between two points, with a margin round them.
        private static GridMap Map(Vector3 from, Vector3 to)
        {
            // The bounds start as a point at from and grow to hold to.
            var area = new Bounds(from, Vector3.zero);
            area.Encapsulate(to);
            // Unity's Bounds.Expand adds the amount to the whole size, so this is 8 m of margin
            // each side horizontally and 4 m above and below. From x - 5 to x + 5 at y 0, that
            // covers x - 13 to x + 13, z - 8 to z + 8 and y - 4 to 4.
            area.Expand(new Vector3(16f, 8f, 16f));
            return new GridMap(area, 0f);
        }

        private static GridSearch Search(GridMap map, Vector3 from, Vector3 to, out string why, int cap = 40000)
        {
            // Begin returns null, with the reason in why, when an end has no floor. The null check
            // in the loop lets the caller read that reason.
            var search = GridSearch.Begin(map, from.x, from.y, from.z, to.x, to.y, to.z, out why, cap);
            // Step is called repeatedly until the state leaves Running, so the search can also be
            // spread over frames. The cap bounds the cells it may expand.
            while (search != null && search.Step(400) == GridSearchState.Running) { }
            return search;
        }

        [Fact]
        public void TheGridFindsAWayRoundAWallAndSaysWhichEndHasNoFloor()
        {
            Game.Ensure();
            const float x = 9400f, z = 9000f;
            var slab = Slab(x, z, 40f);
            // The wall stands on the ground, as a built wall does.
            var wall = Block(new Vector3(x - 0.5f, 0f, z - 4f), new Vector3(x + 0.5f, 2f, z + 4f));
            try
            {
                var from = new Vector3(x - 5f, 0f, z);
                var to = new Vector3(x + 5f, 0f, z);
                // The map covers only x - 13 to x + 13, which the goal at x + 30 lies outside; the
                // slab ends at x + 20 in any case.
                var map = Map(from, to);
                Assert.Null(GridSearch.Begin(map, x - 5f, 0f, z, x + 30f, 0f, z, out string why));
                Assert.Equal("no floor where it is going", why);
                // A start 9 m up lies above the map's top at 4 m, and Begin refuses it with the
                // start-side reason.
                Assert.Null(GridSearch.Begin(map, x - 5f, 9f, z, x + 5f, 0f, z, out why));
                Assert.Equal("no floor where it starts", why);

                var search = Search(map, from, to, out why);
                Assert.Null(why);
                Assert.Equal(GridSearchState.Found, search.State);
                // A found path begins in the start's cell and ends in the goal's cell, by x and z.
                Assert.Equal((GridRules.CellOf(from.x), GridRules.CellOf(from.z)), (search.Path[0].Item1, search.Path[0].Item2));
                Assert.Equal((GridRules.CellOf(to.x), GridRules.CellOf(to.z)), (search.Path.Last().Item1, search.Path.Last().Item2));
                // Not a cell of the way lies under the wall, and it goes past the wall's end.
                Assert.DoesNotContain(search.Path, c => Mathf.Abs(GridRules.CentreOf(c.Item1) - x) < 0.5f && Mathf.Abs(GridRules.CentreOf(c.Item2) - z) < 4f);
                // At least one cell lies past z ± 4, so the way goes round an end of the wall, not
                // through it.
                Assert.Contains(search.Path, c => Mathf.Abs(GridRules.CentreOf(c.Item2) - z) > 4f);
                // Straight legs round the wall: more than one, none through it.
                var corners = GridSmooth.Corners(map, search.Path);
                Assert.True(corners.Count > 2);
                // The last corner is the path's final index, so the legs reach the goal.
                Assert.Equal(search.Path.Count - 1, corners.Last());
                // A straight line from the first cell to the last crosses the wall, which is why
                // more than one leg is needed.
                Assert.False(GridSmooth.Line(map, search.Path[0], search.Path.Last()));
            }
            finally
            {
                TakeDown(wall, slab);
            }
        }

        [Fact]
        public void AGridSearchWithNoWayOrOutOfCellsEndsNearestTheGoal()
        {
            Game.Ensure();
            const float x = 9400f, z = 9100f;
            // The goal stands on an island of ground, a gap with no floor all round it.
            var ground = Block(new Vector3(x - 20f, -1f, z - 20f), new Vector3(x + 2f, 0f, z + 20f), "terrain");
            // The island is 1 m square under the goal at x + 5. Between the ground's edge at x + 2
            // and the island at x + 4.5 lies a 2.5 m gap with no floor.
            var island = Block(new Vector3(x + 4.5f, -1f, z - 0.5f), new Vector3(x + 5.5f, 0f, z + 0.5f), "terrain");
            try
            {
                var from = new Vector3(x - 5f, 0f, z);
                var to = new Vector3(x + 5f, 0f, z);
                var map = Map(from, to);
                var cut = Search(map, from, to, out string why);
                Assert.Null(why);
                // NoWay is not an error: why stays null and the path is still given.
                Assert.Equal(GridSearchState.NoWay, cut.State);
                Assert.Equal((GridRules.CellOf(from.x), GridRules.CellOf(from.z)), (cut.Path[0].Item1, cut.Path[0].Item2));
                // The path ends in the cell of x + 1.75, the last ground before the gap, the
                // nearest the search came to the goal.
                Assert.Equal(GridRules.CellOf(x + 1.75f), cut.Path.Last().Item1);

                var open = new Vector3(x - 5f, 0f, z + 6f);
                // A cap of 5 expanded cells is far too few for a goal 6 m off.
                var capped = Search(map, from, open, out _, 5);
                Assert.Equal(GridSearchState.Capped, capped.State);
                // Expanded stops at exactly the cap, and the state is Capped, not NoWay, so a
                // caller can tell running out of cells from having no way.
                Assert.Equal(5, capped.Expanded);
                // The cut-short path ends short of the goal's row.
                Assert.NotEqual(GridRules.CellOf(open.z), capped.Path.Last().Item2);
            }
            finally
            {
                TakeDown(ground, island);
            }
        }

        [Fact]
        public void InShadowTheGridSearchesAPlannedRouteAgainAndSaysHowBothWent()
        {
            Game.Ensure();
            const float x = 9400f, z = 9200f;
            var slab = Slab(x, z, 40f);
            // The mode is read first and restored in finally, as both Shadow and Off are set
            // below.
            var mode = ModConfig.NavGridMode.Value;
            try
            {
                var from = new Vector3(x - 5f, 0f, z);
                var to = new Vector3(x + 5f, 0f, z);
                ModConfig.NavGridMode.Value = GridMode.Shadow;
                Assert.True(GridDriver.Active);
                string said = Logged(() =>
                {
                    // The navmesh route here is the two-point list from from to to, passed as
                    // whole, and is compared with a grid search over the same ends.
                    GridDriver.Compare("Hild", from, to, new List<Vector3> { from, to }, true);
                    // The second start lies at x + 60, off the 40 m slab, so the grid search
                    // cannot begin, and only the reason is logged.
                    GridDriver.Compare("Hild", new Vector3(x + 60f, 0f, z), to, new List<Vector3>(), false);
                    // A fifth of a second of frames is run inside the capture, so the lines
                    // written while the game runs are logged.
                    PlayerLoop.Seconds(0.2f);
                });
                // The logged line gives the name, both ends rounded to whole metres (9395 and 9405
                // are x ∓ 5), the navmesh route's length and leg count, "whole", and the grid
                // search's outcome.
                Assert.Contains("[grid] Hild (9395, 9200) to (9405, 9200): navmesh 10.0 m in 1 leg(s), whole | grid Found", said);
                Assert.Contains("[grid] Hild: no grid search - no floor where it starts", said);

                // With the mode off, GridDriver is no longer active, and the same call writes no
                // [grid] line at all.
                ModConfig.NavGridMode.Value = GridMode.Off;
                Assert.False(GridDriver.Active);
                said = Logged(() =>
                {
                    GridDriver.Compare("Hild", from, to, new List<Vector3> { from, to }, true);
                    PlayerLoop.Seconds(0.2f);
                });
                Assert.DoesNotContain("[grid]", said);
            }
            finally
            {
                ModConfig.NavGridMode.Value = mode;
                TakeDown(slab);
            }
        }

        [Fact]
        public void ACellKeyHoldsCellsEitherSideOfZeroAndAStepPaysForItsClimbAndItsWall()
        {
            // Negative cell coordinates survive a key and unkey, so the key packs the sign and not
            // only the magnitude.
            GridRules.Unkey(GridRules.Key(-1, -98765, 7), out int bx, out int bz, out int bl);
            Assert.Equal((-1, -98765, 7), (bx, bz, bl));
            // Swapping -1 and 0 between x and z gives different keys, so the two axes do not mix.
            Assert.NotEqual(GridRules.Key(-1, 0, 0), GridRules.Key(0, -1, 0));
            // CellOf rounds down, not towards zero: -0.2 falls in cell -1 and 0.2 in cell 0.
            Assert.Equal(-1, GridRules.CellOf(-0.2f));
            Assert.Equal(0, GridRules.CellOf(0.2f));
            // For a step of 3 by -4 cells, Estimate charges three diagonals at √2 and one straight
            // step: (3 × 1.4142135 + 1) × CellMeters.
            Assert.Equal((3 * 1.4142135f + 1f) * GridRules.CellMeters, GridRules.Estimate(3, -4), 4);
            // A drop of 0.5 is charged as 0.5 of ClimbCost, its size and not its sign, and the
            // true flag adds WallCost on top of one cell's length.
            Assert.Equal(GridRules.CellMeters + 0.5f * GridRules.ClimbCost + GridRules.WallCost, GridRules.StepCost(false, -0.5f, true), 4);

            // Shadow comparison is due only in Shadow mode, with the first number at least 10 and
            // the second between 4 and 60. Each false case below steps just outside one of those
            // bounds: Off, 9.9, 3.9 or 60.1.
            Assert.True(GridChoiceRules.ShadowDue(GridMode.Shadow, 10f, 4f));
            Assert.False(GridChoiceRules.ShadowDue(GridMode.Off, 10f, 20f));
            Assert.False(GridChoiceRules.ShadowDue(GridMode.Shadow, 9.9f, 20f));
            Assert.False(GridChoiceRules.ShadowDue(GridMode.Shadow, 10f, 3.9f));
            Assert.False(GridChoiceRules.ShadowDue(GridMode.Shadow, 10f, 60.1f));
        }

        // ---- The job engine (issue 8) ----

        // A job with every field set off its default, no two neighbours of one type alike.
        private static JobDefinition EveryField()
        {
            // Each field is set away from its default, so a field dropped or mixed up in Write or
            // Read shows up in the byte comparison.
            var job = new JobDefinition
            {
                Id = "j7", Name = "Everything", Kind = JobKind.Gather, Repeat = 4, WorkRadius = 22.5f, GatherFrom = 3,
                ForOrder = true, PickUpAll = true, GatherHunts = false, HuntGathers = true, ClearScenery = false, LeaveStanding = 2,
                ForageRegrowingOnly = true, MineBoulders = true, ChopTrees = false, ChopLogs = true, ChopUndergrowth = false,
                ChopBushes = true, HaulGround = false, TidyContainers = true, FillBagFirst = false, HaulExcess = true,
                HaulForage = false, StockItem = "Resin", StockTarget = 40, FuelReserve = 6, BreakGround = true,
                KeepFires = FireMode.AfterDark, MakeCooks = false, MakeParts = true, MakeMends = false, CullExtras = true,
                RepairBelow = 0.75f,
            };
            job.AddLine("Wood", 50);
            job.AddLine("Stone", 20);
            job.Areas.AddRange(new[] { string.Empty, "north" });
            job.Gear.Set(GearCategory.Tool, GearPick.Item, "AxeBronze");
            job.Gear.Set(GearCategory.Head, GearPick.Nothing, null);
            job.Kit.Add("Torch");
            job.OrderFor.Add("Club");
            job.Ores.Add("CopperOre");
            job.Species.Add("Birch");
            job.Harvest.Add("Carrot");
            job.HuntFor.Add("Deer");
            job.Items.Add("Flint");
            job.Kinds.AddRange(new[] { 101, 102 });
            job.Excludes.Add("Coins");
            job.ExcludesKinds.Add(103);
            job.MoreStops.Add(new JobStop { Item = "Coal", Target = 9 });
            return job;
        }

        /// <summary>
        /// The package is reduced to base64, so two jobs can be compared as the exact text of what
        /// they write.
        /// </summary>
        private static string Written(JobDefinition job)
        {
            var pkg = new ZPackage();
            job.Write(pkg);
            return pkg.GetBase64();
        }

        [Fact]
        public void AJobReadsBackAsItWasWrittenAndAnOlderOrBrokenOneIsRefusedWhole()
        {
            var job = EveryField();
            // The job is read back with the current JobFormat, as the Kolony's list is.
            var back = JobDefinition.Read(new ZPackage(Written(job)), ColonyState.JobFormat);
            // Writing the read-back job gives the same text, so every field survived the round
            // trip.
            Assert.Equal(Written(job), Written(back));
            Assert.Equal(("j7", "Everything", JobKind.Gather), (back.Id, back.Name, back.Kind));
            Assert.Equal(new[] { "Wood", "Stone" }, back.LineItems());
            Assert.Equal(new[] { string.Empty, "north" }, back.Areas);
            Assert.Equal("AxeBronze", back.Gear.For(GearCategory.Tool).Item);
            Assert.Equal(GearPick.Nothing, back.Gear.For(GearCategory.Head).Pick);
            Assert.Equal(FireMode.AfterDark, back.KeepFires);

            // The same bytes read as one format older are refused with InvalidDataException, not
            // read into wrong fields.
            Assert.Throws<InvalidDataException>(() => JobDefinition.Read(new ZPackage(Written(job)), ColonyState.JobFormat - 1));
            // A job claiming more lines than any job holds is a broken save, refused before it is walked.
            var broken = new ZPackage();
            // A hand-made package: id, name, kind and a 1, followed by a line count one past
            // MostJobs.
            broken.Write("j8");
            broken.Write("Broken");
            broken.Write((int)JobKind.Haul);
            broken.Write(1);
            broken.Write(ColonyState.MostJobs + 1);
            // The oversized count is caught at Read, before it is used to walk the package.
            Assert.Throws<InvalidDataException>(() => JobDefinition.Read(new ZPackage(broken.GetBase64()), ColonyState.JobFormat));
            // The Kolony's list in an older format comes back empty, never half read.
            var older = new ZPackage();
            // The list's own format number comes first, one older than current, then a count of 1
            // and a job.
            older.Write(ColonyState.JobFormat - 1);
            older.Write(1);
            job.Write(older);
            // DecodeJobs returns an empty list for the older format rather than throwing or
            // returning part of it.
            Assert.Empty(ColonyState.DecodeJobs(older.GetBase64()));
        }

        [Fact]
        public void ALockedKindIsRefusedBeforeItsEngineIsAskedAndItsStepStartsOver()
        {
            Game.Ensure();
            var record = ZDOMan.instance.CreateNewZDO(new Vector3(10000f, 0f, 9300f), "VillagerJobTests_Villager".GetStableHashCode());
            try
            {
                var state = new VillagerState(record);
                var context = new JobContext();
                // The locked kinds are found by asking FeatureGates about every JobKind value, so
                // a kind that gets unlocked drops out of the loop by itself.
                var locked = Enum.GetValues(typeof(JobKind)).Cast<JobKind>().Where(kind => !FeatureGates.Job(kind)).ToList();
                Assert.Contains(JobKind.Make, locked);
                Assert.Contains(JobKind.Hunt, locked);
                var said = new Dictionary<JobKind, string>();
                foreach (var kind in locked)
                {
                    // Every locked kind has its engine behind the dispatcher, and none is reached:
                    // with no villager an engine would answer otherwise, or not at all.
                    var runtime = JobKinds.Find(kind);
                    Assert.NotNull(runtime);
                    // The context holds no villager and a bare job of the kind, so only a refusal
                    // ahead of the engine can return Skipped.
                    context.Fill(null, null, null, null, null, null, new JobDefinition { Id = "x", Kind = kind }, state, 0.1f);
                    state.SetWorkState(3);
                    // The step is set to 3 beforehand, so the assert on the next line shows the
                    // refusal reset it to 0.
                    Assert.Equal(JobResult.Skipped, runtime.Tick(context, out string words));
                    Assert.Equal(0, state.WorkState);
                    said[kind] = words;
                }
                // Cook is locked and shares the make wording; Hunt says combat and Herd says herd.
                Assert.Equal("make is a work in progress", said[JobKind.Cook]);
                Assert.Equal("combat is a work in progress", said[JobKind.Hunt]);
                Assert.Equal("herd is a work in progress", said[JobKind.Herd]);
            }
            finally
            {
                ZDOMan.instance.DestroyZDO(record);
            }
        }

        [Fact]
        public void AnEndingPutsTheKindBackAtItsFirstStepAndGivingUpPassesTheTargetOver()
        {
            Game.Ensure();
            There(10000f, 9000f, () =>
            {
                var villager = Content.Spawn(VillagerLifecycle.PrefabName, new Vector3(10000f, 0f, 9000f)).GetComponent<Villager>();
                var rock = Content.Spawn("rock4_coast", new Vector3(10010f, 0f, 9000f));
                var state = villager.State;
                var target = Zdo(rock).m_uid;

                // Record stores the step and passes Running back unchanged.
                Assert.Equal(JobResult.Running, JobOutcomes.Record(state, 2, JobResult.Running));
                Assert.Equal(2, state.WorkState);
                // A failed result sends the step back to 0 and is returned as it was given.
                Assert.Equal(JobResult.Failed, JobOutcomes.Record(state, 2, JobResult.Failed));
                Assert.Equal(0, state.WorkState);
                state.SetWorkState(2);
                // Completed also resets the step, and hands its words out unchanged.
                Assert.Equal(JobResult.Completed, JobOutcomes.Completed(state, "done", out string said));
                Assert.Equal((0, "done"), (state.WorkState, said));

                var context = new JobContext();
                context.Fill(villager, null, null, null, null, null, new JobDefinition { Id = "x", Kind = JobKind.Mine }, state, 0.1f);
                state.SetTarget(target);
                state.SetWorkState(2);
                // An action the engine does not handle fails the job with "gave up", clearing both
                // the target and the step.
                Assert.Equal(JobResult.Failed, JobOutcomes.UnhandledAction(context, out said));
                Assert.Equal("gave up", said);
                Assert.True(state.Target.IsNone());
                Assert.Equal(0, state.WorkState);

                // With a target given and no naming function, the message names the target by its
                // prefab. The target is also marked unreachable for this villager.
                JobOutcomes.GaveUp(villager, state, 61f, target, Unreachable.Cause.PathBlocked, null, out string skipped);
                Assert.Equal("gave up on rock4_coast", skipped);
                // Refuses now holds the rock back from this villager.
                Assert.True(Unreachable.Refuses(villager, target));
                // With no target, the message comes from the naming function instead.
                JobOutcomes.GaveUp(villager, state, 0f, ZDOID.None, Unreachable.Cause.GaveUp, () => "the far rock", out skipped);
                Assert.Equal("gave up on the far rock", skipped);
            });
        }

        [Fact]
        public void CarryingMovesWhatFitsLeavesTheRestAndWaitsOnAChestAnotherGameOpened()
        {
            Game.Ensure();
            There(10000f, 9000f, () =>
            {
                // A one-slot bag holding 45 wood, 5 short of the stack of 50 that these numbers
                // show.
                var bag = new Inventory("bag", null, 1, 1);
                bag.AddItem("Wood", 45, 1, 0, 0L, string.Empty);
                var drop = Content.Spawn("Wood", new Vector3(10005f, 0f, 9000f)).GetComponent<ItemDrop>();
                drop.SetStack(30);
                // Room for the drop is 50 - 45 = 5, whatever the drop holds.
                Assert.Equal(5, Carrying.RoomFor(bag, drop.m_itemData));
                Assert.Equal(TakeResult.Took, Carrying.TakeFromGround(drop, bag, out string picked));
                // Five of the 30 go into the bag: LastMoved is 5, the drop keeps 25 and the bag
                // reaches 50.
                Assert.Equal(("Wood", 5, 25, 50), (picked, Carrying.LastMoved, drop.m_itemData.m_stack, bag.CountItems("$item_wood")));
                // A full bag returns Full and takes nothing, so the drop still holds 25.
                Assert.Equal(TakeResult.Full, Carrying.TakeFromGround(drop, bag, out _));
                Assert.Equal(25, drop.m_itemData.m_stack);
                var roomy = new Inventory("roomy", null, 2, 1);
                // A bag with two free slots takes all 25 in one go.
                Assert.Equal(TakeResult.Took, Carrying.TakeFromGround(drop, roomy, out _));
                // The emptied drop is destroyed, so its ZNetView is no longer valid.
                Assert.False(drop.GetComponent<ZNetView>().IsValid());
                // Cargo picks from the bag the items named in the comma-separated list; with only
                // Stone named, the wood is not returned.
                Assert.Equal(new[] { 25 }, Carrying.Cargo(roomy, "Stone, Wood").Select(s => s.m_stack));
                Assert.Empty(Carrying.Cargo(roomy, "Stone"));

                var chest = Content.Spawn("piece_chest_wood", new Vector3(10008f, 0f, 9000f)).GetComponent<Container>();
                var wood = roomy.GetAllItems().Single();
                // The deposit moves 10 of the 25, so the chest holds 10 and the stack left in the
                // bag is 15.
                Assert.Equal(TakeResult.Took, Carrying.Deposit(roomy, wood, chest, 10));
                Assert.Equal((10, 15), (chest.GetInventory().CountItems("$item_wood"), wood.m_stack));
                var inside = chest.GetInventory().GetAllItems().Single();
                // Taking 4 from the chest leaves it 6 and brings the bag to 15 + 4 = 19.
                Assert.Equal(TakeResult.Took, Carrying.TakeFromContainer(chest, inside, roomy, out string named, 4));
                Assert.Equal(("Wood", 6, 19), (named, chest.GetInventory().CountItems("$item_wood"), roomy.CountItems("$item_wood")));
                // The old one-slot bag is still full of wood, so nothing can come out of the chest
                // into it.
                Assert.Equal(TakeResult.Full, Carrying.TakeFromContainer(chest, inside, bag, out _, 0));
                // Wood is the bag's own stack and not in the chest, so asking the chest for it
                // returns Unavailable.
                Assert.Equal(TakeResult.Unavailable, Carrying.TakeFromContainer(chest, wood, roomy, out _, 0));

                // The chest handed to another player's game is theirs a while: it is waited on, not claimed.
                var view = chest.GetComponent<ZNetView>();
                // The chest's record is given another session's id as its owner, and the open is
                // noted against that same id.
                view.GetZDO().SetOwner(4242L);
                Carrying.NoteOpened(chest, 4242L);
                // Two deposits in a row both wait, and the owner stays where it was, so the
                // waiting does not take the chest back.
                Assert.Equal(TakeResult.Waiting, Carrying.Deposit(roomy, wood, chest, 0));
                Assert.Equal(TakeResult.Waiting, Carrying.Deposit(roomy, wood, chest, 0));
                Assert.Equal(4242L, view.GetZDO().GetOwner());
                // Ownership is handed back to this session so that the clear-up can take the chest
                // down.
                view.GetZDO().SetOwner(ZDOMan.GetSessionID());
            });
        }

        [Fact]
        public void WhatIsCarriedGoesFirstWhereSomeChestOfTheKolonyHasAPlaceForIt()
        {
            Game.Ensure();
            const float x = 10000f, z = 9150f;
            // The hearth is made by hand, not placed, so no build step or sorter is involved; the
            // Colony component is added last, after its ZNetView and Piece.
            var hearth = new GameObject("Jalnolor_ColonyHearth");
            hearth.transform.position = new Vector3(x, 0f, z);
            hearth.AddComponent<ZNetView>();
            hearth.AddComponent<Piece>().SetCreator(Game.Player.GetPlayerID());
            var colony = hearth.AddComponent<Colony>();
            var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 5f, 0f, z));
            // A category is created for the fact alone and deleted in finally, so it does not stay
            // in ItemCategories.
            int timber = ItemCategories.Create("VillagerJobTests timber");
            try
            {
                Settlement home = colony;
                ItemCategories.Put("Wood", timber);
                Assert.Equal(RegisterOutcome.Registered, ColonyOperations.Register(home, chest));
                // The chest is set to hold only timber, the category Wood was put in, so Stone has
                // no place in it.
                ColonyOperations.EditSettings(home, Zdo(chest).m_uid, s => s.HoldOnlyKinds(timber));
                var bag = new Inventory("bag", null, 3, 1);
                var stone = bag.AddItem("Stone", 5, 1, 0, 0L, string.Empty);
                var wood = bag.AddItem("Wood", 5, 1, 0, 0L, string.Empty);
                var from = new Vector3(x, 0f, z + 3f);

                // The null entry and the stone are passed over, and the wood is the first item
                // with a place; the target is the chest's record.
                Assert.True(Selection.FirstDeliverable(colony, new List<ItemDrop.ItemData> { null, stone, wood }, from, null, out var item, out var target));
                Assert.Same(wood, item);
                Assert.Equal(Zdo(chest).m_uid, target.Id);
                // With only stone carried, no chest takes it: the result is false and item comes
                // back null.
                Assert.False(Selection.FirstDeliverable(colony, new List<ItemDrop.ItemData> { stone }, from, null, out item, out target));
                Assert.Null(item);
                // With no colony there is nothing to deliver to, and the call returns false.
                Assert.False(Selection.FirstDeliverable(null, new List<ItemDrop.ItemData> { wood }, from, null, out _, out _));

                // Taking the chest out of service removes the only place for wood, so WhereFor
                // finds none.
                ColonyOperations.EditSettings(home, Zdo(chest).m_uid, s => s.InService = false);
                Assert.Null(Selection.WhereFor(colony, "Wood", from, null, wood));
            }
            finally
            {
                ItemCategories.Delete(timber);
                TakeDown(chest, hearth);
            }
        }

        // ---- What the world offers (issue 9) ----

        [Fact]
        public void TheIndexesKnowATreeARockAndABushSpawnedInTheWorld()
        {
            Game.Ensure();
            There(9600f, 9000f, () =>
            {
                var tree = Content.Spawn("Beech1", new Vector3(9605f, 0f, 9000f));
                var rock = Content.Spawn("rock4_coast", new Vector3(9610f, 0f, 9000f));
                var bush = Content.Spawn("RaspberryBush", new Vector3(9615f, 0f, 9000f));
                // The three indexes are rebuilt after the spawns, so the new prefabs are looked up
                // fresh.
                Choppable.Rebuild();
                Mineable.Rebuild();
                Forageable.Rebuild();
                // The indexes are keyed by the prefab hash held on each record.
                int treeIs = Zdo(tree).GetPrefab(), rockIs = Zdo(rock).GetPrefab(), bushIs = Zdo(bush).GetPrefab();

                // Each index claims only its own kind: the tree is choppable only, the rock
                // mineable only, the bush foraged once.
                Assert.Equal((ChopKind.Tree, MineKind.None, ForageKind.None), (Choppable.Of(treeIs), Mineable.Of(treeIs), Forageable.Of(treeIs)));
                Assert.Equal((ChopKind.None, MineKind.Deposit, ForageKind.None), (Choppable.Of(rockIs), Mineable.Of(rockIs), Forageable.Of(rockIs)));
                Assert.Equal((ChopKind.None, MineKind.None, ForageKind.Once), (Choppable.Of(bushIs), Mineable.Of(bushIs), Forageable.Of(bushIs)));
                Assert.Equal(new[] { "Wood" }, Choppable.Yields(treeIs));
                Assert.Equal(new[] { "Stone" }, Mineable.Yields(rockIs));
                Assert.Equal(new[] { "Raspberry" }, Forageable.Yields(bushIs));
            });
        }

        // A prefab-like object of the parts given, kept asleep as Jotunn keeps prefabs.
        private static GameObject Prefab(GameObject holder, string name, params Type[] parts)
        {
            // The new object is parented without keeping world position, so it sits under the
            // inactive holder.
            var made = new GameObject(name);
            made.transform.SetParent(holder.transform, false);
            foreach (var part in parts) made.AddComponent(part);
            return made;
        }

        [Fact]
        public void WhatAPrefabCarriesDecidesWhetherTheAxeThePickOrTheHandTakesIt()
        {
            Game.Ensure();
            var holder = new GameObject("VillagerJobTests_Prefabs");
            // The holder is made inactive before anything is added under it. Unity does not run
            // Awake for components on inactive objects, so the parts stay as set.
            holder.SetActive(false);
            try
            {
                var stump = Prefab(holder, "Stump", typeof(Destructible));
                // A Destructible the pickaxe cannot hurt counts as undergrowth for the axe and as
                // nothing for the pick.
                stump.GetComponent<Destructible>().m_damages.m_pickaxe = HitData.DamageModifier.Immune;
                var boulder = Prefab(holder, "Boulder", typeof(Destructible), typeof(DropOnDestroyed));
                // A destructible that drops Stone is a boulder to mine.
                boulder.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Item("Stone").gameObject });
                var ore = Prefab(holder, "Ore", typeof(ItemDrop));
                // A drop that cannot be teleported, as ore cannot, makes the vein a deposit rather
                // than a boulder.
                ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
                var vein = Prefab(holder, "Vein", typeof(Destructible), typeof(DropOnDestroyed));
                vein.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ore });
                var wall = Prefab(holder, "StoneWall", typeof(Destructible), typeof(Piece));
                // A Piece with a stone cost is a built wall, so neither the axe nor the pick takes
                // it.
                wall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Item("Stone"), m_amount = 4 } };
                // A TreeBase on a Character is a creature, not a tree to chop.
                var walkingTree = Prefab(holder, "Treant", typeof(TreeBase), typeof(Character));
                var berries = Prefab(holder, "Blueberries", typeof(Pickable));
                berries.GetComponent<Pickable>().m_itemPrefab = Item("Raspberry").gameObject;
                // A regrow time makes the bush Regrows; the bare bush has no item to give, so it
                // classes as None.
                berries.GetComponent<Pickable>().m_respawnTimeMinutes = 30f;
                var bare = Prefab(holder, "BareBush", typeof(Pickable));

                Assert.Equal((ChopKind.Undergrowth, MineKind.None), (Choppable.Classify(stump), Mineable.Classify(stump)));
                Assert.Equal((ChopKind.None, MineKind.Boulder), (Choppable.Classify(boulder), Mineable.Classify(boulder)));
                Assert.Equal(MineKind.Deposit, Mineable.Classify(vein));
                Assert.Equal((ChopKind.None, MineKind.None), (Choppable.Classify(wall), Mineable.Classify(wall)));
                Assert.Equal(ChopKind.None, Choppable.Classify(walkingTree));
                Assert.Equal(ForageKind.Regrows, Forageable.Classify(berries));
                Assert.Equal(ForageKind.None, Forageable.Classify(bare));
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// A hit carrying only pickaxe damage and a tool tier, the two things the mining tests
        /// vary.
        /// </summary>
        private static HitData Pick(float damage, short tier)
        {
            var hit = new HitData { m_toolTier = tier };
            hit.m_damage.m_pickaxe = damage;
            return hit;
        }

        [Fact]
        public void AStrikeOfThePickTakesARockDown()
        {
            Game.Ensure();
            There(9600f, 9100f, () =>
            {
                var rock = Content.Spawn("rock4_coast", new Vector3(9605f, 0f, 9100f));
                // A minimum tier of 1 is set, so a tier 0 pickaxe is turned away below.
                rock.GetComponent<MineRock>().m_minToolTier = 1;
                Assert.True(MineProbe.TryFind(rock, out MineProtocol protocol));
                Assert.IsType<DepositOfRock>(protocol);
                var areas = new List<MineArea>();
                protocol.Areas(areas);
                var area = areas.Single();

                // A tier 0 strike with full damage fails on the tier.
                Assert.Equal(BlowResult.TooHard, protocol.Strike(area, Pick(30f, 0), out string what));
                Assert.Equal("needs a better pickaxe", what);
                // A tier 1 strike with no pickaxe damage fails for lack of bite. Neither failed
                // strike took anything: 50 still remains.
                Assert.Equal(BlowResult.TooHard, protocol.Strike(area, Pick(0f, 1), out what));
                Assert.Equal("the pickaxe does not bite", what);
                Assert.Equal(50f, protocol.Remaining());
                // A strike of 30 leaves 50 - 30 = 20.
                Assert.Equal(BlowResult.Struck, protocol.Strike(area, Pick(30f, 1), out what));
                Assert.Equal(("mining", 20f), (what, protocol.Remaining()));
                // The next 30 is more than the 20 left, so the rock is felled and the protocol
                // becomes invalid.
                Assert.Equal(BlowResult.Felled, protocol.Strike(area, Pick(30f, 1), out what));
                Assert.Equal("that one is out", what);
                Assert.False(protocol.IsValid);
                // The felled rock drops stone within 2 m of where it stood.
                Assert.Contains(GameHost.Objects("Stone"), s => Utils.DistanceXZ(s.transform.position, new Vector3(9605f, 0f, 9100f)) < 2f);
                // A further strike on the felled rock is Unworkable.
                Assert.Equal(BlowResult.Unworkable, protocol.Strike(area, Pick(30f, 1), out what));
            });
        }

        [Fact]
        public void LooseRockBreaksWholeAndRockThePickCannotBiteIsNoMinesAtAll()
        {
            Game.Ensure();
            There(9600f, 9200f, () =>
            {
                var loose = new GameObject("VillagerJobTests_Rock");
                loose.transform.position = new Vector3(9605f, 0f, 9200f);
                loose.AddComponent<ZNetView>();
                loose.AddComponent<BoxCollider>();
                loose.AddComponent<Destructible>().m_health = 12f;
                var hard = new GameObject("VillagerJobTests_HardRock");
                hard.transform.position = new Vector3(9610f, 0f, 9200f);
                hard.AddComponent<ZNetView>();
                // The hard rock is immune to the pickaxe, and MineProbe finds no protocol for it
                // at all.
                hard.AddComponent<Destructible>().m_damages.m_pickaxe = HitData.DamageModifier.Immune;

                Assert.False(MineProbe.TryFind(hard, out _));
                Assert.True(MineProbe.TryFind(loose, out MineProtocol protocol));
                Assert.IsType<LooseRock>(protocol);
                var areas = new List<MineArea>();
                protocol.Areas(areas);
                // Eight of the 12 health leaves 4.
                Assert.Equal(BlowResult.Struck, protocol.Strike(areas.Single(), Pick(8f, 0), out string what));
                // The second 8 takes the last 4 and breaks the loose rock up whole.
                Assert.Equal(BlowResult.Felled, protocol.Strike(areas.Single(), Pick(8f, 0), out what));
                Assert.Equal("broken up", what);
                // The whole object is gone: its ZNetView is no longer valid.
                Assert.False(loose.GetComponent<ZNetView>().IsValid());
            });
        }

        [Fact]
        public void ASmelterTakesOreThenFuelForItAndRefusesWhatItDoesNotBurnOrBake()
        {
            Game.Ensure();
            There(9800f, 9000f, () =>
            {
                var furnace = new GameObject("VillagerJobTests_Smelter");
                furnace.transform.position = new Vector3(9805f, 0f, 9000f);
                furnace.AddComponent<ZNetView>();
                var smelter = furnace.AddComponent<Smelter>();
                smelter.m_fuelItem = Item("Wood");
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("Stone"), m_to = Item("Coins") });
                // One ore at a time, two units of fuel and one product per second keep the counts
                // below small.
                smelter.m_maxOre = 1;
                smelter.m_maxFuel = 2f;
                smelter.m_secPerProduct = 1f;
                var bag = new Inventory("bag", null, 4, 1);
                var stone = bag.AddItem("Stone", 3, 1, 0, 0L, string.Empty);
                var wood = bag.AddItem("Wood", 3, 1, 0, 0L, string.Empty);
                var settings = new StructureSettings();
                settings.Input.Add("Stone");

                Assert.True(StationProbe.TryFind(furnace, out StationProtocol station));
                Assert.IsType<SmelterStation>(station);
                // A cold empty furnace wants its ore, not fuel for nothing.
                var want = station.WhatItWants(settings, null);
                Assert.Equal(("Stone", false), (want.Item, want.AsFuel));
                // One stone goes in: the queue holds 1 and the stack drops from 3 to 2.
                Assert.Equal(FeedResult.Fed, station.Give(bag, stone, false));
                Assert.Equal((1, 2), (smelter.GetQueueSize(), stone.m_stack));
                want = station.WhatItWants(settings, null);
                // With ore queued, fuel is wanted, up to the maximum of 2.
                Assert.Equal(("Wood", true, 2), (want.Item, want.AsFuel, want.Amount));
                Assert.Equal(FeedResult.Fed, station.Give(bag, wood, true));
                // One unit of wood is fed per Give, so the fuel reads 1.
                Assert.Equal(1f, smelter.GetFuel());

                // The single ore slot is taken, so more stone is Full.
                Assert.Equal(FeedResult.Full, station.Give(bag, stone, false));
                Assert.Equal(FeedResult.Refused, station.Give(bag, wood, false));
                // Wood offered as ore and stone offered as fuel are both Refused, and neither
                // stack changes.
                Assert.Equal(FeedResult.Refused, station.Give(bag, stone, true));
                Assert.Equal((2, 2), (stone.m_stack, wood.m_stack));
                Assert.True(station.WorkInProgress());

                // A second and a half at one second per product is enough for an output to be
                // ready.
                PlayerLoop.Seconds(1.5f);
                Assert.True(station.HasOutput());
                // Set to collect, the smelter wants nothing fed.
                settings.Work = StationWork.Collect;
                Assert.False(station.WhatItWants(settings, null).Any);
            });
        }

        [Fact]
        public void AFireIsFedOnlyTheFuelTheKolonySetAndAFermenterOneLoadAtATime()
        {
            Game.Ensure();
            There(9800f, 9100f, () =>
            {
                var hearth = new GameObject("VillagerJobTests_Fire");
                hearth.transform.position = new Vector3(9805f, 0f, 9100f);
                hearth.AddComponent<ZNetView>();
                var fire = hearth.AddComponent<Fireplace>();
                fire.m_fuelItem = Item("Wood");
                fire.m_maxFuel = 2f;
                var barrel = new GameObject("VillagerJobTests_Fermenter");
                barrel.transform.position = new Vector3(9810f, 0f, 9100f);
                barrel.AddComponent<ZNetView>();
                var fermenter = barrel.AddComponent<Fermenter>();
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("Raspberry"), m_to = Item("Coins") });
                var bag = new Inventory("bag", null, 4, 1);
                var wood = bag.AddItem("Wood", 5, 1, 0, 0L, string.Empty);
                var berries = bag.AddItem("Raspberry", 5, 1, 0, 0L, string.Empty);

                Assert.True(StationProbe.TryFind(hearth, out StationProtocol burner));
                Assert.IsType<FireplaceProtocol>(burner);
                var settings = new StructureSettings();
                // With no fuel set in the structure's settings, the fire wants nothing, even
                // though it burns wood.
                Assert.False(burner.WhatItWants(settings, null).Any);
                settings.Fuel.Add("Wood");
                var want = burner.WhatItWants(settings, null);
                Assert.Equal(("Wood", true, 2), (want.Item, want.AsFuel, want.Amount));
                Assert.Equal(FeedResult.Refused, burner.Give(bag, berries, true));
                // Wood is fed even when not offered as fuel, since fuel is the only thing a fire
                // takes.
                Assert.Equal(FeedResult.Fed, burner.Give(bag, wood, false));
                Assert.Equal(FeedResult.Fed, burner.Give(bag, wood, true));
                // The third wood is Full, as the fire holds at most 2.
                Assert.Equal(FeedResult.Full, burner.Give(bag, wood, true));
                Assert.True(burner.WorkInProgress());

                Assert.True(StationProbe.TryFind(barrel, out StationProtocol cask));
                Assert.IsType<FermenterProtocol>(cask);
                var brew = new StructureSettings();
                brew.Input.Add("Raspberry");
                Assert.Equal("Raspberry", cask.WhatItWants(brew, null).Item);
                // Berries offered as fuel are Refused by the fermenter, which takes them only as
                // input.
                Assert.Equal(FeedResult.Refused, cask.Give(bag, berries, true));
                Assert.Equal(FeedResult.Fed, cask.Give(bag, berries, false));
                Assert.True(cask.WorkInProgress());
                // Once loaded, the fermenter wants nothing more, and a further Give is Full.
                Assert.False(cask.WhatItWants(brew, null).Any);
                Assert.Equal(FeedResult.Full, cask.Give(bag, berries, false));
                // Only one of the five berries went in.
                Assert.Equal(4, berries.m_stack);
            });
        }

        [Fact]
        public void ACookingStationTakesRawOnlyOverABurningFireAndOnlyOnAFreeSlot()
        {
            Game.Ensure();
            There(9800f, 9200f, () =>
            {
                var grill = new GameObject("VillagerJobTests_Grill");
                grill.transform.position = new Vector3(9805f, 0f, 9200f);
                grill.AddComponent<ZNetView>();
                var cooking = grill.AddComponent<CookingStation>();
                // The station needs fire, and its single slot is the grill's own transform.
                cooking.m_requireFire = true;
                cooking.m_slots = new[] { grill.transform };
                cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("Raspberry"), m_to = Item("Coins") });
                var bag = new Inventory("bag", null, 2, 1);
                var berries = bag.AddItem("Raspberry", 3, 1, 0, 0L, string.Empty);
                var settings = new StructureSettings();
                settings.Input.Add("Raspberry");

                Assert.True(StationProbe.TryFind(grill, out StationProtocol station));
                Assert.IsType<CookingStationProtocol>(station);
                // Raw put on a cold station would only sit there.
                Assert.False(station.WhatItWants(settings, null).Any);
                // A cold station answers Full, not Refused: the raw berries are fine, there is
                // just no place to cook them.
                Assert.Equal(FeedResult.Full, station.Give(bag, berries, false));

                // A burning effect area with a collider, placed on the grill, is what makes the
                // station count as over fire.
                var flame = new GameObject("VillagerJobTests_Flame", typeof(SphereCollider), typeof(EffectArea));
                flame.transform.position = grill.transform.position;
                flame.GetComponent<EffectArea>().m_type = EffectArea.Type.Burning;
                try
                {
                    // Over fire the station wants one raspberry, one for its one free slot.
                    Assert.Equal(("Raspberry", 1), (station.WhatItWants(settings, null).Item, station.WhatItWants(settings, null).Amount));
                    Assert.Equal(FeedResult.Fed, station.Give(bag, berries, false));
                    Assert.True(station.WorkInProgress());
                    Assert.Equal(FeedResult.Full, station.Give(bag, berries, false));
                    // Only one of the three berries went on.
                    Assert.Equal(2, berries.m_stack);
                }
                finally
                {
                    // The flame has its own finally, so it goes even when an assert inside fails.
                    TakeDown(flame);
                }
            });
        }

        [Fact]
        public void TheSeaSearchFindsAWayRoundAnIslandAndNoneIntoALandlockedPool()
        {
            // A sea of 12 by 12 cells, an island across the middle; off the chart is land.
            Func<int, int, float> sea = (cx, cz) =>
                cx < 0 || cz < 0 || cx > 11 || cz > 11 ? -1f : cx >= 4 && cx <= 7 && cz >= 2 && cz <= 9 ? -1f : 0f;
            // The search runs from cell (1, 5) to (10, 5) with the depth function. A value below 0
            // is land, 0 or more is water, and the last argument caps the cells it may expand.
            var round = new SeaSearch(1, 5, 10, 5, sea, 1000);
            // Step is called repeatedly until the state leaves Running, so the search can be
            // spread over calls.
            while (round.Step(16) == ChartState.Running) { }
            Assert.Equal(ChartState.Found, round.State);
            Assert.Equal((1, 5), round.Cells.First());
            Assert.Equal((10, 5), round.Cells.Last());
            for (int i = 1; i < round.Cells.Count; i++)
            {
                var (ax, az) = round.Cells[i - 1];
                var (bx, bz) = round.Cells[i];
                // Each step moves one cell, straight or diagonal.
                Assert.True(Math.Max(Math.Abs(bx - ax), Math.Abs(bz - az)) == 1);
                Assert.True(sea(bx, bz) >= 0f);
                // A diagonal never cuts a corner of land.
                Assert.True(sea(bx, az) >= 0f && sea(ax, bz) >= 0f);
            }
            // The island fills rows 2 to 9 of columns 4 to 7, so a found way passes through row 0
            // or 1 or row 10 or 11.
            Assert.Contains(round.Cells, c => c.Item2 < 2 || c.Item2 > 9);

            // Costly water is gone round where a cheaper way is near.
            Func<int, int, float> shoals = (cx, cz) => cx < 0 || cz < 0 || cx > 11 || cz > 11 ? -1f : cx == 5 && cz != 9 ? 10f : 0f;
            var past = new SeaSearch(1, 5, 10, 5, shoals, 1000);
            while (past.Step(16) == ChartState.Running) { }
            // Every way from column 1 to 10 crosses column 5, whose cells all cost 10 except at
            // row 9, so the course goes through (5, 9).
            Assert.Contains((5, 9), past.Cells);

            // A pool ringed by land: no way in, and the course ends at the water nearest it.
            Func<int, int, float> pool = (cx, cz) =>
                cx < 0 || cz < 0 || cx > 11 || cz > 11 ? -1f : Math.Max(Math.Abs(cx - 9), Math.Abs(cz - 5)) == 1 ? -1f : 0f;
            // Land rings every cell one step from the goal (9, 5), so the goal is water no course
            // can reach.
            var none = new SeaSearch(1, 5, 9, 5, pool, 1000);
            while (none.Step(16) == ChartState.Running) { }
            Assert.Equal(ChartState.NoRoute, none.State);
            Assert.Equal((1, 5), none.Cells.First());
            // The course ends at (7, 5), two cells short of the goal, just outside the ring.
            Assert.Equal((7, 5), none.Cells.Last());

            // A search that may look at too few cells stops short too.
            var short_ = new SeaSearch(1, 5, 10, 5, sea, 5);
            while (short_.Step(16) == ChartState.Running) { }
            Assert.Equal(ChartState.NoRoute, short_.State);
            // Expanded equals the cap, showing that the search stopped on the count.
            Assert.Equal(5, short_.Expanded);
        }

        [Fact]
        public void TheKeepAliveHoldsTheGroundRoundAVillagerAndLetsItGoWhenNoneIsThere()
        {
            Game.Ensure();
            const float x = 10200f, z = 9000f;
            // The keep-alive switch is read first and restored in the finally below.
            var keep = ModConfig.KeepAliveEnabled.Value;
            ZDO villager = null, beside = null;
            // The player stands far enough off that their own ground does not reach the villager's.
            There(x, z + 400f, () =>
            {
                // This try sits inside There, so the records are gone before There clears the
                // ground and moves the player back.
                try
                {
                    villager = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), VillagerLifecycle.PrefabName.GetStableHashCode());
                    var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
                    // Four seconds of frames let the keep-alive pick up the new record's zone.
                    PlayerLoop.Seconds(4f);
                    int rings = ModConfig.VillagerHaloRings.Value;
                    Assert.True(KeepAliveZones.Contains(zone));
                    // The corner zone, rings out on both axes, is held, so the held ground is a
                    // square of 2 × rings + 1 zones a side around the villager's zone.
                    Assert.True(KeepAliveZones.Contains(new Vector2s(zone.x + rings, zone.y - rings)));
                    // One zone past the ring is not held.
                    Assert.False(KeepAliveZones.Contains(new Vector2s(zone.x + rings + 1, zone.y)));

                    // Off, nothing is held.
                    ModConfig.KeepAliveEnabled.Value = false;
                    // Turning the switch off releases the zones within a second and a half, and
                    // turning it back on holds them again.
                    PlayerLoop.Seconds(1.5f);
                    Assert.False(KeepAliveZones.Contains(zone));
                    ModConfig.KeepAliveEnabled.Value = true;
                    PlayerLoop.Seconds(1.5f);
                    Assert.True(KeepAliveZones.Contains(zone));

                    // A villager where the player stands needs nothing kept: that ground loads anyway.
                    beside = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z + 400f), VillagerLifecycle.PrefabName.GetStableHashCode());
                    PlayerLoop.Seconds(4f);
                    // The record beside the player does not add its zone to the held set.
                    Assert.False(KeepAliveZones.Contains(ZoneSystem.GetZone(new Vector3(x, 0f, z + 400f))));

                    // Once the only far villager is gone, its zone is let go too.
                    Gone(villager);
                    villager = null;
                    PlayerLoop.Seconds(1.5f);
                    Assert.False(KeepAliveZones.Contains(zone));
                }
                finally
                {
                    // The switch is restored before the records go, and Gone skips the villager,
                    // already taken down and nulled above.
                    ModConfig.KeepAliveEnabled.Value = keep;
                    Gone(villager);
                    Gone(beside);
                }
            });
        }

        // A record taken away with its body, where one was made for it.
        private static void Gone(ZDO record)
        {
            // Null or invalid records are skipped, so the finally can call this on records already
            // taken away.
            if (record == null || !record.IsValid()) return;
            // Where a body was spawned for the record, destroying it through ZNetScene takes the
            // record along; otherwise the bare record is destroyed directly.
            var body = ZNetScene.instance.FindInstance(record.m_uid);
            if (body != null) ZNetScene.instance.Destroy(body);
            else ZDOMan.instance.DestroyZDO(record);
        }
    }
}
