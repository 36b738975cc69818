/*
 * Runs a scripted walk of the UI from a console command and writes a pass/fail report. Start puts
 * the harness on a GameObject that survives scene loads and runs Run as a coroutine. Run makes a
 * timestamped folder, walks the gallery and/or the Kolony panel, then writes report.md and
 * report.json and destroys its own GameObject. Each state goes through Shot, which renders,
 * audits, measures redraw churn and Tab reach, and saves a screenshot. Shot and Check both add to
 * one markdown buffer and one failure count, which last for a whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Debug
{
    /// <summary>
    /// Screenshot harness: walks every state of every surface, swatches it with
    /// the audit, screenshots it, and writes a findings report.
    /// Run with <c>jalnolor_uitest</c>.
    /// </summary>
    internal sealed class UiHarness : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Markdown report, built up in walk order and written to disk only once, at the end of
        /// Run.
        /// </summary>
        private readonly StringBuilder _md = new StringBuilder();
        /// <summary>
        /// One JSON object per shot, joined into a single array when the run ends.
        /// </summary>
        private readonly List<string> _json = new List<string>();
        /// <summary>
        /// Set by Run before anything calls Shot, because every screenshot is written here.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Numbers the shots; the file name pads it to three digits, so shot 7 becomes
        /// "007-name.png".
        /// </summary>
        private int _shot;
        /// <summary>
        /// Counts failed shots and failed Checks together; any non-zero value makes the result
        /// FAIL.
        /// </summary>
        private int _failed;

        /// <summary>
        /// Only constructs the three commands and keeps none of them.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "jalnolor_gallery", "opens the UI widget gallery",
                args => GalleryApp.Open(), optionsFetcher: null);
            new Terminal.ConsoleCommand(
                "jalnolor_panel", "opens the Kolony panel (the same as the [ key)",
                args => KolonyApp.Toggle(), optionsFetcher: null);
            // Args[0] is the command word, so the mode comes from Args[1] and is "all" when it is
            // missing. Any other word walks nothing but still writes a report that says PASS.
            new Terminal.ConsoleCommand(
                "jalnolor_uitest", "[gallery|kolony|all] walks the UI, screenshots every state and writes a report (BenchmarkOutputPath/ui)",
                args => Start(args.Context, args.Args.Length > 1 ? args.Args[1] : "all"), optionsFetcher: null);
        }

        private static void Start(Terminal context, string which)
        {
            // Kept across scene loads so the coroutine is not cut off part way through; Run
            // destroys it when it finishes.
            var host = new UnityEngine.GameObject("JalnolorUiHarness");
            DontDestroyOnLoad(host);
            var harness = host.AddComponent<UiHarness>();
            // Lowercased so that "Gallery" or "ALL" still match the comparisons in Run.
            harness.StartCoroutine(harness.Run(context, which.ToLowerInvariant()));
        }

        private IEnumerator Run(Terminal context, string which)
        {
            // Stamped to the second, so two runs started in the same second share a folder and the
            // later one overwrites the reports.
            string run = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
            _dir = Path.Combine(ModConfig.BenchmarkOutputPath.Value, "ui", run);
            Directory.CreateDirectory(_dir);
            _md.AppendLine("# UI harness " + run).AppendLine();
            context?.AddString("[ui] harness writing to " + _dir);

            // Yielding the nested enumerator runs it to the end first, so the gallery walk is
            // fully done before Kolony starts.
            if (which == "gallery" || which == "all") yield return Gallery();
            if (which == "kolony" || which == "all") yield return Kolony();

            _md.AppendLine()
               .AppendLine(_failed == 0 ? "**RESULT: PASS**" : $"**RESULT: FAIL ({_failed})**");
            File.WriteAllText(Path.Combine(_dir, "report.md"), _md.ToString());
            File.WriteAllText(Path.Combine(_dir, "report.json"), "[\n" + string.Join(",\n", _json) + "\n]");
            string summary = $"[ui] harness done: {_shot} states, "
                           + (_failed == 0 ? "all checks passed" : $"{_failed} failed") + " - " + _dir;
            Log.Info(summary);
            context?.AddString(summary);
            Destroy(gameObject);
        }

        private IEnumerator Gallery()
        {
            _md.AppendLine("## Gallery").AppendLine();
            Surface s = GalleryApp.Open();
            // One frame is let through after opening, before the first render and shot.
            yield return null;
            yield return WalkSections(s, "gallery");

            // Verified behaviours, not just states.
            s.SwitchTo("controls");
            s.Select("Choices");
            s.RenderNow();
            bool before = GalleryApp.CheckValue;
            Activate(s, "/check");
            s.RenderNow();
            // Compared with the value read just before, so this holds whichever state the box
            // started in.
            Check("a check box pressed flips its value", GalleryApp.CheckValue == !before);

            int seg = GalleryApp.SegmentValue;
            FocusOn(s, "seg/" + seg);
            s.NavForTest(NavKey.Right);
            s.RenderNow();
            // The expected value is clamped at 2: from 0 it should become 1, and from 2 it should
            // stay 2.
            Check("→ on a segmented choice moves it", GalleryApp.SegmentValue == Math.Min(2, seg + 1));
            yield return Shot(s, "gallery-choices-after");

            s.Select("Numbers");
            s.RenderNow();
            float sliderBefore = GalleryApp.SliderValue;
            FocusOn(s, "/slider");
            s.NavForTest(NavKey.Right);
            s.RenderNow();
            // Expects a step of 5 capped at 100, within 0.01: from 40 it should be 45, and from 97
            // it should be 100.
            Check("→ on a slider steps it",
                Math.Abs(GalleryApp.SliderValue - Math.Min(100f, sliderBefore + 5f)) < 0.01f);

            Node field = Find(s, n => n.Kind == NodeKind.Field && n.Key.EndsWith("/number"));
            // If the field is not found, nothing is committed, and the check below fails unless
            // the value was already 33.
            field?.Input.onEndEdit.Invoke("33");
            s.RenderNow();
            Check("a typed number commits", GalleryApp.NumberValue == 33);

            // Setting the same number again is a change attempt that must no-op.
            field?.Input.onEndEdit.Invoke("33");
            Check("control: the same number again changes nothing", GalleryApp.NumberValue == 33);
            yield return Shot(s, "gallery-numbers-after");

            s.Select("Buttons");
            s.RenderNow();
            Node danger = Find(s, n => n.Kind == NodeKind.Button && n.Key.Contains("danger:Delete the demo thing"));
            danger?.Fire();
            s.RenderNow();
            Check("the first press arms, it does not fire",
                s.Ui.Armed.Length > 0 && s.Ui.Messages.Latest?.Text != "Deleted (not really).");
            yield return Shot(s, "gallery-armed");
            // Looked up again after the render instead of reusing danger.
            Find(s, n => n.Kind == NodeKind.Button && n.Key.Contains("danger:Delete the demo thing"))?.Fire();
            s.RenderNow();
            Check("the second press fires", s.Ui.Messages.Latest?.Text == "Deleted (not really).");

            // A confirm dialog must default to Cancel, and Back must close it
            // without acting.
            Find(s, n => n.Kind == NodeKind.Button && n.Key.Contains("danger:Dismiss Borin"))?.Fire();
            s.RenderNow();
            Check("a dialog-guarded action opens the dialog", s.Ui.Modal != null);
            Check("the dialog starts on Cancel", s.Ui.FocusKey != null && s.Ui.FocusKey.EndsWith("/cancel"));
            yield return Shot(s, "gallery-dialog");
            s.NavForTest(NavKey.Back);
            s.RenderNow();
            Check("Back closes the dialog without acting",
                s.Ui.Modal == null && s.Ui.Messages.Latest?.Text != "Borin was dismissed (not really).");

            // Edits offer undo while latest, and undo reverts the document.
            s.SwitchTo("feedback");
            s.Select("Undo");
            s.RenderNow();
            int before2 = GalleryApp.CounterValue;
            ClickText(s, "Add one");
            s.RenderNow();
            Check("the edit ran", GalleryApp.CounterValue == before2 + 1);
            yield return Shot(s, "gallery-undo-offered");
            // Undo goes through the surface's dispatcher rather than through a button press.
            s.Dispatch.UndoLast();
            s.RenderNow();
            Check("undo put it back", GalleryApp.CounterValue == before2);

            // Passing a boundary: a tool's screen, navigated and backed.
            s.SwitchTo("lists");
            s.Select("Picker");
            s.RenderNow();
            ClickText(s, "Choose…");
            s.RenderNow();
            yield return Shot(s, "gallery-picker");
            var picker = s.Ui.Nav.DetailTop?.View as PickerView;
            Check("Choose opens the picker", picker != null);
            picker?.ChooseForTest(s.DrawForTest, "Flint");
            s.RenderNow();
            Check("picking adds to the end, in order",
                GalleryApp.PickedValue.Count > 0 && GalleryApp.PickedValue[GalleryApp.PickedValue.Count - 1] == "Flint");
            // The search follows the typing.
            var pickerState = s.Ui.Nav.DetailTop?.State;
            if (pickerState != null)
            {
                // The draft and its typing time are set directly, then the wait runs in real time,
                // so a paused or scaled game clock does not delay it.
                pickerState.SearchDraft = "fl";
                pickerState.TypedAt = UnityEngine.Time.unscaledTime;
            }
            yield return new WaitForSecondsRealtime(0.35f);
            s.RenderNow();
            Check("the search follows the typing", pickerState != null && pickerState.Search == "fl");
            yield return Shot(s, "gallery-picker-search");
            s.NavForTest(NavKey.Back);
            s.RenderNow();
            Check("Back leaves the picker", !(s.Ui.Nav.DetailTop?.View is PickerView));

            s.Close();
            yield return null;
            // Checked after the frame passes, not straight after Close.
            Check("closing releases the input block", !InputBlock.IsHeldBy(s));
        }

        private IEnumerator Kolony()
        {
            _md.AppendLine("## Kolony").AppendLine();
            // When the panel cannot open, the section is marked as skipped with the given reason,
            // and nothing counts as failed.
            Surface s = KolonyApp.OpenForHarness(out string why);
            if (s == null)
            {
                _md.AppendLine("Skipped: " + why).AppendLine();
                yield break;
            }
            yield return null;
            yield return WalkSections(s, "kolony");
            // Walk the verified flows.
            foreach (IEnumerator flow in KolonyApp.HarnessFlows(s, this)) yield return flow;
            s.Close();
        }

        /// <summary>
        /// Every shown section, its first few rows and its last list page.
        /// </summary>
        internal IEnumerator WalkSections(Surface s, string prefix)
        {
            // For each section with Shown() true: a shot of the overview, then up to six rows
            // opened, then the last list page when there is more than one.
            foreach (SectionDef section in s.App.Sections)
            {
                if (!section.Shown()) continue;
                s.SwitchTo(section.Id);
                s.Back();
                s.RenderNow();
                yield return Shot(s, prefix + "-" + section.Id + "-overview");

                // Only the first few rows are opened per section.
                List<string> rowKeys = new List<string>();
                foreach (FocusEntry e in s.Focus.Entries)
                {
                    if (e.Spot.Pane == PaneId.List && e.Spot.Key.EndsWith("/plate")) rowKeys.Add(e.Spot.Key);
                }
                int shown = 0;
                foreach (string key in rowKeys)
                {
                    // Counts up before the shot, so the names run row1 to row6; on the seventh key
                    // the count is already 6 and the loop stops.
                    if (shown++ >= 6) break;
                    FocusEntry row = null;
                    // If several entries share a key, the last one wins.
                    foreach (FocusEntry e in s.Focus.Entries) if (e.Spot.Key == key) row = e;
                    row?.Activate?.Invoke();
                    s.RenderNow();
                    yield return Shot(s, $"{prefix}-{section.Id}-row{shown}");
                    row = null;
                }

                // The last page, if there is more than one.
                Pane list = s.LastList;
                if (list != null && list.Pages > 1)
                {
                    // Pages are counted from zero, so with 3 pages the last is index 2; the page
                    // is set back to 0 afterwards.
                    s.Ui.Nav.Current.ListState.Page = list.Pages - 1;
                    s.RenderNow();
                    yield return Shot(s, prefix + "-" + section.Id + "-lastpage");
                    s.Ui.Nav.Current.ListState.Page = 0;
                }
            }
        }

        internal IEnumerator Shot(Surface s, string name)
        {
            // The render time of this render is the one the report shows.
            s.RenderNow();                       // the redraw-stability measure
            double ms = s.LastRenderMs;
            // The audit and the capture come after the end of the frame, so they see the drawn
            // state.
            yield return new WaitForEndOfFrame();

            // Measure it now, while the state is live: an audit of a closed surface proves nothing.
            LayoutMode mode = s.App.Mode == LayoutMode.Single ? LayoutMode.Single
                            : s.Ui.Nav.DetailTop?.View.Layout == LayoutMode.Wide ? LayoutMode.Wide
                            : LayoutMode.Split;
            List<Finding> findings = UiAudit.Inspect(s, mode);
            s.RenderNow();                       // rebuild-churn: a redraw must not recreate nodes
            // The counters are read after a second render of the same state, and anything other
            // than 0 fails the shot.
            int churn = s.Nodes.Created + s.Nodes.Destroyed + s.Nodes.Pooled;
            int reach = TabReach(s, out int enabled);

            _shot++;
            string file = $"{_shot:000}-{Safe(name)}.png";
            yield return Capture(_dir, file);
            // A shot passes only with no audit findings, zero churn, and Tab reaching every
            // enabled spot.
            bool ok = findings.Count == 0 && churn == 0 && reach == enabled;
            if (!ok) _failed++;
            _md.AppendLine($"### {_shot:000} {name} {(ok ? "✅" : "❌")}");
            _md.AppendLine($"- screenshot: `{file}` · render {ms:0.0} ms · churn on redraw {churn} · Tab reaches {reach}/{enabled}");
            foreach (Finding f in findings) _md.AppendLine("- " + f);
            _md.AppendLine();
            // Built by hand: the name goes through Safe so it holds no quotes, and ms is formatted
            // with the invariant culture so its decimal mark is always a dot.
            _json.Add($"{{\"n\":{_shot},\"name\":\"{Safe(name)}\",\"file\":\"{file}\",\"ok\":{(ok ? "true" : "false")},"
                    + $"\"ms\":{ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)},\"churn\":{churn},\"reach\":{reach},\"enabled\":{enabled},"
                    + $"\"findings\":{findings.Count}}}");
        }

        /// <summary>
        /// When a dialog is open, only its spots are counted; otherwise only spots outside it. The
        /// walk starts before the first spot and calls Next at most Count+1 times. It stops when
        /// Next stops moving or a key comes back, and returns how many distinct keys it saw. With 4
        /// enabled spots in a ring, the fifth step returns to the first key, so it returns 4 and
        /// the shot passes.
        /// </summary>
        private static int TabReach(Surface s, out int enabled)
        {
            var spots = new List<Focusable>();
            bool insideDialog = s.Ui.Modal != null;
            foreach (Focusable f in s.Focus.Spots) if ((f.Pane == PaneId.Modal) == insideDialog) spots.Add(f);
            enabled = 0;
            foreach (Focusable f in spots) if (f.Enabled) enabled++;
            // Walk the ring the way FocusRules walks it.
            HashSet<string> seen = new HashSet<string>();
            int cur = -1;
            for (int steps = 0; steps < spots.Count + 1; steps++)
            {
                NavResult r = FocusRules.Next(spots, cur, NavKey.Next, 0, 1);
                if (r.Act != NavAct.Move) break;
                cur = r.Target;
                if (!seen.Add(spots[cur].Key)) break;
            }
            return seen.Count;
        }

        /// <summary>
        /// Failures are logged instead of thrown, so one bad capture does not stop the walk; the
        /// texture is always destroyed.
        /// </summary>
        internal static IEnumerator Capture(string dir, string file)
        {
            // Read back the screen as a texture and write it out as PNG.
            Texture2D shot = null;
            try
            {
                shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(dir, file), ImageConversion.EncodeToPNG(shot));
            }
            catch (Exception ex) { Log.Error("[ui] screenshot failed: " + ex.Message); }
            finally { if (shot != null) UnityEngine.Object.Destroy(shot); }
            yield break;
        }

        // ----- small assertions the walk uses -----

        internal void Note(string line) => _md.AppendLine("- ⏭ " + line);

        /// <summary>
        /// A failed check counts toward the result and is also written to the game log.
        /// </summary>
        internal void Check(string what, bool passed)
        {
            if (!passed) _failed++;
            _md.AppendLine("- " + (passed ? "✅" : "❌") + " " + what);
            if (!passed) Log.Warning("[ui] harness check failed: " + what);
        }

        /// <summary>
        /// Returns the first live node in Nodes.Live order whose GameObject is active in the
        /// hierarchy; null nodes are skipped.
        /// </summary>
        internal static Node Find(Surface s, Predicate<Node> match)
        {
            foreach (Node n in s.Nodes.Live)
            {
                if (n?.Go == null || !n.Go.activeInHierarchy) continue;
                if (match(n)) return n;
            }
            return null;
        }

        /// <summary>
        /// The text must match exactly and the button must be interactable; it returns whether a
        /// button was found and pressed.
        /// </summary>
        internal static bool ClickText(Surface s, string text)
        {
            Node button = Find(s, n => n.Kind == NodeKind.Button && n.Text != null && n.Text.text == text
                                       && n.Button.interactable);
            button?.Fire();
            return button != null;
        }

        /// <summary>
        /// Activates only the first entry whose key ends with the suffix, and does nothing if none
        /// does.
        /// </summary>
        internal static void Activate(Surface s, string keySuffix)
        {
            foreach (FocusEntry e in s.Focus.Entries)
            {
                if (!e.Spot.Key.EndsWith(keySuffix)) continue;
                e.Activate?.Invoke();
                return;
            }
        }

        /// <summary>
        /// Focuses the first key that contains the part, so a part that is shared by several keys
        /// lands on whichever comes first.
        /// </summary>
        internal static void FocusOn(Surface s, string keyPart)
        {
            foreach (FocusEntry e in s.Focus.Entries)
            {
                if (!e.Spot.Key.Contains(keyPart)) continue;
                s.Ui.FocusKey = e.Spot.Key;
                return;
            }
        }

        /// <summary>
        /// Every character that is not a letter, a digit or '-' becomes '-', so "gallery
        /// choices/after" becomes "gallery-choices-after".
        /// </summary>
        private static string Safe(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '-');
            return sb.ToString();
        }
    }
}
