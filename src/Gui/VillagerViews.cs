/*
 * Builds the Kolony's villager panels: a filtered, searchable list with hiring, a summary shown
 * when nothing is picked, a tabbed card for one villager, a card for a fallen villager, and a
 * batch view for several picked villagers. The list and the summary both build their rows with
 * People, which takes the colony's stored members or, when a server mirror is in use, the mirror's
 * roster, so counts and filters agree. Ticking rows stores their keys in the list's view state;
 * SetPick then shows a Card for one key, a Batch for several, or clears the detail for none.
 * Changes go through Edit objects with Run and Undo, through requests when ColonyCommands.MustAsk
 * is set, or straight onto the villager's ZDO after Ownership.Edit.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Lines;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The people panels: everyone who lives in the Kolony and what they are doing.
    ///  - List: a villager per row, a filter, and Hire.
    ///  - Card: ONE villager - how they are doing, where they sleep, what they carry, and
    ///    what job list they follow.
    ///  - Batch: several picked villagers changed together.
    ///  - FallenCard: a villager who went down, and when they wake.
    /// </summary>
    internal static class VillagerViews
    {
        /// <summary>
        /// Read afresh on every use, so each draw works on whichever settlement the app has as its
        /// subject at that moment.
        /// </summary>
        static Settlement Colony => KolonyApp.Subject;


        /// <summary>Switch the tab of the villager card on show, if it is this villager's.</summary>
        internal static void ShowTab(Surface surface, ZDOID villager, Tab tab)
        {
            // Only the detail frame on top of the navigation is checked; if another villager's
            // card, or any other view, is on top, no tab is changed.
            Frame top = surface.Ui.Nav.DetailTop;
            if (top?.View is Card shown && shown.Villager == villager)
            {
                // Stored as the enum's name, which Card.Current parses back with Enum.TryParse, so
                // the stored text must stay equal to a Tab name.
                top.State.Set("tab", tab.ToString());
            }
            // Set even when no card matched, so every call asks for a redraw.
            surface.Ui.Dirty = true;
        }

        /// <summary>What a row needs: who, what they are doing, whether anything is wrong.</summary>
        sealed class Person
        {
            /// <summary>
            /// The villager's id; its string form is the row key that DetailFor and the Batch parse
            /// back with KolonyPick.TryId.
            /// </summary>
            internal ZDOID Id;
            internal string Name;
            /// <summary>The base they live at.</summary>
            internal string Base;
            /// <summary>What they do next, or null when they have nothing.</summary>
            internal string Job;
            /// <summary>The party they are out with, or null when they are at home.</summary>
            internal string Party;
            /// <summary>What their work line brings in, if they are on one.</summary>
            internal string Gathers;
            /// <summary>
            /// The activity text from Doing; it is searched and shown in the row's tooltip text.
            /// </summary>
            internal string Doing;
            /// <summary>
            /// The bed's name; null means no bed, which is exactly what the No bed filter and the
            /// summary's count test.
            /// </summary>
            internal string Bed;
            /// <summary>
            /// True only when the ZDO is present here and its state is valid; Stuck, Starving and
            /// NoWork are only computed then and stay false otherwise.
            /// </summary>
            internal bool Loaded;
            /// <summary>
            /// Set when the idle watch judges the villager Stalled.
            /// </summary>
            internal bool Stuck;
            internal bool Starving;
            /// <summary>
            /// Set when the idle watch judges them Unemployed and they are not out with a party.
            /// </summary>
            internal bool NoWork;
        }

        /// <summary>Everyone known, once, so the list and the summary agree about a villager.</summary>
        static List<Person> People(Settlement colony)
        {
            // Rows are built in the order of the id list chosen below.
            var list = new List<Person>();
            // The colony's stored member list is the default source; the mirror's roster may
            // replace it.
            var ids = colony.State.GetMembers(ColonyMemberKind.Villager);

            // With the mirror in use, the colony's glimpse is looked up by id first and then by
            // position within 8f of the colony; without the mirror view stays null and the stored
            // list is kept.
            ColonyGlimpse view = ColonyMirror.InUse ? ColonyMirror.Colony(colony.Id.ToString())
                                                    ?? ColonyMirror.Standing(colony.Where, 8f) : null;
            if (view != null)
            {
                // Ids from the mirror that parse to none are dropped.
                var seen = new List<ZDOID>();
                foreach (VillagerGlimpse each in ColonyMirror.PeopleOf(view.KolonyUid))
                {
                    ZDOID id = ColonyMirror.Parse(each.Id);
                    if (!id.IsNone()) { seen.Add(id); }
                }
                // The mirror's list replaces the stored one only when it yields at least one id,
                // so an empty mirror roster never blanks the list.
                if (seen.Count > 0) { ids = seen; }
            }

            // Jobs, parties, the clock and the warn grace are read once, so every person in one
            // call is judged against the same values.
            List<JobDefinition> jobs = JobsIndex.Current(colony);
            List<BandRecord> parties = BandRoster.Of(colony);
            double now = WorldClock.Now;
            float grace = ModConfig.IdleWarnSeconds.Value;
            foreach (ZDOID id in ids)
            {
                // Null when the villager is not loaded on this machine; each step below branches
                // on that.
                ZDO zdo = Records.Zdo(id);
                VillagerState state = new VillagerState(zdo);
                // A home base that is not valid falls back to the viewed colony for the bed lookup
                // and leaves Base null.
                Settlement lives = KolonyPick.HomeBaseOf(id);
                StructureRecord bed = SettlementIndex.BedOf(lives.IsValid ? lives : colony, id);
                // Peeking the queue needs a loaded ZDO; an unloaded villager has no top job here.
                JobDefinition top = zdo != null ? QueueRunner.Peek(state, jobs) : null;
                string works = WorkLine.Words(zdo);
                // Job reads "<job> · <work line words>" with a job and a line, just the job name
                // without a line, the Doing text for an unloaded villager, and null for a loaded
                // villager with nothing queued, which filters treat as not working.
                var person = new Person { Id = id, Name = VillagerRoster.Name(id),
                    Job = top != null ? (works != null ? top.Name + " · " + works : top.Name) : (zdo == null ? Doing(id) : null),
                    Party = OutWithParty(id, zdo, state, parties), Gathers = works,
                    Base = lives.IsValid ? lives.State.BaseLabel : null,
                    Doing = Doing(id), Bed = bed?.Name,
                    Loaded = zdo != null && state.IsValid };
                // Flags need valid loaded state; an unloaded villager is never counted as stuck,
                // starving or without work.
                if (person.Loaded)
                {
                    person.Starving = Hunger.IsStarving(state.Fed);
                    // The verdict compares now with when they last worked, whether anything is
                    // queued under the colony's order plan, and the grace in seconds from config.
                    Villagers.Doing doing = IdleWatch.Judge(now, state.WorkedAt, IdleWatch.Queued(state, OrderPlan.With(jobs, state)), grace);
                    person.Stuck = doing == Villagers.Doing.Stalled;
                    // Someone out with a party never counts as without work, whatever the idle
                    // watch says.
                    person.NoWork = doing == Villagers.Doing.Unemployed && person.Party == null;
                }
                list.Add(person);
            }
            return list;
        }

        /// <summary>The name of the party a villager is out with, or null when they are at home.</summary>
        static string OutWithParty(ZDOID member, ZDO zdo, VillagerState state, List<BandRecord> parties)
        {
            // Whether they are away, and the token used to find their band, come from the world
            // when loaded and from the mirror when not.
            bool away;
            string token;
            if (zdo != null)
            {
                // Loaded: the villager's own state says whether it is in a party, and the
                // persistent reference of the ZDO is the token.
                away = state.IsValid && state.InAParty;
                token = PersistentZdoReference.Get(zdo);
            }
            else
            {
                // Not loaded: the mirror counts them away when Follows is nonzero or the
                // Expedition text is not empty.
                VillagerGlimpse known = ColonyMirror.Villager(member.ToString());
                away = known != null && (known.Follows != 0L || known.Expedition.Length > 0);
                token = known?.Token;
            }
            // At home: null, which every caller reads as not in a party.
            if (!away) { return null; }
            // With no token, or no band matching it, an away villager still gets the generic "a
            // party", so it stays counted as in a party.
            BandRecord party = string.IsNullOrEmpty(token) ? null : Bands.PartyOf(parties, token);
            return party != null ? party.Name : "a party";
        }

        /// <summary>
        /// Where a villager is and what it is doing, in words - from the world when it is
        /// loaded and from what the server last told us when it is not.
        /// When loaded, it adds the judgement of the idle watch.
        /// </summary>
        internal static string Doing(ZDOID villager)
        {
            // The world branch needs both the live Villager component and its ZDO.
            Villager v = Villager.ById(villager);
            ZDO zdo = v != null ? Records.ZdoOf(v) : null;
            if (v != null && zdo != null)
            {
                var state = new VillagerState(zdo);
                var line = string.Empty;
                // The idle suffix needs valid state and a running network instance; without them
                // the published activity is returned bare.
                if (state.IsValid && ZNet.instance != null)
                {
                    double since = WorldClock.Now;
                    // When no colony is found for the ZDO, the verdict gets a null order plan.
                    Colonies.Colony colony = Colonies.Colony.FindFor(zdo);
                    Villagers.Doing perf = IdleWatch.Verdict(state,
                        colony != null ? OrderPlan.With(JobsIndex.Current(colony), state) : null);
                    // The suffix joins the verdict with the idle time spelled out, measured from
                    // WorkedAt to now.
                    line = IdleWatch.Suffix(perf, IdleWatch.Spell(IdleWatch.IdleFor(since, state.WorkedAt)));
                }
                // The world's activity text comes first, followed by the idle suffix, which is
                // empty when it could not be computed.
                return v.PublishedActivity + line;
            }


            // Unloaded: the mirror's last activity text is used when there is one.
            VillagerGlimpse known = ColonyMirror.Villager(villager.ToString());
            if (known != null && !string.IsNullOrEmpty(known.Doing)) { return known.Doing; }

            // With no text at all, the words tell whether a mirror is in use.
            return ColonyMirror.InUse ? "away - out of sight" : "not loaded";
        }

        /// <summary>
        /// Decides whether a person row is shown under the named filter from the dropdown.
        /// </summary>
        static bool Passes(Person person, string filter)
        {
            // Working needs a job and excludes anyone stuck, starving or in a party, even when
            // they have a job.
            bool working = person.Job != null && !person.Stuck && !person.Starving &&
                           person.Party == null;
            if (filter == "Working") return working;
            if (filter == FilterStuck) return person.Stuck;
            if (filter == FilterNoWork) return person.NoWork;
            if (filter == FilterStarving) return person.Starving;
            if (filter == FilterNoBed) return person.Bed == null;
            if (filter == "In a party") return person.Party != null;
            // "All", a null or unknown filter and "Fallen" pass everyone; Fallen never reaches
            // here because Draw takes the death-record path first.
            return true;
        }

        /// <summary>
        /// The dropdown's order; the chosen index is mapped back through this array, and "All" must
        /// be first because an unset filter selects it and an unknown one is clamped to index 0.
        /// </summary>
        internal static readonly string[] Filters =
            { "All", "Working", FilterStuck, FilterNoWork, FilterStarving, FilterNoBed, "In a party", FilterFallen };

        /// <summary>
        /// Shared by the dropdown, the row dots and the summary's Show buttons, so a label, its
        /// filter and its count always use the same text.
        /// </summary>
        internal const string FilterStuck = "Stuck";
        internal const string FilterNoWork = "No work";
        internal const string FilterStarving = "Starving";
        internal const string FilterFallen = "Fallen";
        internal const string FilterNoBed = "No bed";

        /// <summary>
        /// Indexed by Tab's integer value, so the order must match the enum; the labels are stored
        /// as the "tab" state and parsed back as Tab names, so each must equal its enum name.
        /// </summary>
        static readonly string[] TabNames = { "Overview", "Work", "Gear", "Bag", "Skills", "History", "Life" };

        /// <summary>
        /// Text search used by the list, the job picker and the item pickers.
        /// </summary>
        static bool Matches(string query, params string[] texts)
        {
            // An empty or null query matches everything.
            if (string.IsNullOrEmpty(query)) { return true; }
            foreach (string text in texts)
            {
                // A match is any non-empty text containing the query, ignoring case; null texts
                // are skipped, so a person with no job still matches by name.
                if (!string.IsNullOrEmpty(text) &&
                    text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Time left until a fallen villager wakes, in words.
        /// </summary>
        static string Countdown(double seconds)
        {
            if (seconds <= 0d) { return "waking"; }
            // Zero or less reads "waking"; for example 45 s gives "up in 45s" and 600 s, being 90
            // or more, gives "up in 10 min".
            return seconds < 90d ? $"up in {seconds:0}s" : $"up in {seconds / 60d:0} min";
        }

        // ---- Hiring ----

        static void Hire(Draw d)
        {
            // Payment comes first, so each later failure path has to give the coins back.
            Settlement colony = Colony;
            int cost = ModConfig.NewVillagerCost.Value;
            // Charge refuses when the player cannot pay, and nothing else happens then.
            if (!Charge(cost)) { return; }

            // On a server-run world the hire is a request; the paid coins go along as an item so
            // the server can return them if the hire fails, and here only a "Hiring..." note
            // shows.
            if (ColonyCommands.MustAsk)
            {
                VillagerRequests.RequestHire(colony.Id, CoinsWorth(cost));
                d.Say("Hiring...", Tone.Muted);
                return;
            }

            // A null villager means it could not be placed, so the coins just taken are put back.
            Villager hired = VillagerLifecycle.Spawn(colony.Live);
            if (hired == null)
            {
                Refund(cost);
                d.Say("That villager could not be placed.", Tone.Danger);
                return;
            }
            // The message leaves out the price when the hire is free.
            d.Say(cost > 0 ? $"A new villager joined {colony.State.Name} for {cost} coins." : "A new villager joined " + colony.State.Name + ".", Tone.Good);
        }

        static string CoinName()
        {
            // Charge counts and removes coins by this name; when ObjectDB or the Coins prefab is
            // not available it falls back to the "$item_coins" name.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            return prefab != null && prefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared.m_name : "$item_coins";
        }

        /// <summary>Takes the hire from the player's purse; false when they cannot pay.</summary>
        static bool Charge(int cost)
        {
            // A zero or negative cost is free and always succeeds.
            if (cost <= 0) { return true; }
            Inventory inventory = Player.m_localPlayer?.GetInventory();
            // No local player or inventory means they cannot pay.
            if (inventory == null) { return false; }

            string coins = CoinName();
            int have = inventory.CountItems(coins, -1, true);
            // For example a cost of 50 with 30 in the purse reports "costs 50 coins - you have 30"
            // and takes nothing.
            if (have < cost)
            {
                Report.Say($"A new villager costs {cost} coins - you have {have}.");
                return false;
            }
            // Removed only after the count shows enough coins.
            inventory.RemoveItem(coins, cost, -1, true);
            return true;
        }

        /// <summary>The coins paid, as an item the server can give back if the hire fails.</summary>
        static ItemDrop.ItemData CoinsWorth(int cost)
        {
            // Free hires send no coins along.
            if (cost <= 0) { return null; }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) { return null; }
            // Cloned so setting the stack and prefab below changes a copy rather than the prefab's
            // own item data.
            ItemDrop.ItemData coins = drop.m_itemData.Clone();
            coins.m_dropPrefab = prefab;
            // For example a cost of 50 gives one item of 50 coins.
            coins.m_stack = cost;
            return coins;
        }

        static void Refund(int cost)
        {
            // Nothing is returned for a free hire.
            if (cost <= 0) { return; }
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            Player player = Player.m_localPlayer;
            // Without the prefab or a local player the coins are not given back.
            if (prefab == null || player == null) { return; }
            // One stack of the cost in coins, quality 1, with no crafter.
            player.GetInventory().AddItem(prefab.name, cost, 1, 0, 0L, string.Empty, false, false);
        }

        /// <summary>Picks jobs, in order, from the ones the colony has.</summary>
        internal static PickerView JobPicker(Settlement colony, string title, IEnumerable<string> chosen, Action<List<string>> commit) =>
            new PickerView(title, "jobs:" + title, query =>
            {
                // The options are rebuilt for every query typed in the picker.
                var options = new List<Option>();
                // Structures are read once per query so each option can say where its job works.
                List<StructureRecord> structures = GuiStructures.Of(colony);
                foreach (JobDefinition job in JobsIndex.Current(colony))
                {
                    // A job matches by its name or by the description of its kind.
                    if (!Matches(query, job.Name, JobDefinition.Describe(job.Kind))) { continue; }
                    options.Add(new Option(job.Id, job.Name, JobDefinition.Describe(job.Kind), null, JobViews.Where(structures, job)));
                }
                // The second function turns an id that is already chosen into an option, naming
                // deleted jobs "a job that is gone" so a stale queue still shows every entry.
                return options;
            }, id => new Option(id, JobDefinition.ById(JobsIndex.Current(colony), id)?.Name ?? "a job that is gone", null, null, null),
                chosen, true, commit, null, true, "All", null, null, null, null);

        // ---- List ----

        internal sealed class List : ListView
        {
            internal override string Title => "Villagers";
            internal override string Key => "Villagers";
            /// <summary>
            /// Every signal a row depends on: colony, jobs, beds among the structures, parties and
            /// villager state.
            /// </summary>
            internal override Signal Watches => Signal.Colony | Signal.Jobs | Signal.Structures | Signal.Parties | Signal.Villagers;
            /// <summary>The filter and the search stay on the screen however far the list is scrolled.</summary>
            internal override int PinnedRows => 2;
            /// <summary>
            /// Enables the ticks beside rows that feed SetPick and the Batch.
            /// </summary>
            internal override bool MultiSelect => true;

            internal override void Pinned(Draw d, Pane pane)
            {
                // The "top" pinned row holds the search box and the Hire button.
                if (pane.Pinned(out Row row, "top"))
                {
                    row.Search(d.State, W.Fill, "Search villagers");

                    // Read each draw, so the button label follows config changes.
                    int cost = ModConfig.NewVillagerCost.Value;
                    string label = cost > 0 ? $"Hire ({cost})" : "Hire";
                    // The hint tells the price and that the villager then feeds itself from
                    // registered chests.
                    row.Button(label, W.Of(Size.M), () => Hire(d), Look.Primary, true,
                        "A villager is a hire: coins up front, then it feeds itself from your registered chests." +
                            (cost > 0 ? $" Costs {cost} coins from your purse." : string.Empty), "hire", false);
                }

                if (pane.Pinned(out Row other, "filter"))
                {
                    // An empty filter is shown as "All"; a stored filter that is not in the list
                    // gives -1, clamped to the first entry.
                    int current = Array.IndexOf(Filters, string.IsNullOrEmpty(d.State.Filter) ? "All" : d.State.Filter);
                    other.Caption("Show");
                    other.Dropdown(Filters, Math.Max(0, current), chosen =>
                    {
                        // A new filter returns to the first page and clears every tick, so no
                        // villager the filter now hides stays picked.
                        d.State.Filter = Filters[chosen];
                        d.State.Page = 0;
                        d.State.Picked.Clear();
                    }, W.Fill, true, null, "filter");
                }

                // N hires the same way as the button.
                d.Hotkey(KeyCode.N, () => Hire(d), true, "hire");
            }

            internal override void Draw(Draw d, Pane pane)
            {
                // The Fallen filter lists death records instead of people.
                if (d.State.Filter == FilterFallen) { DrawFallen(d, pane); return; }

                // Rebuilt on every draw, so rows follow the world and the mirror.
                List<Person> everyone = VillagerViews.People(Colony);
                // The base column only appears when people live at different bases.
                bool counties = false;
                foreach (Person person in everyone)
                {
                    // Each base is compared with the first person's; if the first person has no
                    // base, the column never appears.
                    if (person.Base != null && everyone[0].Base != null && person.Base != everyone[0].Base) { counties = true; }
                }

                // Counts every match; shownKeys below only holds rows the pane actually drew.
                int shown = 0;
                var shownKeys = new List<string>();
                foreach (Person person in everyone)
                {
                    // The filter is applied first, then the search over name, job and activity
                    // text.
                    if (!VillagerViews.Passes(person, d.State.Filter) ||
                        !VillagerViews.Matches(d.State.Search, person.Name, person.Job, person.Doing)) { continue; }
                    // Counted before TryListRow, so rows the pane does not draw still count toward
                    // "x of y".
                    shown++;

                    // The ZDOID string is the key that selection, ticks and DetailFor share.
                    string key = person.Id.ToString();
                    bool ticked = d.State.Picked.Contains(key);
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row row, () => d.Select(key),
                        ticked, person.Name + " - " + person.Doing)) { continue; }
                    // Space and Ctrl+A act only on these drawn rows.
                    shownKeys.Add(key);

                    // A tick beside every villager, so several can be given a job list together.
                    row.Check(ticked, on => SetPick(d, key, on), null, true, "Pick several to change them together (Space; Ctrl+A all shown)", "pick");

                    // Precedence is starving, stuck, in a party, no work, then working; the dot's
                    // word uses the same order, so colour and word agree.
                    Tone tone = person.Starving ? Tone.Danger : person.Stuck ? Tone.Warn : person.Party != null ? Tone.Accent : person.NoWork ? Tone.Muted : Tone.Good;
                    row.Dot(tone, person.Starving ? VillagerViews.FilterStarving : person.Stuck ? VillagerViews.FilterStuck : person.Party != null ? "In a party" : person.NoWork ? VillagerViews.FilterNoWork : "Working");
                    row.Label(person.Name, W.Fill);
                    // An empty label for someone with no base keeps the columns lined up.
                    if (counties) { row.Label(person.Base ?? string.Empty, W.Fr(0.30f), Tone.Muted); }
                    // Party members show their party and what they gather instead of a job.
                    if (person.Party != null) { row.Label("In " + person.Party + (person.Gathers != null ? " · " + person.Gathers : string.Empty), W.Fr(0.40f), Tone.Accent); }
                    else { row.Label(person.Job ?? "no work", W.Fr(0.40f), person.Job != null ? Tone.Body : Tone.Muted); }
                }

                // Space ticks the selected villager, Ctrl+A every shown one.
                d.Hotkey(KeyCode.Space, () => { string key = d.State.Selected; if (key != null && shownKeys.Contains(key)) SetPick(d, key, !d.State.Picked.Contains(key)); }, false, "pick");
                // Ctrl+A toggles: when every drawn row is already ticked, all are unticked;
                // otherwise all are ticked.
                d.Hotkey(KeyCode.A, () =>
                {
                    // An empty shownKeys makes all false, and the loop below then does nothing.
                    bool all = shownKeys.Count > 0 && shownKeys.TrueForAll(d.State.Picked.Contains);
                    foreach (string key in shownKeys)
                    {
                        if (all) { d.State.Picked.Remove(key); } else { d.State.Picked.Add(key); }
                    }
                    // A null key changes no ticks and only makes the detail match the new set of
                    // ticks.
                    SetPick(d, null, false);
                }, true, "pick all");

                // The empty message tells a Kolony with nobody apart from a filter that hides
                // everyone.
                if (everyone.Count == 0) { pane.Empty("Nobody lives here yet - Hire someone."); }
                else if (shown == 0) { pane.Empty("Nobody matches."); }

                // For example 4 matches of 12 people gives "4 of 12"; when all show, "12
                // villagers".
                pane.CountLabel = shown == everyone.Count ? $"{everyone.Count} villagers" : $"{shown} of {everyone.Count}";
            }

            /// <summary>Tick (or untick) one villager, and show what that selection is: one of
            /// them gets its card, several get the batch - and nothing ticked gets the overview.</summary>
            static void SetPick(Draw d, string key, bool on)
            {
                // A null key skips the tick change.
                if (key != null)
                {
                    if (on) { d.State.Picked.Add(key); } else { d.State.Picked.Remove(key); }
                }
                // Two or more ticks show a Batch over the same view state, so it sees later tick
                // changes.
                if (d.State.Picked.Count > 1) { d.Show(new Batch(d.State)); }
                else if (d.State.Picked.Count == 1)
                {
                    // Copied to a list to read its single entry.
                    var left = new List<string>(d.State.Picked);
                    // Selecting the one ticked villager opens their card.
                    d.Select(left[0]);
                }
                else { d.Show(null); }
            }

            static void DrawFallen(Draw d, Pane pane)
            {
                // Sorted newest death first.
                List<DeathRecord> all = DeathLedger.Read(Colony);
                all.Sort((a, b) => b.DiedAt.CompareTo(a.DiedAt));
                double now = WorldClock.Now;

                foreach (DeathRecord record in all)
                {
                    // The key joins name and time of death rounded to whole units; FallenCard
                    // rebuilds the same string to find its record, so both formats must stay
                    // identical.
                    string key = "fallen:" + record.Name + ":" + record.DiedAt.ToString("0");
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row row, () => d.Select(key), false)) { continue; }

                    row.Label(record.Name, W.Fr(0.34f));
                    row.Label("to " + record.Killer, W.Fr(0.30f), Tone.Muted);
                    // Woken records read "awake"; the rest count down from WakeAt minus now.
                    row.Label(record.Woken ? "awake" : Countdown(record.WakeAt - now),
                        W.Fill, record.Woken ? Tone.Muted : Tone.Danger);
                }

                if (all.Count == 0) { pane.Empty("Nobody has fallen."); }
                // The count covers every record, drawn or not.
                pane.CountLabel = $"{all.Count} fallen";
            }

            internal override View DetailFor(Draw d, string key)
            {
                // Keys starting "fallen:" open the fallen card; anything else must parse as a
                // villager id or no detail shows.
                if (key != null && key.StartsWith("fallen:")) { return new FallenCard(key); }
                return KolonyPick.TryId(key, out ZDOID who) ? new Card(who) : null;
            }

            /// <summary>
            /// Shown when nothing is selected.
            /// </summary>
            internal override View Overview(Draw d) => new Summary();
        }

        // ---- Summary (empty selection: how the people of the Kolony are) ----

        sealed class Summary : View
        {
            internal override string Title => "Villagers";
            internal override Signal Watches => Signal.Colony | Signal.Villagers;

            internal override void Draw(Draw d, Pane pane)
            {
                // Built by the same People call as the list, so each count matches what its filter
                // would show.
                List<Person> people = VillagerViews.People(Colony);
                // idle counts Stuck and norder counts NoWork; one person can add to several
                // counters.
                int idle = 0, hungry = 0, homeless = 0, away = 0, norder = 0;
                foreach (Person person in people)
                {
                    if (person.Stuck) { idle++; }
                    if (person.NoWork) { norder++; }
                    if (person.Starving) { hungry++; }
                    if (person.Bed == null) { homeless++; }
                    if (person.Party != null) { away++; }
                }

                if (pane.TryRow(out Row header))
                {
                    header.Caption("Living here");
                    header.Label(people.Count.ToString(), W.Fill);
                }
                // Each stat carries the filter its Show button jumps to.
                Stat(d, pane, VillagerViews.FilterStarving, hungry, Tone.Danger, VillagerViews.FilterStarving);
                Stat(d, pane, VillagerViews.FilterStuck, idle, Tone.Warn, VillagerViews.FilterStuck);
                Stat(d, pane, VillagerViews.FilterNoWork, norder, Tone.Warn, VillagerViews.FilterNoWork);
                Stat(d, pane, VillagerViews.FilterNoBed, homeless, Tone.Warn, VillagerViews.FilterNoBed);
                Stat(d, pane, "In a party", away, Tone.Accent, "In a party");

                pane.Paragraph("Choose a villager on the left to see and change them, or tick several to give them work together.", 2, Tone.Muted);
            }

            static void Stat(Draw d, Pane pane, string label, int count, Tone tone, string filter)
            {
                // A row the pane will not draw ends the stat quietly.
                if (!pane.TryRow(out Row row, null, 1)) { return; }
                row.Caption(label);
                row.Label(count.ToString(), W.Of(Size.S), count > 0 ? tone : Tone.Muted);
                row.Spacer(W.Fill);
                // The Show button only appears for a nonzero count and opens the villagers list
                // with that filter.
                if (count > 0) { row.Button("Show", W.Of(Size.M), () => d.Jump("villagers", null, filter), Look.Secondary, true, null, "show:" + label, false); }
            }
        }

        // ---- Card: one villager ----

        internal enum Tab { Overview, Work, Gear, Bag, Skills, History, Life }
        /// <summary>
        /// With trading set it is a limited card for a villager of another Kolony, offering only
        /// Bag and Gear.
        /// </summary>
        internal sealed class Card : View
        {
            internal readonly ZDOID Villager;
            /// <summary>
            /// Chosen at creation and never changed; it narrows the tabs and widens what counts as
            /// valid.
            /// </summary>
            readonly bool _trading;

            internal Card(ZDOID villager, bool trading = false)
            {
                Villager = villager;
                _trading = trading;
            }

            internal override string Title => VillagerRoster.Name(Villager);
            /// <summary>
            /// The key carries the id, so each villager's card keeps its own state, such as the
            /// chosen tab.
            /// </summary>
            internal override string Key => "Villager:" + Villager.ToString();
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Parties | Signal.Villagers;
            /// <summary>
            /// Redrawn every second, so energy, food, health and activity follow the world.
            /// </summary>
            internal override float LiveSeconds => 1f;
            internal override int PinnedRows => 1;

            /// <summary>
            /// Valid while they are a stored member or known to the mirror; a trading card also
            /// stays valid while their ZDO is loaded here.
            /// </summary>
            internal override bool Valid(Draw d) => Colony.State.GetMembers(ColonyMemberKind.Villager).Contains(Villager)
                                                 || ColonyMirror.Villager(Villager.ToString()) != null
                                                 || (_trading && Records.Zdo(Villager) != null);
            internal override string Subtitle(Draw d) => VillagerViews.Doing(Villager);

            /// <summary>Which tabs this card has: a villager of another Kolony shows only what can be traded.</summary>
            bool Offered(Tab tab) => !_trading
                ? (tab != Tab.Skills || ModConfig.SkillsEnabled.Value)
                  && (tab != Tab.Life || ModConfig.VillagerTraits.Value || ModConfig.VillagerMoods.Value)
                : tab == Tab.Bag || tab == Tab.Gear;

            VillagerViews.Tab Current(Draw d)
            {
                // A missing or bad name leaves the default, Overview.
                Enum.TryParse(d.State.Get("tab", "Overview"), out Tab chosen);
                // A tab that is not offered falls back to Bag when trading and Overview otherwise;
                // for example a stored "Skills" with skills switched off shows Overview.
                return Offered(chosen) ? chosen : _trading ? Tab.Bag : Tab.Overview;
            }

            internal override void Pinned(Draw d, Pane pane)
            {
                // Nothing is drawn when the pane has no room for the pinned tab row.
                if (!pane.Pinned(out Row tabs, "tabs")) { return; }

                var labels = new List<string>();
                // Walks the enum values from 0 to Life, which relies on them being contiguous and
                // in TabNames order.
                for (int tab = 0; tab <= (int)VillagerViews.Tab.Life; tab++)
                {
                    if (Offered((VillagerViews.Tab)tab)) { labels.Add(VillagerViews.TabNames[tab]); }
                }
                // Current always returns an offered tab, so its label is found; Math.Max only
                // guards a -1.
                string current = VillagerViews.TabNames[(int)Current(d)];
                int picked = Math.Max(0, labels.IndexOf(current));
                tabs.Segmented(labels.ToArray(), picked, index =>
                {
                    // Stores the label, which is also the enum's name, and goes back to the first
                    // page.
                    d.State.Set("tab", labels[index]);
                    d.State.Page = 0;
                }, W.Fill, true, null, "tabs");
            }

            internal override void Draw(Draw d, Pane pane)
            {
                // The card only edits villagers whose ZDO is loaded here.
                ZDO zdo = Records.Zdo(Villager);
                if (zdo == null)
                {
                    VillagerGlimpse away = ColonyMirror.Villager(Villager.ToString());
                    // Unloaded but mirrored: says what they were last doing and asks the player to
                    // go to them; not known at all: gone.
                    pane.Empty(away != null
                        ? (string.IsNullOrEmpty(away.Name) ? "They" : away.Name) + " are " + (away.Doing ?? "away") + ", too far off to manage. Go to them."
                        : "That villager is gone.");
                    return;
                }

                var state = new VillagerState(zdo);

                // A villager of another Kolony is not managed from here, only traded with.
                if (_trading) { pane.Paragraph("Of another Kolony - manage them from their own. Here you can trade with them.", 1, Tone.Muted, "trading"); }
                // A tab value with no case of its own draws the overview.
                switch (Current(d))
                {
                    case Tab.Work:
                        DrawWork(d, pane, zdo, state);
                        break;
                    case Tab.Gear:
                        DrawGear(d, pane, zdo);
                        break;
                    case Tab.Bag:
                        DrawBag(d, pane, zdo, state);
                        break;
                    case VillagerViews.Tab.Life:
                        DrawLife(pane, zdo);
                        break;
                    case VillagerViews.Tab.Skills:
                        DrawSkills(d, pane, zdo);
                        break;
                    case VillagerViews.Tab.History:
                        pane.Paragraph("What they did, day by day.", 1, Tone.Muted);
                        if (pane.TryRow(out Row link)) { link.Button("Open their history", W.Of(Size.XL), () => d.Open(HistoryViews.ForVillager(Villager)), Look.Primary); }
                        break;
                    default:
                        DrawOverview(d, pane, zdo, state);
                        break;
                }

                // W watches the villager on any tab.
                d.Hotkey(KeyCode.W, () => Watch(d), false, "watch");
            }

            void Watch(Draw d)
            {
                // Nothing happens when the camera cannot watch them.
                if (!WatchCamera.CanWatch(Villager)) { return; }
                // The app closes before the camera takes over.
                KolonyApp.Close();
                WatchCamera.Watch(Villager, VillagerRoster.Name(Villager));
            }

            void DrawOverview(Draw d, Pane pane, ZDO zdo, VillagerState state)
            {
                Settlement colony = VillagerViews.Colony;

                if (pane.TryRow(out Row name))
                {
                    name.Caption("Name");
                    // The name is committed from the text field's callback.
                    name.TextField(state.Name, typed =>
                    {
                        // Input is trimmed; empty or unchanged names are ignored.
                        string clean = (typed ?? string.Empty).Trim();
                        if (clean.Length == 0 || clean == state.Name) { return; }
                        // When the request is not taken, the name is written straight onto the ZDO
                        // after Ownership.Edit.
                        if (!VillagerRequests.Ask(zdo, "name", clean))
                        {
                            Ownership.Edit(zdo);
                            new VillagerState(zdo).SetName(clean);
                        }
                        // The message shows on both paths.
                        d.Say("Renamed " + clean + ".", Tone.Good);
                    }, W.Fill, "A name", true, null, "name");
                }

                if (pane.TryRow(out Row doing))
                {
                    doing.Caption("Doing");
                    doing.Label(VillagerViews.Doing(Villager), W.Fill);
                    // The button's presence is decided by VillagerRows given whether watching is
                    // possible.
                    if (VillagerRows.Watch(WatchCamera.CanWatch(Villager)))
                    {
                        doing.Button("Watch", W.Of(Size.M), () => Watch(d), Look.Secondary, true,
                            "Follow them with the camera (W)", "watch", false);
                    }
                }

                if (pane.TryRow(out Row energy))
                {
                    // Energy runs 0 to 100; for example 30 gives a bar of 0.3, and below the
                    // TiredBelow setting the bar turns to a warning.
                    float now = Resting.Now(state);

                    energy.Caption("Energy");
                    energy.Bar(now / 100f, Villagers.Villager.EnergyText(state),
                        W.Fill, now < ModConfig.TiredBelow.Value ? Tone.Warn : Tone.Good);
                }

                if (pane.TryRow(out Row food))
                {
                    bool starving = Hunger.IsStarving(state.Fed);
                    food.Caption("Food");
                    food.Label(Villagers.Villager.FoodText(state), W.Fill, starving ? Tone.Danger : Tone.Body);
                }

                // A home base that is not valid falls back to the viewed colony as the place to
                // look for beds.
                Settlement lives = KolonyPick.HomeBaseOf(Villager);
                Settlement lodging = lives.IsValid ? lives : colony;
                StructureRecord bed = SettlementIndex.BedOf(lodging, Villager);
                var beds = SettlementIndex.FreeBeds(lodging);
                // The current bed goes first, so the options offer keeping it, moving or clearing
                // it.
                if (bed != null) { beds.Insert(0, bed); }

                // Whether another bed is free means more than one bed with a current bed, or at
                // least one without; VillagerRows decides from these whether the row shows.
                if (VillagerRows.Bed(bed != null, beds.Count > (bed != null ? 1 : 0)) && pane.TryRow(out Row sleeps))
                {
                    // The empty id stands for no bed.
                    var options = new List<Option> { new Option(string.Empty, "(no bed)") };
                    // Each option id prefers the persistent id and falls back to the ZDOID text;
                    // the callback matches with the same rule.
                    foreach (StructureRecord each in beds) { options.Add(new Option(each.PersistentId ?? each.Id.ToString(), each.Name)); }

                    sleeps.Caption("Sleeps in");
                    global::Jalnolor.Gui.Picks.OneOf(d, sleeps, "Where they sleep", "bed",
                        bed != null ? bed.Name : "(no bed)", options, id =>
                    {
                        // Finds the chosen bed by the same id rule as the options.
                        StructureRecord chosen = beds.Find(b => (b.PersistentId ?? b.Id.ToString()) == id);
                        // Choosing no bed unassigns the current one, if any; choosing the bed they
                        // already have changes nothing.
                        if (chosen == null) { if (bed != null) VillagerRoster.Assign(lodging, bed, null); }
                        else if (chosen != bed) VillagerRoster.Assign(lodging, chosen, new List<string> { Villager.ToString() });
                    });
                }

                // Comfort is only shown when it counts toward resting.
                if (bed != null && ModConfig.ComfortMatters.Value)
                {
                    // Comfort is measured at the bed's built instance, so it is only shown when
                    // that instance is present here.
                    var built = Records.Instance(bed.Id);
                    if (built != null && pane.TryRow(out Row comfort))
                    {
                        var reading = Comfort.At(built.transform.position);
                        comfort.Caption("Comfort");
                        // For example a factor of 1.5 reads "rests 1.5x faster"; an unsheltered
                        // bed is shown as a warning.
                        comfort.Label($"{reading.Level} - {reading.Why}; rests {RestRules.ComfortFactor(reading.Level):0.0}x faster",
                            W.Fill, reading.Sheltered ? Tone.Body : Tone.Warn);
                    }
                }

                // A home base is the settlement they sleep, store and draw from.
                // Their work list and party stay as they are.
                var others = OtherBases(colony, lives);
                // The row only appears when there is another base to move to.
                if (others.Count > 0 && pane.TryRow(out Row whereCounty))
                {
                    var options = new List<Option>();
                    // Option ids are indices into others; the callback parses them back with
                    // int.Parse.
                    for (int i = 0; i < others.Count; i++) options.Add(new Option(i.ToString(), others[i].State.BaseLabel));
                    whereCounty.Caption("Home base",
                        "The base they sleep at, store in and draw from. Their work list and party do not change.");
                    // The move starts from the current home base, or from the viewed colony when
                    // that is not valid.
                    Picks.OneOf(d, whereCounty, "Home base", "homebase",
                        lives.IsValid ? lives.State.BaseLabel : "unknown", options,
                        picked => Move(d, lives.IsValid ? lives : colony, others[int.Parse(picked)]));
                }

                // The party record comes from the viewed colony's roster.
                var party = BandRoster.PartyOf(colony, zdo);
                if (VillagerRows.Stance(FeatureGates.Combat) && pane.TryRow(out Row rule))
                {
                    // Shows the party's stance when they are in a party, otherwise their own.
                    int selected = (int)(party != null ? party.Stance : state.Stance);
                    rule.Caption(party != null ? "Party stance" : "Stance",
                        party != null ? "Set for the whole party they are in." :
                        "What they do when something hostile appears: Aggressive fights, Defensive fights back, Passive never.");
                    rule.Segmented(Stances.Options, selected, chosen =>
                    {
                        if (party != null)
                        {
                            // A party member's choice is written to the party record, changing it
                            // for every member.
                            BandRoster.Edit(colony, party.Id, one => one.Stance = (Stance)chosen);
                        }
                        else if (!VillagerRequests.Ask(zdo, "stance", chosen.ToString()))
                        {
                            // Outside a party, a request that is not taken is written straight
                            // onto the ZDO after Ownership.Edit.
                            Ownership.Edit(zdo);
                            new VillagerState(zdo).SetStance((Stance)chosen);
                        }
                    }, W.Fill, true, null, "stance");
                }
                else if (FeatureGates.Locked(Locked.Combat))
                {
                    // Shown instead when combat is still locked.
                    LockedViews.Row(pane, "Stance - fight beside you, defend the Kolony", Locked.Combat,  "stance:wip");
                }

                // Out on an expedition: calling the party home is done from the party's own card.
                ExpeditionRecord away = Expeditions.Of(state);
                // The row needs an expedition on record for them and the party gate allowing it.
                if (away != null && VillagerRows.Following(FeatureGates.Party, true) && pane.TryRow(out Row outWith, "outwith"))
                {
                    outWith.Caption("Out with", "Out on their own with their party. Call the party home from its card.");
                    outWith.Label(away.Name + " - " + ExpeditionViews.Doing(away), W.Fill, Tone.Accent);
                    // Calling the party home is done on the party's card, which this opens.
                    outWith.Button("Party ›", W.Of(Size.L), () => d.Jump("parties", away.Band, null),
                        Look.Secondary, true, null, "party", false);
                }

                // A nonzero PartyOwner means they are following someone.
                if (VillagerRows.Following(FeatureGates.Party, state.PartyOwner != 0L) && pane.TryRow(out Row following))
                {
                    following.Caption("Following");

                    // The leader's name reads from their own record; they may not be loaded.
                    following.Label(PartyMembership.TryLocate(state, out PartyAnchor leader) ? leader.Name : "someone who is not here",
                        W.Fill, Tone.Body);
                    following.Button("Send home", W.Of(Size.L), () =>
                    {
                        // SendHome returning false means they are not with the player, and that is
                        // reported instead.
                        if (!PartyMembership.SendHome(zdo)) { d.Say(VillagerRoster.Name(Villager) + " is not with you.", Tone.Warn); }
                        else { d.Say(VillagerRoster.Name(Villager) + " is no longer in a party.", Tone.Good); }
                    }, Look.Secondary, true, null, "sendhome", false);
                }
                else if (FeatureGates.Locked(Locked.Parties))
                {
                    LockedViews.Row(pane, "Party - take them adventuring", Locked.Parties,  "party:wip");
                }

                if (pane.TryRow(out Row lastly))
                {
                    lastly.Spacer(W.Fill);
                    var who = VillagerRoster.Name(Villager);
                    // Dismissing asks in a dialog, warns that the hire is not refunded, and goes
                    // back once it is done.
                    lastly.Danger("Dismiss", W.Of(Size.M), new Edit
                    {
                        Label = "Dismiss " + who,
                        Confirm = Confirm.Dialog, ConfirmTitle = "Dismiss " + who + "?",
                        ConfirmText = "They drop what they carry and leave the Kolony. The hire is not refunded.",
                        ConfirmLabel = "Dismiss",
                        Run = () =>
                        {
                            // On a server-run world the dismissal is a request and its result
                            // comes later.
                            if (ColonyCommands.MustAsk)
                            {
                                ColonyCommands.Send(Command.RemoveVillager, new[] { colony.Id.ToString(), Villager.ToString() });
                                return Result.Asked("Dismissing " + who + "...");
                            }
                            // Otherwise the villager is removed from the live colony; false means
                            // it could not be done from here.
                            return VillagerLifecycle.Remove(colony.Live, Villager)
                                ? Result.Done(who + " left " + colony.State.Name + ", leaving behind what they carried.")
                                : Result.Refused(who + " could not be dismissed from here.");
                        },
                        After = () => d.Back()
                    }, true, null, "dismiss");
                }
            }

            void Move(Draw d, Settlement mine, Settlement target)
            {
                // On a world run by a server, ask it to move them.
                if (ColonyCommands.MustAsk)
                {
                    // The answer only says whether the request went out, not whether the move
                    // happened.
                    d.Say(ColonyCommands.Send(Command.MoveVillager, new[] { mine.Id.ToString(), target.Id.ToString(), Villager.ToString() })
                        ? "Asking the Kolony to move them..." : "Could not reach the server.", Tone.Muted);
                    return;
                }
                // A local move needs both hearths loaded.
                if (mine.Live == null || target.Live == null)
                {
                    d.Say("Both hearths must be loaded to move a villager between them.", Tone.Warn);
                    return;
                }
                // The transfer writes its own message, shown good or as a warning by its result.
                bool moved = VillagerTransfer.Move(mine.Live, target.Live, Villager, out string said);
                d.Say(said, moved ? Tone.Good : Tone.Warn);
                // Refreshed only after a move.
                if (moved) { d.Refresh(); }
            }

            /// <summary>Other settlements of the same world they could move to.</summary>
            static List<Settlement> OtherBases(Settlement mine, Settlement except)
            {
                // Each base appears once: the live ones first, then mirrored ones not already
                // added.
                var bases = new List<Settlement>();

                // Here first: live hearths (managed from this machine)...
                ZDOID village = mine.State.KolonyId;
                foreach (Colony each in Colonies.Colony.Live())
                {
                    // The villager's current base and any base the player cannot manage are
                    // skipped.
                    if (each.Id == except.Id || !Access.CanManage(each.State)) { continue; }
                    if (each.State.KolonyId != village) { continue; }
                    bases.Add((Settlement)each);
                }

                // ... then the ones the server mirrors.
                foreach (ColonyGlimpse view in ColonyMirror.Colonies)
                {
                    ZDOID id = ColonyMirror.Parse(view.Id);
                    // Mirrored bases need a parseable id and manage rights, and must not be the
                    // current base or one already added from the live list.
                    if (!Access.CanManage(view.State) || id.IsNone() || id == except.Id
                        || bases.Exists(o => o.Id == id)) { continue; }
                    if (view.KolonyUid != village) { continue; }
                    // Built from the mirror's state, id and position.
                    bases.Add(new Settlement(view.State, id, view.Where));
                }
                return bases;
            }

            void DrawWork(Draw d, Pane pane, ZDO zdo, VillagerState state)
            {
                Settlement colony = VillagerViews.Colony;
                // Job definitions are read once and used by the work line and every queue row.
                List<JobDefinition> definitions = JobsIndex.Current(colony);

                // In a party, their work is the party's: shown here, changed from the party's card.
                if (VillagerRows.PartyWork(FeatureGates.Party, state.InAParty))
                {
                    // In a party their work is the party's, so the queue is not shown or edited
                    // here.
                    PartyWorkRows(d, pane, colony, zdo, state);
                    return;
                }

                // The work line they are on, if any.
                if (WorkLine.OfKolony(zdo, out string kind, out string about, out LineStep action)
                    && pane.TryRow(out Row farms, "workline"))
                {
                    // The line's kind is looked up as a job id; a missing one just leaves off the
                    // job's name.
                    JobDefinition line = JobDefinition.ById(definitions, kind);
                    string thing = ItemCatalogue.Label(about);
                    // The caption follows the line's step; any step not listed reads "Making".
                    farms.Caption(action == LineStep.Gather ? "Gathering"
                        : action == LineStep.Grow ? "Farming"
                        : action == LineStep.Cook ? "Cooking"
                        : action == LineStep.Tend ? "Tending"
                        : action == LineStep.Herd ? "Herding" : "Making");
                    // Upgrade and Mend replace the plain item text; every other step shows the
                    // item's label.
                    farms.Label((action == LineStep.Upgrade ? thing + " - upgrading"
                        : action == LineStep.Mend ? "mending worn gear" : thing)
                        + (line != null ? " (" + line.Name + ")" : string.Empty), W.Fill);
                }

                // The queue as it stands before any change from this draw.
                var queue = state.GetQueue();

                if (pane.TryRow(out Row add))
                {
                    // The hint explains that jobs run in order and an empty job hands over to the
                    // next.
                    add.Label(queue.Count == 0 ? "No work yet - add a job." : "Done in this order; a job with nothing to do hands over to the next.",
                        W.Fill, Tone.Muted);
                    // The picker opens with the current queue and its choice replaces the whole
                    // queue through SetQueue.
                    add.Button("+ Add job", W.Of(Size.L), () => d.Open(VillagerViews.JobPicker(colony,
                        "What should they do, in order", queue, chosen => SetQueue(d, chosen))), Look.Primary, true, null, "add", false);
                }

                for (int index = 0; index < queue.Count; index++)
                {
                    JobDefinition job = JobDefinition.ById(definitions, queue[index]);
                    int at = index; // lambdas capture the value, not the loop variable
                    // Rows are keyed by job id, so a row keeps its place in the pane when jobs
                    // move.
                    if (!pane.TryRow(out Row row, "q" + queue[index])) { continue; }

                    // Numbered from 1 for the player.
                    row.Label($"{index + 1}.", W.Px(24f), Tone.Muted);
                    row.Label(job?.Name ?? "a job that is gone", W.Fill, job != null ? Tone.Body : Tone.Muted);
                    row.Label(job == null ? string.Empty : JobDefinition.Describe(job.Kind), W.Of(Size.M), Tone.Muted);

                    // Moving a job is the only way to change which one comes first.
                    row.Button("▲", W.Of(Size.XS), index > 0 ? (Action)(() => SetQueue(d, Moved(queue, at, -1))) : null,
                        Look.Secondary, true, "Earlier", "up", false);
                    // The first row has no up action and the last has no down action.
                    row.Button("▼", W.Of(Size.XS), index < queue.Count - 1 ? (Action)(() => SetQueue(d, Moved(queue, at, +1))) : null,
                        Look.Secondary, true, "Later", "down", false);

                    // The Jobs panel is how a job definition is edited, so reaching it from
                    // the card of the villager who uses it is one click.
                    if (job != null) row.Button("Edit ›", W.Of(Size.S), () => d.Jump("jobs", job.Id, null),
                        Look.Secondary, true, "Open this job", "edit", false);
                    // Removes only this position, so a repeated job keeps its other copies.
                    row.Button("✕", W.Of(Size.XS), () => SetQueue(d, Without(queue, at)), Look.Flat, true, "Take this job off their list", "remove", false);
                }
            }

            /// <summary>
            /// Every queue change is one undoable edit.
            /// </summary>
            void SetQueue(Draw d, List<string> queue)
            {
                // Read before the change, for Undo.
                List<string> before = new VillagerState(Records.Zdo(Villager)).GetQueue();
                // Run and Undo both go through Assignment.Apply on a list of one; a count of zero
                // means it did not take.
                d.Do(new Edit
                {
                    Label = $"Change {VillagerRoster.Name(Villager)}'s work",
                    Run = () =>
                    {
                        // The new queue replaces the old one entirely.
                        var villagers = new List<ZDOID> { Villager };
                        return Assignment.Apply(villagers, queue) > 0 ? Result.Done(null) : Result.Refused("Could not change their work.");
                    },
                    Undo = () =>
                    {
                        var villagers = new List<ZDOID> { Villager };
                        return Assignment.Apply(villagers, before) > 0 ? Result.Done("Put their work back.") : Result.Refused("Could not undo that.");
                    }
                });
            }

            /// <summary>
            /// Works on a copy, so the drawn queue is unchanged until the edit runs.
            /// </summary>
            static List<string> Moved(List<string> queue, int at, int by)
            {
                var next = new List<string>(queue);
                Lists.Move(next, at, by);
                return next;
            }

            static List<string> Without(List<string> queue, int at)
            {
                var next = new List<string>(queue);
                // An index out of range returns an unchanged copy.
                if (at >= 0 && at < next.Count) { next.RemoveAt(at); }
                return next;
            }

            /// <summary>What a villager in a party does, and the way to the party's card.</summary>
            static void PartyWorkRows(Draw d, Pane pane, Settlement colony, ZDO zdo, VillagerState state)
            {
                // Without room for the row nothing is drawn.
                if (!pane.TryRow(out Row away, "partywork")) { return; }
                string gathers = WorkLine.Words(zdo);
                away.Caption("Away");
                // With a work line it reads "gathers …", otherwise "follows".
                away.Label(gathers != null ? "gathers " + gathers : "follows", W.Fill);
                // The party's button only appears when the roster knows the party.
                BandRecord party = BandRoster.PartyOf(colony, zdo);
                if (party != null)
                {
                    away.Button("Open " + party.Name + " ›", W.Of(Size.XL), () => d.Jump("parties", party.Id, null),
                        Look.Secondary, true, null, "party", false);
                }
            }

            // ===================== GEAR =====================
            // What the villager wears and wields, kept in its own locker apart from the bag.

            void DrawGear(Draw d, Pane pane, ZDO zdo)
            {
                // The gear locker, kept apart from the bag.
                List<ItemDrop.ItemData> items = GearStore.Stored(zdo).GetAllItems();

                if (pane.TryRow(out Row actions))
                {
                    // The 18 shown is the locker's size in pieces.
                    actions.Label($"{items.Count} of {18} pieces - they shop from your chests between jobs.",
                        W.Fill, Tone.Muted, "Gear lives in its own locker, free of bag space. They wear the best of it and shop your chests.");
                    // An empty query lists all usable carried gear; if there is none the button
                    // has no action and explains why.
                    bool anyone = GearFromPlayer(string.Empty).Count > 0;
                    // Only the first chosen piece is given, into the locker.
                    actions.Button("Give gear…", W.Of(Size.L), anyone ? (Action)(() => d.Open(new PickerView("Give which piece", "givegear",
                        GearFromPlayer, id => new Option(id, ItemCatalogue.Label(id)), null, false,
                        chosen => Handover.Give(Villager, chosen.Count > 0 ? chosen[0] : null, 0,
                            Handover.Locker, "locker"), null, false, "Your bag", null, null, null, null))) : null,
                        Look.Primary, true, anyone ? null : "Nothing you carry is gear.", "give", false);
                }

                if (items.Count == 0) { pane.Empty("Nothing yet - they shop from your chests, or give them some."); }
                else
                {
                    // Sorted by category, so pieces of the same rack sit together.
                    items.Sort((a, b) => GearReader.Classify(a).CompareTo(GearReader.Classify(b)));
                    foreach (ItemDrop.ItemData item in items)
                    {
                        // Items without a drop prefab cannot be named or taken and are skipped.
                        if (item?.m_dropPrefab == null) { continue; }
                        string prefab = PrefabNames.Of(item.m_dropPrefab);
                        // The key joins prefab and grid position, so two of the same piece get
                        // separate rows.
                        if (!pane.TryRow(out Row row, "g" + prefab + item.m_gridPos)) { continue; }

                        row.Label(Rack(GearReader.Classify(item)), W.Of(Size.M), Tone.Muted);
                        row.Icon(ItemIcons.For(prefab));
                        row.Label(Localization.instance.Localize(item.m_shared?.m_name ?? "?"), W.Fill);
                        // The bar only shows for items that wear out and have a positive maximum.
                        if (item.m_shared != null && item.m_shared.m_useDurability && item.m_shared.m_maxDurability > 0f)
                        {
                            // For example 30 of 120 gives 25% and stays good; anything below a
                            // quarter turns to danger.
                            float durability = item.m_durability / item.GetMaxDurability();
                            row.Bar(durability, $"{durability * 100f:0}%", W.Of(Size.M), durability < 0.25f ? Tone.Danger : Tone.Good, "Durability");
                        }
                        // Take names the prefab with a count of 0 and takes it back out of the
                        // locker.
                        row.Button("Take", W.Of(Size.S), () => Handover.Take(Villager, prefab, 0,
                            Handover.Locker, "locker"), Look.Secondary, true, null, "take", false);
                    }
                }
            }

            // A piece's rack: one word naming where it is worn or carried.
            static string Rack(GearCategory category)
            {
                // Categories not listed read "?".
                switch (category)
                {
                    case GearCategory.Head: return "Helmet";
                    case GearCategory.Chest: return "Chest";
                    case GearCategory.Legs: return "Legs";
                    case GearCategory.Cape: return "Cape";
                    case GearCategory.Belt: return "Utility";
                    case GearCategory.Weapon: return "Melee";
                    case GearCategory.Ranged: return "Ranged";
                    case GearCategory.Shield: return "Shield";
                    case GearCategory.Torch: return "Torch";
                    case GearCategory.Tool: return "Tool";
                    default: return "?";
                }
            }

            /// <summary>Carried gear the villager can use, each kind once.</summary>
            static List<Option> GearFromPlayer(string query)
            {
                var options = new List<Option>();
                Player player = Player.m_localPlayer;
                // No local player gives an empty list.
                if (player == null) { return options; }

                var seen = new HashSet<string>();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // Equipped items are left on the player.
                    if (item?.m_dropPrefab == null || item.m_equipped) { continue; }
                    // Classified from the item's facts, then kept only when usable under the
                    // current combat gate.
                    GearCategory category = GearRules.Classify(GearReader.FactsOf(item, 0f));
                    if (!GearRules.Usable(category, FeatureGates.Combat)) { continue; }

                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    // The search runs against the localised name.
                    if (!Matches(query, name)) { continue; }

                    string prefab = PrefabNames.Of(item.m_dropPrefab);
                    // One option per prefab: a second piece of the same kind is skipped.
                    if (seen.Add(prefab)) { options.Add(new Option(prefab, name, Rack(category), prefab, null)); }
                }
                return options;
            }

            void DrawBag(Draw d, Pane pane, ZDO zdo, VillagerState state)
            {
                // The villager's bag, separate from the gear locker.
                List<ItemDrop.ItemData> carried = VillagerInventory.Stored(zdo).GetAllItems();

                // Giving them something from what you carry.
                if (pane.TryRow(out Row take))
                {
                    // The 24 shown is the bag's size in slots.
                    take.Label($"{carried.Count} of {24} slots", W.Fill, Tone.Muted);
                    // An empty query lists everything carried; with nothing to give the button has
                    // no action.
                    bool anything = FromPlayer(string.Empty).Count > 0;
                    // Only the first chosen prefab is handed over, into the bag.
                    take.Button("Give…", W.Of(Size.M), anything ? (Action)(() => d.Open(new PickerView("Give what", "giveitem",
                        FromPlayer, id => new Option(id, ItemCatalogue.Label(id)), null, false,
                        chosen => Handover.Give(Villager, chosen.Count > 0 ? chosen[0] : null, 0,
                            Handover.Bag, "bag"), null, false, "Your bag", null, null, null, null))) : null,
                        Look.Primary, true, anything ? null : "You carry nothing to give.", "give", false);
                }

                // An empty bag shows a message and no rows.
                if (carried.Count == 0) { pane.Empty("Carrying nothing."); return; }

                foreach (ItemDrop.ItemData item in carried)
                {
                    if (item?.m_dropPrefab == null) { continue; }
                    string prefab = PrefabNames.Of(item.m_dropPrefab);
                    // Captured so Take asks for this row's whole stack.
                    int stack = item.m_stack;
                    // The key joins prefab and grid position, so separate stacks of one item get
                    // their own rows.
                    if (!pane.TryRow(out Row row, "b" + prefab + item.m_gridPos)) { continue; }

                    row.Icon(ItemIcons.For(prefab));
                    row.Label(Localization.instance.Localize(item.m_shared?.m_name ?? "?"), W.Fill);
                    row.Label("×" + stack, W.Of(Size.S), Tone.Muted);
                    row.Button("Take", W.Of(Size.S), () => Handover.Take(Villager, prefab, stack,
                        Handover.Bag, "bag"), Look.Secondary, true, null, "take", false);
                }
            }

            /// <summary>One row per prefab the player carries, with the total stack.</summary>
            internal static List<Option> FromPlayer(string query)
            {
                var options = new List<Option>();
                Player player = Player.m_localPlayer;
                if (player == null) { return options; }

                // Totals are summed per prefab across stacks, in order of first appearance; for
                // example stacks of 20 and 30 of one item give a single option "×50".
                var totals = new Dictionary<string, int>();
                var names = new Dictionary<string, string>();
                var order = new List<string>();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // Equipped items are not offered.
                    if (item?.m_dropPrefab == null || item.m_equipped) { continue; }
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    if (!Matches(query, name)) { continue; }
                    string prefab = PrefabNames.Of(item.m_dropPrefab);
                    // The first stack of a prefab sets its name and its place in the order.
                    if (!totals.ContainsKey(prefab)) { totals[prefab] = 0; names[prefab] = name; order.Add(prefab); }
                    totals[prefab] += item.m_stack;
                }
                foreach (var prefab in order) options.Add(new Option(prefab, names[prefab], null, prefab, "×" + totals[prefab]));
                return options;
            }

            // ===================== LIFE =====================
            // What makes this villager who they are: nature, day, mood, ties and memories.

            static void DrawLife(Pane pane, ZDO zdo)
            {
                // The life record is read straight from the ZDO.
                LifeRecord life = VillagerLife.Of(zdo);
                // Until the record has been rolled there is nothing to show.
                if (!life.Rolled)
                {
                    pane.Empty("Their nature shows once they have settled in - a moment after they arrive.");
                    return;
                }

                if (ModConfig.VillagerTraits.Value && pane.TryRow(out Row natures, "nature"))
                {
                    natures.Caption("Nature", "Born with it: each changes how they work, eat, rest and spend their leisure.");
                    // One chip per trait, keyed by the trait's number.
                    foreach (Trait trait in life.Traits) natures.Chip(TraitRules.Name(trait), Tone.Accent, null, TraitRules.Describe(trait), "trait:" + ((int)trait).ToString());
                }

                // An empty schedule hides the row.
                string schedule = LifeSettings.Day(life.Traits);
                if (schedule.Length > 0 && pane.TryRow(out Row dayRow, "day"))
                {
                    dayRow.Caption("Day", "Set by its nature: a night owl works the night, an early riser starts two hours early, the lazy take more free time.");
                    dayRow.Label(schedule, W.Fill);
                }

                // A negative HireDay hides the row.
                if (life.HireDay >= 0 && pane.TryRow(out Row since, "since"))
                {
                    // For example hired on day 12 and now day 15 gives "day 12 - 3 days ago"; the
                    // same day reads "today", and a later hire day is clamped to 0.
                    int days = Math.Max(0, ChronicleLog.DayNow - life.HireDay);
                    since.Caption("Settler since");
                    since.Label(days == 0 ? $"day {life.HireDay} - today" : ($"day {life.HireDay} - {days} day{(days == 1 ? string.Empty : "s")} ago"), W.Fill);
                }

                if (ModConfig.VillagerMoods.Value)
                {
                // Happy shows as good, content as accent, unhappy as a warning, and anything lower
                // as danger.
                MoodBand band = MoodRules.Band(life.Mood);
                Tone tone = band == MoodBand.Happy ? Tone.Good :
                            band == MoodBand.Content ? Tone.Accent :
                            band == MoodBand.Unhappy ? Tone.Warn : Tone.Danger;

                if (pane.TryRow(out Row mood, "mood"))
                {
                    mood.Caption("Mood", "Walks toward what their life is like, a little each hour. Happy: works a little faster. Unhappy: a little slower, and takes more breaks. Nobody leaves.");
                    // Mood runs 0 to 100, so it is scaled to the bar's 0 to 1.
                    mood.Bar(life.Mood / 100f, $"{MoodRules.Word(band)} ({life.Mood:0})", W.Fill, tone, null, "moodbar");
                }
                foreach (MoodReason reason in life.Reasons)
                {
                    if (!pane.TryRow(out Row why, "why:" + reason.Words)) { continue; }
                    // Positive points get a "+"; negative numbers carry their own sign, for
                    // example "  +5" or "  -3".
                    why.Caption((reason.Points > 0 ? "  +" : "  ") + reason.Points);
                    why.Label(reason.Words, W.Fill, reason.Points > 0 ? Tone.Good : Tone.Warn);
                }
                // An empty wish hides the row.
                string want = MoodRules.Want(life.Reasons);
                if (want.Length > 0 && pane.TryRow(out Row wants, "want"))
                {
                    wants.Caption("Would like");
                    wants.Label(want, W.Fill, Tone.Accent);
                }
                }

                if (VillagerLife.Relations)
                {
                    // Copied, so filtering and sorting leave the life record alone.
                    var ties = new List<KeyValuePair<string, float>>(life.Relations);
                    // Ties with no label are dropped.
                    ties.RemoveAll(t => Villagers.Life.RelationRules.Label(t.Value).Length == 0);
                    // Sorted by strength regardless of sign, so a strong rival ranks beside a
                    // strong friend.
                    ties.Sort((a, b) => Math.Abs(b.Value).CompareTo(Math.Abs(a.Value)));

                    // The section header only appears when there is a tie or a partner to show.
                    if (ties.Count > 0 || !string.IsNullOrEmpty(life.Partner)) pane.Section("Friends and rivals");
                    if (!string.IsNullOrEmpty(life.Partner) && pane.TryRow(out Row pair, "partner"))
                    {
                        pair.Caption("Partner");
                        string named = LifeTalk.NameOf(life.Partner);
                        // A name that cannot be found reads "someone far off".
                        pair.Label(named.Length > 0 ? named : "someone far off", W.Fill, Tone.Good);
                    }

                    foreach (KeyValuePair<string, float> tie in ties)
                    {
                        // The partner already has their own row and is skipped here.
                        if (tie.Key == life.Partner || !pane.TryRow(out Row row, "tie:" + tie.Key)) { continue; }
                        string named = LifeTalk.NameOf(tie.Key);
                        row.Caption(named.Length > 0 ? named : "someone far off");
                        // The tooltip shows the tie's value out of 100.
                        row.Label(Villagers.Life.RelationRules.Label(tie.Value), W.Fill, tie.Value > 0f ? Tone.Good : Tone.Warn, $"{tie.Value:0} of 100");
                    }
                }

                if (ModConfig.VillagerMoods.Value && life.Memories.Count > 0)
                {
                pane.Section("Lately");
                double now = WorldClock.Now;
                // Day length comes from the environment, at least 60 s, and 1800 s when there is
                // none.
                float day = EnvMan.instance != null ? Mathf.Max(60f, (float)EnvMan.instance.m_dayLengthSec) : 1800f;

                // Newest first.
                var shown = new List<Memory>(life.Memories);
                // Sorted newest memory first.
                shown.Sort((a, b) => b.At.CompareTo(a.At));

                foreach (Memory memory in shown)
                {
                    // The key joins the memory's kind and whole time.
                    if (!pane.TryRow(out Row row, "mem:" + ((int)memory.Kind) + ":" + ((long)memory.At).ToString()) ) continue;
                    // For example with an 1800 s day a memory 4000 s old gives 2, read "2 days
                    // ago".
                    int ago = (int)((now - memory.At) / day);
                    row.Caption(ago <= 0 ? "Today" : ago == 1 ? "Yesterday" : ago + " days ago");
                    // A positive weight shows as good, anything else as a warning.
                    int weight = MemoryRules.Weight(memory.Kind);
                    row.Label(MemoryRules.Words(memory.Kind, memory.About), W.Fill, weight > 0 ? Tone.Good : Tone.Warn);
                }
                }
            }

            // ===================== SKILLS =====================
            // Skills rise with use or from studied trophies; each level adds health and healing.

            void DrawSkills(Draw d, Pane pane, ZDO zdo)
            {
                // With skills switched off nothing else is drawn.
                if (!ModConfig.SkillsEnabled.Value) { pane.Empty("Skills are switched off on this world."); return; }

                // Cap, base and exponent from config define the level curve used by every level,
                // progress and overall figure below.
                int cap = ModConfig.SkillLevelCap.Value;
                double seed = ModConfig.SkillXpBase.Value, exp = ModConfig.SkillXpExponent.Value;
                Dictionary<Skill, double> all = VillagerSkills.Of(zdo);
                // The overall level feeds health and healing.
                int overall = SkillRules.Overall(all, cap, seed, exp);

                var state = new VillagerState(zdo);

                // Null when the villager has no live body here; armour and current health then
                // fall back.
                var living = Villagers.Villager.ById(zdo.m_uid);

                Container bag = living != null ? living.Bag : null;
                // Armour is read without a bag inventory when the villager is not live.
                float armour = VillagerArmour.Of(zdo, bag != null ? bag.GetInventory() : null);
                bool starving = Hunger.IsStarving(state.Fed);
                VitalityTuning tuning = Vitality.Tuning();
                // Maximum health and healing both multiply from armour, food, starvation and the
                // overall skill level.
                float max = VitalityRules.MaxHealth(tuning, armour, state.MealHealth, starving, overall);
                float regen = VitalityRules.RegenFactor(tuning, armour, state.MealRegen, starving, overall);

                Character body = living != null ? living.Body : null;
                if (pane.TryRow(out Row hp))
                {
                    hp.Caption("Health");
                    // Without a body, current health is shown as the maximum.
                    float now = body != null ? body.GetHealth() : max;
                    // The tooltip lists each factor and adds "(capped)" when the maximum reaches
                    // the health cap.
                    hp.Bar(max > 0f ? now / max : 0f, $"{now:N0} / {max:N0}", W.Fill, Tone.Good,
                        $"= {tuning.BaseHealth:0} × armour {VitalityRules.ArmourFactor(armour, tuning.HealthPerArmour):0.0}"
                        + $" × food {VitalityRules.FoodFactor(state.MealHealth, starving, tuning.HealthPerFood):0.0}"
                        + $" × skill {VitalityRules.SkillFactor(overall, tuning.HealthPerSkillLevel):0.0}"
                        + (max >= tuning.HealthCap ? " (capped)" : string.Empty));
                }
                if (pane.TryRow(out Row healing))
                {
                    healing.Caption("Healing");
                    // Starving stops healing entirely.
                    healing.Label(starving ? "none - starving" : $"{regen:0.0}× faster", W.Fill,
                        starving ? Tone.Danger : Tone.Body,
                        $"armour {VitalityRules.ArmourFactor(armour, tuning.RegenPerArmour):0.0} × food "
                        + $"{VitalityRules.FoodFactor(state.MealRegen, starving, tuning.RegenPerFood):0.0} × skill "
                        + $"{VitalityRules.SkillFactor(overall, tuning.RegenPerSkillLevel):0.0}");
                }

                pane.Section($"Skills - overall level {overall}");
                foreach (Skill skill in SkillRules.All)
                {
                    // A skill with no entry counts as 0 xp.
                    all.TryGetValue(skill, out double xp);
                    int level = SkillRules.Level(xp, cap, seed, exp);
                    SkillRules.Progress(xp, cap, seed, exp, out double in_level, out double needed);

                    if (!pane.TryRow(out Row row, "s" + skill)) { continue; }
                    row.Label(Words.Spaced(skill.ToString()), W.Of(Size.L));
                    row.Label("Lv " + level, W.Of(Size.S), level > 0 ? Tone.Body : Tone.Muted);
                    // A needed amount of zero or less means the skill is mastered and the bar is
                    // full.
                    row.Bar(needed <= 0d ? 1f : (float)(in_level / needed),
                        needed <= 0d ? "mastered" : $"{in_level:N0} / {needed:N0} xp", W.Fill, Tone.Good);

                    // A copy for the lambda, so each button teaches its own skill.
                    var chosen = skill;
                    row.Button("Teach…", W.Of(Size.M), () => d.Open(TrophyPicker(d, chosen)),
                        Look.Secondary, true, "Study a trophy from your pack", "teach", false);
                }
            }

            PickerView TrophyPicker(Draw d, Skill skill) => new PickerView("Study which trophy for "
                + Words.Spaced(skill.ToString()), "trophy:" + Villager.ToString() + skill.ToString(), query =>
            {
                // Options are rebuilt per query from the trophies carried now.
                var options = new List<Option>();
                foreach (ItemDrop.ItemData item in Trophies())
                {
                    string id = PrefabNames.Of(item.m_dropPrefab);
                    string label = ItemCatalogue.Label(id);
                    if (!Matches(query, label)) { continue; }
                    // Each carried trophy stack is offered with its count.
                    options.Add(new Option(id, label, null, id, "×" + item.m_stack));
                }
                return options;
            }, id => new Option(id, ItemCatalogue.Label(id)), null, false,
                chosen =>
                {
                    // Closing without a choice teaches nothing.
                    if (chosen.Count == 0) return;
                    // Trophies are scanned again when the choice is made, and the first carried
                    // stack of the chosen prefab is taught.
                    foreach (ItemDrop.ItemData item in Trophies())
                    {
                        if (PrefabNames.Of(item.m_dropPrefab) != chosen[0]) continue;
                        Teaching.Teach(Villager, skill, item);
                        return;
                    }
                }, null, false, "Your bag", null, null, null, null);

            /// <summary>Trophies the player carries - the only things that teach.</summary>
            static List<ItemDrop.ItemData> Trophies()
            {
                // No local player gives an empty list.
                var trophies = new List<ItemDrop.ItemData>();
                Player player = Player.m_localPlayer;
                if (player == null) { return trophies; }
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // Only items the trophy table knows by prefab name are kept.
                    if (item?.m_dropPrefab != null && TrophyTable.IsTrophy(PrefabNames.Of(item.m_dropPrefab))) { trophies.Add(item); }
                }
                return trophies;
            }
        }

        // ---- FallenCard: who went down, where, and the countdown on the bed ----

        sealed class FallenCard : View
        {
            /// <summary>
            /// The "fallen:" key from the list; the record is looked up by it at each draw.
            /// </summary>
            readonly string _key;

            internal FallenCard(string key) => _key = key;

            internal override string Title => FilterFallen;
            /// <summary>
            /// Prefixed, so a fallen card's key never matches a villager card's.
            /// </summary>
            internal override string Key => "Fallen:" + _key;
            internal override float LiveSeconds => 1f;

            internal override void Draw(Draw d, Pane pane)
            {
                // Read at draw time: the woken mark changes while this card is open
                // (LiveSeconds re-draws it), and the record may be gone.
                DeathRecord record = null;
                foreach (DeathRecord each in DeathLedger.Read(Colony))
                {
                    // The key is rebuilt exactly as DrawFallen builds it; when several records
                    // match, the last one wins.
                    if ("fallen:" + each.Name + ":" + each.DiedAt.ToString("0") == _key) { record = each; }
                }
                if (record == null) { pane.Empty("That record is gone."); return; }

                Row(pane, "Who", record.Name);
                Row(pane, "Killed by", record.Killer);

                // Measured across the ground; under 8 m reads "at home", otherwise the distance
                // and the compass bearing from home.
                float away = Utils.DistanceXZ(record.Where, Colony.Where);
                Row(pane, "Where", away < 8f ? "at home" : $"{away:0} m {Compass.Bearing(Colony.Where, record.Where)} of home");
                // Counts down from WakeAt to the world clock now.
                Row(pane, "Wakes", record.Woken ? "awake again" : Countdown(record.WakeAt - WorldClock.Now));

                pane.Paragraph("A fallen villager drops what it carried where it fell and wakes at its bed after a while.", 2, Tone.Muted);
            }

            static void Row(Pane pane, string caption, string value)
            {
                // A row the pane cannot draw is skipped.
                if (!pane.TryRow(out Row row, caption)) { return; }
                row.Caption(caption);
                row.Label(value, W.Fill);
            }
        }

        // ---- Batch: several villagers at once ----

        internal sealed class Batch : View
        {
            /// <summary>
            /// The list's own view state, shared so this view sees ticks change after it opens.
            /// </summary>
            readonly ViewState _list;
            /// <summary>
            /// The chosen jobs live in this view and are lost when it is replaced.
            /// </summary>
            readonly List<string> _jobs = new List<string>();

            /// <summary>What each changed villager's list was, for Undo.</summary>
            Dictionary<ZDOID, List<string>> _replaced = new Dictionary<ZDOID, List<string>>();

            internal Batch(ViewState list) => _list = list;

            internal override string Title => _list.Picked.Count + " villagers picked";
            /// <summary>
            /// Valid only while more than one villager is ticked.
            /// </summary>
            internal override bool Valid(Draw d) => _list.Picked.Count > 1;
            internal override string Key => "Batch";

            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = VillagerViews.Colony;

                var ids = new List<ZDOID>();
                var names = new List<string>();
                // Fewer than two ticks draws a hint and nothing else.
                if (_list.Picked.Count < 2)
                {
                    pane.Empty("Pick two or more villagers on the list to change them together.");
                    return;
                }
                foreach (string key in _list.Picked)
                {
                    // Keys that do not parse are skipped, so ids may be fewer than the picks.
                    if (!KolonyPick.TryId(key, out ZDOID who)) { continue; }
                    ids.Add(who);
                    names.Add(VillagerRoster.Name(who));
                }

                if (pane.TryRow(out Row who_))
                {
                    who_.Caption("Picked");
                    // Names are cut to what fits in 440 at the bold size, with "+N more" for the
                    // rest.
                    who_.Label(FitRules.AsManyAsFit(names, 440f, TextMeasure.For(d.Theme.Bold, 16), ", ", "+{0} more"), W.Fill, Tone.Body);
                }

                var definitions = JobsIndex.Current(colony);

                if (pane.TryRow(out Row choose))
                {
                    var labels = new List<string>();
                    foreach (string id in _jobs) { labels.Add(JobDefinition.ById(definitions, id)?.Name ?? "a job that is gone"); }

                    choose.Caption("Jobs, in order");
                    choose.Label(_jobs.Count == 0 ? "none chosen" : string.Join(", ", labels.ToArray()), W.Fill, _jobs.Count == 0 ? Tone.Muted : Tone.Body);
                    // The picker replaces the chosen jobs in full.
                    choose.Button("Choose…", W.Of(Size.M), () => d.Open(VillagerViews.JobPicker(colony, "Which jobs, in order",
                        _jobs, chosen => { _jobs.Clear(); _jobs.AddRange(chosen); })), Look.Primary, true, null, "choose", false);
                }

                if (pane.TryRow(out Row apply))
                {
                    apply.Spacer(W.Fill);
                    // With no jobs chosen the button has no action.
                    apply.Button($"Add to {ids.Count} work lists", W.Of(Size.XL), _jobs.Count == 0 ? null
                        : (Action)(() => d.Do(Edit.Of("Add to work lists", () =>
                        {
                            // Adding changes nothing for a list that already has every job, and
                            // reports Unchanged when no list changed.
                            int added = Assignment.Add(ids, _jobs);
                            return added == 0 ? Result.Unchanged : Result.Done($"Added to {added} work list(s)."); }))),
                        Look.Primary, true, "Each job goes on the end of each list, if it is not there already.", "add", false);

                    // Villagers not loaded here; their old lists cannot be recorded for Undo.
                    int far = ids.FindAll(id => Records.Zdo(id) == null).Count;
                    // Some far villagers require a dialog; otherwise a second press confirms.
                    apply.Danger($"Replace {ids.Count}", W.Of(Size.L), _jobs.Count == 0 ? null : new Edit
                    {
                        Label = "Replace work lists",
                        Confirm = far > 0 ? Confirm.Dialog : Confirm.TwoPress,
                        ArmedLabel = "Replace all?",
                        ConfirmTitle = $"Replace {ids.Count} work lists?",
                        ConfirmText = $"{far} of them are too far away for this to be undone: their lists become exactly these jobs for good.",
                        ConfirmLabel = "Replace",
                        Run = () =>
                        {
                            // Remembered per villager before the change, for Undo.
                            _replaced = new Dictionary<ZDOID, List<string>>();
                            // Old lists are recorded only for loaded villagers, before the change.
                            foreach (ZDOID id in ids)
                            {
                                ZDO zdo = Records.Zdo(id);
                                if (zdo != null) _replaced[id] = new VillagerState(zdo).GetQueue();
                            }
                            // Replaces each list with exactly the chosen jobs.
                            int changed = Assignment.Apply(ids, _jobs);
                            return changed == 0 ? Result.Refused("Nobody took the work.") : Result.Done($"{changed} now work only these jobs.");
                        },
                        Undo = () =>
                        {
                            // Each recorded list is put back one villager at a time.
                            int changed = 0;
                            foreach (var was in _replaced)
                                changed += Assignment.Apply(new List<ZDOID> { was.Key }, was.Value);
                            // Picked villagers without a record are reported as too far to put
                            // back.
                            int beyond = ids.Count - _replaced.Count;
                            return changed > 0
                                ? Result.Done($"{changed} work list(s) put back." + (beyond > 0 ? $" {beyond} too far away could not be." : string.Empty))
                                : Result.Refused("Could not undo that.");
                        }
                    }, true, null, "replace");
                }

                if (VillagerRows.Stance(FeatureGates.Combat) && pane.TryRow(out Row rule))
                {
                    rule.Caption("Stance for all");
                    // -1 leaves no stance highlighted, since the picked villagers may differ.
                    rule.Segmented(Stances.Options, -1, chosen =>
                    {
                        int done = 0;
                        var tooFar = new List<string>();
                        var inParties = new List<string>();

                        // A party member's stance is the party's: those are named, not changed.
                        foreach (ZDOID id in ids)
                        {
                            // Unloaded villagers are asked by id; those that cannot be reached are
                            // named in the message.
                            ZDO zdo = Records.Zdo(id);
                            if (zdo == null)
                            {
                                // Not loaded here: ask the machine that holds them.
                                if (VillagerRequests.Ask(id, false, "stance", chosen.ToString())) done++;
                                else tooFar.Add(VillagerRoster.Name(id));
                                continue;
                            }
                            // Party members are named and skipped.
                            if (BandRoster.PartyOf(colony, zdo) != null) { inParties.Add(VillagerRoster.Name(id)); continue; }
                            // A request that is not taken is written straight onto the ZDO after
                            // Ownership.Edit.
                            if (!VillagerRequests.Ask(zdo, "stance", chosen.ToString()))
                            {
                                Ownership.Edit(zdo);
                                new VillagerState(zdo).SetStance((Stance)chosen);
                            }
                            done++;
                        }
                        // The message names everyone skipped and turns into a warning if anyone
                        // was.
                        d.Say($"{done} villager(s) are now {Stances.Options[chosen]}."
                            + (inParties.Count > 0 ? $" In a party - set it on the party: {string.Join(", ", inParties.ToArray())}." : string.Empty)
                            + (tooFar.Count > 0 ? $" Too far away to change: {string.Join(", ", tooFar.ToArray())}." : string.Empty),
                            tooFar.Count + inParties.Count > 0 ? Tone.Warn : Tone.Good);
                    }, W.Fill, true, null, "stance");
                }

                if (pane.TryRow(out Row back))
                {
                    back.Spacer(W.Fill);
                    // Clears the ticks in the current navigation list's state, then goes back.
                    back.Button("Clear the picks", W.Of(Size.L), () => { d.Ui.Nav.Current.ListState.Picked.Clear(); d.Back(); }, Look.Flat, true, null, "clear", false);
                }
            }
        }
    }
}
