/*
 * Builds the Home screen: a colony's fixable problems ("needs"), its bases and members, and a card
 * for the colony itself. Gather walks the colony's villagers, death records, waiting jobs,
 * structures and overflow store, and turns each non-zero count into a Need that carries where to
 * go to fix it. Needs() keeps that list in a static cache for up to a second, tied to the colony
 * it was built for. The tab badge, the Feed list and the NeedView detail all read through that
 * cache, so their counts agree. A Need's Key links a list row to its detail view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Ui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Life;
using UiRules = Jalnolor.Ui.Rules;
using Tone = Jalnolor.Ui.Tone;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Home and the kolony: fixable needs plus the kolony itself.
    /// </summary>
    internal static class HomeViews
    {
        // The needs are recounted at most about once a second.
        private static float _needsAt = -10f;
        /// <summary>
        /// The colony the cache was built for, so switching to another colony discards the cache at
        /// once, even within the second.
        /// </summary>
        private static ZDOID _needsFor = ZDOID.None;
        /// <summary>
        /// Shared cached list, null until the first call; callers read it and never change it.
        /// </summary>
        private static List<Need> _needs;

        /// <summary>
        /// Read afresh on each access, so the cache check compares against whichever colony is
        /// shown now.
        /// </summary>
        private static global::Jalnolor.Colonies.Settlement Colony => KolonyApp.Subject;

        /// <summary>
        /// Pairs an AttentionItem with what the detail view needs: Key identifies the row, Section
        /// and Filter are handed to d.Jump, and Who names the villagers shown as chips.
        /// </summary>
        private sealed class Need
        {
            internal AttentionItem Item;
            internal string Key;
            internal string Section;
            internal string Filter;
            internal string Detail;
            internal List<string> Who = new List<string>();
        }
        /// <summary>
        /// Returns the cached list while it belongs to the current colony and is under a second old
        /// by unscaled time, so a changed time scale has no effect. Example: gathered at 10.2 for
        /// colony A, a call at 10.9 reuses it, a call at 11.2 gathers again, and a switch to colony
        /// B at 10.5 also gathers again.
        /// </summary>
        private static List<Need> Needs()
        {
            float now = Time.unscaledTime;
            if (_needs != null && _needsFor == Colony.Id && now - _needsAt < 1f) return _needs;
            _needs = Gather();
            _needsAt = now;
            _needsFor = Colony.Id;
            return _needs;
        }

        private static List<Need> Gather()
        {
            var needs = new List<Need>();
            var colony = Colony;
            // An invalid colony gives an empty list, which the Feed shows as "All is well".
            if (!colony.IsValid) return needs;

            int starving = 0, stuck = 0, nowork = 0, nobed = 0;
            var starvingWho = new List<string>(); var stuckWho = new List<string>(); var noworkWho = new List<string>();
            List<JobDefinition> jobs = JobsIndex.Current(colony);
            double now = WorldClock.Now;
            float patience = ModConfig.IdleWarnSeconds.Value;
            // Every Villager instance is checked, but only those whose ZDO this colony holds and
            // whose state reads as valid are counted.
            foreach (Villager v in Villager.Instances)
            {
                var z = Records.ZdoOf(v);
                if (z == null || !Kolony.Holds(colony.Id, z)) continue;
                var state = new VillagerState(z);
                if (!state.IsValid) continue;

                // A starving villager is not also judged stuck or idle, but the bed check below
                // still applies to every counted villager.
                if (Hunger.IsStarving(state.Fed)) { starving++; starvingWho.Add(state.Name); }
                else
                {
                    // The judgement uses the world clock, the villager's last work time, the
                    // orders it could queue from the colony's current jobs, and the configured
                    // idle patience.
                    Doing doing = IdleWatch.Judge(now, state.WorkedAt, IdleWatch.Queued(state, OrderPlan.With(jobs, state)), patience);
                    if (doing == Doing.Stalled) { stuck++; stuckWho.Add(state.Name); }
                    // An unemployed villager who is in a party is not counted as having no work.
                    if (doing == Doing.Unemployed && !state.InAParty) { nowork++; noworkWho.Add(state.Name); }
                }
                Settlement mine = KolonyPick.HomeBaseOf(z.m_uid);
                // The bed is looked up at the villager's own home base when it has a valid one,
                // otherwise at the shown colony.
                if (SettlementIndex.BedOf(mine.IsValid ? mine : colony, z.m_uid) == null) nobed++;
            }
            // Add drops zero counts, so only problems that exist become needs. No bed passes no
            // names, so its detail shows no Who row.
            Add(needs, Attention.Starving, starving, $"{starving} starving", "starving", "villagers", "Starving", starvingWho, "Nothing in any chest they may eat. Put food in a chest the Kolony can use.");
            Add(needs, Attention.Stuck, stuck, $"{stuck} stuck", "stuck", "villagers", "Stuck", stuckWho, "Working, but getting nowhere for a while - often walled in, or waiting on something below.");
            Add(needs, Attention.NoWork, nowork, $"{nowork} with no work", "nowork", "villagers", "No work", noworkWho, "Nothing on their list the Kolony still has. Give them work on the Villagers screen.");
            Add(needs, Attention.NoBed, nobed, $"{nobed} without a bed", "nobed", "villagers", "No bed", null, "They rest poorly without one. Register a bed and choose who sleeps in it.");

            int down = 0;
            var downWho = new List<string>();
            foreach (DeathRecord record in DeathLedger.Read(colony))
            {
                // Records already woken are skipped; the rest count as down.
                if (record.Woken) continue;
                down++; downWho.Add(record.Name);
            }
            Add(needs, Attention.Down, down, $"{down} down", "down", "villagers", "Fallen", downWho, "Fallen, and waking at their bed after a while.");

            foreach (WaitingOn.Want want in WaitingOn.Wants(colony))
            {
                // Each want becomes its own need, keyed by job and reason so that different wants
                // open different details. With no Filter, its button reads "Open jobs ›".
                var need = new Need
                {
                    Item = new AttentionItem(Attention.WaitingOn, want.Waiting.Count, want.Job + ": " + want.Reason),
                    Key = "want:" + want.Job + ":" + want.Reason,
                    Section = "jobs",
                    Detail = $"{want.Waiting.Count} waiting on this."
                };
                need.Who.AddRange(want.Waiting);
                needs.Add(need);
            }

            int missing = 0;
            // Counts registered structures whose status in this colony is NotFound.
            foreach (StructureRecord record in GuiStructures.Of(colony)) if (record.StatusIn(colony) == StructureStatus.NotFound) missing++;
            Add(needs, Attention.StructureProblem, missing, $"{missing} structures not found", "structures", "structures", "Problems", null, "Registered, but not where they were - moved, destroyed, or not loaded here.");

            int without = JobViews.Unstaffed(colony);
            Add(needs, Attention.NobodyRuns, without, $"{without} jobs nobody runs", "unstaffed", "jobs", "Nobody runs", null, "No villager has these on their work list.");
            // A flag rather than a count, so it goes in with a count of 1.
            if (Filing.OverflowFull(colony)) Add(needs, Attention.OverflowFull, 1, "The overflow is full - all work has stopped", "overflowfull", "items", "Overflow", null,
                "Its gear is at the limit. Take some out, or give chests the categories it says, and work starts again.");
            long held = OverflowStore.Of(colony.State, out _).Total;
            // The held total is a long; the item count is clamped to int.MaxValue while the label
            // keeps the full figure. Example: 3,000,000,000 held gives a count of 2,147,483,647
            // and the label "3,000,000,000 held in the overflow".
            Add(needs, Attention.Held, held > int.MaxValue ? int.MaxValue : (int)held, $"{held:N0} held in the overflow", "overflow", "items", "Overflow", null, "No chest had room for these. Make room, then Move to storage on the Items screen.");

            // Worst first, from the pure feed - reusing its known labels so the two agree.
            List<AttentionItem> ordered = AttentionFeed.Order(needs.ConvertAll(n => n.Item));
            var result = new List<Need>();
            foreach (AttentionItem item in ordered)
                result.Add(needs.Find(n => n.Item.Label == item.Label && n.Item.Kind == item.Kind));
            return result;
        }

        /// <summary>
        /// Skips zero or negative counts. The names are copied into the need's own list, so a later
        /// change to the source list does not reach it.
        /// </summary>
        private static void Add(List<Need> needs, Attention kind, int count, string label, string key, string section, string filter, List<string> who, string detail)
        {
            if (count <= 0) return;
            var need = new Need { Item = new AttentionItem(kind, count, label), Key = key, Section = section, Filter = filter, Detail = detail };
            if (who != null) need.Who.AddRange(who);
            needs.Add(need);
        }

        internal static string Badge(Draw d)
        {
            int urgent = 0;
            // Sums the counts of needs whose kind has severity 1 or lower. Example: 2 starving and
            // 3 stuck, both at that severity, give a badge of "5".
            foreach (Need n in Needs()) if (AttentionFeed.Severity(n.Item.Kind) <= 1) urgent += n.Item.Count;
            // No urgent needs give null rather than "0".
            return urgent > 0 ? urgent.ToString() : null;
        }
        internal static Tone BadgeTone(Draw d) => Tone.Danger;

        /// <summary>
        /// The Home list view. The tab is stored in the view state under "tab", and the Tabs array
        /// order is the index order of the segmented control.
        /// </summary>
        internal sealed class Feed : ListView
        {
            // Three tabs: what needs you (worst first), every base, and who counts as the Kolony.
            private static readonly string[] Tabs = { TabAttention, TabBases, TabMembers };
            private const string TabAttention = "Attention";
            private const string TabBases = "Bases";
            private const string TabMembers = "Members";

            internal override string Title => "Home";
            internal override string Key => "Home";
            internal override Signal Watches => Signal.All;
            internal override float LiveSeconds => 2f;
            internal override int PinnedRows => 2;

            internal override void Pinned(Draw d, Pane pane)
            {
                string tab = d.State.Get("tab", TabAttention);
                // Counts on the tabs.
                if (pane.Pinned(out Row row, "tabs"))
                {
                    // Counts are recomputed on each pinned draw; the needs count comes from the
                    // shared cache.
                    int needs = Needs().Count, bases = KolonyViews.Bases().Count, members = Membership.Of(HomeViews.Colony.State).Count;
                    string[] counted =
                    {
                        needs > 0 ? $"{TabAttention} ({needs})" : TabAttention,
                        $"{TabBases} ({bases})",
                        $"{TabMembers} ({members})"
                    };
                    // An unknown stored tab gives -1 from IndexOf, which is clamped to 0 so
                    // Attention is highlighted.
                    row.Segmented(counted, Math.Max(0, Array.IndexOf(Tabs, tab)), i =>
                    {
                        d.State.Set("tab", Tabs[i]);
                        // The page is reset so that a page number from one tab does not carry over
                        // to another.
                        d.State.Page = 0;
                        d.Refresh();
                    }, UiRules.W.Fill, key: "tab");
                }

                // Members draws its own pinned rows; the other two tabs show a one-line hint
                // instead.
                if (tab == TabMembers) KolonyViews.PinnedMembers(d, pane);
                else if (pane.Pinned(out Row hint, "about"))
                    hint.Label(tab == TabBases
                        ? "Each hearth is a base. Villagers, jobs and parties are shared between them."
                        : "What needs you, worst first.", UiRules.W.Fill, Tone.Muted);
            }

            internal override void Draw(Draw d, Pane pane)
            {
                var colony = HomeViews.Colony;
                // The warning shows only for a valid colony that KolonySorter does not let work.
                if (colony.IsValid && !KolonySorter.Works(colony.State.KolonyId))
                {
                    pane.Warning("Resting - this edition runs one Kolony per world (the oldest).", Tone.Warn, key: "resting");
                    LockedViews.Banner(pane, Locked.ManyKolonies);
                }

                string tab = d.State.Get("tab", TabAttention);
                // Bases and Members delegate to KolonyViews and return before any needs are drawn.
                if (tab == TabBases) { KolonyViews.DrawBases(d, pane); return; }
                if (tab == TabMembers) { KolonyViews.DrawMembers(d, pane); return; }

                List<Need> needs = Needs();
                if (needs.Count == 0)
                {
                    if (pane.TryRow(out Row row, size: 1))
                        row.Label("All is well - nothing needs you.", UiRules.W.Fill, Tone.Good);
                    return;
                }
                foreach (Need n in needs)
                {
                    string key = n.Key;
                    // A row the pane has no room for is skipped; clicking selects the need's key,
                    // which DetailFor turns into a NeedView.
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row row, () => d.Select(key))) continue;
                    row.Dot(AttentionFeed.ToneOf(n.Item.Kind));
                    row.Label(n.Item.Label, UiRules.W.Fill, AttentionFeed.ToneOf(n.Item.Kind), size: 16);
                }
                pane.CountLabel = needs.Count == 1 ? "1 thing" : $"{needs.Count} things";
            }

            /// <summary>
            /// Keys from the Bases and Members tabs carry a prefix; any other key is taken as a
            /// need key. The prefix test is ordinal.
            /// </summary>
            internal override View DetailFor(Draw d, string key)
            {
                // Prefixed keys open a base's, or a member's, own card.
                if (key.StartsWith("base:", StringComparison.Ordinal)) return new KolonyViews.BaseCard(key);
                if (key.StartsWith("member:", StringComparison.Ordinal)) return new KolonyViews.MemberCard(key);
                return new NeedView(key);
            }

            /// <summary>
            /// With nothing selected, the colony's card is shown.
            /// </summary>
            internal override View Overview(Draw d) => new Card();
        }

        /// <summary>What a need is, why, and a button to where it can be fixed. Made from
        /// Needs() so its rows and its drill agree.</summary>
        private sealed class NeedView : View
        {
            /// <summary>
            /// The Need.Key this view shows; it is also part of the view's own Key.
            /// </summary>
            private readonly string _key;
            internal NeedView(string key) => _key = key;
            internal override string Title => "Needs attention";
            internal override string Key => "Need:" + _key;
            internal override float LiveSeconds => 2f;

            /// <summary>
            /// Stays valid only while a need with this key is still in the cached list.
            /// </summary>
            internal override bool Valid(Draw d) => HomeViews.Needs().Exists(n => n.Key == _key);

            internal override void Draw(Draw d, Pane pane)
            {
                Need need = HomeViews.Needs().Find(n => n.Key == _key);
                // If the need is gone at draw time, an empty message is shown in place of the
                // detail.
                if (need == null) { pane.Empty("Sorted - nothing needs you here now."); return; }

                if (pane.TryRow(out Row heading, size: 1))
                    heading.Label(need.Item.Label, UiRules.W.Fill, AttentionFeed.ToneOf(need.Item.Kind), size: 18);
                if (!String.IsNullOrEmpty(need.Detail)) pane.Paragraph(need.Detail);

                if (need.Who.Count > 0 && pane.TryRow(out Row people, size: 1))
                {
                    people.Caption("Who");
                    foreach (string name in need.Who) people.Chip(name, Tone.Body, key: "who:" + name);
                    people.Spacer(UiRules.W.Fill);
                }
                if (pane.TryRow(out Row go, size: 1))
                {
                    go.Spacer(UiRules.W.Fill);
                    // With a Filter the button reads "Show them ›", otherwise "Open <section> ›";
                    // the jump passes the filter, which is null when there is none.
                    go.Button(need.Filter != null ? "Show them ›" : "Open " + need.Section + " ›", UiRules.W.Of(UiRules.Size.XL),
                        () => d.Jump(need.Section, filter: need.Filter), Look.Primary, key: "go");
                }
            }
        }

        // ----- the kolony: its card -----------------

        /// <summary>
        /// The kolony: its record, its registrations and the state behind a problem, shown on screen.
        /// </summary>
        private sealed class Card : View
        {
            internal override string Title => "Kolony";
            internal override string Key => "KolonyCard";
            internal override Signal Watches => Signal.All;

            /// <summary>
            /// Draws the colony's card top to bottom: name, counts, feast, parties out, this base,
            /// hearth move, reach, the looked-at object, nearby, history. Each row is drawn only if
            /// the pane gives it room.
            /// </summary>
            internal override void Draw(Draw d, Pane pane)
            {
                var colony = HomeViews.Colony;
                ColonyState state = colony.State;

                // Keep it staffed.
                if (colony.Live != null) JobDefaults.Ensure(colony);

                // Name.
                if (pane.TryRow(out Row identity))
                {
                    identity.Caption("Kolony", "The Kolony's name, the same at every base. It colours every pin the Kolony owns.");
                    identity.TextField(state.Name, typed =>
                    {
                        // A false result from the rename shows a warning; on success the message
                        // shows the typed name trimmed.
                        if (ColonyOperations.RenameKolony(colony, typed)) d.Say($"Renamed {typed.Trim()}.", Tone.Good);
                        else d.Say("A Kolony needs a name.", Tone.Warn);
                    }, UiRules.W.Fill, "A name for the Kolony", key: "name");
                }
                Stat(d, pane, "Villagers", Counts.Villagers(colony).ToString(), "villagers");
                Stat(d, pane, "Jobs", Counts.Jobs(colony).ToString(), "jobs");
                // Hold a feast.
                if (FeatureGates.Life && LifeSettings.Current.FeastEveryDays > 0f && pane.TryRow(out Row feast, "feast"))
                {
                    feast.Caption("Feast", "A meal each from the chests, toasts round the hearth - everyone who comes is happier and closer for days.");
                    feast.Label("Everyone off work, at the hearth, in the free time after work", UiRules.W.Fill, Tone.Muted);
                    // Whatever text Feast.Ask returns is shown as the message.
                    feast.Button("Hold a feast", UiRules.W.Of(UiRules.Size.M), () => d.Say(Feast.Ask(colony), Tone.Body), Look.Secondary, key: "feast");
                }
                // Parties out on expeditions, each opening the party's own record.
                foreach (ExpeditionRecord party in Expeditions.Of(state))
                {
                    // Parties in the Home phase are not listed.
                    if (party.Phase == ExpeditionPhase.Home) continue;
                    if (!pane.TryRow(out Row out1, "out:" + party.Id)) continue;
                    // The band is copied to a local so the button's jump uses this party's band.
                    string band = party.Band;
                    out1.Caption(party.Name, "A party out on its own.");
                    out1.Label(ExpeditionViews.Line(party), UiRules.W.Fill, Tone.Accent);
                    out1.Button("Open ›", UiRules.W.Of(UiRules.Size.M), () => d.Jump("parties", band), Look.Secondary, key: "open");
                }
                // This base, then - when there are others - how many villagers live at it.
                int bases = KolonyViews.Bases().Count;
                // The base label is added to the heading only when there is more than one base.
                pane.Section(bases > 1 ? $"This base - {state.BaseLabel}" : "This base");
                if (bases > 1 && pane.TryRow(out Row lives, "lives"))
                {
                    int at = KolonyViews.LivingAt(colony);
                    lives.Caption("Lives here", "Villagers whose home base this is.");
                    lives.Label(at == 1 ? "1 villager" : $"{at} villagers", UiRules.W.Fill, Tone.Body);
                }
                // Move the hearth to where the player stands. Offered away from home only, to
                // those who may manage the Kolony; the button asks before it moves.
                Player me = Player.m_localPlayer;
                // Offered only when there is a local player who may manage the colony and who
                // stands at least 3 m from the hearth, measured on the horizontal plane.
                if (me != null && Access.CanManage(state) && Utils.DistanceXZ(me.transform.position, colony.Where) >= 3f
                    && pane.TryRow(out Row move, "movehearth"))
                {
                    // The arming flag is kept as a string in the view state, where "1" means
                    // armed.
                    bool armed = d.State.Get("movearmed", "") == "1";
                    move.Caption("Hearth", "Moves this hearth to where you stand. The Kolony keeps everything - villagers, jobs, registered structures, stock, history - and its villagers' homes go with it. Its reach moves too.");
                    move.Label($"{Utils.DistanceXZ(me.transform.position, colony.Where):0} m from you", UiRules.W.Fill, Tone.Muted);
                    move.Button(armed ? "Sure? Move it" : "Move here", UiRules.W.Of(UiRules.Size.M), () =>
                    {
                        // The first click only arms the button; the second click clears the flag
                        // and asks for the move. The position is read again at click time, falling
                        // back to the hearth's own position if the player is gone.
                        if (!armed) { d.State.Set("movearmed", "1"); return; } // one arming step
                        d.State.Set("movearmed", "");
                        d.Say(HearthMove.Ask(colony, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : colony.Where), Tone.Body);
                    }, Look.Secondary, key: "movehearth");
                }
                Stat(d, pane, "Structures", Counts.Structures(colony).ToString(), "structures");
                Stat(d, pane, "Stock limits", state.GetStock().Count.ToString(), "items");

                // Reach: how big the circle is.
                if (pane.TryRow(out Row reach))
                {
                    reach.Caption("Reach", "The circle work happens in. Structures must stand inside it to be registered and used.");
                    // The radius is shown with no decimals.
                    reach.Label($"{colony.Radius:F0} m around the hearth", UiRules.W.Fill, Tone.Body, "Set by Colony radius in Settings; flags extend it.");
                    // Opens Settings at the group named by the colony radius setting's config
                    // section.
                    reach.Button("Settings ›", UiRules.W.Of(UiRules.Size.M), () => d.Jump("settings", "group:" + ModConfig.ColonyRadius.Definition.Section), Look.Secondary, key: "reachsettings");
                }

                // Register what you are looking at, here and now.
                GameObject looked = KolonyApp.LookedAt;
                if (looked != null && pane.TryRow(out Row looking))
                {
                    ZDO z = Records.ZdoOf(looked);
                    string what = StructureRegistry.DisplayName(looked);
                    // A looked-at object with no ZDO never matches a registered record.
                    StructureRecord existing = z == null ? null : state.GetStructures().Find(r => r.Id == z.m_uid);
                    looking.Caption("Looking at");
                    looking.Label(what, UiRules.W.Fill, Tone.Body);
                    // A registered object gets Open, an unregistered one with capabilities gets
                    // Register, and any other object gets no button.
                    if (existing != null)
                        looking.Button("Open ›", UiRules.W.Of(UiRules.Size.M), () => d.Jump("structures", StructureViews.KeyOf(existing)), Look.Secondary, key: "openlooked");
                    else if (StructureRegistry.TryCapabilities(looked, out StructureCapability capability))
                        looking.Button("Register", UiRules.W.Of(UiRules.Size.M), () =>
                        {
                            RegisterOutcome outcome = ColonyOperations.Register(colony, looked);
                            d.Say(ColonyOperations.Explain(outcome, what, state.Name),
                                outcome == RegisterOutcome.Registered || outcome == RegisterOutcome.Asked ? Tone.Good : Tone.Warn);
                        }, Look.Primary, key: "register");
                }

                // Not registered, in range.
                if (pane.TryRow(out Row nearby))
                {
                    nearby.Caption("Nearby");
                    nearby.Label("Things in reach not registered yet", UiRules.W.Fill, Tone.Muted);
                    nearby.Button("Show ›", UiRules.W.Of(UiRules.Size.M),
                        () => d.Jump("structures", filter: "Nearby, not registered"), Look.Secondary, key: "nearby");
                }

                // History.
                if (pane.TryRow(out Row history))
                {
                    history.Caption("History");
                    history.Label("What the Kolony did, day by day", UiRules.W.Fill, Tone.Muted);
                    history.Button("Open ›", UiRules.W.Of(UiRules.Size.M), () => d.Jump("history"), Look.Secondary, key: "history");
                }
            }

            // A figure with a button that opens its screen.
            private static void Stat(Draw d, Pane pane, string label, string value, string section)
            {
                // The row key includes the label, so each stat row has a distinct key.
                if (!pane.TryRow(out Row row, "stat:" + label)) return;
                row.Caption(label);
                row.Label(value, UiRules.W.Fill, Tone.Body);
                row.Button("Open ›", UiRules.W.Of(UiRules.Size.M), () => d.Jump(section), Look.Secondary, key: "open");
            }
        }
    }
}
