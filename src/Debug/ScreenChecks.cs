using System;
using System.Collections;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Ui;
using UnityEngine;
namespace Jalnolor.Debug
{
    /// <summary>
    /// Screens and the panel shell, checked for what goes wrong rather than for what turns up: the cursor, the context the
    /// panel was opened with, the layout, and the redraw that says a row is being made every frame.
    /// </summary>
    internal static class ScreenChecks
    {
        internal static IEnumerator Run(TestReport report, Colony colony, Vector3 origin)
        {
            Surface panel = KolonyApp.Surface;
            report.Check(panel != null, "the Kolony panel exists once Jotunn's GUI is available");
            // Every check below needs both the panel and a colony, so nothing else runs without
            // them.
            if (panel == null || colony == null)
            {
                yield break;
            }

            // Each step opens and closes the panel itself, so the order only matters for what an
            // earlier failure leaves behind.
            yield return Cursor(report, colony);
            yield return Context(report, colony);
            yield return Sections(report, colony);
            yield return AuditCatchesFaults(report, colony);
            yield return StorageModeKeepsLists(report, colony);

            KolonyApp.Close();
        }

        /// <summary>
        /// A chest's card says what it is set to hold, and is where that is set without opening its settings.
        /// Choosing Anything has to mean Anything: the manifest reads the chest's kind list as intake too, so leaving that list filled is not an answer.
        /// The lists stay filled across the switch, so that they are still there when the mode comes back.
        /// </summary>
        private static IEnumerator StorageModeKeepsLists(TestReport report, Colony colony)
        {
            Settlement kolony = colony;
            // The first storage structure that is Ready, so its settings can be edited and its
            // card shown.
            StructureRecord chest = colony.State.GetStructures().Find(r => (r.Capabilities & StructureCapability.Storage) != 0 && r.StatusIn(colony) == StructureStatus.Ready);
            if (chest == null)
            {
                report.Check(false, "control: there was a chest to set the mode of");
                yield break;
            }

            StructureSettings before = chest.Settings;
            StorageFilterMode wasMode = before.StorageMode;
            // Copies taken before the edit, so the restore at the end puts back the old contents
            // even if the edit changes these lists in place.
            List<int> wasAccepts = new List<int>(before.AcceptsKinds);
            List<int> wasExcludes = new List<int>(before.ExcludesKinds);

            int wood = TestStorage.Category("selftest Wood", "Wood");
            int stone = TestStorage.Category("selftest Stone", "Stone");
            ColonyOperations.EditSettings(kolony, chest.Id, s => { s.HoldOnlyKinds(new[] { wood }); s.ExcludesKinds = new List<int> { stone }; });

            KolonyApp.Open(kolony, "structures", StructureViews.KeyOf(chest), null, "All");
            Surface panel = KolonyApp.Surface;
            panel.RenderNow();
            yield return null;

            // The test treats the Holds choice keyed "/mode/0" as Anything; the check below
            // confirms which mode firing it sets.
            Node anything = UiHarness.Find(panel, n => n.Key != null && n.Key.EndsWith("/mode/0"));
            report.Check(anything != null, "control: the chest's card shows its Holds choice");
            // Null-conditional, so a missing choice fails the checks below instead of throwing out
            // of the coroutine.
            anything?.Fire();
            yield return null;

            StructureRecord after = colony.State.GetStructures().Find(r => r.Id == chest.Id);
            StructureSettings now = after?.Settings;
            report.Check(now != null && now.StorageMode == StorageFilterMode.Anything, "choosing Anything on a chest's card sets its mode", "mode=" + now?.StorageMode);
            report.Check(now != null && now.AcceptsKinds.Contains(wood) && now.ExcludesKinds.Contains(stone), "and keeps both of its lists for when the mode comes back",
                "accepts=[" + String.Join(",", now?.AcceptsKinds ?? new List<int>()) + "] excludes=[" + String.Join(",", now?.ExcludesKinds ?? new List<int>()) + "]");

            // Reset before scoring, so the score is taken after the mode change.
            SettlementIndex.ResetForTest();
            // Stone is in the chest's old exclude list, so a score above zero shows that list is
            // no longer read.
            bool takesStone = after != null && SettlementIndex.ScoreOf(after, "Stone", false) > 0;
            report.Check(takesStone, "and a kept list is not read: set to Anything, it takes what its old list refused", "score=" + (after != null ? SettlementIndex.ScoreOf(after, "Stone", false) : -1));

            // Puts back the mode and both lists. Failed checks do not stop the coroutine, so this
            // still runs after them.
            ColonyOperations.EditSettings(kolony, chest.Id, s => { s.StorageMode = wasMode; s.AcceptsKinds = wasAccepts; s.ExcludesKinds = wasExcludes; });

            KolonyApp.Close();
            yield return null;
        }

        /// <summary>
        /// Opening the panel must release the mouse, and closing it must give it back to whatever had it. Every assertion that
        /// can be made from C# about layout passes while the player is unable to use the cursor.
        /// </summary>
        private static IEnumerator Cursor(TestReport report, Colony colony)
        {
            // Closed first, with a frame to settle, so the cursor state read next is the game's
            // own and not one left by an open panel.
            KolonyApp.Close();
            yield return null;

            bool capturedBefore = !UnityEngine.Cursor.visible;
            KolonyApp.Open(colony);
            yield return null;

            report.Check(KolonyApp.IsOpen, "the panel opens");
            report.Check(UnityEngine.Cursor.visible, "opening the panel releases the cursor", "visible=" + UnityEngine.Cursor.visible);

            KolonyApp.Close();
            yield return null;
            // If the cursor was already visible before opening, there was nothing to hand back,
            // and the check passes.
            report.Check(!capturedBefore || !UnityEngine.Cursor.visible, "and closing it hands the cursor back to the game", "before=" + capturedBefore + " visible=" + UnityEngine.Cursor.visible);
        }

        /// <summary>
        /// The looked-at piece, handed to the panel when it opens, has to come back out as that piece while the panel is open,
        /// and be forgotten once it closes.
        /// </summary>
        private static IEnumerator Context(TestReport report, Colony colony)
        {
            StructureRecord record = colony.State.GetStructures().Find(r => r.StatusIn(colony) == StructureStatus.Ready);
            // A Ready record can still have no loaded instance, which counts as a failed control.
            GameObject piece = record != null ? Records.Instance(record.Id) : null;
            if (piece == null)
            {
                report.Check(false, "control: there was a loaded structure to look at");
                yield break;
            }

            KolonyApp.Open(colony, lookedAt: piece);
            yield return null;
            report.Check(KolonyApp.LookedAt == piece, "the panel records what the player was looking at", "looked=" + (KolonyApp.LookedAt != null ? KolonyApp.LookedAt.name : "nothing"));
            KolonyApp.Close();
            yield return null;
            report.Check(KolonyApp.LookedAt == null, "and forgets it when it closes");
        }

        /// <summary>
        /// Every section's overview and the first card under it, against the layout rules and against redrawing. The overview is
        /// what the player first sees, and the card is the deepest layer most lists push.
        /// </summary>
        private static IEnumerator Sections(TestReport report, Colony colony)
        {
            KolonyApp.Open(colony);
            Surface s = KolonyApp.Surface;

            foreach (SectionDef section in s.App.Sections)
            {
                if (!section.Shown())
                {
                    continue;
                }

                s.SwitchTo(section.Id);
                // Back after switching, so the audit sees the overview and not a card the section
                // may still have pushed.
                s.Back();
                yield return Audit(report, s, section.Id + " overview");

                FocusEntry first = null;
                foreach (FocusEntry entry in s.Focus.Entries)
                {
                    // Only a row plate in the list pane counts as the first row. Other focus
                    // entries are skipped.
                    if (entry.Spot.Pane == Rules.PaneId.List && entry.Spot.Key.EndsWith("/plate"))
                    {
                        first = entry;
                        break;
                    }
                }

                if (first?.Activate != null)
                {
                    first.Activate();
                    yield return Audit(report, s, section.Id + " first row");

                    // The last page as well as the first: a long list's last page is the other place the breadcrumb's corner
                    // lands on the card it covers, because there is nothing below to fill the row and its head is the whole
                    // height left above it.
                    Pane list = s.LastList;
                    if (list != null && list.Pages > 1)
                    {
                        // Pages are zero-based, so the last is Pages - 1. The message below shows
                        // it one-based.
                        s.Ui.Nav.Current.ListState.Page = list.Pages - 1;
                        yield return Audit(report, s, section.Id + " last page");
                        report.Check(s.LastList.Page == list.Pages - 1, section.Id + ": the last page of a long list can be turned to", "page=" + (s.LastList.Page + 1) + " of " + list.Pages);
                        // Back to the first page, so the list does not stay on its last page after
                        // the check.
                        s.Ui.Nav.Current.ListState.Page = 0;
                    }

                    first = null;
                }
            }

            KolonyApp.Close();
            yield return null;
        }

        private static IEnumerator Audit(TestReport report, Surface s, string what)
        {
            s.RenderNow();
            yield return null;

            List<Finding> findings = UiAudit.Inspect(s, Mode(s));
            // findings[0] is only read when there is at least one finding.
            report.Check(findings.Count == 0, what + " draws without layout faults", findings.Count == 0 ? "clean" : findings.Count + " fault(s), first " + findings[0]);

            // A second render of the same state. Any node created, destroyed or pooled here means
            // rows are rebuilt on every frame.
            s.RenderNow();
            int churn = s.Nodes.Created + s.Nodes.Destroyed + s.Nodes.Pooled;
            report.Check(churn == 0, what + " redraws the same state without making or dropping anything", "churn=" + churn);
        }

        /// <summary>
        /// Single when the app is single. Otherwise Wide only if the top detail view is wide, and
        /// Split when it is not or there is none.
        /// </summary>
        private static Rules.LayoutMode Mode(Surface s) =>
            s.App.Mode == Rules.LayoutMode.Single
                ? Rules.LayoutMode.Single
                : s.Ui.Nav.DetailTop?.View.Layout == Rules.LayoutMode.Wide ? Rules.LayoutMode.Wide : Rules.LayoutMode.Split;

        /// <summary>
        /// A card pushed into real content, which the layout audit has to find — the same control each screen's own checks carry.
        /// </summary>
        private static IEnumerator AuditCatchesFaults(TestReport report, Colony colony)
        {
            KolonyApp.Open(colony, "home");
            Surface s = KolonyApp.Surface;
            s.Ui.Nav.Push(new Lambda("Broken", "BrokenFixture", (d, pane) =>
            {
                if (pane.TryRow(out Row only, null, 1))
                {
                    // A single row with a 60px box and far longer bold text, which must come out
                    // as "clipped".
                    only.Rich("<b>A line of rich text far too long for the little box it has been given</b>", Jalnolor.Ui.Rules.W.Px(60f));
                }
            }));
            s.RenderNow();
            yield return null;

            List<Finding> findings = UiAudit.Inspect(s, Mode(s));
            // Without this, a clean audit above could mean the audit sees nothing.
            report.Check(findings.Exists(f => f.Kind == "clipped"), "control: the layout audit catches a row that does not fit", findings.Count + " finding(s)");

            // The fixture card is popped before closing.
            s.Back();
            KolonyApp.Close();
            yield return null;
        }
    }
}
