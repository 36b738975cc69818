/*
 * Inspects one WorkFlag on a card. The header shows who it works for, and the page lets the player
 * rename it, change its reach and assign it to a Kolony they can manage. State is static: one
 * surface, rebuilt each time the custom GUI becomes available, and the flag being shown. Open sets
 * _flag and Closed clears it. While the card is open, Report lines go to its messages, and Signals
 * watch the registry revision and the flag's ZDO data revision so the page redraws when either
 * changes. On a multiplayer client, the list of Kolonies comes from ColonyMirror instead of the
 * local registry.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jotunn.Managers;
using Jalnolor.Net;
using Jalnolor.Ui;
using UnityEngine;
using Draw = Jalnolor.Ui.Draw;
using Rule = Jalnolor.Ui.Rules;

namespace Jalnolor.Gui
{
    // One flag, inspected: its name, its reach, and which Kolony answers to it.
    sealed class FlagApp : ISurfaceApp
    {
        /// <summary>
        /// Null until the first Rebuild, which runs when GUIManager raises OnCustomGUIAvailable.
        /// </summary>
        private static Surface _surface;
        private static WorkFlag _flag;

        internal static bool IsOpen => _surface != null && _surface.IsOpen;

        internal static void Register() => GUIManager.OnCustomGUIAvailable += Rebuild;

        private static void Rebuild()
        {
            // Destroys the previous surface's GameObject so a repeated event does not leave two
            // surfaces.
            if (_surface != null) UnityEngine.Object.Destroy(_surface.gameObject);
            _surface = Surface.Create(new FlagApp());
        }

        internal static void Open(WorkFlag flag)
        {
            // Before the surface exists this only reports a message and the card stays shut.
            if (_surface == null || flag == null) { Report.Say("The flag's card is not ready yet."); return; }
            ColonyRegistry.EnsureFresh(_surface);
            _flag = flag;
            // The same surface serves every flag, so its Ui is reset before each opening.
            _surface.Ui.Reset();
            _surface.Open();
        }

        // The seam the harness drives.
        internal static Jalnolor.Ui.Surface OpenForHarness(WorkFlag flag)
        {
            // Builds the surface on demand when the harness runs before the custom GUI event has
            // fired.
            if (_surface == null) Rebuild();
            Open(flag);
            return _surface;
        }

        public string Name => "JalnolorFlag";
        public Rule.LayoutMode Mode => Rule.LayoutMode.Single;
        private readonly List<SectionDef> _sections = new List<SectionDef>
        {
            new SectionDef { Id = "flag", Label = "Flag", List = () => new Card() },
        };
        public System.Collections.Generic.IReadOnlyList<SectionDef> Sections => _sections;
        public string Gone => "The flag is gone.";
        public double StaleSince => -1d;

        public string Title(Draw d) => _flag != null ? _flag.Name : "Flag";

        public void Header(Draw d, Row row)
        {
            if (_flag == null) return;
            ZDOID owner = _flag.Owner;
            // A flag with no owner reads "claimed by nobody" in warning tone, otherwise "works
            // for" plus the owner's name in good tone.
            row.Label(owner.IsNone() ? "claimed by nobody" : "works for " + WorkFlag.OwnerName(owner), Rule.W.Fr(0.45f),
                owner.IsNone() ? Tone.Warn : Tone.Good, align: TextAnchor.MiddleRight);
        }

        public bool Valid(Draw d) => _flag != null;

        public void Opened()
        {
            // Lines reported while the card is open show in its messages.
            Report.Listener = line => { _surface.Ui.Messages.Say(line, Tone.Body); _surface.Ui.Dirty = true; };
            Signals.Clear();
            // Adding 1 << 40 while Sweeping makes the watched value change when a sweep starts or
            // ends, even if Revision stays the same.
            Signals.Watch(Signal.Registry, () => ColonyRegistry.Revision + (ColonyRegistry.Sweeping ? 1L << 40 : 0));
            // Reads 0 when there is no flag or it has no ZDO.
            Signals.Watch(Signal.Structures, () => { var zdo = _flag != null ? Records.ZdoOf(_flag.gameObject) : null; return zdo != null ? zdo.DataRevision : 0; });
        }
        public void Closed()
        {
            // Undoes Opened. Dropping _flag also makes Valid false until the next Open.
            Report.Listener = null;
            Signals.Clear();
            _flag = null;
        }

        // A section is a filtered view of the app's one list, and this app has
        // one thing in its list - so the card is this inner view.
        private sealed class Card : ListView
        {
            /// <summary>
            /// Draw does nothing here; all the content comes from the Page that Overview returns.
            /// </summary>
            internal override string Title => "Flag";
            internal override void Draw(Draw d, Pane pane) {}
            internal override View DetailFor(Draw d, string key) => null;
            internal override View Overview(Draw d) => new Page();
        }

        private sealed class Page : View
        {
            internal override string Title => _flag != null ? _flag.Name : "Flag";
            internal override string Key => "FlagPage";
            internal override Signal Watches => Signal.Structures | Signal.Registry;

            internal override void Draw(Draw d, Pane pane)
            {
                // Read once into a local so the callbacks below act on the flag that was drawn,
                // even if _flag is cleared later.
                WorkFlag flag = _flag;
                if (flag == null) { pane.Empty("The flag is gone."); return; }

                if (pane.TryRow(out Row nameRow))
                {
                    nameRow.Caption("Name");
                    nameRow.TextField(flag.GivenName, typed =>
                    {
                        // Null is treated as empty and the input is trimmed. An unchanged name
                        // does nothing, and an empty one clears the name back to the unnamed
                        // label.
                        string next = (typed ?? string.Empty).Trim();
                        if (next == flag.GivenName) return;
                        flag.SetName(next);
                        d.Say(next.Length == 0 ? "Name cleared - it is a " + WorkFlag.UnnamedLabel + " again." : "Named " + next + ".", Tone.Good);
                    }, Rule.W.Fill, WorkFlag.UnnamedLabel, true, null, "name");
                }

                if (pane.TryRow(out Row reachRow))
                {
                    reachRow.Caption("Reach", "The circle work happens in. Structures must stand inside it to be registered and used.");
                    // The reach runs from 8 to 256 m in steps of 8 m, and each change goes
                    // straight to SetRadius.
                    reachRow.Slider(flag.Radius, 8f, 256f, 8f,
                        v => string.Format("{0:0} m", v), v => flag.SetRadius(v), Rule.W.Fill, true, true, null, "reach");
                }
                pane.Paragraph("A circle around the flag. Keeps about "
                    + global::Jalnolor.KeepAlive.KeepAliveZoneRules.ZonesHeld(flag.Radius) + " areas loaded - "
                    + "wider reaches cost the server more.", 1, Tone.Muted, "cost");
                // Which jobs inside the reach have their own.
                string above = Overriding(flag);
                if (above.Length > 0) pane.Warning("Jobs using their own reach here: " + above, Tone.Warn, null, null, "overriding");

                pane.Section("Works for");
                if (ColonyMirror.InUse) FromServer(d, pane, flag);
                else Here(d, pane, flag);
            }

            // Jobs tied to this flag that use a reach of their own: the flag's
            // reach does not apply to them.
            private static string Overriding(WorkFlag flag)
            {
                ZDOID owner = flag.Owner;
                if (owner.IsNone()) return string.Empty;
                // Finds the owning settlement through DeathLedger.HomeOf. On a client that does
                // not know it, the server mirror's glimpse of the owner is used instead.
                Settlement colony = DeathLedger.HomeOf(owner);
                if (!colony.IsValid && ColonyMirror.InUse)
                {
                    ColonyGlimpse glimpse = ColonyMirror.Colony(owner);
                    if (glimpse != null) colony = new Settlement(glimpse.State, owner, glimpse.Where);
                }
                if (!colony.IsValid) return string.Empty;
                ZDOID id = Records.IdOf(flag);
                List<string> above = new List<string>();
                foreach (Jalnolor.Jobs.JobDefinition job in colony.State.GetJobs())
                {
                    // Only jobs with a positive WorkRadius and an area list count. A job is listed
                    // once, for example "Farmer (30 m)", as soon as one of its area tokens
                    // resolves to this flag's record.
                    if (job == null || job.WorkRadius <= 0f || job.Areas == null) continue;
                    foreach (string token in job.Areas)
                    {
                        StructureRecord record = SettlementIndex.ByToken(colony, token);
                        if (record == null || record.Id != id) continue;
                        above.Add(job.Name + " (" + job.WorkRadius.ToString("0") + " m)");
                        break;
                    }
                }
                // Empty when no job overrides, so the caller shows no warning.
                return string.Join(", ", above.ToArray());
            }

            private static void Here(Draw d, Pane pane, WorkFlag flag)
            {
                ZDOID owner = flag.Owner;
                bool any = false;
                // Local path: lists every valid colony the player can manage, with its distance
                // measured from the colony ZDO's position to the flag.
                foreach (ZDO zdo in ColonyRegistry.ValidColonies())
                {
                    ColonyState state = new ColonyState(zdo);
                    if (!Access.CanManage(state)) continue;
                    any = true;
                    string name = state.Label;
                    Choice(d, pane, flag, zdo.m_uid, name, Utils.DistanceXZ(zdo.GetPosition(), flag.transform.position), owner);
                }
                if (!any) pane.Empty(EmptyExplanation());
            }

            // MP client: what the server said is near, by name - assigned the
            // same way, so validation still runs on the host.
            private static void FromServer(Draw d, Pane pane, WorkFlag flag)
            {
                ZDOID owner = flag.Owner;
                bool any = false;
                foreach (ColonyGlimpse colony in ColonyMirror.Colonies)
                {
                    if (!Access.CanManage(colony.State)) continue;
                    any = true;
                    string name = colony.State.Label;
                    // The mirror's id is parsed into a ZDOID so Choice handles both sources alike.
                    Choice(d, pane, flag, ColonyMirror.Parse(colony.Id), name,
                        Utils.DistanceXZ(colony.Where, flag.transform.position), owner);
                }
                // ColonyMirror.At of zero is shown as not yet having heard from the server.
                if (!any) pane.Empty(ColonyMirror.At == 0d ? "Waiting to hear from the server..." : "No Kolony of yours yet.");
            }

            private static void Choice(Draw d, Pane pane, WorkFlag flag, ZDOID id, string name, float away, ZDOID owner)
            {
                // Each row is keyed by the colony id, so rows stay matched to their Kolony across
                // redraws.
                if (pane.TryRow(out Row row, "kolony:" + id))
                {
                    // The current owner's row is highlighted and gets an inactive "Works here"
                    // button. Every other row gets "Assign", which calls AssignFlag and reports
                    // the explained outcome.
                    bool here = owner == id;
                    row.Label(name, Rule.W.Fill, here ? Tone.Accent : Tone.Body);
                    row.Label(string.Format("{0:0} m away", away), Rule.W.Of(Rule.Size.M), Tone.Muted,
                        align: TextAnchor.MiddleRight);
                    row.Button(here ? "Works here" : "Assign", Rule.W.Of(Rule.Size.M),
                        here ? (System.Action)null : () =>
                        {
                            RegisterOutcome outcome = ColonyOperations.AssignFlag(id, flag);
                            d.Say(ColonyOperations.Explain(outcome, StructureRegistry.DisplayName(flag.gameObject), name), Tone.Body);
                        }, here ? Jalnolor.Ui.Look.Secondary : Jalnolor.Ui.Look.Primary, true, null, "assign", here);
                }
            }

            private static string EmptyExplanation()
            {
                // Checked in order: a sweep in progress, colonies existing but none the player may
                // manage, a client that may not know far-off hearths, and finally no Kolony at
                // all.
                if (ColonyRegistry.Sweeping) return "Looking for Kolonies...";
                if (ColonyRegistry.AnyValid()) return "No Kolony of yours here yet. The settlements nearby are not yours to command.";
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                    return "No Kolony known here yet. A far-off hearth appears once someone has been near it - or ask the host.";
                return "No Kolony exists yet. Place a Kolony Hearth first.";
            }
        }
    }
}
