/*
 * Tests for the Kolony layer, run against the live game host. Helpers make hearths, chests and
 * beds in one of two ways: as GameObjects carrying a ZNetView plus the needed components, or as
 * bare ZDO records with no object. TakeDown removes either kind through ZNetScene or ZDOMan. Until
 * pumps PlayerLoop frames so the plug-in's drivers can sort new hearths before anything is
 * asserted, and Typed and Cheating run console lines and capture what they print. Each test calls
 * Game.Ensure first, keeps to its own stretch of x, and in finally puts the player back and
 * destroys what it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Npc;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    // The Kolony as the start runs it: hearths sorted by the sorter's driver on the plug-in's
    // object, its records written and read, and the commands, the summary and the console that
    // reach it. Each test works at its own x, far from the others, and takes down what it made.
    public class KolonyTests
    {
        /// <summary>
        /// Prefab name shared by hearth objects and hearth records; Record hashes it with
        /// GetStableHashCode, so a bare record carries the same prefab hash as a built hearth.
        /// </summary>
        private const string PlayerHearth = "Jalnolor_ColonyHearth";
        /// <summary>
        /// Inside this class the name Villager means this string, not the Villager type of the
        /// imported Jalnolor.Villagers namespace.
        /// </summary>
        private const string Villager = "KolonyTests_Villager";

        // A hearth as the game places it: the piece's object at its place, its record, and who made it.
        private static GameObject Hearth(Vector3 at, long creator)
        {
            // The object is named after the hearth prefab, the only thing that marks it as a
            // player hearth here.
            var hearth = new GameObject(PlayerHearth);
            hearth.transform.position = at;
            hearth.AddComponent<ZNetView>();
            var piece = hearth.AddComponent<Piece>();
            hearth.AddComponent<Colony>();
            // The creator is what the sorter reads as the placer: the first test expects this id
            // to come out as a member of the founded Kolony.
            piece.SetCreator(creator);
            return hearth;
        }

        // A built thing near a hearth: a chest, a bed.
        private static GameObject Built<T>(string prefab, Vector3 at) where T : Component
        {
            // Unlike Hearth this adds no Colony and sets no creator; T picks the working
            // component, Container or Bed.
            var thing = new GameObject(prefab);
            thing.transform.position = at;
            thing.AddComponent<ZNetView>();
            // Only the exact prefab "bed" is named Bed and anything else Chest; the register
            // command test expects the message "Chest is registered to ...", which is built from
            // this name.
            thing.AddComponent<Piece>().m_name = prefab == "bed" ? "Bed" : "Chest";
            thing.AddComponent<T>();
            return thing;
        }

        // A record with no object: a villager far away, a hearth not loaded here.
        private static ZDO Record(float x, string prefab)
            => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, 0f), prefab.GetStableHashCode());

        /// <summary>
        /// The record behind an object made by Hearth or Built, used wherever a uid or a record is
        /// needed.
        /// </summary>
        private static ZDO Zdo(GameObject thing) => thing.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Null entries are skipped, so a finally block can pass objects that an early failure left
        /// unmade.
        /// </summary>
        private static void TakeDown(params GameObject[] things)
        {
            foreach (var thing in things)
                if (thing != null) ZNetScene.instance.Destroy(thing);
        }

        /// <summary>
        /// Same as the GameObject overload but for bare records; calls such as TakeDown(hearth,
        /// bed, sleeper, again) resolve here because every argument is a ZDO.
        /// </summary>
        private static void TakeDown(params ZDO[] records)
        {
            foreach (var record in records)
                if (record != null) ZDOMan.instance.DestroyZDO(record);
        }

        // Frames run until the plug-in's drivers have done it: the sorter settles once, then
        // passes every two seconds.
        private static void Until(Func<bool> done)
        {
            // At most 1500 frames; the check is repeated after the loop so that running out of
            // frames fails the test instead of passing it quietly.
            for (int frame = 0; frame < 1500 && !done(); frame++) PlayerLoop.Frame();
            Assert.True(done());
        }

        // The local player stands at x, so that what is made there stays loaded around them.
        private static Vector3 StandAt(float x)
        {
            // Sets the transform directly instead of calling GameHost.Goto, and returns the old
            // position for the finally block to restore.
            var was = Game.Player.transform.position;
            Game.Player.transform.position = new Vector3(x, 0f, 0f);
            return was;
        }

        /// <summary>
        /// Builds a fresh list on every call, so two calls can be compared by their encoding. The
        /// ids j1 and j2 matter: queue tests use them, and any other id, such as j7, names no job.
        /// </summary>
        private static List<JobDefinition> TwoJobs()
        {
            // The chop job fills scalar fields, a line, an area, a species and a gear pick, so a
            // round trip of the list covers each of those parts.
            var chop = new JobDefinition { Id = "j1", Name = "Fell the birches", Kind = JobKind.Chop, Repeat = 3, ChopLogs = false, WorkRadius = 12f };
            chop.AddLine("Wood", 50);
            chop.Areas.Add(string.Empty);
            chop.Species.Add("Birch");
            chop.Gear.Set(GearCategory.Tool, GearPick.Item, "AxeBronze");
            // The haul job adds a kind id and an extra stop, covering the haul-only fields.
            var haul = new JobDefinition { Id = "j2", Name = "Carry home", Kind = JobKind.Haul, HaulGround = false, FillBagFirst = true };
            haul.Kinds.Add(101);
            haul.MoreStops.Add(new JobStop { Item = "Stone", Target = 20 });
            return new List<JobDefinition> { chop, haul };
        }

        private static string Written(StructureSettings settings)
        {
            // Writes the settings into a ZPackage and returns its base64, so two settings compare
            // by their written form rather than field by field.
            var pkg = new ZPackage();
            settings.Write(pkg);
            return pkg.GetBase64();
        }

        // What the game's console printed for these lines.
        private static List<string> Typed(params string[] lines)
        {
            // Anything the game writes to System.Console while the lines run lands in this writer.
            var printed = new StringWriter();
            var was = System.Console.Out;
            // Console.Out is swapped for the whole run and restored in finally, even if a command
            // throws, so later output is not lost into this writer.
            System.Console.SetOut(printed);
            try
            {
                // global:: picks the game's own Console type rather than System.Console.
                foreach (var line in lines) global::Console.instance.TryRunCommand(line);
            }
            finally
            {
                System.Console.SetOut(was);
            }
            // Output is split on newlines, trimmed, and blank lines dropped; "a\n\n b\n" gives
            // ["a", "b"].
            return printed.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        // Runs the lines with the console's cheats on, as the game asks of these commands.
        private static List<string> Cheating(params string[] lines)
        {
            // Cheats are turned on only when they were off, and the second devcommands in finally
            // turns them back; only the output of the requested lines is returned, not that of the
            // toggles.
            bool was = Terminal.m_cheat;
            if (!was) Typed("devcommands");
            try { return Typed(lines); }
            finally { if (!was) Typed("devcommands"); }
        }

        // ---- the Kolony (issue 6) ----

        [Fact]
        public void AHearthFoundsAKolonyItsPlacersNextJoinsAsABaseAndTheBaseKeepsTheKolonyWhenTheCapitalGoes()
        {
            // The game host is set up before anything touches ZDOMan or ZNetScene.
            Game.Ensure();
            const long founder = 7001;
            // The player stands at the hearth's spot so the objects made here stay loaded while
            // frames run.
            var was = StandAt(-5000f);
            GameObject first = null, second = null;
            ZDO villager = null;
            try
            {
                first = Hearth(new Vector3(-5000f, 0f, 0f), founder);
                // The Kolony is only founded once the sorter's driver has handled this hearth.
                Until(() => Kolony.Sorted(Zdo(first)));
                var capital = Zdo(first);
                var kolony = new ColonyState(capital);
                // A lone hearth has no capital above it: it is the capital of its own Kolony.
                Assert.False(Kolony.HasCapital(capital));
                Assert.True(Membership.IsMember(kolony, founder));
                string name = kolony.Name;
                Assert.NotEqual(string.Empty, name);
                // A bare villager record, added to the roster and stamped with the capital's id,
                // so the move of members can be checked after the capital goes.
                villager = Record(-4990f, Villager);
                Assert.True(kolony.AddMember(ColonyMemberKind.Villager, villager.m_uid));
                ColonyMembership.SetColony(villager, capital.m_uid);

                // The second hearth brings a job of its own; as a base it hands it to the capital.
                second = Hearth(new Vector3(-4940f, 0f, 0f), founder);
                var based = Zdo(second);
                // The job is written while the second hearth is still unsorted; joining as a base
                // must carry it up to the capital, as checked against kolony.GetJobs below.
                new ColonyState(based).SetJobs(TwoJobs().Take(1).ToList());
                Until(() => Kolony.Sorted(based));
                // CapitalOf returns the very same capital record, and IdOf gives the capital's uid
                // as the Kolony id.
                Assert.Same(capital, Kolony.CapitalOf(based));
                Assert.Equal(capital.m_uid, Kolony.IdOf(based));
                Assert.Equal(name, new ColonyState(based).Name);
                Assert.Equal("j1", kolony.GetJobs().Single().Id);
                // A base has a label of its own, distinct from the Kolony name it shares.
                Assert.NotEqual(name, new ColonyState(based).BaseLabel);

                // The capital goes: the base is the capital now, with the Kolony's name, members,
                // jobs and the people who lived at the lost hearth.
                TakeDown(first);
                // Waits until the sorter sees the capital gone and raises the base.
                Until(() => !Kolony.HasCapital(based));
                var now = new ColonyState(based);
                Assert.Equal(based.m_uid, Kolony.IdOf(based));
                Assert.Equal(name, now.Name);
                Assert.True(Membership.IsMember(now, founder));
                Assert.Equal("j1", now.GetJobs().Single().Id);
                // The villager's stamp now names the base, and their home is the spot
                // Kolony.Beside gives for it.
                Assert.Equal(based.m_uid, ColonyMembership.GetColony(villager));
                Assert.Equal(Kolony.Beside(based), new VillagerState(villager).Home);
            }
            finally
            {
                // Restored first, then objects go before the bare villager record.
                Game.Player.transform.position = was;
                TakeDown(second, first);
                TakeDown(villager);
            }
        }

        [Fact]
        public void StructureSettingsTheJobListAndAWorkQueueReadBackAsWritten()
        {
            Game.Ensure();
            // Bare records only: ColonyState and VillagerState work on a record with no object
            // behind it.
            var hearth = Record(-4800f, PlayerHearth);
            var bed = Record(-4790f, "bed");
            var sleeper = Record(-4780f, Villager);
            ZDO again = null;
            try
            {
                // The settings fill flags, kind lists, item lists, an order and a sowing entry, so
                // the written form is compared across every part.
                var settings = new StructureSettings { InService = false, MayTakeFrom = false, Work = StationWork.Collect, FuelAtNight = true, CraftParts = true, MayCultivate = true };
                settings.HoldOnlyKinds(101, 102);
                settings.ExcludesKinds.Add(103);
                settings.Input.Add("Wood");
                settings.Fuel.Add("Resin");
                settings.Orders.Add(new StructureOrder { Item = "Club", Count = 2, Mode = OrderMode.Once, Done = true });
                settings.Sowing.Add(new FieldOrder { Plant = "sapling_carrot", Mode = SowMode.Keep, Count = 10, Sown = 3 });
                settings.Sleeper = sleeper.m_uid;
                // The sleeper is held both by uid and by a lasting token from
                // PersistentZdoReference.Ensure.
                settings.SleeperToken = PersistentZdoReference.Ensure(sleeper);
                // The bed's own token goes into the record's PersistentId.
                string token = PersistentZdoReference.Ensure(bed);
                var state = new ColonyState(hearth);
                state.SetStructures(new List<StructureRecord>
                {
                    new StructureRecord { Id = bed.m_uid, PersistentId = token, Name = "Bed", Prefab = "bed", Capabilities = StructureCapability.Rest, Settings = settings },
                });
                var back = state.GetStructures().Single();
                // The plain fields are compared as one tuple; the settings are compared by written
                // form on the next line.
                Assert.Equal((bed.m_uid, token, "Bed", "bed", StructureCapability.Rest), (back.Id, back.PersistentId, back.Name, back.Prefab, back.Capabilities));
                Assert.Equal(Written(settings), Written(back.Settings));

                // The sleeper's record comes back under another id, as when the world is loaded
                // again: the bed still knows them by their lasting name.
                again = Record(-4780f, Villager);
                PersistentZdoReference.Adopt(again, settings.SleeperToken);
                TakeDown(sleeper);
                // Reading the list back gives the new record's uid as the sleeper: the bed
                // resolves its sleeper by token, not by the stored uid.
                Assert.Equal(again.m_uid, state.GetStructures().Single().Settings.Sleeper);

                // A list saved in an older format is not read at all, so nothing writes over it as
                // if it were empty.
                var old = new ZPackage();
                // The format number is one below the current one, followed by a count of 1 and the
                // fields of one bed record.
                old.Write(ColonyState.StructureFormat - 1);
                old.Write(1);
                old.Write(bed.m_uid);
                old.Write(token);
                old.Write("Bed");
                old.Write("bed");
                old.Write((int)StructureCapability.Rest);
                old.Write(true);
                hearth.Set(KolonyKeys.Structures, old.GetBase64());
                // GetStructures gives an empty list for the older format.
                Assert.Empty(state.GetStructures());
                // ReadBack also reports this text as not read.
                Assert.False(ColonyState.ReadBack(0, old.GetBase64()));

                // The jobs: the same list back, and the revision moves once for one change.
                state.SetJobs(TwoJobs());
                // Both sides come from fresh TwoJobs lists, so equal encodings mean the stored
                // list reads back unchanged.
                Assert.Equal(ColonyState.EncodeJobs(TwoJobs()), ColonyState.EncodeJobs(state.GetJobs()));
                state.SetJobs(TwoJobs());
                // Two SetJobs calls with equal lists leave the revision at 1; only the first
                // counted as a change.
                Assert.Equal(1, state.JobsRevision);

                // A work queue: empty ids are dropped, a rename follows, and nothing renamed is the
                // very same text.
                var queue = new VillagerState(sleeper);
                // The empty id in the middle is dropped and the order of the others is kept.
                queue.SetQueue(new List<string> { "j1", string.Empty, "j2" });
                Assert.Equal(new[] { "j1", "j2" }, queue.GetQueue());
                string text = JobQueueCodec.Encode(new List<string> { "j1", "j2" });
                // A rename map that names no id in the text returns the same string instance, not
                // an equal copy.
                Assert.Same(text, JobQueueCodec.Renamed(text, new Dictionary<string, string> { ["j9"] = "k9" }));
                // Only the id named in the map changes; j1 is left alone.
                Assert.Equal(new[] { "j1", "k2" }, JobQueueCodec.Decode(JobQueueCodec.Renamed(text, new Dictionary<string, string> { ["j2"] = "k2" })));
                // An empty queue encodes to the empty string.
                Assert.Equal(string.Empty, JobQueueCodec.Encode(new List<string>()));
                Assert.Empty(JobQueueCodec.Decode("bm90IGEgcXVldWU="));
            }
            finally
            {
                // again may still be null here; TakeDown skips nulls.
                TakeDown(hearth, bed, sleeper, again);
            }
        }

        [Fact]
        public void ABaseKeepsTheKolonyWideOnItsCapitalAndARecordCarryingAnotherNameIsNoCapital()
        {
            Game.Ensure();
            // Five hearth records at separate x and one villager record, none with an object, so
            // everything below goes through records and the registry.
            var capital = Record(-4650f, PlayerHearth);
            var near = Record(-4610f, PlayerHearth);
            var far = Record(-4520f, PlayerHearth);
            var stray = Record(-4480f, PlayerHearth);
            var village = Record(-4560f, LegacyVillageCleanup.HearthPrefab);
            var villager = Record(-4605f, Villager);
            try
            {
                // Each record is marked sorted and noted in the registry by hand, so the Kolony
                // calls find them without waiting for the driver.
                foreach (var hearth in new[] { capital, near, far, stray, village })
                {
                    Kolony.MarkSorted(hearth);
                    ColonyRegistry.Note(hearth);
                }
                // near and far become bases of capital, and the name is set on the capital alone.
                Kolony.Attach(near, capital);
                Kolony.Attach(far, capital);
                new ColonyState(capital).SetName("Redmoor");

                // A base reads the Kolony's name off its capital and writes the Kolony's jobs there.
                var atNear = new ColonyState(near);
                // The base has no name of its own to read, so its name comes from the capital.
                Assert.Equal("Redmoor", atNear.Name);
                atNear.SetJobs(TwoJobs());
                Assert.Equal(2, new ColonyState(capital).GetJobs().Count);
                // The jobs written through the base land on the capital; the base's own Jobs key
                // stays empty.
                Assert.Equal(string.Empty, near.GetString(KolonyKeys.Jobs));

                // Its bases, and the nearest one to a point leaving out the one it is asked from.
                var bases = new List<ZDO>();
                // Bases fills the given list; ids are sorted on both sides because the order of
                // the bases is not part of the check.
                Kolony.Bases(capital.m_uid, bases);
                Assert.Equal(new[] { capital, near, far }.Select(z => z.m_uid).OrderBy(id => id.ID), bases.Select(z => z.m_uid).OrderBy(id => id.ID));
                // With the capital itself left out, near at 40 m (-4610 against -4650) beats far
                // at 130 m (-4520).
                Assert.Same(near, Kolony.NearestBase(capital.m_uid, capital.GetPosition(), capital.m_uid));
                ColonyMembership.SetColony(villager, near.m_uid);
                // A villager stamped to a base is held by the whole Kolony, looked up by the
                // capital's id.
                Assert.True(Kolony.Holds(capital.m_uid, villager));
                Assert.True(Kolony.Same(far.m_uid, near.m_uid));

                // A village of nobody's is the one base of its own.
                Kolony.Bases(village.m_uid, bases);
                // The same list is reused and holds only the village afterwards, so Bases replaces
                // its contents rather than adding to them.
                Assert.Equal(new[] { village }, bases);
                Assert.False(Kolony.Holds(village.m_uid, villager));

                // A base whose capital's record now carries another name has no capital here: the
                // id it wrote stands for the Kolony, and a Kolony-wide write goes nowhere.
                var other = Record(-4700f, PlayerHearth);
                // stray is attached to other, and then other's record takes a different lasting
                // name, so it no longer answers to the one stray stored.
                Kolony.Attach(stray, other);
                PersistentZdoReference.Adopt(other, "somebody-else");
                // stray still says it has a capital, but CapitalOf finds none, while IdOf still
                // gives the uid it wrote.
                Assert.True(Kolony.HasCapital(stray));
                Assert.Null(Kolony.CapitalOf(stray));
                Assert.Equal(other.m_uid, Kolony.IdOf(stray));
                var atStray = new ColonyState(stray);
                // With the Kolony unreadable, SetJobs writes neither to the old capital nor to the
                // base itself.
                Assert.False(atStray.KolonyReadable);
                atStray.SetJobs(TwoJobs());
                Assert.Empty(new ColonyState(other).GetJobs());
                Assert.Equal(string.Empty, stray.GetString(KolonyKeys.Jobs));
                TakeDown(other);
            }
            finally
            {
                TakeDown(villager, stray, far, near, village, capital);
            }
        }

        [Fact]
        public void AnItemGoesToTheChestThatNamesItThenToAnyInUseAndInReachAndEachSleeperHasTheirBed()
        {
            Game.Ensure();
            const float x = -4300f;
            // A hearth built by hand with no Piece; its Colony serves as the Settlement the
            // operations take.
            var hearth = new GameObject(PlayerHearth);
            hearth.transform.position = new Vector3(x, 0f, 0f);
            hearth.AddComponent<ZNetView>();
            var colony = hearth.AddComponent<Colony>();
            Settlement home = colony;
            // Chests by x offset: paused +2, moved +3, any +5, notTimber +8, named +15; beds at
            // -5, -6 and -7.
            var any = Built<Container>("piece_chest_wood", new Vector3(x + 5f, 0f, 0f));
            var named = Built<Container>("piece_chest_wood", new Vector3(x + 15f, 0f, 0f));
            var notTimber = Built<Container>("piece_chest_wood", new Vector3(x + 8f, 0f, 0f));
            var paused = Built<Container>("piece_chest_wood", new Vector3(x + 2f, 0f, 0f));
            var moved = Built<Container>("piece_chest_wood", new Vector3(x + 3f, 0f, 0f));
            var taken = Built<Bed>("bed", new Vector3(x - 5f, 0f, 0f));
            var free = Built<Bed>("bed", new Vector3(x - 6f, 0f, 0f));
            var closed = Built<Bed>("bed", new Vector3(x - 7f, 0f, 0f));
            var sleeper = Record(x - 5f, Villager);
            // A category made for this test alone and deleted in finally, so Wood's membership
            // does not leak into other tests.
            int timber = ItemCategories.Create("KolonyTests timber");
            try
            {
                ItemCategories.Put("Wood", timber);
                foreach (var thing in new[] { any, named, notTimber, paused, moved, taken, free, closed })
                    Assert.Equal(RegisterOutcome.Registered, ColonyOperations.Register(home, thing));
                // Registering the same thing a second time is reported as AlreadyHere, not
                // Registered.
                Assert.Equal(RegisterOutcome.AlreadyHere, ColonyOperations.Register(home, any));
                ColonyOperations.EditSettings(home, Zdo(named).m_uid, s => s.HoldOnlyKinds(timber));
                // Except mode with timber excluded: this chest takes anything but timber.
                ColonyOperations.EditSettings(home, Zdo(notTimber).m_uid, s => { s.StorageMode = StorageFilterMode.Except; s.ExcludesKinds.Add(timber); });
                ColonyOperations.EditSettings(home, Zdo(paused).m_uid, s => s.InService = false);
                ColonyOperations.EditSettings(home, Zdo(taken).m_uid, s => s.Sleeper = sleeper.m_uid);
                ColonyOperations.EditSettings(home, Zdo(closed).m_uid, s => s.InService = false);
                // Both the transform and the record are moved, so the chest is 100 m off whichever
                // position is read.
                moved.transform.position = new Vector3(x + 100f, 0f, 0f);
                Zdo(moved).SetPosition(moved.transform.position);

                // Seen from (x, 0, 10): any is about 11.2 m away, notTimber about 12.8 m and named
                // about 18.0 m.
                var from = new Vector3(x, 0f, 10f);
                // Wood goes first to named, the chest that names its category, even though it is
                // the farthest, and then to any. notTimber excludes it, paused is out of service
                // and moved is out of reach.
                Assert.Equal(new[] { named, any }.Select(c => Zdo(c).m_uid), SettlementIndex.WhereDoesItGo(home, "Wood", from).Select(r => r.Id));
                // Stone skips named, which holds only timber, and comes back nearest first: any at
                // 11.2 m, then notTimber at 12.8 m.
                Assert.Equal(new[] { any, notTimber }.Select(c => Zdo(c).m_uid), SettlementIndex.WhereDoesItGo(home, "Stone", from).Select(r => r.Id));

                // A change to the list is seen at the next question, not a list read before it.
                ColonyOperations.EditSettings(home, Zdo(named).m_uid, s => s.InService = false);
                // With named out of service the next question no longer lists it.
                Assert.Equal(new[] { Zdo(any).m_uid }, SettlementIndex.WhereDoesItGo(home, "Wood", from).Select(r => r.Id));

                Assert.Equal(Zdo(taken).m_uid, SettlementIndex.BedOf(home, sleeper.m_uid).Id);
                // A uid that sleeps in no bed gets null, not an exception.
                Assert.Null(SettlementIndex.BedOf(home, Zdo(any).m_uid));
                // Only free counts as free: taken has a sleeper and closed is out of service.
                Assert.Equal(new[] { Zdo(free).m_uid }, SettlementIndex.FreeBeds(home).Select(r => r.Id));
            }
            finally
            {
                ItemCategories.Delete(timber);
                TakeDown(any, named, notTimber, paused, moved, taken, free, closed, hearth);
                TakeDown(sleeper);
            }
        }

        [Fact]
        public void AVillagerAKolonyWillNotTakeOnStaysWithHerRosterHerWorkAndHerBed()
        {
            Game.Ensure();
            const float x = -9100f;
            var was = Game.Player.transform.position;
            // Goto moves the player properly here, since Found and Hire need them standing at the
            // spot.
            GameHost.Goto(Game.Player, x, 0f);
            // A hearth with no record of its own, which can register nobody.
            var nowhere = new GameObject(PlayerHearth).AddComponent<Colony>();
            GameObject bed = null;
            try
            {
                // Found returns the hearth's record; the live Colony is found through
                // Colony.Instances by that id.
                var hearth = Game.Found(x, 0f);
                var home = Colony.Instances.Single(c => c.Id == hearth.m_uid);
                var villager = Game.Hire(x, 0f, open: true, close: true);
                var record = villager.GetComponent<ZNetView>().GetZDO();
                bed = Built<Bed>("bed", new Vector3(x - 5f, 0f, 0f));
                Assert.Equal(RegisterOutcome.Registered, ColonyOperations.Register(home, bed));
                // The bed is given to the villager before the failed move, so the check below can
                // show it was kept.
                ColonyOperations.EditSettings(home, Zdo(bed).m_uid, s => s.Sleeper = villager.Id);
                new VillagerState(record).SetQueue(new List<string> { "j1" });

                // The target has no record of its own, so the move is refused and the reason comes
                // back in said.
                Assert.False(VillagerTransfer.Move(home, nowhere, villager.Id, out string said));
                Assert.EndsWith(" could not be taken on there.", said);
                // The roster, the queue and the bed are all as they were before the refusal.
                Assert.Contains(villager.Id, home.State.GetMembers(ColonyMemberKind.Villager));
                Assert.Equal(new[] { "j1" }, new VillagerState(record).GetQueue());
                Assert.Equal(Zdo(bed).m_uid, SettlementIndex.BedOf(home, villager.Id)?.Id);
            }
            finally
            {
                // The record-less Colony's object goes with the bed; Game.Clear takes down what
                // Found and Hire made.
                TakeDown(nowhere.gameObject, bed);
                Game.Clear(x, 0f, 100f, was, close: true);
            }
        }

        [Fact]
        public void AStampFindsItsHearthByItsLastingNameAndOnlyTheHearthItNamesTakesItAway()
        {
            Game.Ensure();
            const float x = -4100f;
            // Two hand-built hearths 60 m apart, a villager object with its own ZNetView, and two
            // bare records for the stamp checks.
            var first = new GameObject(PlayerHearth);
            first.transform.position = new Vector3(x, 0f, 0f);
            first.AddComponent<ZNetView>();
            var here = first.AddComponent<Colony>();
            var second = new GameObject(PlayerHearth);
            second.transform.position = new Vector3(x + 60f, 0f, 0f);
            second.AddComponent<ZNetView>();
            var there = second.AddComponent<Colony>();
            var person = new GameObject(Villager);
            person.AddComponent<ZNetView>();
            var stamped = Record(x, Villager);
            ZDO gone = Record(x, PlayerHearth), again = null;
            try
            {
                // Registered at one hearth, then at another: the stamp and the home follow.
                var record = Zdo(person);
                // Registering at here makes here the colony FindFor returns for the villager's
                // record.
                Assert.True(here.Register(ColonyMemberKind.Villager, person.GetComponent<ZNetView>()));
                Assert.Same(here, Colony.FindFor(record));
                Assert.True(there.Register(ColonyMemberKind.Villager, person.GetComponent<ZNetView>()));
                // Registering at there moves the home next to the second hearth.
                Assert.Equal(Kolony.Beside(Zdo(second)), new VillagerState(record).Home);

                // Let go by the first, they still live at the second; let go by that, nowhere.
                here.Unregister(ColonyMemberKind.Villager, record.m_uid);
                // Being let go by here takes the villager off here's roster but leaves the stamp
                // naming there.
                Assert.DoesNotContain(record.m_uid, here.State.GetMembers(ColonyMemberKind.Villager));
                Assert.True(ColonyMembership.BelongsTo(record, there.Id));
                there.Unregister(ColonyMemberKind.Villager, record.m_uid);
                // Let go by there as well, the stamp is ZDOID.None and FindFor gives null.
                Assert.Equal(ZDOID.None, ColonyMembership.GetColony(record));
                Assert.Null(Colony.FindFor(record));

                // The hearth comes back under another id: the stamp finds it by its lasting name.
                ColonyMembership.SetColony(stamped, gone.m_uid);
                // Stamping with a uid also stores that hearth's lasting token on the villager.
                Assert.Equal(PersistentZdoReference.Get(gone), ColonyMembership.GetPersistentId(stamped));
                again = Record(x, PlayerHearth);
                // The new record takes over the old hearth's token before the old record is
                // destroyed.
                PersistentZdoReference.Adopt(again, PersistentZdoReference.Get(gone));
                TakeDown(gone);
                // GetColony resolves the token to the new record's uid, while GetRawColony still
                // gives the uid first written.
                Assert.Equal(again.m_uid, ColonyMembership.GetColony(stamped));
                Assert.Equal(gone.m_uid, ColonyMembership.GetRawColony(stamped));
                Assert.True(ColonyMembership.BelongsTo(stamped, again.m_uid));
            }
            finally
            {
                TakeDown(person, first, second);
                TakeDown(stamped, gone, again);
            }
        }

        // ---- the commands, the summary and the console (issue 10) ----

        [Fact]
        public void AMembersRenameQueueAndRegisterChangeTheKolonyAndTheSummaryMirrorsItToTheirClient()
        {
            Game.Ensure();
            const float x = -3900f;
            // The hearth's creator, and so a member; the member Visitor carries this same player
            // id, while the stranger carries 7003.
            const long owner = 7002;
            var was = StandAt(x);
            GameObject hearth = null, chest = null;
            var villager = Record(x + 4f, Villager);
            var member = new Visitor(4601, owner, "Visitor 4601", "free", new Vector3(-9000f, 0f, 0f));
            Visitor stranger = null;
            try
            {
                hearth = Hearth(new Vector3(x, 0f, 0f), owner);
                Until(() => Kolony.Sorted(Zdo(hearth)));
                stranger = new Visitor(4602, 7003, "Visitor 4602", "free", new Vector3(-9000f, 0f, 0f));
                var colony = hearth.GetComponent<Colony>();
                // Commands take their arguments as text, so the id goes in as a string.
                string id = colony.Id.ToString();
                colony.State.SetJobs(TwoJobs());
                colony.State.AddMember(ColonyMemberKind.Villager, villager.m_uid);
                ColonyMembership.SetColony(villager, colony.Id);
                chest = Built<Container>("piece_chest_wood", new Vector3(x + 6f, 0f, 0f));
                string before = colony.State.Name;

                // A visitor outside the Kolony is refused: the name stays the same and they are
                // told why.
                stranger.Ask(Command.RenameColony, id, "Mine now");
                Assert.Equal(before, colony.State.Name);
                Assert.Equal(new[] { "That Kolony is not yours to command, or cannot be reached right now." }, stranger.Told);

                // The name is stored trimmed, "  Brightwater " becoming "Brightwater".
                member.Ask(Command.RenameColony, id, "  Brightwater ");
                // j7 names no job of the Kolony and is dropped; the rest keep their order.
                member.Ask(Command.SetQueue, villager.m_uid.ToString(), "j2", "j7", "j1");
                member.Ask(Command.RegisterStructure, id, Zdo(chest).m_uid.ToString());
                Assert.Equal("Brightwater", colony.State.Name);
                Assert.Equal(new[] { "j2", "j1" }, new VillagerState(villager).GetQueue());
                Assert.Equal(new[] { Zdo(chest).m_uid }, colony.State.GetStructures().Select(r => r.Id));
                // The member was told exactly these two lines in this order; the rename and the
                // queue change sent no message.
                Assert.Equal(new[] { "You founded " + before + ".", "Chest is registered to Brightwater." }, member.Told);

                // The summary reaches the member's client whole, then with what changed.
                int heard = member.Summaries.Count;
                Until(() => member.Summaries.Count > heard);
                Client.Mirror(member.Summaries[heard]);
                var seen = ColonyMirror.Colony(id);
                // The mirror shows the new name, the one registered chest and both jobs.
                Assert.Equal(("Brightwater", 1, 2), (seen.Name, seen.Structures, seen.Jobs));
                Assert.Contains(ColonyMirror.World, k => k.Id == colony.Id && k.Has(owner));
                // After another rename, the next summary carries the change and the structure
                // count is unchanged.
                member.Ask(Command.RenameColony, id, "Brightwater Ford");
                heard = member.Summaries.Count;
                Until(() => member.Summaries.Count > heard);
                Client.Mirror(member.Summaries[heard]);
                seen = ColonyMirror.Colony(id);
                Assert.Equal(("Brightwater Ford", 1), (seen.Name, seen.Structures));

                // Somebody of no Kolony is told of the Kolonies, never what is inside one.
                Client.Mirror(stranger.Summaries[0]);
                // A stranger's summary lists the Kolony but gives no detail of it.
                Assert.Null(ColonyMirror.Colony(id));
                Assert.Contains(ColonyMirror.World, k => k.Id == colony.Id && !k.Has(7003));
            }
            finally
            {
                // The client mirror is cleared so what it holds does not reach later tests.
                ColonyMirror.Clear();
                member.Dispose();
                stranger?.Dispose();
                Game.Player.transform.position = was;
                TakeDown(chest, hearth);
                TakeDown(villager);
            }
        }

        [Fact]
        public void TheDispositionCommandReportsAndSetsTheNearestVillageAndRefusesAWordItDoesNotKnow()
        {
            Game.Ensure();
            const float x = -3700f;
            var was = StandAt(x);
            // A village hearth uses the legacy village prefab and is marked as an NPC village
            // below.
            var village = new GameObject(LegacyVillageCleanup.HearthPrefab);
            village.transform.position = new Vector3(x, 0f, 0f);
            village.AddComponent<ZNetView>();
            var state = village.AddComponent<Colony>().State;
            try
            {
                state.SetNpc(true);
                state.SetName("Oakhollow");
                // Three lines: set wary, ask without a word, and a word the command does not know.
                var said = Cheating("jalnolor_disposition wary", "jalnolor_disposition", "jalnolor_disposition angry");
                Assert.Contains("Oakhollow is now Wary", said);
                Assert.Contains("Oakhollow is Wary", said);
                Assert.Contains("say one of: friendly, wary, hostile", said);
                // The unknown word leaves the disposition as set by the first line.
                Assert.Equal(NpcDisposition.Wary, state.Disposition);
            }
            finally
            {
                Game.Player.transform.position = was;
                TakeDown(village);
            }
        }

        [Fact]
        public void TheExpeditionRouteAndRecallCommandsRefuseAsTheLockedBuildSays()
        {
            Game.Ensure();
            const float x = -3500f;
            // The hearths below are made with the local player as creator, so they belong to the
            // player typing the commands.
            long me = Game.Player.GetPlayerID();
            var was = StandAt(x);
            GameObject home = null, other = null, wood = null;
            try
            {
                // With no hearth yet, each of the three commands gives the same refusal.
                Assert.Equal(Enumerable.Repeat("Stand at one of your Kolony's bases.", 3), Cheating("jalnolor_expedition", "jalnolor_route Wood", "jalnolor_recall"));

                home = Hearth(new Vector3(x, 0f, 0f), me);
                Until(() => Kolony.Sorted(Zdo(home)));
                var said = Cheating("jalnolor_expedition", "jalnolor_recall");
                Assert.Contains("The Kolony has no party to send - make one on the Parties page.", said);
                Assert.Contains("No party is out.", said);

                // A party kept from a save of the edition that has them, and a second base to
                // carry to: still nothing is sent.
                home.GetComponent<Colony>().State.SetBands(new List<BandRecord> { new BandRecord { Id = "b1", Name = "Wolves" } });
                // A second base for the route to carry to, sorted before the commands run.
                other = Hearth(new Vector3(x + 100f, 0f, 0f), me);
                Until(() => Kolony.Sorted(Zdo(other)));
                // When the scene has no Wood prefab, one is added so the route command can name
                // the item; it is removed again in finally.
                if (ZNetScene.instance.GetPrefab("Wood") == null)
                {
                    wood = new GameObject("Wood");
                    ZNetScene.instance.AddPrefab(wood);
                }
                said = Cheating("jalnolor_expedition 150 supply", "jalnolor_expedition 150 gather", "jalnolor_route Wood 20");
                // Lines beginning with "[" are left out; only the command replies are compared, in
                // order.
                Assert.Equal(new[]
                {
                    "The goal is scout, gather, patrol or guard.",
                    "Expeditions are switched off on this world.",
                    "Expeditions are switched off on this world.",
                }, said.Where(l => !l.StartsWith("[")));
            }
            finally
            {
                // The added prefab leaves the scene's list before its object is destroyed.
                if (wood != null) ZNetScene.instance.m_prefabs.Remove(wood);
                Game.Player.transform.position = was;
                TakeDown(other, home, wood);
            }
        }
    }
}
