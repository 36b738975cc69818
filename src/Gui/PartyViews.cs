/*
 * Draws the parties page and a single party's card for whichever settlement is open, reading party
 * records through BandRoster and writing every change back by party id. A roster of each party's
 * people is built from each villager's live record, or from the last reported glimpse when the
 * record is out of reach, and cached for one frame. List rows, the card subtitle, the pinned
 * deploy row and the disband guard all share that cache. StateOf folds the members' places into
 * one place for the party, and an expedition under way overrides it unless someone is with you.
 * Taking and sending home either send a command to the server when ColonyCommands.MustAsk is set,
 * or act locally.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Ui;
using Jalnolor.Villagers;
using UnityEngine;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The parties and routes pages - their list, a party's card, and the
    /// facts those screens show about a party's people.
    /// </summary>
    internal static class PartyViews
    {
        /// <summary>
        /// The cache is keyed on party id and frame count together, and holds one party at a time.
        /// Drawing several parties in one frame rebuilds each one in turn, and only repeated asks
        /// about the same party in a frame are saved.
        /// </summary>
        private static string _rosterFor;
        private static List<Member> _rosterCache;
        /// <summary>
        /// Starts at -1, which no frame count equals, so the first call always builds.
        /// </summary>
        private static int _rosterFrame = -1;

        /// <summary>
        /// Read through KolonyApp.Subject on every use, so these views always follow the settlement
        /// that is open at that moment rather than one captured earlier.
        /// </summary>
        private static Settlement Colony => KolonyApp.Subject;

        /// <summary>
        /// Zero stands for "no local player": the card's pinned row shows a notice instead of take
        /// controls in that case, and the same value is passed to PartyStates and BandDeployment as
        /// the player id.
        /// </summary>
        internal static long Me() =>
            Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();

        // Several rows in one frame ask after the same party; its people
        // are gathered once per frame.
        private static List<Member> Roster(BandRecord band)
        {
            // A hit needs all three conditions to hold. The list returned is the shared cached
            // instance, so callers only read it (Find, FindAll, Exists, ConvertAll) and must not
            // add or remove members.
            if (_rosterCache != null && _rosterFrame == UnityEngine.Time.frameCount
                && _rosterFor == band.Id)
            {
                return _rosterCache;
            }
            List<Member> built = Build(band);
            _rosterCache = built;
            _rosterFrame = UnityEngine.Time.frameCount;
            _rosterFor = band.Id;
            return built;
        }

        /// <summary>
        /// Walks band.Members in order and resolves each token to a record id. A loaded record
        /// gives live state, and a missing one falls back to the last reported glimpse. A token
        /// with neither is left out, so the roster can be shorter than band.Members.
        /// </summary>
        private static List<Member> Build(BandRecord band)
        {
            var list = new List<Member>();
            long me = Me();
            foreach (string token in band.Members)
            {
                ZDOID id = BandRoster.Resolve(token);
                ZDO zdo = Records.Zdo(id);
                if (zdo != null)
                {
                    var villager = new VillagerState(zdo);
                    // The villager's owner is compared with the local player id, together with the
                    // expedition flag, to place them as home, with you, out on their own or with
                    // someone else.
                    PartyWhere where = PartyStates.Of(villager.PartyOwner, me, villager.OnExpedition);
                    // Travelling wins over any other wording. Otherwise the words come from
                    // WhereWords, with the anchor's name passed only when TryLocate finds one.
                    string whereText = "on the way";
                    if (!villager.OnTheWay)
                    {
                        whereText = WhereWords(where,
                            PartyMembership.TryLocate(villager, out PartyAnchor anchor) ? anchor.Name : null);
                    }
                    list.Add(new Member
                    {
                        Token = token,
                        Id = id,
                        Name = villager.Name,
                        Where = where,
                        WhereText = whereText,
                        Condition = Villager.EnergyText(villager) + ", " + Villager.FoodText(villager),
                        Starving = Hunger.IsStarving(villager.Fed),
                        Follows = villager.PartyOwner,
                    });
                }
                else
                {
                    // Out of reach: what was last reported of them.
                    VillagerGlimpse seen = BandRoster.Seen(token);
                    // No glimpse means nothing is known of this token, so it gets no row at all.
                    if (seen == null) continue;
                    // A non-empty expedition string in the glimpse counts as being on an
                    // expedition, matching villager.OnExpedition in the live branch.
                    PartyWhere where = PartyStates.Of(seen.Follows, me, seen.Expedition.Length > 0);
                    // The glimpse's Doing text is matched by ordinal prefix, so any report
                    // starting with "on the way" reads the same as a live villager whose OnTheWay
                    // is set.
                    list.Add(new Member
                    {
                        Token = token,
                        Id = id,
                        Name = seen.Name,
                        Where = where,
                        WhereText = seen.Doing.StartsWith("on the way", StringComparison.Ordinal)
                            ? "on the way"
                            : WhereWords(where, seen.FollowsName),
                        Condition = seen.Energy + ", " + seen.Food,
                        Starving = seen.Starving,
                        Follows = seen.Follows,
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// The three named places have fixed words. Any other value falls to the default, which
        /// names the one followed: a name of "Ulf" gives "with Ulf", and a null or empty name gives
        /// "with someone".
        /// </summary>
        private static string WhereWords(PartyWhere where, string name)
        {
            switch (where)
            {
                case PartyWhere.Home:
                    return "home";
                case PartyWhere.WithYou:
                    return "with you";
                case PartyWhere.OnItsOwn:
                    return "out on its own";
                default:
                    return string.IsNullOrEmpty(name) ? "with someone" : "with " + name;
            }
        }

        /// <summary>
        /// Same answer as the two-argument form, with the display text discarded.
        /// </summary>
        internal static PartyWhere StateOf(BandRecord band)
        {
            return StateOf(band, out _);
        }

        /// <summary>
        /// Combines every member's place through PartyStates.Of to get one place for the party. If
        /// that place is not WithYou and the colony has an expedition for this party, the party
        /// reads as OnItsOwn, with the expedition's own description as text. Otherwise the text
        /// comes from the first member whose place equals the party's. For example, two members at
        /// home, the first travelling, give Home with text "on the way".
        /// </summary>
        private static PartyWhere StateOf(BandRecord band, out string text)
        {
            List<Member> roster = Roster(band);
            PartyWhere where = PartyStates.Of(roster.ConvertAll(m => m.Where));
            // Anyone with you decides the matter: the expedition lookup is skipped, so a party
            // partly taken along never reads as out on its own.
            ExpeditionRecord trip = where == PartyWhere.WithYou
                ? null
                : ExpeditionViews.OutOf(Colony, band.Id);
            if (trip != null)
            {
                text = ExpeditionViews.Doing(trip);
                return PartyWhere.OnItsOwn;
            }
            Member first = roster.Find(m => m.Where == where);
            // When no member's place matches the combined one, as with an empty roster, the
            // generic words for that place are used.
            text = first != null ? first.WhereText : WhereWords(where, null);
            return where;
        }

        /// <summary>
        /// Returns the first party, in BandRoster.Of order, whose combined state is WithYou, or
        /// null if there is none. Each party's roster is rebuilt along the way because the cache
        /// holds only one party.
        /// </summary>
        internal static BandRecord WithYou(Settlement colony)
        {
            foreach (BandRecord band in BandRoster.Of(colony))
            {
                if (StateOf(band) == PartyWhere.WithYou) return band;
            }
            return null;
        }

        /// <summary>
        /// True when any member is out by PartyStates.Out. The disband row uses this to choose how
        /// hard to ask and which undo message to give.
        /// </summary>
        private static bool AnyOut(BandRecord band) =>
            Roster(band).Exists(m => PartyStates.Out(m.Where));

        // Under a gathered item nobody with you can work: who went home for
        // a tool, and a button to hand them one of yours.
        private static void GatherLine(Draw d, Pane pane, BandRecord band, int line)
        {
            // Only items that need a tool get a line. ToolFor also gives the tool kind and the
            // minimum tier the rest of the method checks against.
            string item = band.Gather[line].Item;
            if (!OrderPlan.ToolFor(item, out ToolKind kind, out int tier)) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Collects members loaded as Villager objects who follow the local player and are not
            // on an expedition, the ones who would be gathering beside you.
            var near = new List<Villager>();
            foreach (string token in band.Members)
            {
                Villager one = Villager.ById(BandRoster.Resolve(token));
                if (one != null && one.State.PartyOwner == player.GetPlayerID()
                    && !one.State.OnExpedition)
                {
                    near.Add(one);
                }
            }
            // No line is drawn when nobody is near, or when at least one of them can already work
            // the item.
            if (near.Count == 0 || near.Exists(one => OrderRun.CanWork(one, item))) return;
            // The row key carries the item, so each gathered item gets its own line.
            if (!pane.TryRow(out Row row, "gatherline:" + item, 1)) return;

            // When WeakestTool gives no name, the wording falls back to the tool kind,
            // lower-cased.
            string weakest = OrderPlan.WeakestTool(kind, tier);
            string wanted = weakest.Length > 0
                ? weakest + " or better"
                : "a " + kind.ToString().ToLowerInvariant() + " good enough";
            // The first near member already on a tool run for the same kind at the needed tier or
            // higher is reported as fetching, and is the one handed a tool.
            Villager fetching = near.Find(one =>
                one.State.OnToolRun(out ToolKind runKind, out int runTier)
                && runKind == kind && runTier >= tier);
            row.Spacer(W.Caption);
            row.Label(fetching != null
                    ? fetching.DisplayName() + " went home for " + wanted
                    : "Nobody has " + wanted + " - one goes home for it if the Kolony has one",
                W.Fill, Tone.Warn, null, TextAnchor.MiddleLeft, 16);

            // The first unequipped item in the player's inventory with a drop prefab that does
            // this kind at the needed tier or higher. Without one, only the warning line shows and
            // no button is drawn.
            ItemDrop.ItemData mine = player.GetInventory().GetAllItems().Find(held =>
                held?.m_shared != null && held.m_dropPrefab != null && !held.m_equipped
                && VillagerTool.Does(held.m_shared, kind) && held.m_shared.m_toolTier >= tier);
            if (mine == null) return;
            // The fetching villager is preferred, and otherwise the first near member. The prefab
            // name is worked out now, at draw time, and captured by the button's action.
            Villager to = fetching ?? near[0];
            string prefab = PrefabNames.Of(mine.m_dropPrefab);
            row.Button("Give tool ›", W.Of(Size.L), () =>
                {
                    Handover.Give(to.Id, prefab, 0, Handover.Locker, "locker");
                    d.Say(Localization.instance.Localize(mine.m_shared.m_name) + " to "
                          + to.DisplayName() + ".", Tone.Body);
                },
                Look.Secondary, true,
                "Hand " + to.DisplayName() + " your " + Localization.instance.Localize(mine.m_shared.m_name),
                "givetool");
        }

        /// <summary>
        /// The tick reflects the duty flag in band.Reflexes. Toggling adds or removes that flag on
        /// the stored record, which is found again by id inside BandRoster.Edit rather than through
        /// the drawn band object. The control key carries the duty's numeric value, so each duty
        /// has its own key.
        /// </summary>
        private static void Duty(Row row, Settlement colony, BandRecord band, PartyRole duty,
            string label, string tip)
        {
            string id = band.Id;
            row.Check(PartyRoles.Has(band.Reflexes, duty),
                on => BandRoster.Edit(colony, id,
                    one => one.Reflexes = on
                        ? PartyRoles.With(one.Reflexes, duty)
                        : PartyRoles.Without(one.Reflexes, duty)),
                label, true, tip, "duty" + (int)duty);
        }

        /// <summary>
        /// Names come in Bands.Dial order, so segment i on the card always maps to Bands.Dial[i].
        /// </summary>
        private static string[] SpacingNames()
        {
            var names = new string[Bands.Dial.Length];
            for (int i = 0; i < Bands.Dial.Length; i++) names[i] = Bands.ShortLabel(Bands.Dial[i]);
            return names;
        }

        /// <summary>
        /// A closeness with no spacing of its own points the player to the Settings. Otherwise both
        /// distances are rounded to whole metres: a work radius of 12.4 and a leash of 30.6 give
        /// "work 12 m around you, brought back past 31 m".
        /// </summary>
        private static string SpacingText(Closeness closeness)
        {
            if (!Bands.HasSpacing(closeness)) return "the distances in the Settings";
            Spacing spacing = Bands.SpacingFor(closeness);
            return $"work {spacing.WorkRadius:0} m around you, brought back past {spacing.Leash:0} m";
        }

        /// <summary>
        /// Picker labels fall back from the live record, to the last glimpse, to "someone", so a
        /// token always gets a name.
        /// </summary>
        private static string NameOf(string token)
        {
            ZDO zdo = Records.Zdo(BandRoster.Resolve(token));
            if (zdo != null) return new VillagerState(zdo).Name;
            VillagerGlimpse seen = BandRoster.Seen(token);
            return seen != null ? seen.Name : "someone";
        }

        /// <summary>
        /// One roster row. Id comes from resolving the token and can be none, which the card checks
        /// before offering a villager card. Follows is the followed player's id.
        /// </summary>
        private sealed class Member
        {
            internal string Token;
            internal ZDOID Id;
            internal string Name;
            internal PartyWhere Where;
            internal string WhereText;
            internal string Condition;
            internal bool Starving;
            internal long Follows;
        }

        /// <summary>
        /// The parties list. It shares the page with routes when expeditions are enabled and hands
        /// route keys to route cards.
        /// </summary>
        internal sealed class List : ListView
        {
            internal override string Title => "Parties";
            internal override string Key => "Parties";

            // Outdoors someone is always out; state is checked often enough
            // that a villager arriving home is seen without a key press.
            internal override Signal Watches =>
                Signal.Colony | Signal.Parties | Signal.Villagers;
            internal override float LiveSeconds => 2f;

            // When "Send out" is on the page gains a tab row of its own.
            internal override int PinnedRows => ExpeditionViews.Enabled ? 2 : 1;

            private const string TabParties = "Parties";
            private const string TabRoutes = "Routes";
            private static readonly string[] Tabs = { TabParties, TabRoutes };

            /// <summary>
            /// Without expeditions there is only the Parties tab. A selection decides the tab by
            /// its "route:" prefix, and otherwise the stored "tab" value does, defaulting to
            /// Parties.
            /// </summary>
            private static string Tab(ViewState state)
            {
                if (!ExpeditionViews.Enabled) return TabParties;
                // At a route the left bar should say so.
                if (state.Selected != null)
                {
                    return state.Selected.StartsWith("route:",
                        StringComparison.Ordinal) ? TabRoutes : TabParties;
                }
                return state.Get("tab", TabParties);
            }

            internal override void Pinned(Draw d, Pane pane)
            {
                string tab = Tab(d.State);

                // Each tab label carries its count. IndexOf gives -1 for an unknown tab, and
                // Math.Max turns that into 0 so the first segment lights.
                if (ExpeditionViews.Enabled && pane.Pinned(out Row tabs, "tabs"))
                {
                    var labels = new[]
                    {
                        $"{TabParties} ({BandRoster.Of(Colony).Count})",
                        $"{TabRoutes} ({ExpeditionViews.Routes(Colony).Count})",
                    };
                    tabs.Segmented(labels, Math.Max(0, System.Array.IndexOf(Tabs, tab)),
                        i =>
                        {
                            d.State.Set("tab", Tabs[i]);
                            // Choosing a tab resets paging and clears the selection. Without the
                            // clear, Tab would keep reading the selected key's prefix and ignore
                            // the new choice.
                            d.State.Page = 0;
                            d.Select(null);
                        }, W.Fill, true, null, "tab");
                }
                if (tab == TabRoutes)
                {
                    ExpeditionViews.PinnedRoutes(d, pane);
                    return;
                }

                var bands = BandRoster.Of(Colony);
                // One flag, from the current party count, drives the button's action, its tooltip
                // and whether Ctrl+N is registered.
                bool room = Bands.RoomForAnother(bands.Count);
                if (pane.Pinned(out Row row, "top"))
                {
                    row.Search(d.State, W.Fill, "Search parties");
                    // With no room the action is null, and the tooltip gives the limit instead.
                    row.Button("+ New party", W.Of(Size.L),
                        room ? () => NewParty(d) : (Action)null,
                        Look.Primary, true,
                        room ? "Make a party (Ctrl+N)"
                             : "A Kolony may keep 12 parties.",
                        "new");
                }
                // The key exists only when the button does.
                if (room) d.Hotkey(KeyCode.N, () => NewParty(d), true, "new party");
            }

            private static void NewParty(Draw d)
            {
                // Create can return null, and then nothing is said or selected. Selecting the new
                // id opens its card, whose Valid waits for the record to become readable.
                BandRecord band = BandRoster.Create(Colony, null);
                if (band == null) return;
                d.Say($"Made {band.Name}. Choose who is in it.", Tone.Good);
                d.Select(band.Id);
            }

            internal override void Draw(Draw d, Pane pane)
            {
                // Parties saved by a newer build are neither listed nor editable here. The page
                // shows only this warning, whichever tab is chosen.
                if (Colony.IsValid && Colony.State.BandsFromNewer)
                {
                    pane.Warning("These parties were saved by a newer Jalnolor - "
                                 + "update yours to see and change them.", Tone.Warn);
                    return;
                }

                if (Tab(d.State) == TabRoutes)
                {
                    ExpeditionViews.DrawRoutes(d, pane);
                    return;
                }

                var bands = BandRoster.Of(Colony);
                int shown = 0;
                foreach (BandRecord band in bands)
                {
                    // The search filter runs on the party name. The count goes up before
                    // TryListRow, so it counts matches rather than rows actually drawn.
                    if (!Picks.Match(d.State.Search, band.Name)) continue;
                    shown++;
                    string key = band.Id;
                    // A party reports what it is: how many, and where.
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row r,
                            () => d.Select(key)))
                    {
                        continue;
                    }
                    r.Label(band.Name, W.Fill, Tone.Body, null,
                        TextAnchor.MiddleLeft, 16);
                    r.Label(Bands.Describe(BandRoster.Strength(band)), W.Fr(0.3f),
                        Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                    // The state's tone colours the text, so the whole row reads home, with you or
                    // out at a glance.
                    PartyWhere state = StateOf(band, out string where);
                    r.Label(where, W.Of(Size.M), PartyStates.ToneOf(state),
                        null, TextAnchor.MiddleLeft, 16);
                }

                // An empty colony and an empty search result get different wording.
                if (bands.Count == 0)
                {
                    pane.Empty("No parties yet - make one, and it is here next time.");
                }
                else if (shown == 0)
                {
                    pane.Empty("No party matches.");
                }

                // The count label reads as a fraction only while a search hides some parties: 2
                // matches out of 5 give "2 of 5".
                pane.CountLabel = shown == bands.Count
                    ? $"{bands.Count} parties"
                    : $"{shown} of {bands.Count}";
            }

            /// <summary>
            /// Keys beginning "route:" open a route card. Any other key is taken as a party id.
            /// </summary>
            internal override View DetailFor(Draw d, string key) =>
                key.StartsWith("route:", StringComparison.Ordinal)
                    ? (View)new ExpeditionViews.RouteCard(key)
                    : new Card(key);

            internal override View Overview(Draw d) => new Lambda(
                TabParties, "PartiesOverview",
                (dd, pane) =>
                {
                    pane.Paragraph(
                        "A party is a group you name once and take with you from "
                        + "anywhere - to fight, gather or build beside you. Choose "
                        + "one to change it or take it; ] opens this page from the world.",
                        3, Tone.Muted);
                    if (ExpeditionViews.Enabled)
                    {
                        pane.Paragraph(
                            "A party can also go out on its own: to scout, gather, "
                            + "patrol or guard somewhere you plot on the map, or to "
                            + "carry goods between two bases on a route.",
                            3, Tone.Muted, "own");
                    }
                });
        }

        /// <summary>One party, with controls that apply the moment they are changed.</summary>
        internal sealed class Card : View
        {
            /// <summary>
            /// The party is held by id only, so every read sees the latest stored record. _since is
            /// the unscaled time at which the card was made.
            /// </summary>
            private readonly string _id;
            private readonly float _since = UnityEngine.Time.unscaledTime;

            internal Card(string id)
            {
                _id = id;
            }

            /// <summary>
            /// Looked up again on every call, so it returns null once the party is deleted, or
            /// while a just-made party is not yet readable.
            /// </summary>
            private BandRecord Find() => BandRoster.Find(Colony, _id);

            internal override string Title => Find()?.Name ?? "Party";
            internal override string Key => "Party:" + _id;
            internal override Signal Watches => Signal.Jobs | Signal.Parties | Signal.Villagers;
            internal override float LiveSeconds => 2f;
            // A party just made may not be readable yet; the card waits a little for it.
            internal override bool Valid(Draw d) =>
                Find() != null || UnityEngine.Time.unscaledTime - _since < 10f;

            // Where the party is, and the one button that changes it.
            internal override int PinnedRows => 1;

            /// <summary>
            /// Reads "&lt;strength&gt; - &lt;what they are doing&gt;", with the text taken from
            /// StateOf. The combined place itself goes unused here.
            /// </summary>
            internal override string Subtitle(Draw d)
            {
                BandRecord band = Find();
                if (band == null) return null;
                PartyWhere where = StateOf(band, out string doing);
                return $"{Bands.Describe(BandRoster.Strength(band))} - {doing}";
            }

            /// <summary>
            /// The branches are checked in order. An expedition with nobody beside you shows its
            /// own controls. No local player shows a notice. Anyone with you shows the count,
            /// overflow and Send home. An empty roster shows a hint. Otherwise the party is home
            /// and can be sent out or taken.
            /// </summary>
            internal override void Pinned(Draw d, Pane pane)
            {
                BandRecord band = Find();
                if (band == null || !pane.Pinned(out Row row, "deploy")) return;
                Settlement colony = Colony;
                long me = Me();
                List<Member> roster = Roster(band);
                int here = roster.FindAll(m => m.Where == PartyWhere.WithYou).Count;
                // An expedition with some members still beside you does not take the first branch,
                // so those members can still be sent home.
                ExpeditionRecord away = ExpeditionViews.OutOf(colony, band.Id);

                if (away != null && here == 0)
                {
                    ExpeditionViews.PinnedAway(d, row, colony, away);
                }
                else if (me == 0)
                {
                    row.Label("Only a player in the world can take a party.", W.Fill, Tone.Muted);
                }
                else if (here > 0)
                {
                    row.Label($"With you ({here})", W.Fill, Tone.Good);
                    Overflow(d, row, band);
                    row.Button("Send home", W.Of(Size.L), () => SendHome(d, colony, band),
                        Look.Primary, true, null, "sendhome");
                }
                else if (roster.Count == 0)
                {
                    row.Label("Put somebody in the party and it can come with you.",
                        W.Fill, Tone.Muted);
                }
                else
                {
                    row.Label("Home", W.Fill, Tone.Muted);
                    if (ExpeditionViews.Enabled)
                    {
                        row.Button("Send out ›", W.Of(Size.L), () => d.Open(new ExpeditionViews.Send(_id)),
                            Look.Secondary, true,
                            "Send them out on their own: to scout, gather, patrol or guard "
                            + "somewhere you plot on the map", "sendout");
                    }
                    row.Button("Take with you", W.Of(Size.L), () => Take(d, colony, band),
                        Look.Primary, true, null, "take");
                }
            }

            /// <summary>
            /// Shown only while the party carries for the player. The heavy flag is read at draw
            /// time and only picks the label and tooltip. The action reads the local player again
            /// and checks WhyNot again when pressed, because it may run frames later. The O key is
            /// bound whenever the button is drawn.
            /// </summary>
            private static void Overflow(Draw d, Row row, BandRecord band)
            {
                Player me = Player.m_localPlayer;
                if (!PackMule.CarriesFor(band, me)) return;
                // When the player is the one overweight, the same key takes
                // the heaviest thing off them instead.
                bool heavy = me.GetInventory().GetTotalWeight() > me.GetMaxCarryWeight();
                string whyNot = PackMule.WhyNot(band, me);
                Action act = () =>
                {
                    Player who = Player.m_localPlayer;
                    string no = PackMule.WhyNot(band, who);
                    if (no != null)
                    {
                        d.Say(no, Tone.Warn);
                        return;
                    }
                    // One place decides what overflows.
                    int stacks = PackMule.HandOver(who, PackMule.CarriersNear(band, who), out string toWhom);
                    d.Say(stacks == 0 ? "Their bags are full." : $"Handed {stacks} stack(s) to {toWhom}.",
                        stacks == 0 ? Tone.Warn : Tone.Body);
                };
                row.Button(heavy ? "Lighten your load (O)" : "Hand over overflow (O)",
                    W.Of(Size.XL),
                    act, Look.Secondary, true,
                    whyNot ?? (heavy
                        ? "The heaviest of what you carry goes to whoever carries for " +
                          "you beside you, until you are not overloaded."
                        : "Everything off your hotbar and out of your hands goes to whoever " +
                          "carries for you beside you."),
                    "overflow");
                d.Hotkey(KeyCode.O, act, false, "hand over");
            }

            /// <summary>
            /// In ask mode the command carries the colony id and the party id. A colony with no id,
            /// or a send that fails, gives a warning, and success says nothing locally. Otherwise
            /// the take runs here on the live colony and its message is shown.
            /// </summary>
            private static void Take(Draw d, Settlement colony, BandRecord band)
            {
                if (ColonyCommands.MustAsk)
                {
                    if (colony.Id.IsNone()
                        || !ColonyCommands.Send(Command.TakeParty, colony.Id.ToString(), band.Id))
                    {
                        d.Say("Could not reach the server to take the party.", Tone.Warn);
                    }
                    return;
                }
                BandDeployment.Take(colony.Live, band, BandRoster.Members(band),
                    Me(), out string message);
                d.Say(message, Tone.Body);
            }

            private static void SendHome(Draw d, Settlement colony, BandRecord band)
            {
                if (ColonyCommands.MustAsk)
                {
                    // Unlike Take, the remote send-home neither checks the colony id nor reports a
                    // failed send.
                    ColonyCommands.Send(Command.ReleaseParty, colony.Id.ToString(), band.Id);
                    return;
                }
                // The count returned is how many were sent home. Zero gives "Nobody was with you."
                int went = BandDeployment.SendHome(BandRoster.Members(band), Me());
                d.Say(went == 0 ? "Nobody was with you."
                                : $"{band.Name} sent home ({went}).", Tone.Body);
            }

            /// <summary>
            /// A missing party shows a placeholder for as long as Valid keeps the card open. An
            /// expedition under way draws its own section first, and the party's settings follow
            /// under "The party".
            /// </summary>
            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = Colony;
                BandRecord band = Find();
                if (band == null)
                {
                    pane.Empty("Making the party...");
                    return;
                }
                ExpeditionRecord away = ExpeditionViews.OutOf(colony, band.Id);
                if (away != null)
                {
                    bool anyHere = Roster(band).Exists(m => m.Where == PartyWhere.WithYou);
                    ExpeditionViews.DrawAway(d, pane, colony, away, anyHere);
                    pane.Section("The party");
                }

                if (pane.TryRow(out Row name, null, 1))
                {
                    name.Caption("Name");
                    // Every typed value goes through Rename, which ignores empty, unchanged or
                    // taken names.
                    name.TextField(band.Name, typed => Rename(d, colony, band, typed), W.Fill, "A name", true, null, "name");
                }
                // What they wear and work with - chosen here, kept in the
                // locker once they leave, free of the bags they carry.
                if (pane.TryRow(out Row gear, null, 1))
                {
                    gear.Caption("Gear", "Gear lives in its own locker, free of bag "
                                         + "space. They wear the best of it and "
                                         + "shop your chests.");
                    gear.Label(Picks.GearSummary(band.Gear), W.Fill, Tone.Body);
                    // The gear view gets a getter that finds the party again, so it shows current
                    // gear, and a setter that edits by id.
                    gear.Button("Change ›", W.Of(Size.M), () => d.Open(new Picks.GearView(
                        "Gear for " + band.Name, "party:" + _id,
                        () => Find()?.Gear,
                        preset => BandRoster.Edit(colony, _id, one => one.Gear = preset))),
                        Look.Secondary, true, null, "gear");
                }
                // How a party behaves is the party's to decide, not the kolony's.
                if (pane.TryRow(out Row stance, null, 1))
                {
                    stance.Caption("Stance", "What they do when something hostile appears: "
                                             + "Aggressive fights, Defensive fights back, "
                                             + "Passive never.");
                    // The segment index is the enum's integer value, so Stances.Options must list
                    // the stances in enum order. The same holds for FormationRules.Names below.
                    stance.Segmented(Stances.Options, (int)band.Stance,
                        i => BandRoster.Edit(colony, _id,
                            one => one.Stance = (Stance)i), W.Fill, true,
                        null, "stance");
                }

                pane.Section("With you");
                if (away != null)
                {
                    if (pane.TryRow(out Row out_, "ontrip", 1))
                    {
                        out_.Label("Out on a trip now - this applies once they are with you again.",
                            W.Fill, Tone.Muted);
                    }
                }
                // Everything they gather in is one list: ore, logs, herbs, berries.
                if (pane.TryRow(out Row head, "gatherhead", 1)) head.Caption("Gather",
                    "Items to pick up: they mine, chop, pick or hunt everything "
                    + "listed near you. Nothing listed, they follow.");
                // The editor writes the whole gather list back on each change. The per-line
                // callback adds GatherLine's tool warning under each item.
                OrderEditor.Draw(d, pane, "partygather:" + _id, band.Gather,
                    goods => BandRoster.Edit(colony, _id, one => one.Gather = goods),
                    "Nothing - they follow you.",
                    (p, i) => GatherLine(d, p, band, i), 16);
                // One line per duty: the name and what it does read as one
                // sentence, instead of a label low in the tab with its button
                // high up the pane.
                if (pane.TryRow(out Row duties, "duties", 1))
                {
                    duties.Caption("Duties", "Carry: your overflow goes in their bag "
                                        + "(O in this screen). Ferry: a full bag is "
                                        + "walked home and filed.");
                    // Carrying is the only duty offered. PackMule is also what Overflow checks
                    // before offering the hand-over.
                    Duty(duties, colony, band, PartyRole.PackMule, "Carry for you",
                        "Hand them your overflow with O in this screen when they are near.");
                    duties.Spacer(W.Fill);
                }
                // How close they keep to you: a short dial, with the distance in
                // the row and what each notch means on its button.
                if (pane.TryRow(out Row spacing, null, 1))
                {
                    // A closeness not on the dial gives -1 from IndexOf, which becomes 0. The
                    // first notch lights and its label is used as the tooltip.
                    int index = Math.Max(0,
                        System.Array.IndexOf(Bands.Dial, band.Closeness));
                    spacing.Caption("Spacing", SpacingText(band.Closeness));
                    spacing.Segmented(SpacingNames(), index,
                        i => BandRoster.Edit(colony, _id,
                            one => one.Closeness = Bands.Dial[i]),
                        W.Fill, true, Bands.Label(Bands.Dial[index]), "spacing");
                }
                // The distances are the player's in the Settings, not the caption's -
                // the caption is a tooltip, and a player should not have to hover to
                // learn what a party does - so they are said out loud under the dial.
                if (pane.TryRow(out Row spacingNote, "spacingnote", 1))
                {
                    spacingNote.Spacer(W.Caption);
                    spacingNote.Label(
                        Bands.HasSpacing(band.Closeness)
                            ? "They " + SpacingText(band.Closeness) + "."
                            : "Uses " + SpacingText(band.Closeness) + ".",
                        W.Fill, Tone.Muted);
                }
                if (pane.TryRow(out Row formation, "formation", 1))
                {
                    formation.Caption("Formation", "The shape they walk in: shields "
                                                  + "and blades in front, bows behind. "
                                                  + "They still break off to work and fight.");
                    formation.Segmented(FormationRules.Names, (int)band.Formation,
                        i => BandRoster.Edit(colony, _id,
                            one => one.Formation = (Formation)i), W.Fill, true,
                        null, "formation");
                }
                DrawMembers(d, pane, colony, band);

                // Disbanding asks first, and asks harder when some of them are
                // out; the villagers themselves are kept. How hard it asks is
                // the pure core's to decide.
                if (pane.TryRow(out Row danger, "danger", 1))
                {
                    danger.Spacer(W.Fill);
                    // Read once at draw time. The guard strength and the undo message both use
                    // this value, even if members come home before the press.
                    bool membersOut = AnyOut(band);
                    BandRecord before = band;   // kept, for undo
                    // A dialog guard gets a confirmation dialog, and any other guard gets the
                    // two-press arm.
                    Guard at = SafetyRules.For(Risky.Disband, membersOut);
                    // Disbanding is offered only while no expedition is under way, and the reason
                    // text is shown otherwise. Run deletes by id. Undo puts the same record object
                    // back unless a party with that id already exists, then writes the whole list.
                    danger.Danger("Disband", W.Of(Size.L), new Edit
                    {
                        Label = "Disband " + band.Name,
                        Confirm = at == Guard.Dialog ? Confirm.Dialog : Confirm.TwoPress,
                        ArmedLabel = "Disband?",
                        ConfirmTitle = "Disband " + band.Name + "?",
                        ConfirmText = "Some of them are out: they stop following and "
                                      + "go home, and the party's name and settings "
                                      + "go. Undo brings the party back, not their "
                                      + "places beside you.",
                        ConfirmLabel = "Disband",
                        Run = () =>
                        {
                            BandRoster.Delete(colony, _id);
                            return Result.Done($"{before.Name} is no more. Nobody was harmed.");
                        },
                        Undo = () =>
                        {
                            var again = BandRoster.Of(colony);
                            if (again.Exists(b => b.Id == before.Id)) return Result.Unchanged;
                            again.Add(before);
                            BandRoster.Write(colony, again);
                            return Result.Done(membersOut
                                ? before.Name + " is back - take it again to bring them along."
                                : before.Name + " is back.");
                        },
                        After = () => d.Back(),
                    }, away == null,
                    away != null ? "It is out on its own - call it home first." : null,
                    "disband");
                }
            }

            /// <summary>
            /// Names are cleaned first. An empty result or an unchanged name is ignored silently. A
            /// name another party already uses, checked with this party's id excluded, gives a
            /// warning and no edit.
            /// </summary>
            private static void Rename(Draw d, Settlement colony, BandRecord band,
                string wanted)
            {
                string clean = Bands.CleanName(wanted);
                if (clean.Length == 0 || clean == band.Name) return;
                if (Bands.NameTaken(BandRoster.Of(colony), clean, band.Id))
                {
                    d.Say($"There is already a party called {clean}.", Tone.Warn);
                    return;
                }
                BandRoster.Edit(colony, band.Id, one => one.Name = clean);
            }

            // The party's people, with where each is, how they are, and who
            // steers a boat for them.
            private void DrawMembers(Draw d, Pane pane, Settlement colony, BandRecord band)
            {
                pane.Section("Members");
                var roster = Roster(band);
                // Tokens counted in band.Members but not in Strength are shown as gone, with a
                // Clear that prunes them. The count in the message is the one read at draw time.
                int forgotten = band.Members.Count - BandRoster.Strength(band);

                if (pane.TryRow(out Row choose, "addmembers", 1))
                {
                    choose.Label(
                        roster.Count == 0
                            ? "Nobody yet."
                            : $"{roster.Count} in it. A villager is in one party at a time.",
                        W.Fill, Tone.Muted);
                    // The picker starts from band.Members, filters choices with each query, labels
                    // tokens through NameOf, and replaces the whole member list on commit.
                    choose.Button("Choose ›", W.Of(Size.M), () => d.Open(
                        new Ui.Kit.PickerView(
                            "Who is in " + band.Name,
                            "members:" + _id,
                            query => Choices(colony, band, query),
                            token => new Ui.Kit.Option(token, NameOf(token)),
                            band.Members,
                            multiple: true,
                            commit: chosen => BandRoster.SetMembers(colony, _id, chosen))),
                        Look.Primary, true, null, "choose");
                }
                if (forgotten > 0)
                {
                    pane.Warning(
                        $"{forgotten} no longer with us", Tone.Warn, "Clear",
                        () =>
                        {
                            BandRoster.Prune(colony, _id);
                            d.Say(
                                forgotten == 1
                                    ? "One name cleared."
                                    : $"{forgotten} names cleared.",
                                Tone.Body);
                        },
                        "forgotten");
                }

                foreach (Member m in roster)
                {
                    string token = m.Token;
                    // Rows are keyed by token, so a villager keeps the same row however the roster
                    // reorders.
                    if (!pane.TryRow(out Row r, "member:" + token, 1)) continue;
                    r.Label(m.Name, W.Fill, Tone.Body);
                    r.Label(m.WhereText, W.Of(Size.M), PartyStates.ToneOf(m.Where));
                    r.Label(m.Condition, W.Fr(0.3f),
                        m.Starving ? Tone.Danger : Tone.Muted);
                    // At most one villager guides a boat the party boards:
                    // ticking this one clears whoever had it.
                    bool lead = band.Helmsman == token;
                    // Ticking sets this token as helmsman. Unticking clears the helm only if this
                    // token holds it: with the helm on B, unticking A leaves B.
                    r.Check(lead, on => BandRoster.Edit(colony, _id,
                            one => one.Helmsman = on ? token
                                     : one.Helmsman == token ? string.Empty : one.Helmsman),
                        "helm", true,
                        "Steers when you hand a boat's helm to the party (Shift+E at the tiller) - one per party. Without one, whoever is aboard takes it, else the nearest.",
                        "helm");
                    // A mirrored villager has nothing to open here, so the
                    // button is not offered at all.
                    if (!m.Id.IsNone())
                    {
                        ZDOID id = m.Id;
                        r.Button("Card ›", W.Of(Size.M), () => d.Jump("villagers", id.ToString()),
                            Look.Secondary, true, null, "card");
                    }
                }
            }

            // Who can join: the open screen's own people first, then those
            // the mirrored kolony has reported.
            private static List<Ui.Kit.Option> Choices(Settlement colony, BandRecord band, string query)
            {
                var list = new List<Ui.Kit.Option>();
                var present = new HashSet<string>();
                foreach (ZDOID id in BandRoster.Candidates(colony))
                {
                    string token = BandRoster.TokenOf(id);
                    ZDO z = Records.Zdo(id);
                    if (string.IsNullOrEmpty(token) || z == null) continue;
                    string name = VillagerRoster.Name(id);
                    if (!Picks.Match(query, name)) continue;
                    var villager = new VillagerState(z);
                    present.Add(token);
                    list.Add(new Ui.Kit.Option(token, name,
                        detail: Villager.EnergyText(villager) + ", "
                                  + Villager.FoodText(villager) + Elsewhere(colony, band, token)));
                }
                ColonyGlimpse settlement = ColonyMirror.InUse
                    ? ColonyMirror.Colony(colony.Id.ToString()) : null;
                if (settlement == null) return list;
                foreach (VillagerGlimpse person in ColonyMirror.PeopleOf(settlement.KolonyUid))
                {
                    if (string.IsNullOrEmpty(person.Token) || !present.Add(person.Token)) continue;
                    if (!Picks.Match(query, person.Name)) continue;
                    list.Add(new Ui.Kit.Option(person.Token, person.Name,
                        detail: person.Energy + ", " + person.Food + Elsewhere(colony, band, person.Token)));
                }
                return list;
            }

            // Someone already in another party keeps it until you move them -
            // a party is what they are taken as, not where they are.
            private static string Elsewhere(Settlement colony, BandRecord band, string token)
            {
                BandRecord other = Bands.PartyOf(BandRoster.Of(colony), token);
                return other == null || other.Id == band.Id
                    ? string.Empty
                    : " (in " + other.Name + ")";
            }

        }
    }
}
