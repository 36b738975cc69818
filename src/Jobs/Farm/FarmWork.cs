using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Gather;
using Jalnolor.Jobs.Lines;
using Jalnolor.Jobs.Yield;
using static Jalnolor.Jobs.Yield.IntoBag;
using Jalnolor.Resources;
using Jalnolor.Resources.Farming;
using Jalnolor.Resources.Foraging;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Farm
{
    /// <summary>Farming by lines: the job names the crops it grows, not how to plant them.
    /// It reaps what is ripe in its fields and then sows free ground inside them, one
    /// square at a time for the crop its line names.</summary>
    internal sealed partial class FarmWork : ILineWork
    {
        /// <summary>
        /// Distance in metres at which the farmer counts as arrived, both at a crop to reap and at
        /// a square to sow.
        /// </summary>
        private const float WorkStop = 1.5f;
        private const float SecondsBetweenPlants = 1.1f;
        private const float SecondsBetweenReaps = 0.9f;
        /// <summary>
        /// Caps how many free squares one field offers per search. A field whose first 24 squares
        /// all fail the fit test is skipped this round, though later squares may fit.
        /// </summary>
        private const int SquaresPerLook = 24;
        /// <summary>
        /// After a successful break the farmer waits this long before checking the ground again, so
        /// a fresh cultivation is not judged unready and broken twice.
        /// </summary>
        private const float TillSettleSeconds = 4f;
        /// <summary>
        /// A seed drawn for planting counts as this villager's for two minutes after the last
        /// planting step that named it.
        /// </summary>
        private const float SeedHeldSeconds = 120f;

        internal static readonly FarmWork Instance = new FarmWork();

        public JobKind Kind => JobKind.Farm;

        /// <inheritdoc cref="JobWork.TurnPieces"/>
        public int TurnPieces(int batch) => 1;
        public string Verb => "grow";
        public bool LimitedByStock => true;
        /// <summary>What an empty list means for this job.</summary>
        public string Empty(JobDefinition job) => (job.GatherFrom & 32) != 0
            ? "taking up what the fields grew before" : "nothing listed to grow";

        /// <summary>
        /// Per-villager state kept between ticks. Square below zero means no square is chosen, and
        /// BrokeAt and SeedAt start far in the past so the first checks are never blocked.
        /// </summary>
        internal sealed class FarmMemory : JobTrip.TripMemory
        {
            /// <summary>The crop being reaped.</summary>
            internal ZDOID Crop;
            internal Vector3 CropAt;

            /// <summary>The ground being worked: its field, the pitch and square in it, and
            /// its point.</summary>
            internal ZDOID Field;
            internal float Pitch;
            internal Vector3 At;
            internal int Square = -1;
            internal int Tries;

            /// <summary>Which plant that square is for, so moving to another plant starts
            /// on a fresh square.</summary>
            internal string Plant = string.Empty;
            /// <summary>The seed this villager's planting draws, and when it last asked
            /// for it.</summary>
            internal string Seed = string.Empty;
            internal float SeedAt = -100f;
            /// <summary>When the ground was last broken, so the tilling has time to
            /// settle before it is looked at again.</summary>
            internal float BrokeAt = -100f;
        }

        private static FarmMemory Mem(JobContext context) => context.Villager.Memory.Of<FarmMemory>();

        /// <summary>
        /// Reaping runs before any line work. A non-null result takes the tick, and null hands the
        /// tick on to sowing. Leftovers are handled first so dropped produce is gathered before new
        /// reaping starts.
        /// </summary>
        public JobResult? Before(JobContext context, out string activity)
        {
            JobResult? leftovers = Leftovers.Tick(context, context.Job, out activity, false);
            if (leftovers != null) return leftovers;

            Inventory bag = context.Bag != null ? context.Bag.GetInventory() : null;
            // Reaping needs at least two free slots, presumably room for the fruit and a possible
            // bonus stack. Otherwise the farmer goes on to sowing instead.
            if (bag == null || bag.GetEmptySlots() < 2) return null;

            FarmMemory mem = Mem(context);
            // A remembered crop whose record is gone, for example already picked, is dropped and a
            // new one is searched for.
            if (mem.Crop.IsNone() || Records.Zdo(mem.Crop) == null)
            {
                mem.Crop = ZDOID.None;
                if (!RipeNear(context, out mem.Crop, out mem.CropAt)) return null;
            }

            const string doing = "reaping";
            if (!JobTrip.Within(context, mem, mem.CropAt, WorkStop))
            {
                // The crop id is copied so the fallback refuses the crop that was being
                // approached, even if memory has changed by the time it runs.
                ZDOID crop = mem.Crop;
                return JobTrip.Approach(context, mem, mem.CropAt, WorkStop, "going to reap",
                    crop, Fallback, out activity);

                JobResult Fallback(out string blocked)
                {
                    // The unreachable crop is refused for 300 seconds, so RipeNear passes over it
                    // and the farmer does not retry it at once.
                    Unreachable.Refuse(context.Villager, crop, 300f);
                    Mem(context).Crop = ZDOID.None;
                    return JobOutcomes.Running("cannot reach a ripe crop", out blocked);
                }
            }

            // Once arrived, the walk is dropped so pathing does not keep nudging the farmer while
            // it works.
            context.Walk.Forget();
            context.Villager.FaceTowards(mem.CropAt, context.DeltaTime);
            if (!mem.Pace.Due) return JobOutcomes.Running(doing, out activity);
            // Higher skill shortens the pause. With a factor of 1.5, reaps come every 0.6 s
            // instead of every 0.9 s.
            mem.Pace.Rearm(SecondsBetweenReaps / VillagerSkills.Factor(context.Villager, Skill.Farming));

            GameObject ripe = Records.Resolve(mem.Crop, out _);
            if (ripe == null
                || !Harvest.TryFind(ripe, out Pickable pickable))
            {
                mem.Crop = ZDOID.None;
                return JobOutcomes.Running(doing, out activity);
            }

            // Skill gives a chance of a second fruit.
            float bonusChance = VillagerSkills.Factor(context.Villager, Skill.Farming) - 1f;
            int wanted = bonusChance > 0f && Random.value < bonusChance ? 1 : 0;
            Vector3 at = mem.CropAt;
            switch (Picking.Take(pickable, wanted, bag, context.State, context.Villager, out List<Taken> taken))
            {
                case Picked.Asked:
                case Picked.IntoBag:
                    Leftovers.Note(context, at);
                    VillagerSkills.Gain(context.Villager, Skill.Farming, 1d);
                    context.State.MarkProgress();
                    context.Animation?.Reach();
                    mem.Crop = ZDOID.None;
                    return JobOutcomes.Running(doing, out activity);
                // Claiming keeps the crop in memory so the same pick is finished on a later tick.
                case Picked.Claiming:
                    return JobOutcomes.Running(doing, out activity);
                // A full bag ends reaping and returns null, so the tick falls through to sowing.
                case Picked.BagFull:
                    mem.Crop = ZDOID.None;
                    activity = string.Empty;
                    return null;
            }
            // Any other pick outcome drops the crop, so a stuck crop is not retried forever.
            mem.Crop = ZDOID.None;
            return JobOutcomes.Running(doing, out activity);
        }

        /// <summary>The nearest ripe crop in the fields that reap, from surveys already made.
        /// Declines what it cannot reach or what another farmer is taking.</summary>
        private static bool RipeNear(JobContext context, out ZDOID crop, out Vector3 at)
        {
            crop = ZDOID.None;
            at = Vector3.zero;
            Vector3 from = context.Villager.transform.position;
            float best = float.MaxValue;

            foreach (WorkAreaRecord field in FieldPick.Fields(context.Colony, context.Job, context.Villager))
            {
                if (!field.Reap) continue;
                FieldSurvey survey = FieldSurvey.Of(field);
                if (survey == null) continue;

                foreach ((ZDOID id, Vector3 point) in survey.Ripe)
                {
                    if (Unreachable.Refuses(context.Villager, id)
                        || TargetClaims.IsClaimedByOther(id, context.Villager)) continue;
                    float distance = Utils.DistanceXZ(point, from);
                    // Ties keep the first crop found. Distance is measured on the ground plane
                    // only, so height differences are ignored.
                    if (distance >= best) continue;
                    best = distance;
                    crop = id;
                    at = point;
                }
            }
            return !crop.IsNone();
        }

        /// <inheritdoc cref="ILineWork.Verdict"/>
        public LineVerdict Verdict(Settlement colony, JobDefinition job, global::Jalnolor.Jobs.Lines.JobLine line, Villager villager)
        {
            // Verdicts are cached per job kind, settlement, job, line and villager, because Judge
            // walks every field survey.
            if (VerdictCache.TryGet(Kind, colony, job, line, villager, out LineVerdict cached)) return cached;
            LineVerdict judged = Judge(colony, job, line, villager);
            VerdictCache.Put(Kind, colony, job, line, villager, judged);
            return judged;
        }

        private static LineVerdict Judge(Settlement colony, JobDefinition job, global::Jalnolor.Jobs.Lines.JobLine line, Villager villager)
        {
            Plantable plant = PlantFor(colony, line.Item, villager, out _);
            var facts = new CropFacts { Plant = plant != null };
            if (plant == null) return FarmRules.Verdict(facts, string.Empty, string.Empty);

            // What is already growing counts toward the crop's limit.
            int taller = 0;
            foreach (WorkAreaRecord field in FieldPick.Fields(colony, job, villager))
            {
                FieldSurvey survey = FieldSurvey.Of(field);
                if (survey == null) continue;
                if (survey.Growing.TryGetValue(line.Item, out int held)) taller += held;
                if (!FieldPick.Takes(field, plant, line.Item)) continue;
                facts.FieldTakes = true;
                if (!FieldPick.Grows(survey, plant)) continue;
                facts.FieldGrows = true;

                // A field with no free square at this plant's pitch adds neither Room nor
                // OnlyUnbroken.
                if (survey.FreeCount(FarmRules.Pitch(plant.Spacing)) <= 0) continue;
                // Room when the plant needs no tilled ground or the farmer may break it;
                // otherwise only ground already ready counts, and without any the field
                // waits on unbroken ground.
                bool tilled = !(plant.NeedsCultivated && !job.BreakGround)
                    || survey.Free(FarmRules.Pitch(plant.Spacing), survey.Centre, ZDOID.None, out _, out _, ground =>
                        Sowing.GroundIsReady(plant, FieldSurvey.Ground(ground)), true, true);
                if (tilled) facts.Room = true; else facts.OnlyUnbroken = true;
            }

            StockEntry entry = KolonyStock.For(colony, line.Item);
            // With no limit set, growing is always allowed. Otherwise stock plus what is growing
            // must stay below StopAt.
            facts.UnderLimit = !entry.Limited
                               || Stock.Toward(colony, line.Item) + taller < entry.StopAt;
            facts.Seed = HasSeed(colony, villager, plant);

            string biomes = string.Join(", ", NameRules.Biomes(plant.Biomes.ToString()).ToArray());
            return FarmRules.Verdict(facts, ItemCatalogue.Label(plant.Seed), biomes);
        }

        /// <summary>Which plant to plant for a crop, and whether a plant for its seed comes
        /// first. Of the plants that yield the crop, one whose seed is at hand is preferred;
        /// while the seed for the chosen plant is short, a plant that yields that seed is
        /// grown first.</summary>
        internal static Plantable PlantFor(Settlement colony, string item, Villager villager, out bool seedFirst)
        {
            seedFirst = false;
            Plantable best = null;
            foreach (Plantable candidate in Planting.All)
            {
                if (!candidate.Yields.Contains(item)) continue;
                // A plant with seed at hand replaces one without. Among equals the first in
                // Planting.All wins.
                if (best == null || HasSeed(colony, villager, candidate) && !HasSeed(colony, villager, best))
                    best = candidate;
            }
            // A plant that needs no seed, or whose seed is the crop itself, never leads to a
            // seed-first detour.
            if (best == null || string.IsNullOrEmpty(best.Seed) || best.Seed == item) return best;

            // Grow the seed first when the stock holds too little of it.
            int held = colony.IsValid ? Stock.Held(colony, best.Seed) : 0;
            foreach (Plantable candidate in Planting.All)
            {
                // The chosen plant is skipped so it is never treated as its own seed source.
                if (!candidate.Yields.Contains(best.Seed) || candidate == best) continue;
                if (!FarmRules.SeedFirst(held, SeedTrip, HasSeed(colony, villager, candidate))) continue;
                seedFirst = true;
                return candidate;
            }
            return best;
        }

        /// <summary>Whether this villager has, or can be drawn, seed for the plant: its bag,
        /// then the settlement's stock.</summary>
        private static bool HasSeed(Settlement colony, Villager villager, Plantable plant)
        {
            // A plant without a seed always counts as supplied.
            if (string.IsNullOrEmpty(plant.Seed)) return true;
            Inventory bag = villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;
            if (Spending.Held(bag, plant.Seed) >= plant.SeedCount) return true;
            return colony.IsValid && Stock.Held(colony, plant.Seed) >= plant.SeedCount;
        }

        /// <summary>Plant one square of the line's crop: choose a square, fetch the seed, walk
        /// there, break the ground where it needs it and may, then sow.</summary>
        public JobResult Run(JobContext context, global::Jalnolor.Jobs.Lines.JobLine line, out string doing, out LineStep step, out LineWhy why)
        {
            step = LineStep.Grow;
            why = LineWhy.None;
            FarmMemory mem = Mem(context);
            Plantable plant = PlantFor(context.Colony, line.Item, context.Villager, out bool seedFirst);
            if (plant == null)
            {
                why = LineWhy.NoSource;
                doing = "nothing grows it";
                return JobResult.Skipped;
            }

            string planting = seedFirst ? "planting " + plant.Label + " first" : "planting";
            // Recording the seed and its time on every step keeps SeedFor true while this villager
            // is still planting that crop.
            mem.Seed = plant.Seed ?? string.Empty;
            mem.SeedAt = Time.time;
            float pitch = FarmRules.Pitch(plant.Spacing);
            // Choosing a new square is needed when the plant changes, for example on a switch to
            // seed-first, or when no square is held. Tries are reset so each square gets its own
            // three breaking attempts.
            if (mem.Plant != plant.Prefab.name || mem.Square < 0)
            {
                mem.Plant = plant.Prefab.name;
                mem.Tries = 0;
                if (!Square(context, plant, line.Item, pitch, mem, out why))
                {
                    doing = why == LineWhy.FieldsFull ? "the fields are full" : "no field takes it";
                    Forget(mem);
                    return JobResult.Skipped;
                }
            }

            FieldSurvey survey = FieldSurvey.Of(WorkAreas.ById(context.Colony.State, mem.Field));
            Inventory bag = context.Bag != null ? context.Bag.GetInventory() : null;
            if (bag == null)
            {
                doing = "no bag to carry seed in";
                return JobResult.Skipped;
            }

            // A fetch draws enough seed for SeedTrip plantings. With SeedCount 1 that is 10 seeds,
            // so the next nine squares need no fetch.
            if (!string.IsNullOrEmpty(plant.Seed) && Spending.Held(bag, plant.Seed) < plant.SeedCount)
            {
                string seed = plant.Seed;
                int amount = plant.SeedCount;
                JobResult? fetching = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk, context.State, context.DeltaTime,
                    inside => Spending.Held(inside, seed) >= amount ? StructureInventory.Find(inside, seed) : null,
                    ItemCatalogue.Label(seed), out doing, amount * SeedTrip, false);
                // A non-null fetch result means the errand is under way or has ended. Only null,
                // where no chest holds enough, falls through to NoSeed.
                if (fetching != null) return fetching.Value;
                why = LineWhy.NoSeed;
                doing = "no " + ItemCatalogue.Label(seed) + " in any chest it may take from ("
                    + Stock.WhereItIs(context.Colony, seed) + ")";
                // The square is dropped so the next run picks again once seed exists.
                Forget(mem);
                return JobResult.Skipped;
            }

            if (!JobTrip.Within(context, mem, mem.At, WorkStop))
            {
                return JobTrip.Approach(context, mem, mem.At, WorkStop, planting, mem.Field, Unreached, out doing);

                JobResult Unreached(out string blocked)
                {
                    // An unreachable square is marked bad so later searches skip it.
                    survey?.Bad(mem.Pitch, mem.Square);
                    Forget(mem);
                    return JobOutcomes.Running("cannot reach that square", out blocked);
                }
            }

            context.Walk.Forget();
            context.Villager.FaceTowards(mem.At, context.DeltaTime);
            // Pacing applies to breaking and to sowing alike. With a skill factor of 2, steps come
            // every 0.55 s.
            if (!mem.Pace.Due) return JobOutcomes.Running(planting, out doing);
            mem.Pace.Rearm(SecondsBetweenPlants / VillagerSkills.Factor(context.Villager, Skill.Farming));

            // Ground is checked live at the point rather than from the survey, so breaking by
            // someone else is seen at once.
            if (plant.NeedsCultivated && !Sowing.GroundIsReady(plant, mem.At))
            {
                // While a fresh break settles, the farmer reports breaking and does not try again.
                if (Time.time - mem.BrokeAt < TillSettleSeconds) return JobOutcomes.Running("breaking the ground", out doing);

                string breakKey = "[farm-diag] break " + context.Villager.Id;
                if (Chatter.Due(breakKey))
                    Chatter.Say(breakKey,
                        string.Format("[farm-diag] {0} breaks ground at {1:F1} for {2}: tilled {3:0.00} ",
                            context.State.Name, mem.At, plant.Label, Sowing.Cultivation(mem.At))
                        + string.Format("(try {0}, owner of the ground here: {1})", mem.Tries + 1, Sowing.GroundOwner(mem.At)));

                // The animation plays only for attempts that will actually be made, the first
                // three.
                if (context.Job.BreakGround && mem.Tries < 3) context.Animation?.Reach();
                // Short-circuit order matters. Without BreakGround, Tries is never raised and
                // Cultivate is never called. A fourth attempt fails before cultivating.
                bool failed = !context.Job.BreakGround || ++mem.Tries > 3 || !Sowing.Cultivate(mem.At);
                if (failed)
                {
                    survey?.Bad(mem.Pitch, mem.Square);
                    Forget(mem);
                    // Only a job barred from breaking reports GroundUnbroken. Failed cultivation
                    // just moves to another square.
                    if (!context.Job.BreakGround) why = LineWhy.GroundUnbroken;
                    return JobOutcomes.Running("that ground is not broken", out doing);
                }
                mem.BrokeAt = Time.time;
                context.State.MarkProgress();
                return JobOutcomes.Running("breaking the ground", out doing);
            }

            SowResult result = Sowing.Place(plant, mem.At, bag, out string said);
            if (result == SowResult.Sown) context.Animation?.Reach();
            string sowKey = "[farm-diag] sow " + context.Villager.Id;
            if (Chatter.Due(sowKey))
                Chatter.Say(sowKey, string.Format("[farm-diag] {0} sows {1} at {2:F1}: {3} - {4} (tilled {5:0.00})",
                    context.State.Name, plant.Label, mem.At, result, said, Sowing.Cultivation(mem.At)));

            switch (result)
            {
                case SowResult.Sown:
                    survey?.Planted(mem.Pitch, mem.Square, mem.At, plant.Spacing);
                    VillagerSkills.Gain(context.Villager, Skill.Farming, 1d);
                    if (!string.IsNullOrEmpty(plant.Seed))
                        ChronicleLog.Note(context.Villager, ChronicleSection.Used, plant.Seed, plant.SeedCount);
                    context.State.MarkProgress();
                    // The bag is saved after sowing so the spent seed stays spent across a reload.
                    if (context.Villager.TryGetComponent(out ZNetView view)) VillagerInventory.Persist(context.Bag, view);
                    Forget(mem);
                    return JobOutcomes.Completed(context.State, planting, out doing);
                case SowResult.Refused:
                    survey?.Bad(mem.Pitch, mem.Square);
                    Forget(mem);
                    return JobOutcomes.Running(said, out doing);
                case SowResult.NoSeed:
                    Forget(mem);
                    why = LineWhy.NoSeed;
                    doing = said;
                    return JobResult.Skipped;
            }
            // Any other sow result marks the square bad so it is not offered again.
            survey?.Bad(mem.Pitch, mem.Square);
            Forget(mem);
            return JobOutcomes.Running(said, out doing);
        }

        /// <summary>Choose a free square in a field that sows and takes the plant, one the
        /// plant fits, and note it. A square the plant does not fit is marked bad and not
        /// looked at again. Where the plant needs tilled ground and the job may not break
        /// it, only ready ground counts.</summary>
        private static bool Square(JobContext context, Plantable plant, string item, float pitch, FarmMemory mem, out LineWhy why)
        {
            why = LineWhy.NoField;
            bool offered = false, payable = false;
            System.Func<Vector3, bool> ready = null;
            // The ready filter is passed to every Free call. It is only applied as a requirement
            // when the job may not break ground.
            if (plant.NeedsCultivated) ready = ground => Sowing.GroundIsReady(plant, FieldSurvey.Ground(ground));
            foreach (WorkAreaRecord field in FieldPick.Fields(context.Colony, context.Job, context.Villager))
            {
                if (!field.Sow || !FieldPick.Takes(field, plant, item)) continue;
                offered = true;
                FieldSurvey survey = FieldSurvey.Of(field);
                if (survey == null || !FieldPick.Grows(survey, plant)) continue;
                payable = true;

                // Look at a few free squares, marking those the plant does not fit.
                int found = -1;
                Vector3 point = Vector3.zero;
                bool fits = false;
                for (int look = 0; look < SquaresPerLook; look++)
                {
                    // The villager's position and id are passed so the survey can pick a nearby
                    // square and keep it for this villager.
                    if (!survey.Free(pitch, context.Villager.transform.position, context.Villager.Id,
                        out found, out point, ready,
                        plant.NeedsCultivated && !context.Job.BreakGround,
                        false)) break;
                    if (Sowing.Fits(plant, point, out _)) { fits = true; break; }
                    // Squares the plant does not fit are marked bad, so each look advances to
                    // another square.
                    survey.Bad(pitch, found);
                }
                if (!fits) continue;

                // A square more than a metre past the field's radius is refused and kept out
                // of later searches rather than walked to.
                if (Utils.DistanceXZ(point, survey.Centre) > survey.Radius + 1f)
                {
                    Log.Warning(string.Format("[farm] {0}: square {1} of '{2}' is {3:0} m from its centre (radius {4:0}) - refused",
                        context.State.Name, found, field.Name, Utils.DistanceXZ(point, survey.Centre), survey.Radius));
                    survey.Bad(pitch, found);
                    continue;
                }
                if (Chatter.Due("[farm-square] " + context.Villager.Id))
                    Chatter.Say("[farm-square] " + context.Villager.Id,
                        $"[farm] {context.State.Name} plants {plant.Label} at ({point.x:0}, {point.y:0}, {point.z:0}) "
                        + $"in '{field.Name}' at ({survey.Centre.x:0}, {survey.Centre.z:0}) r={survey.Radius:0}, "
                        + $"{Utils.DistanceXZ(point, context.Villager.transform.position):0} m from where it stands");
                mem.Field = WorkAreas.IdOf(field);
                mem.Square = found;
                mem.Pitch = pitch;
                mem.At = point;
                why = LineWhy.None;
                return true;
            }
            // The reason reports the first check that failed across all fields. No field taking
            // the plant gives NoField. None whose climate grows it gives WrongBiome. Otherwise, if
            // the job cannot break ground, it is GroundUnbroken, and if it can, FieldsFull.
            why = !offered ? LineWhy.NoField
                : !payable ? LineWhy.WrongBiome : plant.NeedsCultivated && !context.Job.BreakGround ? LineWhy.GroundUnbroken : LineWhy.FieldsFull;
            return false;
        }

        /// <summary>Drop the square and plant being worked, and the walk toward them.</summary>
        private static void Forget(FarmMemory mem)
        {
            mem.Square = -1;
            mem.Plant = string.Empty;
            mem.Tries = 0;
            mem.BrokeAt = -100f;
            // Clearing the walk target and the arrived flag makes the next square start a fresh
            // approach.
            mem.Walking = ZDOID.None;
            mem.Arrived = false;
        }

        /// <summary>Give up on the crop or the square it could not reach.</summary>
        public string Abandon(JobContext context, global::Jalnolor.Jobs.Lines.JobLine line)
        {
            FarmMemory mem = Mem(context);
            // Abandoning a crop takes priority. The square is kept, so a crop and a square are
            // never both dropped in one call.
            if (!mem.Crop.IsNone())
            {
                Unreachable.Refuse(context.Villager, mem.Crop, Unreachable.Cause.GaveUp);
                mem.Crop = ZDOID.None;
                return "gave up on a crop it could not reach";
            }
            // With no square held, Square is -1 and the Bad call receives that value.
            FieldSurvey.Of(WorkAreas.ById(context.Colony.State, mem.Field))?.Bad(mem.Pitch, mem.Square);
            Forget(mem);
            return "gave up on a square it could not reach";
        }

        /// <summary>Farming always reaps as farming; a line only decides what gets sown.</summary>
        public JobKind Effective(JobDefinition job, global::Jalnolor.Jobs.Lines.JobLine line) => JobKind.Farm;
    }
}
