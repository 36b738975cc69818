/*
 * Draws one job's detail card and turns taps on it into saved changes. Every setting change goes
 * through JobViews.Edit, which rereads the Kolony's job list, changes the job with this card's id
 * and writes the whole list back, so no job object from an earlier draw is what gets saved. Kinds
 * for which HasLines is true get a pinned Items/Settings switch, kept in the view state under
 * "tab". The Items tab draws only the item list; Settings draws the name, places, gear, kind rows,
 * runners and the copy and delete buttons. Undoable actions are Edit records whose Run, Undo and
 * After lambdas share locals captured when the row is drawn, and a static Arriving table keeps a
 * brand-new job's card valid for a short while.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Jobs.Farm;
using Jalnolor.Jobs.Gather;
using Jalnolor.Jobs.Haul;
using Jalnolor.Jobs.Herd;
using Jalnolor.Jobs.Lines;
using Jalnolor.Jobs.Make;
using Jalnolor.Jobs.Tend;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers;
using UnityEngine;
using static Jalnolor.Resources.Planting;

namespace Jalnolor.Gui
{
    internal static partial class JobViews
    {
        // One job's card: its items on one tab, its settings, places, gear and runners on the other.
        internal sealed class Card : View
        {
            /// <summary>
            /// The job's id is all the card holds. Every draw looks the job up again through Find,
            /// so the card follows whatever JobsIndex.Current returns now instead of a copy taken
            /// when it opened.
            /// </summary>
            private readonly string _id;
            internal Card(string id) => _id = id;
            /// <summary>
            /// Falls back to "Job" while Find returns null, as in the moments after Made and before
            /// the job list contains the new job.
            /// </summary>
            internal override string Title => Find()?.Name ?? "Job";
            /// <summary>
            /// Keyed by the job id, so each job gets its own card view.
            /// </summary>
            internal override string Key => "Job:" + _id;
            /// <summary>
            /// The card shows place names, item labels, stock-driven lines and runners, so a change
            /// to any of these four redraws it.
            /// </summary>
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Stock | Signal.Villagers;
            /// <summary>
            /// The subtitle is the kind's description; it is null when the job cannot be found.
            /// </summary>
            internal override string Subtitle(Draw d) { var job = Find(); return job != null ? JobDefinition.Describe(job.Kind) : null; }
            /// <summary>
            /// Looks the id up in the current job list; returns null when the job was deleted or
            /// has not been listed yet.
            /// </summary>
            private JobDefinition Find() => JobDefinition.ById(JobsIndex.Current(Colony), _id);

            // A job just made shows for a beat before the Kolony round trip returns it.
            private static readonly Dictionary<string, float> Arriving = new Dictionary<string, float>();
            /// <summary>
            /// Stamps the id with the current unscaled time, so neither a paused game nor a changed
            /// time scale stretches the grace period in Valid. A second call for the same id
            /// restarts the window.
            /// </summary>
            internal static void Made(string id) => Arriving[id] = UnityEngine.Time.unscaledTime;
            /// <summary>
            /// Stays valid while the job exists, or for ten seconds after Made: made at 100.0 s,
            /// the card is still valid at 109.9 s, and at 110.0 s it closes if the job never
            /// appeared.
            /// </summary>
            internal override bool Valid(Draw d)
                => Find() != null || (Arriving.TryGetValue(_id, out float at) && UnityEngine.Time.unscaledTime - at < 10f);

            // The card of a verb with items opens on Items; Settings carries the rest.
            private const string TabItems = "items";
            /// <summary>
            /// These are the values stored under the "tab" state key. OnItems only tests for
            /// TabItems, so any other stored value counts as Settings.
            /// </summary>
            private const string TabSettings = "settings";

            /// <summary>
            /// One pinned row, the tab switch, for kinds with an item list and none otherwise. This
            /// matches the early return in Pinned.
            /// </summary>
            internal override int PinnedRows
            {
                get { JobDefinition job = Find(); return job != null && HasLines(job.Kind) ? 1 : 0; }
            }

            internal override void Pinned(Draw d, Pane pane)
            {
                JobDefinition job = Find();
                // Draws nothing when the job is gone, its kind has no lines, or the pane declines
                // the pinned "tabs" row.
                if (job == null || !HasLines(job.Kind) || !pane.Pinned(out Row row, "tabs")) return;
                // The Items label carries the line count; a job with three lines reads "Items
                // (3)".
                string[] labels = { $"Items ({job.Lines.Count})", "Settings" };
                // Segment 0 is Items and 1 is Settings. Picking one stores the tab and resets
                // paging through ShowTab.
                row.Segmented(labels, OnItems(d) ? 0 : 1, i => ShowTab(d, i == 0), W.Fill, true, (string)null, "tab");
            }

            /// <summary>
            /// With nothing stored yet, the default is TabItems, so a card with lines first opens
            /// on its Items tab.
            /// </summary>
            private static bool OnItems(Draw d) => d.State.Get("tab", TabItems) == TabItems;

            private static void ShowTab(Draw d, bool items)
            {
                d.State.Set("tab", items ? TabItems : TabSettings);
                // Paging restarts at the first page, so a page index reached on one tab is not
                // carried into the other tab's body.
                d.State.Page = 0;
            }

            internal override void Draw(Draw d, Pane pane)
            {
                // The colony and the job are read once per draw. The lambdas below capture colony
                // but edit by _id, so a tap changes the job as it is saved at tap time.
                Settlement colony = Colony;
                JobDefinition job = Find();
                // Shown during the Arriving window, when Valid holds but the job is not yet in the
                // list.
                if (job == null) { pane.Empty("Making the job..."); return; }

                // A locked kind's card opens read-only, with the unlock shown.
                bool locked = !Core.FeatureGates.Job(job.Kind);
                if (locked) LockedViews.Banner(pane, Rules.Locks.Of(job.Kind));
                // ReadOnly is set before any row is drawn, so every row of a locked kind is inert;
                // each way out of Draw sets it back to false.
                pane.ReadOnly = locked;
                bool lines = HasLines(job.Kind);

                // On the Items tab the body is the verb's item list alone.
                if (lines && OnItems(d))
                {
                    DrawLines(d, pane, colony, job);
                    // The read-only flag is cleared on this early return, as it is before the
                    // danger row at the end of Draw.
                    pane.ReadOnly = false;
                    return;
                }
                if (pane.TryRow(out Row name))
                {
                    name.Caption("Name");
                    name.TextField(job.Name, typed =>
                    {
                        string trimmed = (typed ?? string.Empty).Trim();               // whitespace is not a name
                        // Only a non-empty trimmed name is saved. Clearing the field, or typing
                        // only spaces, leaves the saved name as it was.
                        if (trimmed.Length > 0) Edit(colony, _id, j => j.Name = trimmed);
                    }, W.Fill, "A name", true, (string)null, "name");
                }
                // Places come right after the name, above the items summary, gear and the kind's
                // own rows.
                DrawPlaces(d, pane, colony, job);
                // At a glance, what its item list holds; the Items tab has it all.
                if (lines && pane.TryRow(out Row listed, "listed"))
                {
                    // One label per line, in the list's order. An empty list reads "none yet" in
                    // the muted tone.
                    List<string> names = new List<string>();
                    foreach (JobLine line in job.Lines) names.Add(ItemCatalogue.Label(line.Item));
                    listed.Caption("Items");
                    // AsManyAsFit is given a width of 300 and the bold 16 measure, so it fits the
                    // names into that width.
                    listed.Label(names.Count == 0 ? "none yet"
                        : Ui.Rules.FitRules.AsManyAsFit(names, 300f, Ui.TextMeasure.For(d.Theme.Bold, 16)),
                        W.Fill, names.Count == 0 ? Tone.Muted : Tone.Body);
                    // This button switches to the Items tab through ShowTab instead of opening
                    // another view.
                    listed.Button("Items ›", W.Of(Size.M), () => ShowTab(d, true),
                        Look.Secondary, true, (string)null, "toitems");
                }
                if (pane.TryRow(out Row gear))
                {
                    gear.Caption("Gear");
                    // The label summarises the preset that GearPresets.ForJob gives for the job as
                    // drawn.
                    gear.Label(Picks.GearSummary(GearPresets.ForJob(job)), W.Fill, Tone.Body);
                    // The gear view reads the preset again through Find when it needs it. Saving
                    // sets Gear and clears Kit inside one Edit, so both change in a single write.
                    gear.Button("Change ›", W.Of(Size.M), () => d.Open(new Picks.GearView($"Gear for {job.Name}", "job:" + _id,
                            () => GearPresets.ForJob(Find()), p => Edit(colony, _id, j => { j.Gear = p; j.Kit.Clear(); }))),
                        Look.Secondary, true, (string)null, "gear");
                }
                // Runners kept from work outside the places this job works at; the fix is one tap.
                int walking = OutsideWork(colony, job, out int hands);
                // walking is the largest count any single runner reports, and hands is how many
                // runners report any; see OutsideWork. The warning shows only when some loaded
                // runner reports a count above zero.
                if (walking > 0)
                {
                    pane.Warning($"Walking past {walking} thing(s) outside its places ({hands} villager(s) say so).",
                        Tone.Accent, "Work everywhere", () =>
                        {
                            // The empty token stands for the whole Kolony and goes first. It is
                            // followed by every structure flagged as a work area and every drawn
                            // work-area token, and the list replaces the job's places in one
                            // write.
                            List<string> everywhere = new List<string> { string.Empty };
                            foreach (var record in GuiStructures.Of(colony))
                                if ((record.Capabilities & StructureCapability.WorkArea) != 0) everywhere.Add(record.PersistentId);
                            foreach (WorkAreaRecord area in WorkAreas.Areas(colony.State)) everywhere.Add(area.Token);
                            Edit(colony, _id, j => j.Areas = everywhere);
                            // The message uses the name captured at draw time, not a fresh read.
                            d.Say($"{job.Name} now works everywhere the Kolony reaches.", Tone.Good);
                        }, "outside");
                }
                // Kind rows come after the common ones and before the runners. DrawKind has no
                // case for some kinds, and those get no extra rows.
                DrawKind(d, pane, colony, job);
                DrawRunners(d, pane, colony, job);
                pane.ReadOnly = false;                  // the copy and delete buttons stay live even where the rows are locked
                if (pane.TryRow(out Row danger))
                {
                    // Set by Run and read by Undo and After of the same Edit. Each draw makes a
                    // new variable, so one tap's copy id is never seen by a button from another
                    // draw.
                    string copied = null;
                    danger.Button("Duplicate", W.Of(Size.L), () => d.Do(new Edit
                        {
                            Label = $"Duplicate {job.Name}",
                            Run = () =>
                            {
                                // Duplicate returns the new ids in order. Find(_ => true) takes
                                // the first one, or null when the job was already gone and nothing
                                // was made.
                                copied = Duplicate(colony, new List<string> { _id }).Find(_ => true);
                                // The copy's name is read from a fresh GetJobs, because
                                // JobCopyRules.NameFor may have changed it to avoid a taken name.
                                return copied == null ? Result.Unchanged
                                    : Result.Done($"Made '{JobDefinition.ById(colony.State.GetJobs(), copied)?.Name}' - the same settings and items, run by nobody yet.");
                            },
                            // Nothing ever ran the copy, so removing it is exact.
                            Undo = () => Remove(colony, new List<string> { copied }) > 0
                                ? Result.Done("Took the copy away.") : Result.Unchanged,
                            // The copy opens beside the original, already chosen.
                            After = () =>
                            {
                                // After does nothing when Run made no copy.
                                if (copied == null) return;
                                // Made stamps the copy's id, so its card is Valid before JobsIndex
                                // lists it; then the copy is selected.
                                Card.Made(copied);
                                d.Select(copied);
                            },
                        }),
                        Look.Secondary, true, "Make another job like this one - then change what differs", "duplicate");
                    danger.Spacer(W.Fill);
                    // Run stores the index and the job object it removed here, so Undo can put
                    // that same object back in place. The values -1 and null mean Run removed
                    // nothing.
                    int removedAt = -1;
                    JobDefinition removed = null;
                    danger.Danger("Delete job", W.Of(Size.L), new Edit
                    {
                        Label = $"Delete {job.Name}",
                        Confirm = Confirm.TwoPress,
                        ArmedLabel = "Delete?",
                        Run = () =>
                        {
                            List<JobDefinition> jobs = colony.State.GetJobs();
                            // The index is found on a fresh read. A job that is already gone makes
                            // Run report Unchanged without writing anything.
                            removedAt = jobs.FindIndex(j => j.Id == _id);
                            if (removedAt < 0) return Result.Unchanged;
                            removed = jobs[removedAt];
                            jobs.RemoveAt(removedAt);
                            // The whole list is written back without the job. The message says
                            // villagers' lists drop it shortly, so their queues are not edited
                            // here.
                            colony.State.SetJobs(jobs);
                            return Result.Done($"Deleted {job.Name}. It leaves villagers' lists shortly.");
                        },
                        // The job goes back where it sat, all its items and settings.
                        Undo = () =>
                        {
                            List<JobDefinition> jobs = colony.State.GetJobs();
                            // Undo does nothing when Run removed nothing, and it never adds a
                            // second job when one with the same id already exists again.
                            if (removed == null || jobs.Exists(j => j.Id == removed.Id)) return Result.Unchanged;
                            // The old index is clamped into the current list. A job removed from
                            // index 3 of a list that now holds 2 jobs goes in at index 2, the end.
                            jobs.Insert(System.Math.Min(System.Math.Max(0, removedAt), jobs.Count), removed);
                            colony.State.SetJobs(jobs);
                            return Result.Done($"{job.Name} is back.");
                        },
                        After = d.Back,
                    }, true, (string)null, "delete");
                }
            }

            // Where the job works: its places, and for one named place the reach the job works it with.
            private void DrawPlaces(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // The structure records are read once here and used for the place label.
                List<StructureRecord> records = GuiStructures.Of(colony);
                if (pane.TryRow(out Row area))
                {
                    area.Caption("Places", "Where it works: the Kolony's own reach, and any work areas chosen.");
                    // Where names the first place and adds a count of the rest, with how many of
                    // those are gone.
                    area.Label(JobViews.Where(records, job), W.Fill, Tone.Body);
                    // The picker opens ticked with Chosen's list. job.Areas is passed as well, so
                    // structures that lost their flag still show by name. The choice replaces
                    // Areas in one Edit.
                    area.Button("Change ›", W.Of(Size.M),
                        () => d.Open(PlacesPicker(colony, "places:" + _id, Chosen(colony, job), job.Areas, chosen =>
                            Edit(colony, _id, j => j.Areas = chosen))),
                        Look.Secondary, true, (string)null, "places");
                }
                // Only a job with at least one named place gets the Reach slider. A job that works
                // only the whole Kolony returns here.
                JobDefinition named = NamedPlace(job);
                // NamedPlace copies the job's WorkRadius into the one-place job whose radius is
                // read just below.
                if (named == null) return;
                // The slider starts at the named place's radius and reaches as far as the job's sweep, or the
                // widest of its named places.
                float existing = WorkArea.For(colony, named).Radius;
                float sweep = GroundSweep.RadiusFor(job.Kind);           // 0 where this job has no sweep
                // A worked case: a named place read at 40 m, no sweep (0) and a widest place of 60
                // m gives max(40, max(128, 60)) = 128 as the slider's top. With a 200 m sweep the
                // top is 200. Because existing is part of the max, the slider's start is never
                // above its top.
                float floor = Mathf.Max(existing, Mathf.Max(sweep > 0f ? sweep : 128f, WidestNamedPlace(colony, job)));
                if (pane.TryRow(out Row reach))
                {
                    reach.Caption("Reach");
                    // The slider runs from 8 m up to that top in 4 m steps, shown in whole metres.
                    // Moving it saves WorkRadius on the job.
                    reach.Slider(existing, 8f, floor, 4f, v => $"{v:F0} m",
                        v => Edit(colony, _id, j => j.WorkRadius = v), W.Fill, true, true, null, "reach");
                }
                // Once set, the job's own reach wins over each place's, and one tap hands it back.
                if (job.WorkRadius > 0f)
                    pane.Warning("Its own reach overrides each flag's.", Tone.Warn, "Use each place's own",
                        () => Edit(colony, _id, j => j.WorkRadius = 0f), "ownreach");
            }

            // The Items tab: the verb's item list, with its picker's words, what an empty list says and how it is worked.
            private void DrawLines(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // Each kind draws the shared LineCard with its own key prefix, work instance,
                // picker words, empty-list wording and help text. The last three arguments are
                // null or callbacks: Make passes Quality and Herd passes Keep, each drawing a
                // per-line row, and every kind except Gather passes a hook that receives an added
                // item. The five kinds HasLines accepts each have a case.
                switch (job.Kind)
                {
                case JobKind.Gather:
                    // Gather's empty wording switches on GatherFrom being non-zero at all; the
                    // other kinds each test their own bits of the same field.
                    LineCard.Draw(d, pane, "gather:" + _id, colony, job, GatherWork.Instance, OrderEditor.Gathering,
                        job.GatherFrom != 0 ? "Working out what it gathered before..." : "Nothing listed - choose what to gather.",
                        "Gathered up to the Kolony's limit for it; the furthest below its limit comes first. No limit: "
                        + "until storage and the overflow are full.", null, null, null);
                    break;
                case JobKind.Make:
                    LineCard.Draw(d, pane, "make:" + _id, colony, job, MakeWork.Instance, Making,
                        (job.GatherFrom & 80) != 0 ? "Taking up what the benches and stations made before..." : "Nothing listed - choose what to make.",
                        "Made up to the Kolony's limit for it - a starting one is set when you add it; clear it to make "
                        + "without end. Every copy below its ★ is upgraded. Items take turns; a dish a batch at a time.",
                        null, Quality, added => ItemViews.SetStock(colony, added, entry =>
                        {
                            // A new Make line gets a starting limit only when its stock entry has
                            // none: 20 when the item's engine is Cook, and 1 otherwise. A limit
                            // that already exists is kept.
                            if (!entry.Limited) entry.StopAt = MakeWork.EngineOf(added) == MakeEngine.Cook ? 20 : 1;
                            return entry;
                        }));
                    break;
                // Farm passes the added crop to FarmWork.Added along with a callback, and that
                // callback writes any stock change through ItemViews.SetStock.
                case JobKind.Farm:
                    LineCard.Draw(d, pane, "farm:" + _id, colony, job, FarmWork.Instance, Growing,
                        (job.GatherFrom & 32) != 0 ? "Taking up what the fields grew before..." : "Nothing listed - choose what to grow.",
                        "Grown up to the Kolony's limit for it, counting what is already growing (one is set when you add "
                        + "it). Its seed is kept back for it; below that, its seed is grown first. Crops take turns.",
                        null, null, added => FarmWork.Added(colony, added, (item, change) => ItemViews.SetStock(colony, item, change)));
                    break;
                case JobKind.Tend:
                    LineCard.Draw(d, pane, "tend:" + _id, colony, job, TendWork.Instance, Tending,
                        (job.GatherFrom & 128) != 0 ? "Taking up what the stations were fed before..." : "Nothing listed - choose what to make, or only keep the fires lit.",
                        "Made up to the Kolony's limit for it (one is set when you add it), counting what the stations are "
                        + "already making. Raws and fuel kept back are never used. Products take turns, a load at a time; "
                        + "what comes off goes in the tender's bag and on to a chest.",
                        null, null, added => ItemViews.SetStock(colony, added, entry =>
                        {
                            // A new Tend product with no limit yet starts at 50. A limit that
                            // already exists is kept.
                            if (!entry.Limited) entry.StopAt = 50;
                            return entry;
                        }));
                    break;
                case JobKind.Herd:
                    LineCard.Draw(d, pane, "herd:" + _id, colony, job, HerdWork.Instance, Herding,
                        "Nothing listed - choose which animals to keep.",
                        "Hungry ones are fed with what they eat (food kept back is never used) - and a fed animal breeds. "
                        + "Eggs kept warm hatch until the hens are at their number, then they are collected.",
                        null, Keep, added => Edit(colony, _id, j =>
                        {
                            // The line is found by its item on the fresh job. A target of 1 or
                            // less is raised to 6; a target that is already above 1 is left alone.
                            int at = j.LineOf(added);
                            if (at >= 0 && j.Lines[at].Target <= 1) j.Lines[at].Target = 6;
                        }));
                    break;
                }
            }

            // The crops a Farm job can grow: every plant's yield, tagged with the biomes it grows in.
            private static System.Collections.Generic.List<Option> Crops(string query)
            {
                List<Option> all = new List<Option>();
                // offered removes repeats across plants before the query filter runs. An item that
                // several plants yield appears once, tagged with the biomes of the first plant
                // that yields it.
                HashSet<string> offered = new HashSet<string>();
                foreach (Plantable plant in Planting.All)
                    foreach (string item in plant.Yields)
                    {
                        if (!offered.Add(item)) continue;
                        string label = ItemCatalogue.Label(item);
                        if (!Picks.Match(query, label, item)) continue;
                        // GrownHow supplies each row's short description.
                        all.Add(ItemFacets.TagBiomes(new Option(item, label, null, item, GrownHow(item)), plant.Biomes));
                    }
                // Sorted by label, ignoring case, so the order does not depend on the planting
                // list's order.
                all.Sort((a, b) => string.Compare(a.Label, b.Label, System.StringComparison.OrdinalIgnoreCase));
                return all;
            }

            // One crop, in one short line: what it is sown from and the biomes it grows in. A product that no
            // plant gives says so instead.
            private static string GrownHow(string item)
            {
                // Asks FarmWork for the plant behind the item, passing a default Settlement and
                // null and discarding the out value.
                Plantable plant = Jobs.Farm.FarmWork.PlantFor(default(Settlement), item, null, out _);
                if (plant == null) return "no plant gives it";
                // An empty seed id reads "nothing". The result looks like "sown from <seed label>
                // · <biome>, <biome>".
                string seed = string.IsNullOrEmpty(plant.Seed) ? "nothing" : ItemCatalogue.Label(plant.Seed);
                // The biomes value is turned into text and passed to NameRules.Biomes; the names
                // it returns are joined with commas.
                return $"sown from {seed} · {string.Join(", ", Core.NameRules.Biomes(plant.Biomes.ToString()))}";
            }

            private void DrawFarm(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // The tooltip gives both states of BreakGround; the tick saves the flag through
                // Edit.
                CheckRow(pane, "Break new ground", job.BreakGround,
                    on => Edit(colony, _id, j => j.BreakGround = on),
                    "Unticked (the default): farmers do not till - crops that need tilled ground are sown only where you "
                    + "have tilled.\nTicked: they hoe the ground themselves where a crop needs it - hoed ground stays hoed.");
                // Farm's StationsRow explains fields and jumps to the Fields list.
                StationsRow(d, pane, JobKind.Farm);
            }

            // The dishes a cooking station can make.
            private static System.Collections.Generic.List<Option> Dishes(string query)
            {
                List<Option> all = new List<Option>();
                // Dishes that several recipes cook are offered once, keyed by the cooked item.
                HashSet<string> offered = new HashSet<string>();
                foreach (ProcessingOptions.Dish dish in ProcessingOptions.AllDishes())
                {
                    if (!offered.Add(dish.Cooked)) continue;
                    string label = ItemCatalogue.Label(dish.Cooked);
                    if (!Picks.Match(query, label, dish.Cooked)) continue;
                    // Each row's description is CookedHow for that dish.
                    all.Add(new Option(dish.Cooked, label, null, dish.Cooked, CookedHow(dish.Cooked)));
                }
                all.Sort((a, b) => string.Compare(a.Label, b.Label, System.StringComparison.OrdinalIgnoreCase));
                return all;
            }

            // One dish, in one short line: the raw it cooks from and the station that does it.
            private static string CookedHow(string dish)
            {
                System.Collections.Generic.List<string> raws = ProcessingOptions.RawsFor(dish);
                System.Collections.Generic.List<string> stations = ProcessingOptions.StationsFor(dish);
                // Only the first raw and the first station are named. With no raw it reads "no
                // station cooks it"; with a raw but no station it ends in "a cooking station".
                return raws.Count == 0 ? "no station cooks it"
                    : "from " + ItemCatalogue.Label(raws[0]) + " · "
                      + (stations.Count > 0 ? ProcessingPick.Label(stations[0]) : "a cooking station");
            }

            // What a Tend job tends: every product a station makes.
            private static System.Collections.Generic.List<Option> Tended(string query)
            {
                List<Option> all = new List<Option>();
                // Products made by several stations are offered once, keyed by the product.
                HashSet<string> offered = new HashSet<string>();
                foreach (ProcessingOptions.Dish dish in ProcessingOptions.AllProducts())
                {
                    if (!offered.Add(dish.Cooked)) continue;
                    string label = ItemCatalogue.Label(dish.Cooked);
                    if (!Picks.Match(query, label, dish.Cooked)) continue;
                    // TagProcessed adds the facet data that the Tend picker's Station facet
                    // filters on.
                    all.Add(ItemFacets.TagProcessed(new Option(dish.Cooked, label, null, dish.Cooked, TendedHow(dish.Cooked))));
                }
                all.Sort((a, b) => string.Compare(a.Label, b.Label, System.StringComparison.OrdinalIgnoreCase));
                return all;
            }

            private static string TendedHow(string product)
            {
                System.Collections.Generic.List<string> raws = Jobs.Tend.TendWork.Raws(product);
                // With no raws: a product that is only collected names its first station (or "its
                // station"), a dish is sent to a Make job, and anything else reads "no station
                // makes it".
                if (raws.Count == 0)
                    return Jobs.Tend.TendWork.CollectedOnly(product)
                        ? "collected from " + (ProcessingOptions.StationsFor(product).Count > 0
                            ? ProcessingPick.Label(ProcessingOptions.StationsFor(product)[0]) : "its station")
                        : ProcessingOptions.IsDish(product) ? "cooked at a grill or oven - a Make job's" : "no station makes it";
                System.Collections.Generic.List<string> stations = ProcessingOptions.StationsFor(product);
                // Three raws read "<first label> and 2 more"; a single raw reads its label alone.
                string from = raws.Count == 1 ? ItemCatalogue.Label(raws[0])
                    : $"{ItemCatalogue.Label(raws[0])} and {raws.Count - 1} more";
                // Only the first station is named; with none it ends in "a station".
                return "from " + from + " · " + (stations.Count > 0 ? ProcessingPick.Label(stations[0]) : "a station");
            }

            private void DrawTend(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // The fire row has its own key, so it is kept apart from the Stations row drawn
                // after it.
                if (pane.TryRow(out Row fires, "fires"))
                {
                    fires.Caption("Keep fires lit",
                        "Hearths, braziers, torches and standing fires in this job's places, kept in their own fuel.\n"
                        + "After dark: lit from dusk to dawn - light when you want it, no wood burnt at noon.\n"
                        + "Always: day and night.\nOff: fires are left alone.\n"
                        + "Fuel kept back on the Stock list is never burnt. Pause a fire on its own card to leave it out.");
                    // The segment index and FireMode are converted into each other by casts both
                    // ways, so FireModes must stay in the enum's order.
                    fires.Segmented(FireModes, (int)job.KeepFires,
                        i => Edit(colony, _id, j => j.KeepFires = (FireMode)i), W.Fill, true, (string)null, "fires");
                }
                // Tend's StationsRow explains registered stations and jumps to the Tending list.
                StationsRow(d, pane, JobKind.Tend);
            }

            // What a Herd job herds: every animal kind that can be kept, with its icon and what it eats.
            private static System.Collections.Generic.List<Option> Herdable(string query)
            {
                List<Option> all = new List<Option>();
                // Kinds are not deduplicated here; each kind HerdKinds.All gives becomes one row.
                foreach (string kind in Jobs.Herd.HerdKinds.All())
                {
                    string label = Jobs.Herd.HerdKinds.Label(kind);
                    if (!Picks.Match(query, label, kind)) continue;
                    string icon = Jobs.Herd.HerdKinds.Icon(kind);
                    // An empty icon string is passed as null, so the option has no icon rather
                    // than an empty one.
                    all.Add(new Option(kind, label, null, icon.Length > 0 ? icon : null, EatsWhat(kind)));
                }
                all.Sort((a, b) => string.Compare(a.Label, b.Label, System.StringComparison.OrdinalIgnoreCase));
                return all;
            }

            // What an animal eats, in one short phrase: up to three food names, then "...".
            private static string EatsWhat(string kind)
            {
                System.Collections.Generic.List<string> food = Jobs.Herd.HerdKinds.Food(kind);
                // A kind with no food list says it eats nothing it is fed.
                if (food.Count == 0) return "eats nothing it is fed";
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                // At most the first three foods are named; five foods read "eats a, b, c...".
                for (int i = 0; i < food.Count && i < 3; i++) names.Add(ItemCatalogue.Label(food[i]));
                return "eats " + string.Join(", ", names) + (food.Count > 3 ? "..." : string.Empty);
            }

            private void DrawHerd(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // The tooltip spells out which animals culling never takes; the tick only saves
                // CullExtras.
                CheckRow(pane, "Cull extras", job.CullExtras, on => Edit(colony, _id, j => j.CullExtras = on),
                    "Ticked: above an animal's number, the lowest-level grown ones are culled for their meat and hide - "
                    + "never one you named, saddled or that follows someone, and never the last pair. What falls is "
                    + "picked up and stored.\nUnticked: nothing is culled.");
                // An information row with no setting: herding follows the job's places and leaves
                // wild animals alone.
                if (pane.TryRow(out Row places, "where"))
                {
                    places.Caption("Where");
                    places.Label("the animals in this job's places - tamed ones only", W.Fill, Tone.Muted,
                        "Set the job's places round your pens. Wild animals are left alone.");
                }
            }

            // One kind's number to keep: grown, young and eggs hatching together - below it they breed,
            // past it Cull extras culls.
            private void Keep(Row row, JobLine line)
            {
                string item = line.Item;
                row.Label("keep", W.Of(Size.S), Tone.Muted,
                    "How many to keep - grown, young and eggs hatching all count. Below it they breed; above it, Cull extras culls.",
                    TextAnchor.MiddleRight);
                // Shows HerdRules.Keep of the saved target, within 1 to 99. A change finds the
                // line again by item, because its index may differ in the fresh read, and never
                // saves less than 1.
                row.Number(HerdRules.Keep(line.Target), 1, 99,
                    v => Edit(Colony, _id, j => { int at = j.LineOf(item); if (at >= 0) j.Lines[at].Target = System.Math.Max(1, v); }),
                    key: "keep:" + item);
            }

            // What a Make job crafts: every bench order the Kolony knows, found by its item or bench name, and the
            // dishes a Make line cooks.
            private static System.Collections.Generic.List<Option> Makeable(string query)
            {
                List<Option> all = new List<Option>();
                // Craft rows match on display name or item, and only items CraftCatalogue.Known
                // accepts are kept. They come in the catalogue's order, tagged by station and
                // kind.
                foreach (CraftOption option in CraftCatalogue.Craftable())
                    if (Picks.Match(query, option.Display, option.Item) && CraftCatalogue.Known(option.Item))
                        all.Add(ItemFacets.TagKind(ItemFacets.TagStation(
                            new Option(option.Item, option.Display, null, option.Item, MadeAt(option)), option.Station)));
                // Cooked dishes follow, already sorted by Dishes. The whole list is not re-sorted,
                // so craft rows always come before dishes.
                foreach (Option dish in Dishes(query))
                    if (MakeWork.EngineOf(dish.Id) == MakeEngine.Cook)
                        all.Add(ItemFacets.TagKind(ItemFacets.TagProcessed(dish)));
                return all;
            }

            // Its order's station, in words: with its level where above one, and upgrade-only orders marked.
            private static string MadeAt(CraftOption option) => option.UpgradeOnly
                ? option.Station + " - upgrade only" : option.MinLevel > 1
                ? $"{option.Station} · level {option.MinLevel}" : option.Station;

            // A made item's line on the Make picker: its station and level, or how a cooked dish is made.
            private static string MadeWhere(string item)
            {
                // A dish whose engine is Cook is described the way the Dishes picker describes it.
                if (MakeWork.EngineOf(item) == MakeEngine.Cook) return CookedHow(item);
                // The first craft option for the item is used. With none it reads "no station
                // makes it".
                CraftOption option = System.Linq.Enumerable.FirstOrDefault(CraftCatalogue.Craftable(), o => o.Item == item);
                return option != null ? MadeAt(option) : "no station makes it";
            }

            /// <summary>
            /// The Cook tick is hidden only when it is already ticked and no listed line is a Cook
            /// dish. While unticked it always shows, so cooking can be turned on before a dish is
            /// listed.
            /// </summary>
            private void DrawMake(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // The Cook tick shows where a dish is listed, or while it is unticked.
                if (job.Lines.Exists(line => MakeWork.EngineOf(line.Item) == MakeEngine.Cook) || !job.MakeCooks)
                    CheckRow(pane, "Also cook (grills and ovens)", job.MakeCooks,
                        on => Edit(colony, _id, j => j.MakeCooks = on),
                        "Ticked: each dish listed is cooked at a registered cooking station - raw food loaded, watched "
                        + "and taken off before it burns; the fire and an oven's fuel seen to.\n"
                        + "Unticked: dish lines wait; this job only crafts.");
                // MakeParts is saved through Edit; the tooltip gives a worked chain of parts.
                CheckRow(pane, "Make missing parts", job.MakeParts,
                    on => Edit(colony, _id, j => j.MakeParts = on),
                    "Ticked: a material it lacks that a bench can make is made first - bronze before bronze nails, "
                    + "as deep as it goes.\nUnticked: a line short of a material waits until the material is in the chests.");
                // MakeMends is saved through Edit; the tooltip gives both states.
                CheckRow(pane, "Also mend worn gear", job.MakeMends,
                    on => Edit(colony, _id, j => j.MakeMends = on),
                    "Ticked: worn gear in the chests is mended at a bench that can, taking turns with making and upgrading.\n"
                    + "Unticked: this job only makes and upgrades.");
            }

            // One upgradeable item's quality to bring every copy up to.
            private void Quality(Row row, JobLine line)
            {
                // Items whose MaxQuality is 1 or less get no quality row.
                int max = CraftCatalogue.MaxQuality(line.Item);
                if (max <= 1) return;                             // nothing stronger to bring it to
                string item = line.Item;
                row.Label("to ★", W.Of(Size.S), Tone.Muted,
                    "Every copy in the chests below this is upgraded at a bench of the level it needs; "
                    + "villagers bring their own gear up too.", TextAnchor.MiddleRight);
                // The shown value and the saved value both go through UpgradeRules.Clamp against
                // max. The line is found again by item in the fresh read.
                row.Number(UpgradeRules.Clamp(line.Target, max), 1, max,
                    v => Edit(Colony, _id, j => { int at = j.LineOf(item); if (at >= 0) j.Lines[at].Target = UpgradeRules.Clamp(v, max); }),
                    key: "quality:" + item);
            }
            /// <summary>
            /// One row that shows and picks a mix of item ids and kind numbers. KindOptions.Merged
            /// joins the two lists into the picker's single choice list, and Split parts the answer
            /// back into both lists, which set receives together.
            /// </summary>
            private void ItemsRow(Draw d, Pane pane, string caption, string none, List<string> items, List<int> kinds,
                System.Action<List<string>, List<int>> set)
            {
                // The row key includes the caption, so Haul's "Which items" and "Never handles"
                // rows have distinct keys.
                if (!pane.TryRow(out Row row, "items:" + caption)) return;
                row.Caption(caption);
                row.Label(Picks.Summary(items, kinds, none), W.Fill, Tone.Body);
                // The picker key joins the caption and the job id, so each job's picker keeps its
                // own state.
                row.Button("Change ›", W.Of(Size.M),
                    () => d.Open(new PickerView(caption, caption + _id, Picks.ItemsAndCategories, Picks.Describe,
                        KindOptions.Merged(items, kinds), true, chosen =>
                        { KindOptions.Split(chosen, out List<string> its, out List<int> ks); set(its, ks); })),
                    Look.Secondary, true, (string)null, "change");
            }

            /// <summary>
            /// The same shape as ItemsRow, for a plain list of ids: label turns each id into text,
            /// search feeds the picker, and set receives the whole new list.
            /// </summary>
            private void ListRow(Draw d, Pane pane, string caption, string none,
                List<string> chosen, System.Func<string, string> label,
                System.Func<string, List<Option>> search, System.Action<List<string>> set)
            {
                if (!pane.TryRow(out Row row, "list:" + caption)) return;
                row.Caption(caption);
                var names = new List<string>();
                foreach (string id in chosen) names.Add(label(id));
                // An empty choice shows the given none text; otherwise the labels are joined with
                // commas.
                row.Label(names.Count == 0 ? none : string.Join(", ", names), W.Fill, Tone.Body);
                row.Button("Change ›", W.Of(Size.M), () => d.Open(new PickerView(
                        caption, caption + _id, search, id => new Option(id, label(id)), chosen, true, set)),
                    Look.Secondary, true, (string)null, "change");
            }

            private static void CheckRow(Pane pane, string label, bool on, System.Action<bool> set, string tip = null)
            {
                // The row key is built from the label, so checks with different labels on one card
                // never share a row.
                if (!pane.TryRow(out Row row, "check:" + label)) return;
                // A caption-wide spacer takes the caption's place, since check rows have no
                // caption.
                row.Spacer(W.Caption);
                row.Check(on, set, label, true, tip, key: "check");
            }

            // Where a Farm or Tend job works, or what a station job sets up, with a jump to the structures that do it.
            private static void StationsRow(Draw d, Pane pane, JobKind kind)
            {
                // Only a Craft kind reads "crafting stations" and only Farm reads "fields"; every
                // other kind reads "stations".
                string station = kind == JobKind.Craft ? "crafting stations"
                    : kind == JobKind.Farm ? "fields" : "stations";
                if (!pane.TryRow(out Row row, "stations")) return;
                // Farm and Tend are captioned "Where"; any other kind reads "Set up on".
                row.Caption(kind == JobKind.Farm || kind == JobKind.Tend ? "Where" : "Set up on");
                row.Label(kind == JobKind.Farm
                        ? "its fields - any listed crop that grows there, unless a field is set aside for some"
                        : kind == JobKind.Tend ? "its registered stations and fires - fed and fuelled by the tenders"
                        : "each of its " + station + ": what to feed, make or sow",
                    W.Fill, Tone.Muted, kind == JobKind.Tend
                        ? "Any registered, in-use station in this job's places that makes a listed product. Pause one "
                          + "on its card to leave it out."
                        : null);
                // The jump opens the structures view on a tab chosen by kind: Fields for Farm,
                // Crafting for Craft, and Tending otherwise.
                row.Button("Stations ›", W.Of(Size.M), () => d.Jump("structures", null,
                        kind == JobKind.Farm ? "Fields" : kind == JobKind.Craft ? "Crafting" : "Tending"),
                    Look.Secondary, true, (string)null, "stations");
            }

            private void DrawRunners(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                pane.Section("Who runs this");
                // Runners lists members whose loaded record's work list contains this id.
                // Villagers whose record is not loaded here are not listed.
                List<ZDOID> runners = JobViews.Runners(colony, _id);
                // Each runner a chip that takes the job off them; Undo puts their whole list back as it was.
                if (pane.TryRow(out Row row, "runners"))
                {
                    if (runners.Count == 0)
                        row.Label(ColonyMirror.InUse ? "(only known near the villagers)" : "Nobody yet.", W.Fill, Tone.Muted);
                    foreach (ZDOID chosen in runners)
                    {
                        // Each chip's lambdas capture their own who and theirs, so Undo on one
                        // chip restores that villager's list alone.
                        ZDOID who = chosen;
                        List<string> theirs = null;        // the whole list, for Undo alone to put back
                        row.Chip(VillagerRoster.Name(who), Tone.Body, () => d.Do(new Edit
                            {
                                Label = $"Take {job.Name} off {VillagerRoster.Name(who)}",
                                Run = () =>
                                {
                                    ZDO z = Core.Records.Zdo(who);
                                    // Run takes a snapshot of the villager's whole work list
                                    // before removing the job. Without a loaded record there is no
                                    // snapshot, and Undo refuses.
                                    theirs = z != null ? new VillagerState(z).GetQueue() : null;
                                    // The chip counts as done only when Assignment.Remove reports
                                    // at least one change.
                                    return Assignment.Remove(new List<ZDOID> { who }, _id) > 0
                                        ? Result.Done($"{VillagerRoster.Name(who)} no longer runs {job.Name}.")
                                        : Result.Refused("Could not change their work.");
                                },
                                Undo = () => theirs != null && Assignment.Apply(new List<ZDOID> { who }, theirs) > 0
                                    ? Result.Done("Put it back.") : Result.Refused("Could not undo that.")
                            }), $"Take this job off {VillagerRoster.Name(who)}'s work list", "runner:" + who);
                    }
                    row.Spacer(W.Fill);
                }
                // Adding runners: ticking gives the job; unticking takes it back only from one who did not have it
                // before, and names those too far away to tell.
                if (pane.TryRow(out Row add, "addrunners"))
                {
                    add.Label("Adding puts it on the end of their work list; the rest of their work stays.",
                        W.Fill, Tone.Muted, "Hands this job out: chosen villagers drop their old orders and run this instead.");
                    // The picker's working state lives in locals made on this click. Every change
                    // callback of that picker shares them until it closes.
                    add.Button("+ Add villagers", W.Of(Size.L), () =>
                    {
                        HashSet<ZDOID> given = new HashSet<ZDOID>();     // the runners as the picker last showed them
                        // before fixes who ran the job at the time of the click. Those villagers
                        // are left out of the picker, so it offers only new runners.
                        List<ZDOID> before = new List<ZDOID>(runners);
                        // hadNot holds villagers ticked in this picker whose loaded work list
                        // lacked the job at that moment. They are the only ones that unticking may
                        // take the job back from.
                        HashSet<ZDOID> hadNot = new HashSet<ZDOID>();
                        d.Open(new PickerView(
                            $"Give {job.Name} to", "give:" + _id, query => Picks.Villagers(colony, query,
                                id => !before.Contains(id)), id =>
                            { return KolonyPick.TryId(id, out ZDOID who) ? new Option(id, VillagerRoster.Name(who)) : new Option(id, id); }, null, true, chosen =>
                            {
                                // Each callback diffs the picker's whole current choice against
                                // given, the choice at the previous callback.
                                HashSet<ZDOID> now = new HashSet<ZDOID>(Picks.Ids(chosen));
                                List<ZDOID> adding = new List<ZDOID>();
                                foreach (ZDOID who in now)
                                {
                                    // Villagers already ticked at the previous callback are
                                    // skipped; only newly ticked ones are added.
                                    if (given.Contains(who)) continue;
                                    adding.Add(who);
                                    ZDO zdo = Core.Records.Zdo(who);
                                    // A villager with no loaded record is added but never put in
                                    // hadNot, so unticking them later lands in unsure instead of
                                    // taking the job away.
                                    if (zdo != null && !new VillagerState(zdo).GetQueue().Contains(_id)) hadNot.Add(who);
                                }
                                List<ZDOID> taking = new List<ZDOID>();
                                List<string> unsure = new List<string>();
                                // For villagers unticked since the last callback: those in hadNot
                                // have the job taken back, and the rest are named in unsure
                                // because their earlier list was never read.
                                foreach (ZDOID who in given)
                                {
                                    if (now.Contains(who)) continue;
                                    if (hadNot.Remove(who)) { taking.Add(who); continue; }
                                    unsure.Add(VillagerRoster.Name(who));
                                }
                                // given moves to the new choice, so the next callback diffs
                                // against this one.
                                given = now;
                                // Each picker change becomes its own Edit through d.Do.
                                d.Do(Jalnolor.Ui.Edit.Of($"Give {job.Name}", () =>
                                {
                                    // Assignment.Add puts the job on the end of each list, as the
                                    // row's label says.
                                    if (adding.Count > 0) Assignment.Add(adding, new List<string> { _id });
                                    if (taking.Count > 0) Assignment.Remove(taking, _id);
                                    if (unsure.Count > 0)
                                        return new Result(Outcome.Done, $"Left {job.Name} on "
                                            + string.Join(", ", unsure.ToArray())
                                            + " - too far away to tell whether they had it before. Take it off on their card.");
                                    // now.Count counts everyone ticked in the picker so far, not
                                    // only those added by this callback. Two ticked villagers give
                                    // "2 villagers now run this job too."
                                    return Result.Done(now.Count == 0 ? "Nobody new runs this job."
                                        : now.Count == 1 ? "1 villager now runs this job too."
                                        : $"{now.Count} villagers now run this job too.");
                                }));
                            }));
                    }, Look.Primary, true, (string)null, "add");
                }
            }

            // The widest of the job's named places' own radii.
            private static float WidestNamedPlace(Settlement colony, JobDefinition job)
            {
                float widest = 0f;
                foreach (string token in job.Areas)
                {
                    if (string.IsNullOrEmpty(token)) continue;                 // the whole Kolony around its hearth
                    // Each token is measured through a one-place job carrying only the kind.
                    // WorkRadius is left unset here, unlike in NamedPlace.
                    widest = Mathf.Max(widest, WorkArea.For(colony, new JobDefinition
                    {
                        Kind = job.Kind,
                        Areas = new List<string> { token },
                    }).Radius);
                }
                // Returns 0 when the job has no named place. The caller's max then falls back to
                // the sweep or 128.
                return widest;
            }

            // A copy of the job bound to its first named place alone; none where it covers only the whole Kolony.
            private static JobDefinition NamedPlace(JobDefinition job)
            {
                foreach (string token in job.Areas)
                {
                    if (string.IsNullOrEmpty(token)) continue;                 // the whole Kolony around its hearth
                    // The copy keeps the kind and WorkRadius but only the first non-empty token.
                    // Later named places do not change what the slider reads.
                    return new JobDefinition
                    {
                        Kind = job.Kind,
                        WorkRadius = job.WorkRadius,
                        Areas = new List<string> { token },
                    };
                }
                // Returns null when Areas is empty or holds only the empty token.
                return null;
            }

            // The places the picker opens with ticked: the job's own that still exist, or the whole Kolony where
            // none do.
            private static List<string> Chosen(Settlement colony, JobDefinition job)
            {
                // drawn collects the ids of places that still exist: structures that have a
                // persistent id, and then WorkAreas.Tokens fills in the work areas.
                HashSet<string> drawn = new HashSet<string>();
                foreach (StructureRecord s in GuiStructures.Of(colony))
                    if (!string.IsNullOrEmpty(s.PersistentId)) drawn.Add(s.PersistentId);
                WorkAreas.Tokens(colony.State, drawn);
                // The job's Areas list is copied, so dropping gone places here never changes the
                // job itself.
                List<string> stale = new List<string>(job.Areas);
                JobAreaRules.DropGone(stale, drawn);
                // When nothing is left, the picker opens on the whole Kolony, the empty token.
                return stale.Count == 0 ? new List<string> { string.Empty } : stale;
            }

            // Among the villagers running this job now: the most things any one was kept from outside its places,
            // and how many say so.
            private static int OutsideWork(Settlement colony, JobDefinition job, out int hands)
            {
                // hands and worst both start at zero, so a job with no loaded runners reports
                // nothing.
                hands = 0;
                int worst = 0;
                var everything = Jobs.JobsIndex.Current(colony);
                // Only villagers in Villager.Instances are scanned, skipping null entries and
                // those whose state is not valid.
                foreach (var villager in Villagers.Villager.Instances)
                {
                    if (villager == null || !villager.State.IsValid) continue;
                    // A villager counts only while the job the queue runner picks for them is this
                    // one. Holding the job further down their list is not enough.
                    var current = Jobs.QueueRunner.Current(villager.State, everything);
                    if (current == null || current.Id != job.Id) continue;
                    int hours = OutsideReason.Count(villager.Activity);
                    if (hours <= 0) continue;
                    hands++;
                    // Runners reporting 0, 2 and 5 give worst = 5 and hands = 2.
                    if (hours > worst) worst = hours;
                }
                return worst;
            }

            // The Farm picker's words.
            private static readonly LineEditor.Words Growing = new LineEditor.Words
            {
                Title = "What to grow",
                SearchName = "Grown in fields",
                DropTip = "Do not grow this",
                Options = Crops,
                Describe = GrownHow,
                Facets = new PickerFacet[] { ItemFacets.Biome },
            };

            // The Tend picker's words.
            private static readonly LineEditor.Words Tending = new LineEditor.Words
            {
                Title = "What to make at the stations",
                SearchName = "Made at your stations",
                DropTip = "Do not make this",
                Options = Tended,
                Describe = TendedHow,
                Facets = new PickerFacet[] { ItemFacets.Station },
            };

            // The Keep fires lit choices, in FireMode's order.
            private static readonly string[] FireModes = { "Off", "After dark", "Always" };

            // The Herd picker's words - the ids are the animal kind names.
            private static readonly LineEditor.Words Herding = new LineEditor.Words
            {
                Title = "Which animals to keep",
                SearchName = "Animals that breed",
                DropTip = "Do not herd these",
                Options = Herdable,
                Describe = EatsWhat,
                Label = Jobs.Herd.HerdKinds.Label,
                Icon = Jobs.Herd.HerdKinds.Icon,
            };

            // The Make picker's words: bench orders and dishes both, each row with its station.
            private static readonly LineEditor.Words Making = new LineEditor.Words
            {
                Title = "What to make",
                SearchName = "Made at your benches and cooked at your stations",
                DropTip = "Do not make this",
                Options = Makeable,
                Describe = MadeWhere,
                Facets = new PickerFacet[] { ItemFacets.Station, ItemFacets.Kind },
            };

            // Haul's three choices - ground, containers, both - over its own two flags.
            private static readonly string[] HaulModes = { "Pick up", "Tidy chests", "Both" };

            // The settings each verb has beyond its places, gear and runners.
            private void DrawKind(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // Kinds with no case here, such as Herd without lines or any kind not listed, draw
                // no extra settings.
                switch (job.Kind)
                {
                case JobKind.Haul:
                    // Which items and Never handles each save their item and kind lists together
                    // in one Edit.
                    ItemsRow(d, pane, "Which items", "anything", job.Items, job.Kinds,
                        (items, kinds) => Edit(colony, _id, j => { j.Items = items; j.Kinds = kinds; }));
                    ItemsRow(d, pane, "Never handles", "nothing", job.Excludes, job.ExcludesKinds,
                        (items, kinds) => Edit(colony, _id, j => { j.Excludes = items; j.ExcludesKinds = kinds; }));
                    if (pane.TryRow(out Row target, "haulmode"))
                    {
                        target.Caption("What to do",
                            "Pick up: from the ground and from crafters, into chests. Tidy chests: move things "
                            + "between chests into the chest they belong in.");
                        // The segment index is cast to HaulMode, and HaulChoiceRules derives both
                        // saved flags from it. The shown index comes from job.HaulMode.
                        target.Segmented(HaulModes, (int)job.HaulMode, i =>
                            Edit(colony, _id, j =>
                            {
                                HaulMode mode = (HaulMode)i;
                                j.HaulGround = HaulChoiceRules.PicksUp(mode);
                                j.TidyContainers = HaulChoiceRules.Tidies(mode);
                            }), W.Fill, true, (string)null, "haulmode");
                    }
                    CheckRow(pane, "Fill the bag before delivering", job.FillBagFirst,
                        on => Edit(colony, _id, j => j.FillBagFirst = on));
                    // The overflow balance tick appears only while the current mode tidies chests.
                    if (HaulChoiceRules.Tidies(job.HaulMode))
                        CheckRow(pane, "Keep the overflow in balance", job.HaulExcess,
                            on => Edit(colony, _id, j => j.HaulExcess = on),
                            "Carries what the chests hold of an item above its Limit "
                            + "(Items › Limits) to the overflow at the hearth, and brings what the overflow holds back into "
                            + "chests with room, up to the limit.");
                    break;
                case JobKind.Gather:
                    DrawGather(d, pane, colony, job);
                    break;
                // The condition below which worn gear is mended: whole percent on the card, a fraction in the save,
                // 90% where unset.
                case JobKind.Repair:
                    // A saved value of 0 or less shows as 90%.
                    float below = job.RepairBelow <= 0f ? 0.9f : job.RepairBelow;
                    if (pane.TryRow(out Row worn))
                    {
                        worn.Caption("Mend below", "Needs a hammer, and a workbench near what is being mended.");
                        // The slider runs from 5% to 100% in 5% steps. Moving it to 75 saves 0.75,
                        // and Clamp01 keeps the saved value within 0 to 1.
                        worn.Slider(below * 100f, 5f, 100f, 5f, v => $"{v:F0}%",
                            v => Edit(colony, _id, j => j.RepairBelow = Mathf.Clamp01(v / 100f)), W.Fill, true, true, null, "worn");
                    }
                    break;
                case JobKind.Make:
                    DrawMake(d, pane, colony, job);
                    break;
                case JobKind.Farm:
                    DrawFarm(d, pane, colony, job);
                    break;
                case JobKind.Tend:
                    DrawTend(d, pane, colony, job);
                    break;
                case JobKind.Herd:
                    DrawHerd(d, pane, colony, job);
                    break;
                }
            }

            private void DrawGather(Draw d, Pane pane, Settlement colony, JobDefinition job)
            {
                // PickUpAll is saved through Edit; the tooltip gives both states with examples.
                CheckRow(pane, "Leave nothing on the ground", job.PickUpAll,
                    on => Edit(colony, _id, j => j.PickUpAll = on),
                    "Ticked: everything that falls from what they break, fell, pick or kill is picked up - not just the items "
                    + "listed. Copper ore also gives stone, a pine also gives wood and resin: they bring it all. It goes in "
                    + "a chest that takes it, or the overflow if none does.\n"
                    + "Unticked: they pick up only the items listed. The rest stays on the ground for a Haul job.");
                // The hunting tick is offered where the job asks for something animals give, or is already ticked.
                bool animalAsked = job.Lines.Exists(line => OrderPlan.Gives(line.Item, OrderJob.Hunt));
                // The hunt tick needs the Combat gate open and either a listed item that hunting
                // gives or the tick already on. When the gate is locked and such an item is
                // listed, a locked row stands in its place.
                if (Core.FeatureGates.Combat && (animalAsked || job.GatherHunts))
                    CheckRow(pane, "Also hunt", job.GatherHunts,
                        on => Edit(colony, _id, j => j.GatherHunts = on),
                        "Ticked: items animals give (meat, hides, trophies, leather scraps) are also got by hunting the "
                        + "animals that drop them, with the job's gear and each villager's stance.\n"
                        + "Unticked: they are got only the other ways - items only animals give are skipped.");
                else if (Core.FeatureGates.Locked(Gui.Rules.Locked.Combat) & animalAsked)
                    LockedViews.Row(pane, "Also hunt - for meat, hides and trophies", Gui.Rules.Locked.Combat, "gather:hunt");
                // Clearing scenery is offered only where the job asks for stone or wood.
                bool stoneAsked = job.Lines.Exists(line => OrderPlan.Gives(line.Item, OrderJob.Mine));
                bool woodAsked = job.Lines.Exists(line => OrderPlan.Gives(line.Item, OrderJob.Chop));
                // The scenery tick shows only when some line gives an item through mining or
                // chopping.
                if (stoneAsked || woodAsked)
                    CheckRow(pane, "Also clear stumps, bushes and loose rock", job.ClearScenery,
                        on => Edit(colony, _id, j => j.ClearScenery = on),
                        "Ticked: stumps, bushes and boulders are broken too, whenever they give a listed item.\n"
                        + "Unticked: wood comes from trees and logs, stone and ore from veins and deposits - the scenery "
                        + "is left alone.");
                // How many trees each place keeps standing, offered where the job asks for wood.
                if (woodAsked && pane.TryRow(out Row leave, "gather:leave"))
                {
                    leave.Caption("Leave standing", "Never fells the last trees of a place, whatever the limits say.");
                    // The number runs from 0 to 50 trees per place and is saved as LeaveStanding.
                    leave.Number(job.LeaveStanding, 0, 50,
                        v => Edit(colony, _id, j => j.LeaveStanding = v), key: "leave");
                    // 0 reads "fell them all"; any other value reads as trees kept in each place.
                    leave.Label(job.LeaveStanding == 0 ? "fell them all" : "trees in each place",
                        W.Fill, Tone.Muted);
                }
            }

        }
    }
}
