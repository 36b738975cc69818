/*
 * Lets the player gather several registered structures of one colony, all sharing one role, by
 * looking at each and pressing a key, then opens the colony app on its structures screen. `Toggle`
 * starts and finishes a pick, and `PickWhatIsLookedAt` adds or removes one structure, while the
 * static fields `_kolony`, `_kind` and `Picked` hold the pick between calls. The nested `Panel`
 * draws that state whenever it changes. On finishing, the keys move into `Handed`, tagged with the
 * colony's id, and `TakeHanded` gives them out once to that colony only. A world reset stops any
 * pick and drops handed keys.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Many structures of one colony picked at once, so that one intention can be given to all
    /// of them together.
    /// </summary>
    internal static class StructurePicks
    {
        /// <summary>
        /// True from the first `Toggle` until the next `Toggle` or `Stop`; `IsPicked` answers false
        /// whenever this is false.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Colony of the first pick; only set when an add finds `Picked` empty, and ignored while
        /// `Picked` is empty.
        /// </summary>
        private static Settlement _kolony;
        /// <summary>
        /// Role of the first pick as an int, with -1 meaning no kind is fixed yet; this is what
        /// `PickSetRules.Toggle` compares new picks against.
        /// </summary>
        private static int _kind = -1;
        private static readonly List<StructureRecord> Picked = new List<StructureRecord>();

        // What a pick finished last leaves behind, so the app it opens can use the keys it is
        // about instead of asking for them a second time.
        private static readonly List<string> Handed = new List<string>();
        /// <summary>
        /// Compared in `TakeHanded` so keys picked in one colony are never given to another.
        /// </summary>
        private static ZDOID _handedFor = ZDOID.None;

        /// <summary>
        /// A static constructor runs before the class is first used, so the reset hook is
        /// registered before any pick can start.
        /// </summary>
        static StructurePicks()
        {
            // Left open, a pick would outlive the colonies it holds.
            WorldScoped.OnReset(() => { Stop(); Handed.Clear(); });
        }

        /// <summary>The first role of a structure, or -1 when it has none.</summary>
        internal static int KindOf(StructureRecord record)
        {
            // Only the first role counts: a record whose roles are [Storage, Crafting] has the
            // kind (int)Storage.
            var roles = StructureViews.Roles(record.Capabilities);
            return roles.Count == 0 ? -1 : (int)roles[0];
        }

        // Hands over only what was picked for this colony, and nothing for any other.
        internal static bool TakeHanded(Settlement kolony, HashSet<string> into)
        {
            // Returns false without touching `into`, and keeps `Handed` for its own colony when
            // another asks.
            if (Handed.Count == 0 || kolony.Id != _handedFor) return false;

            // Cleared first so `into` ends up holding exactly the handed keys; clearing `Handed`
            // afterwards makes a second call return false.
            into.Clear();
            into.UnionWith(Handed);
            Handed.Clear();
            return true;
        }

        /// <summary>The key, for the view, the same way every panel glyphs one.</summary>
        private static string Key() => KolonyLook.KeyName(ModConfig.StructureScreenHotkey.Value);

        /// <summary>The combination that ends the pick.</summary>
        private static string Combo() => KeyGlyphs.Combo(ModConfig.StructureScreenHotkey.Value.ToString(), true, true, false);

        internal static void Toggle()
        {
            // Starting resets colony, kind and list so nothing from an earlier pick limits the
            // first new one.
            if (!Active)
            {
                Active = true;
                _kolony = default(Settlement);
                _kind = -1;
                Picked.Clear();
                Panel.Show();
                Report.Say("Picking structures: look at one and press " + Key() + " to pick it. " + Combo() + " again when done.");
                return;
            }

            // Hold the picks before `Stop` clears them.
            var kolony = _kolony;
            // Keys are taken in pick order through `StructureViews.KeyOf`.
            var keys = new List<string>();
            foreach (var record in Picked) keys.Add(StructureViews.KeyOf(record));

            Stop();

            // With nothing picked or a colony no longer valid, only a message is given and any
            // earlier handover stays as it was.
            if (keys.Count == 0 || !kolony.IsValid)
                Report.Say("Picking ended - nothing was picked.");
            else
            {
                // A finished pick replaces whatever handover was still waiting.
                Handed.Clear();
                Handed.AddRange(keys);
                _handedFor = kolony.Id;

                // With one key it is passed straight to the app; with more, null goes in its place
                // and the whole list waits in `Handed`.
                KolonyApp.Open(kolony, "structures",
                    keys.Count == 1 ? keys[0] : null, null, "All");
            }
        }

        /// <summary>
        /// Leaves `Handed` alone, so a pick finished in `Toggle` keeps its keys after this clears
        /// the rest.
        /// </summary>
        internal static void Stop()
        {
            Active = false;
            Picked.Clear();
            _kind = -1;
            _kolony = default(Settlement);
            Panel.Hide();
        }

        internal static void PickWhatIsLookedAt()
        {
            // Without a local player nothing happens and no message is given.
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Target, ZDO, owning colony and record are looked up in turn; a missing ZDO or an
            // invalid colony leaves `record` null.
            var target = PlayerLook.Target(player);
            var zdo = Records.ZdoOf(target);
            var found = zdo == null ? default(Settlement) : KolonyPick.OwnerOf(zdo);
            var record = found.IsValid
                ? found.State.GetStructures().Find(item => item.Id == zdo.m_uid) : null;

            if (record == null)
            {
                Report.Say("Look at something the Kolony has registered to pick it.");
                return;
            }

            if (!Access.CanManage(found.State))
            {
                Report.Say(record.Name + " belongs to " + found.State.Name + ", and " + found.State.Name + " is not yours.");
                return;
            }

            // Once anything is picked the colony is locked; while the list is empty any colony is
            // accepted.
            if (Picked.Count > 0 && _kolony.Id != found.Id)
            {
                Report.Say(record.Name + " is " + found.State.Name + "'s - these picks are " + _kolony.State.Name + "'s.");
                return;
            }

            // -1 when this structure is not picked yet.
            var index = Picked.FindIndex(picked => picked.Id == record.Id);
            var kind = KindOf(record);

            // Only `Removed` and `Added` change the list and reach `Panel.Refresh`; every other
            // answer reports and returns early.
            switch (PickSetRules.Toggle(_kind, kind, index >= 0, Picked.Count))
            {
                case PickAnswer.Removed:
                    Picked.RemoveAt(index);
                    // Emptying the list frees the kind, so the next pick may have any role.
                    if (Picked.Count == 0) _kind = -1;
                    Report.Say("Unpicked " + record.Name + " - " + Picked.Count + " picked.");
                    break;

                case PickAnswer.Added:
                    // The first addition fixes both the colony and the kind for the rest of the
                    // pick.
                    if (Picked.Count == 0)
                    {
                        _kolony = found;
                        _kind = kind;
                    }
                    Picked.Add(record);
                    Report.Say("Picked " + record.Name + " - " + Picked.Count + " picked.");
                    break;

                case PickAnswer.OtherKind:
                    Report.Say(record.Name + " is not " + KindWord(_kind) + " - only one kind is changed together.");
                    return;

                case PickAnswer.NoKind:
                    Report.Say(record.Name + " has nothing to change.");
                    return;

                case PickAnswer.Full:
                    Report.Say("64 is as many as are changed together.");
                    return;
            }

            Panel.Refresh();
        }

        /// <summary>Whether <paramref name="id"/> is one of the picked structures.</summary>
        internal static bool IsPicked(ZDOID id) =>
            Active && Picked.Exists(record => record.Id == id);

        /// <summary>The word for one structure of the given kind.</summary>
        internal static string KindWord(int kind)
        {
            // -1 or any role not listed falls to the default wording.
            switch ((StructureViews.Role)kind)
            {
                case StructureViews.Role.Storage: return "storage";
                case StructureViews.Role.Tending: return "a station";
                case StructureViews.Role.Crafting: return "a crafting bench";
                case StructureViews.Role.Bed: return "a bed";
                case StructureViews.Role.Field: return "a field";
                case StructureViews.Role.Flag: return "a flag";
                default: return "the same kind";
            }
        }

        private static string KindPlural(int kind)
        {
            switch ((StructureViews.Role)kind)
            {
                case StructureViews.Role.Storage: return "storage";
                case StructureViews.Role.Tending: return "stations";
                case StructureViews.Role.Crafting: return "crafting benches";
                case StructureViews.Role.Bed: return "beds";
                case StructureViews.Role.Field: return "fields";
                case StructureViews.Role.Flag: return "flags";
                default: return "structures";
            }
        }

        /// <summary>
        /// Built once on the first `Show`, then only hidden and shown again.
        /// </summary>
        private static class Panel
        {
            private const float Width = 380f;
            private const float LineHeight = 24f;
            private const float Padding = 16f;

            // The title and one line per picked structure - the footer shows as one more line, so
            // the window is the same height whether it is empty or full and never jumps about.
            private const int Shown = 10;

            private static GameObject _root;
            private static Text _title;
            private static readonly List<Text> Rows = new List<Text>();

            internal static void Show()
            {
                // With no GUI manager `_root` stays null, so `Refresh` and `Hide` quietly do
                // nothing.
                if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
                Build();
                _root.SetActive(true);
                Refresh();
            }

            internal static void Hide()
            {
                if (_root != null) _root.SetActive(false);
            }

            internal static void Refresh()
            {
                if (_root == null) return;

                var kind = _kind < 0 ? "structures" : KindPlural(_kind);
                _title.text = Picked.Count == 0
                    ? "Picking structures"
                    : "Picking " + kind + " (" + Picked.Count + ")";

                // Rows holds Shown + 1 = 11 texts; this fills rows 0 to 9 and leaves the last for
                // the footer. Up to 10 picks each get a row; with 14, rows 0 to 8 show names and
                // row 9 reads "and 5 more".
                for (var row = 0; row < Rows.Count - 1; row++)
                {
                    string line;
                    if (Picked.Count == 0)
                        line = row == 0 ? "Look at one and press " + Key() + "." : string.Empty;
                    else if (row < 9 || Picked.Count <= Shown)
                        line = row < Picked.Count ? "· " + Picked[row].Name : string.Empty;
                    else
                        line = row == 9 ? "and " + (Picked.Count - 9) + " more" : string.Empty;

                    // Skips the assignment when the text is unchanged.
                    if (Rows[row].text != line) Rows[row].text = line;
                }

                // The footer is always the last row.
                Rows[Rows.Count - 1].text = Key() + " pick / unpick   " + Combo() + " done";
            }

            private static void Build()
            {
                // Guards against building a second panel on a later `Show`.
                if (_root != null) return;

                // 16·2 + 24·1.2 + 24·11 = 32 + 28.8 + 264 = 324.8, room for the title, ten rows
                // and the footer.
                var height = Padding * 2 + LineHeight * 1.2f + LineHeight * (Shown + 1);
                // Anchored at the left middle of the screen and shifted 206 to the right.
                _root = GUIManager.Instance.CreateWoodpanel(
                    GUIManager.CustomGUIFront.transform,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(206f, 0f), Width, height, false);
                _root.name = "JalnolorPickPanel";
                var y = -Padding;

                // The title sits at y = -16; the first row follows 28.8 lower at -44.8, and each
                // row after that 24 lower.
                _title = Line(_root.transform, y, 18, GUIManager.Instance.ValheimOrange);
                y -= LineHeight * 1.2f;

                Rows.Clear();
                // Running to Shown inclusive makes eleven rows, the last a smaller grey footer.
                for (var row = 0; row <= Shown; row++)
                {
                    var footer = row == Shown;
                    Rows.Add(Line(_root.transform, y, footer ? 13 : 15, footer ? Color.gray : Color.white));
                    y -= LineHeight;
                }
            }

            private static Text Line(Transform parent, float y, int size, Color colour)
            {
                // x = 16 + (380 − 32) / 2 = 190 centres a 348-wide text in the panel, and y − 12
                // puts the line's top at y.
                var text = GUIManager.Instance.CreateText(
                    string.Empty, parent,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(Padding + (Width - Padding * 2f) / 2f, y - LineHeight / 2f),
                    GUIManager.Instance.AveriaSerifBold, size, colour, true, Color.black,
                    Width - Padding * 2f, LineHeight, false).GetComponent<Text>();

                text.alignment = TextAnchor.MiddleLeft;
                // Long names run on past the line instead of wrapping into the row below.
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                return text;
            }
        }
    }
}
