/*
 * Runs one keyboard-and-pointer panel on the game's custom GUI canvas from Unity's per-frame
 * Update. Each frame it samples data signals, checks that the app's subject and the open detail
 * views still hold, settles search drafts, ticks the dispatcher and expiry timers, and handles
 * keys; it then redraws through RenderNow when ThrottleRules allows. A render is an immediate-mode
 * pass: Nodes.Begin and Focus.Begin open it, then the header, tabs, list, detail, footer, toasts,
 * log, modal, tooltip and focus ring are drawn through the shared Draw context, and Nodes.End
 * closes it. Keyboard moves that target a pane not yet drawn are parked in the pending fields and
 * carried out by PlaceFocus at the end of the next pass. Opening one surface closes every other
 * open one, because the static Live list, the input block and the UiEvents hooks are shared across
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Jotunn.Managers;
using Jalnolor.Core;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace Jalnolor.Ui {
    /// <summary>
    /// The shared panel: one frame, one draw method, used by everything (decision 9). It owns the parts
    /// that must be exactly alike every time - the header, the tabs, the list, the body, the footer, the
    /// back step - and the <see cref="Draw"/> every section paints through. Owns the surface; pure logic
    /// lives in <c>Rules/</c>.
    /// </summary>
    internal sealed class Surface : MonoBehaviour {
        /// <summary>
        /// Every surface that has woken, added in Awake and removed in OnDestroy; Open walks it to
        /// close whichever other surface is open.
        /// </summary>
        private static readonly List<Surface> Live = new List<Surface>();
        /// <summary>
        /// Player scale hook read by Fit and Unfitted; a null hook or a null result counts as 1.
        /// </summary>
        internal static Func<float> PlayerScale = () => 1f;

        /// <summary>
        /// Least gap in seconds between renders that are driven by data signals; it is also the gap
        /// handed to ThrottleRules.Render.
        /// </summary>
        private const double MinInterval = 0.25;
        /// <summary>
        /// Least gap between two validity checks set off by a signal, unless a data batch is due at
        /// the same time.
        /// </summary>
        private const double ValidInterval = 0.25;
        /// <summary>
        /// Seconds between the periodic validity checks that run even when no signal arrives.
        /// </summary>
        private const float ValidEvery = 1f;
        /// <summary>
        /// Seconds a search draft must rest untouched before DebounceOne commits it as the search.
        /// </summary>
        private const double SearchDebounce = 0.15;
        /// <summary>
        /// Seconds an armed action stays armed before Update drops it.
        /// </summary>
        private const float ArmWindow = 4f;
        /// <summary>
        /// Most render passes in one RenderNow; a pass that clamps or reveals a page asks for
        /// another, so a page jump settles within this many passes.
        /// </summary>
        private const int JumpPasses = 3;
        /// <summary>
        /// Render time in milliseconds above which a slow-render warning is raised.
        /// </summary>
        private const double SlowRender = 8d;
        /// <summary>
        /// Row height of the message log overlay, used both for its total height and for each
        /// line's offset.
        /// </summary>
        private const float LogLineHeight = 24f;
        private const float ValueModalHeight = 230f;
        private const float NotifyModalHeight = 200f;
        private const float ModalLineHeight = 30f;
        private const float TooltipLineHeight = 18f;
        /// <summary>
        /// Gap kept between a tooltip and the right and bottom edges of the panel.
        /// </summary>
        private const float MarginPx = 8f;

        /// <summary>
        /// Navigation, focus, modal, capture, undo and message state shared with Draw and
        /// Dispatcher.
        /// </summary>
        internal readonly UiState Ui = new UiState();
        /// <summary>
        /// Focus spots and entries gathered during each render; Spots and Entries are read by the
        /// same index throughout this class.
        /// </summary>
        internal readonly FocusMap Focus = new FocusMap();

        private ISurfaceApp _app;
        private GameObject _panel;
        private Transform _pool;
        private Transform _content;
        /// <summary>
        /// Whether a field held the keyboard last frame, so that a Return or Escape which just
        /// closed the field can still be acted on.
        /// </summary>
        private bool _typingLastFrame;
        private LayoutMode _mode;
        /// <summary>
        /// Shared draw context; its State is repointed to the view state of whatever is being drawn
        /// or acted on.
        /// </summary>
        private Draw _d;
        private bool _open;
        private bool _dataPending;
        /// <summary>
        /// Time when a live view next forces a render, set at each render from _liveEvery.
        /// </summary>
        private float _nextLive;
        /// <summary>
        /// Time of the next periodic validity check.
        /// </summary>
        private float _nextValid;
        /// <summary>
        /// Set when any signal arrives; cleared once the validity check runs.
        /// </summary>
        private bool _validPending;
        /// <summary>
        /// Whether a tooltip was drawn at the last render, so that Update can redraw when one
        /// appears or disappears.
        /// </summary>
        private bool _tipShown;
        /// <summary>
        /// Largest live refresh period asked for by the list or body view; 0 means no timed
        /// refresh.
        /// </summary>
        private float _liveEvery;
        /// <summary>
        /// "list" or "detail" when a focus move must wait until that pane has been drawn;
        /// PlaceFocus consumes it.
        /// </summary>
        private string _pendingFocusPane;
        private Vector2 _fittedCanvas;
        /// <summary>
        /// Scale that Fit last applied; it stays -1 until the first Fit records the real scale.
        /// </summary>
        private float _fittedScale = -1f;
        /// <summary>
        /// Edge a pending focus lands on: 1 for the first matching row, -1 for the last, 0 for the
        /// selected row or the first spot.
        /// </summary>
        private int _pendingEdge;
        /// <summary>
        /// Whether landing on a list row at an edge also activates that row.
        /// </summary>
        private bool _pendingEdgeSelects;
        /// <summary>
        /// When 0 or more, only rows after this row count for the pending focus; -1 means no limit.
        /// </summary>
        private int _pendingBelowRow = -1;
        private bool _modalFieldLastFrame;
        /// <summary>
        /// Focus key and index saved when a modal first takes the keyboard; they are restored after
        /// the modal closes.
        /// </summary>
        private string _focusBeforeModal;
        private int _focusIndexBeforeModal = -1;
        private bool _focusSaved;
        /// <summary>
        /// Modal for which focus was last placed, so that placement and the saved focus happen once
        /// per modal object.
        /// </summary>
        private ModalSpec _focusPlacedFor;
        /// <summary>
        /// Value modal whose field already received the caret, so the caret is given only once.
        /// </summary>
        private ModalSpec _caretGivenTo;
        /// <summary>
        /// Selected input field seen unfocused on the previous frame; a second unfocused frame
        /// deselects it.
        /// </summary>
        private GameObject _idleField;
        /// <summary>
        /// Both times start far in the past, so the first render and the first validity check are
        /// due at once.
        /// </summary>
        private float _lastRender = -10f;
        private float _lastValid = -10f;
        /// <summary>
        /// Signals that mark data pending; every signal counts until the first render narrows the
        /// set to what the list and body watch.
        /// </summary>
        private Signal _watching = Signal.All;

        internal Theme Theme { get; private set; }
        internal Reconciler Nodes { get; private set; }
        internal Dispatcher Dispatch { get; private set; }
        internal bool IsOpen => _open;
        internal ISurfaceApp App => _app;
        internal Pane LastList { get; private set; }
        internal Pane LastDetail { get; private set; }
        internal double LastRenderMs { get; private set; }
        /// <summary>
        /// Creates the surface object under the custom GUI canvas, stretches it to fill that canvas
        /// and builds its hidden panel.
        /// </summary>
        internal static Surface Create(ISurfaceApp app) {
            GameObject go = new GameObject(app.Name, typeof(RectTransform));
            go.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            Stretch((RectTransform)go.transform);
            Surface surface = go.AddComponent<Surface>();
            surface.Build(app);
            return surface;
        }
        /// <summary>
        /// Builds the wood panel at the size Geometry gives for the app's mode, a stretched Content
        /// child for drawn nodes, and an inactive Pool child handed to the Reconciler. It then
        /// wires one Draw context that all sections share.
        /// </summary>
        private void Build(ISurfaceApp app) {
            _app = app;
            _mode = app.Mode;
            Theme = new Theme();
            Box panel = Geometry.Panel(_mode);
            // The panel is centred on the canvas, can be dragged, and starts hidden until Open.
            _panel = GUIManager.Instance.CreateWoodpanel(transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, panel.W, panel.H, draggable: true);
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(_panel.transform, false);
            Stretch((RectTransform)content.transform);
            _content = content.transform;
            GameObject pool = new GameObject("Pool", typeof(RectTransform));
            pool.transform.SetParent(_panel.transform, false);
            pool.SetActive(false);
            _pool = pool.transform;
            Nodes = new Reconciler(_pool);
            Dispatch = new Dispatcher(Ui);
            // Sections draw through this one context, so they share Ui, Nodes, Focus and Dispatch
            // with the surface itself.
            _d = new Draw {
                Host = this, Ui = Ui, Theme = Theme, Dispatch = Dispatch, Nodes = Nodes, Focus = Focus, Content = _content
            };
            _panel.SetActive(false);
        }
        // ===== lifecycle ========================================================================================
        internal void Open() {
            // Opening a surface that is already open only asks for a redraw.
            if (_open) { Ui.Dirty = true; return; }
            // Closes any other open surface first, so only one holds the input block and the
            // UiEvents hooks.
            foreach (Surface other in Live.ToArray()) {
                if (other != this && other != null && other._open) other.Close();
            }
            _open = true;
            _panel.SetActive(true);
            InputBlock.Acquire(this);
            // Fitting before the first render makes that render use the current canvas size and
            // player scale.
            Fit();
            // Node use anywhere is routed to OnNodeUsed, and a refresh request marks the surface
            // dirty; Close clears the input hook only if it still points here.
            UiEvents.Input = OnNodeUsed;
            UiEvents.Refresh = () => Ui.Dirty = true;
            _app.Opened();
            Ui.Dirty = true;
            // Draws at once rather than waiting for the next Update.
            RenderNow();
        }
        internal void Close() {
            // Closing twice does nothing, and Closed is reported to the app only once for each
            // Open.
            if (!_open) return;
            _open = false;
            // Deferred work is flushed before the keyboard, tooltips, modal, capture and log are
            // cleared.
            Deferred.Flush();
            Keys.Blur();
            Tooltips.Clear();
            Ui.Modal = null;
            ForgetFocusBeforeModal();
            Ui.Capture = null;
            Ui.Messages.LogOpen = false;
            _panel.SetActive(false);
            // The game's input block holds until the next frame has passed.
            if (isActiveAndEnabled) StartCoroutine(ReleaseInputSoon());
            else InputBlock.Release(this);
            // Another surface may have installed its own hook since this one opened, so the hook
            // is only cleared while it is still ours.
            if (UiEvents.Input == OnNodeUsed) UiEvents.Input = null;
            _app.Closed();
        }

        /// <summary>
        /// Waits one frame, then releases the input block only if the surface was not reopened in
        /// between.
        /// </summary>
        private IEnumerator ReleaseInputSoon() {
            yield return null;
            if (!_open) InputBlock.Release(this);
        }

        private void Awake() => Live.Add(this);

        /// <summary>
        /// Releases the input block even when the surface is already closed; an app still open is
        /// told it closed, and an exception from that is logged as a warning instead of escaping
        /// destruction.
        /// </summary>
        private void OnDestroy() {
            Live.Remove(this);
            InputBlock.Release(this);
            if (!_open) return;
            _open = false;
            if (UiEvents.Input == OnNodeUsed) UiEvents.Input = null;
            try { _app.Closed(); }
            catch (Exception failed) { Log.Warning("[ui] closing " + _app.Name + " on destroy: " + failed.Message); }
        }

        /// <summary>Sizes and scales the panel to the canvas and the player's chosen scale.</summary>
        private void Fit() {
            RectTransform canvas = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<RectTransform>() : null;
            if (canvas == null) return;
            float playerScale = PlayerScale?.Invoke() ?? 1f;
            _fittedCanvas = canvas.rect.size;
            _fittedScale = playerScale;
            float scale;
            if (_mode == LayoutMode.Single) {
                scale = Geometry.FitScale(canvas.rect.width, canvas.rect.height, _mode);
            } else {
                Geometry.Fit(canvas.rect.width, canvas.rect.height, playerScale, out float width, out float height, out scale);
                Geometry.Resize(width, height);
                if (_panel.transform is RectTransform rect) rect.sizeDelta = new Vector2(width, height);
            }
            _panel.transform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>True when the canvas or the player's scale has changed since the last <see cref="Fit"/>.</summary>
        private bool Unfitted() {
            RectTransform canvas = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<RectTransform>() : null;
            if (canvas == null) return false;
            float playerScale = PlayerScale?.Invoke() ?? 1f;
            // A canvas going from 1920x1080 to 1921x1080 gives a squared change of 1 and does not
            // refit; 1922x1080 gives 4 and does. A scale change greater than 0.001 also refits.
            return (canvas.rect.size - _fittedCanvas).sqrMagnitude > 1f || Math.Abs(playerScale - _fittedScale) > 0.001f;
        }

        /// <summary>
        /// Moves to a section, then optionally applies a list filter and selects a row by key,
        /// clearing the search so that the row is not filtered out.
        /// </summary>
        internal void Jump(string sectionId, string key, string filter = null) {
            SwitchTo(sectionId);
            SectionDef section = CurrentSection();
            if (section == null) return;
            SectionPlace place = PlaceOf(section);
            // A new filter starts from the first page.
            if (filter != null) { place.ListState.Filter = filter; place.ListState.Page = 0; }
            if (key != null) {
                place.ListState.Search = string.Empty;
                place.ListState.SearchDraft = null;
                place.ListState.TypedAt = -1f;
                Select(key);
                // Reveal asks the next render to turn the list to the page that holds the selected
                // row.
                place.Reveal = true;
            }
        }
        /// <summary>
        /// Handles pointer use of a node: it marks a redraw, moves focus to the node and leaves
        /// keyboard mode, so the focus ring is hidden.
        /// </summary>
        private void OnNodeUsed(Node node) {
            Ui.Dirty = true;
            if (node == null) return;
            Ui.FocusKey = node.Key;
            Ui.KeyboardMode = false;
            // Arming a second action lasts while the pointer uses it: once anything else is used, the arm
            // is dropped, so only the button just pressed stays armed.
            if (!string.IsNullOrEmpty(Ui.Armed) && node.Key != Ui.Armed && !node.Key.Contains("danger:")) Ui.Armed = string.Empty;
            // Capture armed on one button is dropped the moment anything else is used.
            if (Ui.Capture != null && !node.Key.EndsWith("/capture", StringComparison.Ordinal)) Ui.Capture = null;
        }
        /// <summary>
        /// Returns the current section while it is shown. Otherwise it switches navigation to the
        /// first shown section and returns that. It returns null when there are no sections or none
        /// is shown.
        /// </summary>
        private SectionDef CurrentSection() {
            IReadOnlyList<SectionDef> sections = _app.Sections;
            if (sections == null || sections.Count == 0) return null;
            foreach (SectionDef s in sections) if (s.Id == Ui.Nav.Section && s.Shown()) return s;
            // The false second argument is passed on this fallback switch, where SwitchTo passes
            // true.
            foreach (SectionDef s in sections) if (!s.Shown()) continue; else { Ui.Nav.Switch(s.Id, false); return s; }
            return null;
        }
        /// <summary>
        /// The list view of a place is built once, on first use, and kept on the place afterwards.
        /// </summary>
        private SectionPlace PlaceOf(SectionDef section) {
            SectionPlace place = Ui.Nav.Place(section.Id);
            if (place.List == null) place.List = section.List?.Invoke();
            return place;
        }
        /// <summary>
        /// Changing section drops the modal and any saved pre-modal focus, along with focus, arm
        /// and capture.
        /// </summary>
        internal void SwitchTo(string sectionId) {
            Ui.Modal = null;
            ForgetFocusBeforeModal();
            Ui.Nav.Switch(sectionId, true);
            Ui.FocusKey = null;
            Ui.Armed = string.Empty;
            Ui.Capture = null;
            Ui.Dirty = true;
        }
        /// <summary>
        /// Selects a row of the current section's list; the detail view comes from the list's
        /// DetailFor, and a null key selects nothing with no detail.
        /// </summary>
        internal void Select(string key) {
            SectionDef section = CurrentSection();
            if (section == null) return;
            SectionPlace place = PlaceOf(section);
            View detail = key == null ? null : place.List?.DetailFor(_d, key);
            Ui.Nav.Select(key, detail);
            Ui.Armed = string.Empty;
            Ui.Capture = null;
            Ui.Dirty = true;
        }
        internal void Back() {
            // Pop succeeds while there is a detail frame to step out of.
            if (Ui.Nav.Pop()) { Ui.Dirty = true; return; }
            // At the root the list itself is the place to be, so "back" clears the selection rather
            // than doing nothing.
            SectionPlace place = Ui.Nav.Current;
            // The list selection and every detail frame are cleared together.
            if (place != null) { place.ListState.Selected = null; place.Detail.Clear(); }
            Ui.Dirty = true;
        }
        /// <summary>Escape's back step, from where the player is actually standing (crew-b18). The order of
        /// the steps is decided by <see cref="BackRules"/>; this gathers where the player stands and carries
        /// the chosen step out.</summary>
        private void BackKey() {
            bool fieldFocused = Keys.FocusedField() != null;
            SectionDef home = null;
            foreach (SectionDef section in _app.Sections) if (section.Shown()) { home = section; break; }
            int index = Focus.IndexOf(Ui.FocusKey);
            bool focusOnOpenDoor = index >= 0 &&
                (Focus.Spots[index].Pane == PaneId.Detail || Focus.Spots[index].Pane == PaneId.DetailPager);
            bool atHome = home == null || Ui.Nav.Section == home.Id || _mode == LayoutMode.Single;
            bool anyRow = false;
            // Only enabled spots in the list pane count as rows to return to.
            foreach (Focusable spot in Focus.Spots) if (spot.Pane == PaneId.List && spot.Enabled) anyRow = true;
            switch (BackRules.Next(Ui.Modal != null, fieldFocused, Ui.Nav.CanPop, focusOnOpenDoor, anyRow, atHome)) {
                case BackStep.CloseModal:
                    Ui.Modal = null;
                    break;
                case BackStep.BlurField:
                    Keys.Blur();
                    break;
                case BackStep.PopDetail:
                    // Steps out one door (crew-b19): the next one down stays open.
                    Ui.Nav.Pop();
                    Ui.FocusKey = null;
                    break;
                case BackStep.FocusList:
                    _pendingFocusPane = "list";
                    break;
                case BackStep.GoHome:
                    SwitchTo(home.Id);
                    break;
                // Any other step closes the surface; the return skips the redraw mark because
                // nothing is drawn while closed.
                default:
                    Close();
                    return;
            }
            Ui.Dirty = true;
        }

        /// <summary>Puts the keyboard cursor in a field and selects its text, so that arrows and Escape are
        /// never captured by the game while the player is writing (client-007).</summary>
        internal void FocusField(Node node) {
            // Does nothing without a node input field or an event system.
            if (node?.Input == null || EventSystem.current == null) return;
            EventSystem.current.SetSelectedGameObject(node.Go);
            node.Input.ActivateInputField();
        }

        // ===== each frame =======================================================================================

        private void Update() {
            // A closed surface does no per-frame work at all.
            if (!_open) return;
            float now = Time.unscaledTime;
            // A canvas or scale change refits the panel and forces a redraw.
            if (Unfitted()) { Fit(); Ui.Dirty = true; }
            Signal touched = Signals.Sample();
            if (touched != Signal.None) _validPending = true;
            // Any signal schedules a validity check, but only watched signals mark the data as
            // pending.
            if ((touched & _watching) != 0) _dataPending = true; // a catch-up that is not for this panel costs nothing
            // A data batch is due once data is pending and at least MinInterval has passed since
            // the last render.
            bool batch = _dataPending && now - _lastRender >= MinInterval;
            // The app's subject is checked after a change and once a second: when it has gone, this surface closes.
            if (_validPending && (now - _lastValid >= ValidInterval || batch) || now >= _nextValid) {
                _validPending = false;
                _lastValid = now;
                _nextValid = now + ValidEvery;
                // A subject that is no longer valid closes the surface and, when the app supplies
                // text, shows it as a centre message.
                if (!_app.Valid(_d)) {
                    string leaving = _app.Gone;
                    Close();
                    if (!string.IsNullOrEmpty(leaving)) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, leaving);
                    return;
                }
                // Detail frames are checked only on the same schedule as the app subject.
                CheckViews();
            }
            // Snapshot of pending data taken before key handling, passed to the throttle as a
            // batch hint.
            bool batched = _dataPending;
            Debounce(now);
            Deferred.Tick();
            // The dispatcher gets the app's StaleSince value each frame.
            Dispatch.Tick(_app.StaleSince);
            // Messages, undo and arm each expire on their own timers and mark a redraw when they
            // do.
            if (Ui.Messages.Expire()) Ui.Dirty = true;
            if (Ui.Undo != null && !UndoRules.Open(Ui.UndoAt, Time.unscaledTimeAsDouble))
                { Ui.Undo = null; Ui.Dirty = true; }
            if (ArmRules.Expired(Ui.Armed, Ui.ArmedAt, now, ArmWindow)) { Ui.Armed = string.Empty; Ui.Dirty = true; }
            // A tooltip appearing or vanishing since the last render needs a redraw to show or
            // remove it.
            bool tipOn = Tooltips.Showing(out _) != null;
            if (tipOn != _tipShown) Ui.Dirty = true;
            HandleKeys();
            // Key handling may close the surface, so the rest of the frame is skipped in that
            // case.
            if (!_open) return; // the panel closed under us (from a key, a Deck leading away, or a closing packet)
            // A live view forces a render once its period has passed since the last render.
            bool live = _liveEvery > 0f && now >= _nextLive;
            if (ThrottleRules.Render(Ui.Dirty, false, batched, live, now, _lastRender, MinInterval))
                RenderNow();
        }

        /// <summary>
        /// Checks detail frames from the top of the stack down, pointing the draw state at each
        /// frame first. A frame that fails or throws is removed with every frame above it. For
        /// example, with frames A, B and C and B failing, B and C go and A is then checked. Losing
        /// the bottom frame also clears the list selection.
        /// </summary>
        private void CheckViews() {
            SectionPlace place = Ui.Nav.Current;
            if (place == null) return;
            for (int i = place.Detail.Count - 1; i >= 0; i--) {
                Frame frame = place.Detail[i];
                _d.State = frame.State;
                bool ok;
                try { ok = frame.View.Valid(_d); } catch { ok = false; }
                if (!ok) { place.Detail.RemoveRange(i, place.Detail.Count - i); if (i == 0) place.ListState.Selected = null; Ui.Dirty = true; }
            }
        }

        /// <summary>
        /// Settles pending search drafts in the list, the top detail frame and the overview, the
        /// three states that can hold a typed draft.
        /// </summary>
        private void Debounce(float now) {
            SectionPlace place = Ui.Nav.Current;
            if (place == null) return;
            DebounceOne(place.ListState, now);
            Frame top = Ui.Nav.DetailTop;
            if (top != null) DebounceOne(top.State, now);
            if (place.Overview != null) DebounceOne(place.Overview.State, now);
        }

        /// <summary>
        /// TypedAt below 0 means no draft is waiting; a due draft becomes the search, waiting is
        /// cleared and paging restarts at the first page.
        /// </summary>
        private void DebounceOne(ViewState state, float now) {
            if (state.TypedAt < 0f || !ThrottleRules.DebounceDue(state.TypedAt, now, SearchDebounce)) return;
            state.Search = state.SearchDraft ?? string.Empty;
            state.TypedAt = -1f;
            state.Page = 0;
            Ui.Dirty = true;
        }

        /// <summary>
        /// Gives keys to the first owner that claims them, in this order: key capture, open message
        /// log, open dropdown, focused field, then section digits, search, help, undo and
        /// shortcuts, then navigation.
        /// </summary>
        private void HandleKeys() {
            // A key capture ends the moment a field takes the keyboard.
            if (Ui.Capture != null && Keys.FocusedField() != null) { Ui.Capture = null; Ui.CapturedFrame = Time.frameCount; Ui.Dirty = true; return; }
            if (Ui.Capture != null) {
                if (NavInput.Pressed(KeyCode.Escape)) {
                    Ui.Capture = null;
                    Ui.CapturedFrame = Time.frameCount;
                    Ui.Dirty = true;
                    return;
                }
                // Capture is cleared before the callback runs, so the callback can arm a new
                // capture.
                if (!Keys.Captured(out KeyCode pressed)) return;
                Action<KeyCode> done = Ui.Capture;
                Ui.Capture = null;
                Ui.CapturedFrame = Time.frameCount;
                Ui.Dirty = true;
                done(pressed);
                return;
            }
            // While the message log is open, any navigation key or Escape closes it.
            if (Ui.Messages.LogOpen && Ui.Modal == null) {
                // The log consumes every key while it is open, closing on navigation or Escape.
                if (NavInput.Read() != NavKey.None || NavInput.Pressed(KeyCode.Escape)) { Ui.Messages.LogOpen = false; Ui.Dirty = true; }
                return;
            }
            // Stale dropdown and field selections are released before the keyboard is read, so
            // Return cannot press them.
            ReleaseClosedDropdown();
            ReleaseIdleField();
            // While a dropdown's list is open, the keyboard belongs to it; Escape closes it.
            Node open = OpenDropdown();
            if (open != null) {
                if (NavInput.Pressed(KeyCode.Escape)) open.Dropdown.Hide();
                return; // the list belongs to Unity
            }

            // Sampled before field handling; when typing, the section, shortcut and navigation
            // keys below are skipped.
            bool typing = Keys.Typing();

            // A field holds the keyboard: Escape and Tab hand it back, and Return in a dialog's field submits it.
            InputField field = Keys.FocusedField();
            // Last frame's field states are kept before being overwritten, for the Return and
            // Escape checks just below.
            bool wasOn = _typingLastFrame, wasInModal = _modalFieldLastFrame;
            _typingLastFrame = field != null;
            _modalFieldLastFrame = field != null && IsModalField(field);
            // Keeps the focus key on the spot whose node owns the focused field.
            if (field != null) for (int i = 0; i < Focus.Entries.Count; i++) if (Focus.Entries[i].Node?.Input != field) continue; else { Ui.FocusKey = Focus.Spots[i].Key; break; } // the focus follows the field
            bool enter = NavInput.Pressed(KeyCode.Return) || NavInput.Pressed(KeyCode.KeypadEnter);
            // Return submits the modal when its field had the keyboard last frame, or when the
            // field closed this frame and the last field was the modal's. The field's text is
            // copied in first when the field is still focused.
            if (enter && Ui.Modal?.Submit != null && (_modalFieldLastFrame || (field == null && wasInModal)))
                { if (field != null) Ui.Modal.Value = field.text; Submit(Ui.Modal); } // a Return that closed the field would otherwise send nothing
            else if (field == null && wasOn && (NavInput.Pressed(KeyCode.Escape) || enter)) { Keys.Blur(); Ui.Dirty = true; }
            else if (field != null) {
                if (NavInput.Pressed(KeyCode.Escape)) {
                    // Cancel the edit, not the screen (client-026): the keyboard is given back without the
                    // field sending its draft.
                    Node editing = null;
                    // Suppress is set only for the blur and then put back to its earlier value.
                    foreach (Node n in Nodes.Live) if (n.Input == field) { editing = n; break; }
                    bool suppress = editing != null && editing.Suppress;
                    if (editing != null) editing.Suppress = true; // the game's OnDisable fires a deselect that would send the draft going
                    Keys.Blur();
                    if (editing != null) editing.Suppress = suppress;
                    Ui.Dirty = true;
                }
                else if (NavInput.Pressed(KeyCode.Tab)) { Keys.Blur(); Navigate(NavInput.Shift ? NavKey.Up : NavKey.Down); }
                else if (NavInput.Pressed(KeyCode.DownArrow) && Ui.FocusKey != null && Ui.FocusKey.EndsWith("/search")) {
                    // Down from a search field settles the draft first, so the rows below are the ones searched for.
                    int spot = Focus.IndexOf(Ui.FocusKey);
                    if (spot >= 0) {
                        ViewState searching = StateOf(Focus.Spots[spot].Pane);
                        if (searching != null && searching.SearchDraft != null) {
                            // The draft is committed at once instead of waiting out the debounce.
                            if (searching.SearchDraft != searching.Search) { searching.Search = searching.SearchDraft; searching.Page = 0; }
                            searching.TypedAt = -1f;
                        }
                    }
                    Keys.Blur();
                    // The keyboard lands on the first row below the field, in the field's own pane.
                    if (spot >= 0) { Focusable at = Focus.Spots[spot]; _pendingFocusPane = at.Pane == PaneId.Detail ? "detail" : "list"; _pendingEdge = 1; _pendingEdgeSelects = at.Pane == PaneId.List; _pendingBelowRow = at.Row; }
                    Ui.Dirty = true;
                }
                return;
            }

            if (typing) return;
            if (Ui.Modal == null) {
                int section = NavInput.Digit();
                // Digit keys without Ctrl switch to the first shown section with that digit.
                if (section >= 0 && !NavInput.Ctrl) foreach (SectionDef s in _app.Sections) { if (s.Digit != section || !s.Shown()) continue; SwitchTo(s.Id); return; }
                if (NavInput.Ctrl && NavInput.Pressed(KeyCode.Z)) { Dispatch.UndoLast(); return; }
                if ((NavInput.Ctrl && NavInput.Pressed(KeyCode.F)) || NavInput.Pressed(KeyCode.Slash)) {
                    // The search of the pane the player stands in is reached first, then the other one.
                    int at = Focus.IndexOf(Ui.FocusKey);
                    // The detail pane counts as "here" when a detail frame is open or focus
                    // already sits in the detail pane.
                    bool here = Ui.Nav.CanPop || (at >= 0 && Focus.Spots[at].Pane == PaneId.Detail);
                    int search = Focus.FindSuffix("/search", here ? PaneId.Detail : PaneId.List);
                    if (search < 0) search = Focus.FindSuffix("/search", here ? PaneId.List : PaneId.Detail);
                    // The search spot is focused and its activate action runs, which can put the
                    // caret into it.
                    if (search >= 0) { Ui.FocusKey = Focus.Entries[search].Spot.Key; Focus.Entries[search].Activate?.Invoke(); }
                    return;
                }
                // F1 repeats the focused node's tooltip as a message.
                if (NavInput.Pressed(KeyCode.F1)) { int at = Focus.IndexOf(Ui.FocusKey); string tip = at >= 0 ? Focus.Entries[at].Node?.Tip?.Text : null; if (!string.IsNullOrEmpty(tip)) _d.Say(tip); return; }
                // Shortcuts were registered during the last render; Ctrl must match exactly, and
                // the shortcut's own view state is set before it runs.
                foreach (Draw.Shortcut s in _d.Shortcuts)
                    if (NavInput.Pressed(s.Key) && s.Ctrl == NavInput.Ctrl) { _d.State = s.State; s.Action(); Ui.Dirty = true; return; }
            }
            NavKey key = NavInput.Read();
            if (key == NavKey.None) return;
            Navigate(key);
        }

        /// <summary>
        /// Turns one navigation key into a focus move, an activation, an adjustment, a page turn or
        /// a pane switch, mostly decided by FocusRules.Next.
        /// </summary>
        private void Navigate(NavKey key) {
            Ui.Dirty = true;
            // Escape / B: one step back from where the player stands (crew-b18).
            if (key == NavKey.Back) { BackKey(); return; }
            // A modal has no sections or pages to turn.
            if (Ui.Modal != null && (key == NavKey.NextSection || key == NavKey.PrevSection || key == NavKey.PageUp || key == NavKey.PageDown)) {
                return;
            }
            // Stepping sections wraps round the shown ones.
            if (key == NavKey.NextSection || key == NavKey.PrevSection) { StepSection(key == NavKey.NextSection ? 1 : -1); return; }

            // Keyboard navigation turns on keyboard mode, which PlaceFocus needs to draw the focus
            // ring.
            Ui.KeyboardMode = true;
            List<Focusable> spots = new List<Focusable>();
            List<FocusEntry> entries = new List<FocusEntry>();
            // Only the open modal (or, with none, everything else) is answerable - a modal must never
            // let the keys act on the column behind it (client-006).
            foreach (FocusEntry e in Focus.Entries) { if ((Ui.Modal == null) != (e.Spot.Pane != PaneId.Modal)) continue; spots.Add(e.Spot); entries.Add(e); }
            int current = -1;
            // The last spot with the focus key wins; -1 when focus is on nothing in the filtered
            // set.
            for (int i = 0; i < spots.Count; i++) if (spots[i].Key == Ui.FocusKey) current = i;
            // Without focus the list pane is assumed.
            PaneId pane = current >= 0 ? spots[current].Pane : PaneId.List;
            if (pane == PaneId.ListPager || pane == PaneId.DetailPager) {
                // A pager has no row to move to: Up and Down go back into the pane it sits under (crew-b16).
                // Left/Right stay on the pager, where they turn the page.
                PaneId onto = pane == PaneId.ListPager ? PaneId.List : PaneId.Detail;
                // Up or Down from a pager lands on the last row of the pane above it without
                // selecting it.
                if (key == NavKey.Up || key == NavKey.Down) { _pendingFocusPane = onto == PaneId.List ? "list" : "detail"; _pendingEdge = -1; _pendingEdgeSelects = false; return; }
                pane = onto;
            }
            ViewState state = StateOf(pane);
            Pane open = pane == PaneId.List ? LastList : pane == PaneId.Detail ? LastDetail : null;
            // Without a drawn pane, a single page is assumed.
            int page = state?.Page ?? 0, pages = open?.Pages ?? 1;
            // No spot focused yet (crew-023): the first spot of the pane is taken. Turning a page does not
            // need one.
            if (current < 0 && key != NavKey.PageUp && key != NavKey.PageDown) {
                // Inside a modal the first modal spot is taken, otherwise the first list spot,
                // then the first detail spot.
                int on = FocusRules.FirstIn(spots, Ui.Modal != null ? PaneId.Modal : PaneId.List);
                if (on < 0) on = FocusRules.FirstIn(spots, PaneId.Detail);
                if (on >= 0) { Ui.FocusKey = spots[on].Key; return; }
            }
            NavResult result = FocusRules.Next(spots, current, key, page, pages);

            // Up from the first row below the pinned ones turns back a page, while there is one, instead of
            // climbing into the pinned rows.
            int pinned = open?.PinnedCount ?? 0;
            if (key == NavKey.Up && page > 0 && result.Act == NavAct.Move && current >= 0
                && (pane == PaneId.List || pane == PaneId.Detail) && spots[current].Pane == pane
                && spots[current].Row >= pinned && spots[result.Target].Row < pinned) {
                result = new NavResult(NavAct.TurnPage, -1, -1);
            }
            switch (result.Act) {
                case NavAct.Move:
                    Ui.FocusKey = spots[result.Target].Key;
                    if (spots[result.Target].Pane == PaneId.List && (key == NavKey.Up || key == NavKey.Down) && IsRow(spots[result.Target].Key)) {
                        // Up or Down through the list opens the row it lands on (client-030).
                        entries[result.Target].Activate?.Invoke();
                        // Focus is set again after activation so that it stays on the row.
                        Ui.FocusKey = spots[result.Target].Key; // activating rebuilds the detail pane; keep the keyboard in the list
                    }
                    return;
                case NavAct.Activate:
                    entries[result.Target].Activate?.Invoke();
                    // Activating a list row sends the keyboard into the detail pane once it is
                    // drawn.
                    if (spots[result.Target].Pane == PaneId.List && IsRow(spots[result.Target].Key)) _pendingFocusPane = "detail";
                    return;
                case NavAct.Adjust: entries[result.Target].Adjust?.Invoke(result.Delta); return;
                case NavAct.TurnPage:
                    // A pane without a view state cannot turn pages.
                    if (state == null) return;
                    state.Page = PageRules.Clamp(state.Page + result.Delta, pages);
                    // The keyboard lands on the edge row of the page turned to, in the same pane.
                    _pendingFocusPane = pane == PaneId.Detail ? "detail" : "list";
                    _pendingEdge = result.Delta > 0 ? 1 : -1;
                    _pendingEdgeSelects = true;
                    return;
                case NavAct.ToList: _pendingFocusPane = "list"; return;
                case NavAct.ToDetail: _pendingFocusPane = "detail"; return;
            }
        }

        /// <summary>
        /// Steps through the shown sections with wraparound. With 3 shown and the current at index
        /// 2, +1 gives ((2+1)%3+3)%3 = 0; from index 0, -1 gives ((−1)%3+3)%3 = 2. A current
        /// section not among them counts as index 0.
        /// </summary>
        private void StepSection(int delta) {
            List<SectionDef> shown = new List<SectionDef>();
            foreach (SectionDef s in _app.Sections) if (s.Shown()) shown.Add(s);
            if (shown.Count == 0) return;
            int current = shown.FindIndex(s => s.Id == Ui.Nav.Section);
            int count = shown.Count;
            SwitchTo(shown[((Math.Max(0, current) + delta) % count + count) % count].Id);
        }

        /// <summary>True for a spot that is a row of a <see cref="ListView"/>, not a button in its detail.</summary>
        private static bool IsRow(string key) => key != null && key.EndsWith("/plate", StringComparison.Ordinal);

        /// <summary>
        /// The detail pane uses the top frame's state, or the overview's when no frame is open; the
        /// other panes have none.
        /// </summary>
        private ViewState StateOf(PaneId pane) {
            SectionPlace place = Ui.Nav.Current;
            if (place == null) return null;
            if (pane == PaneId.List) return place.ListState;
            if (pane == PaneId.Detail) return Ui.Nav.DetailTop?.State ?? place.Overview?.State;
            return null;
        }

        // ===== the frame: header, tabs, body, footer ============================================================

        internal void RenderNow() {
            if (!_open) return;
            Stopwatch clock = Stopwatch.StartNew();
            for (int pass = 0; pass < JumpPasses; pass++) {
                try { if (!RenderPass()) break; }
                catch (Exception failed) {
                    Nodes.End();
                    Chatter.Warn("[ui] render " + _app.Name, "[ui] a render of " + _app.Name + " failed: " + failed);
                    break;
                }
            }
            clock.Stop();
            LastRenderMs = clock.Elapsed.TotalMilliseconds;
            if (LastRenderMs > SlowRender) Chatter.Warn("[ui] slow render", "[ui] a render of " + _app.Name + " took " + LastRenderMs.ToString("0.0") + " ms");
        }

        /// <returns>True when a pane turned a page during the pass and they should draw once more.</returns>
        private bool RenderPass() {
            // Once the modal is gone, the keyboard returns to where it stood before the modal opened.
            if (Ui.Modal == null && _focusSaved) {
                _focusSaved = false;
                // Saved focus comes back only if focus is empty or still on a modal spot, whose
                // keys start with "M/".
                if (Ui.FocusKey == null || Ui.FocusKey.StartsWith("M/", StringComparison.Ordinal)) { Ui.FocusKey = _focusBeforeModal; Ui.FocusIndex = _focusIndexBeforeModal; }
                _focusBeforeModal = null;
                _focusIndexBeforeModal = -1;
            }
            // Dirty and pending data are cleared at the start, so changes made while drawing leave
            // a redraw for the next frame.
            Ui.Dirty = false;
            _lastRender = Time.unscaledTime;
            _dataPending = false;
            Nodes.Begin();
            Focus.Begin();
            // Shortcuts are rebuilt by whatever this pass draws.
            _d.Shortcuts.Clear();
            bool reset = false;
            SectionDef section = CurrentSection();
            SectionPlace place = section == null ? null : PlaceOf(section);
            Frame top = Ui.Nav.DetailTop;
            // With no detail open, the list's overview is rebuilt each pass. It keeps its view
            // state while the overview key stays the same and gets a fresh state when the key
            // changes; a null overview removes it.
            if (top == null && place?.List != null) {
                _d.State = place.Overview?.State ?? new ViewState();
                View made = place.List.Overview(_d);
                if (made == null) place.Overview = null;
                else if (place.Overview == null || place.Overview.View.Key != made.Key) place.Overview = new Frame(made);
                else place.Overview = new Frame(made, place.Overview.State);
            }
            Frame focus = top ?? place?.Overview;
            View bodyView = focus?.View;
            // A Single surface always lays out as Single; otherwise the body view picks Wide, and
            // anything else, including no body, is Split.
            LayoutMode mode = _mode == LayoutMode.Single
                ? LayoutMode.Single
                : bodyView == null || bodyView.Layout != LayoutMode.Wide ? LayoutMode.Split : LayoutMode.Wide;
            // The watched signals and the live period both come from the list and the body view
            // together.
            _watching = (place?.List?.Watches ?? Signal.None) | (bodyView?.Watches ?? Signal.None);
            _liveEvery = Math.Max(place?.List?.LiveSeconds ?? 0f, bodyView?.LiveSeconds ?? 0f);
            if (_liveEvery > 0f) _nextLive = Time.unscaledTime + _liveEvery;
            DrawHeader(mode);
            if (_mode != LayoutMode.Single) DrawTabs(mode, section);
            LastList = null;
            LastDetail = null;
            // The list pane is drawn only in Split mode, so in Wide and Single the body has the
            // panel to itself.
            if (mode == LayoutMode.Split && place?.List != null) {
                ListView view = place.List;
                // The pane key joins the section id and the list view key.
                Pane list = new Pane(_d, PaneId.List, Geometry.List(mode), "L/" + section.Id + "/" + view.Key, place.ListState, view.PinnedRows);
                _d.State = place.ListState;
                SafeDraw(view, list);
                list.Finish();
                LastList = list;
                // A page past the end is clamped and another pass is asked for. Otherwise a
                // pending reveal turns to the page holding the selected row and asks for another
                // pass only when that changes the page.
                if (list.Overran) { place.ListState.Page = PageRules.Clamp(place.ListState.Page, list.Pages); reset = true; }
                else if (place.Reveal && list.SelectedStart >= 0) { place.Reveal = false; int wants = PageRules.PageOf(list.SelectedStart, list.PerPage); if (wants != place.ListState.Page) { place.ListState.Page = wants; reset = true; } }
            }
            if (bodyView != null) {
                ViewState bodyState = focus.State;
                Draw drawer = _d;
                PaneId bodyId = PaneId.Detail;
                Box bodyBox = Geometry.Detail(mode);
                // One extra pinned row is reserved for the title row; the key includes the detail
                // depth and the view's type name, so each level and view gets its own nodes.
                Pane body = new Pane(drawer, bodyId, bodyBox, "D/" + (section?.Id ?? "-") + "/" + Ui.Nav.DetailDepth + "/" + bodyView.GetType().Name, bodyState, 1 + bodyView.PinnedRows);
                _d.State = bodyState;
                DrawTitleRow(body, bodyView);
                SafeDraw(bodyView, body);
                body.Finish();
                LastDetail = body;
                // An overrun detail page is clamped and drawn again in another pass.
                if (body.Overran) { bodyState.Page = PageRules.Clamp(bodyState.Page, body.Pages); reset = true; }
            }
            // Footer and overlays come after the panes, so the footer hints include shortcuts
            // registered by this pass.
            DrawFooter(mode);
            DrawToasts(mode);
            if (Ui.Messages.LogOpen) DrawLog(mode);
            if (Ui.Modal != null) DrawModal(mode);
            DrawTooltip();
            // PlaceFocus runs after every pane has registered its spots, which pending moves need.
            PlaceFocus();
            // The return value makes RenderNow run another pass when a page had to be corrected.
            Nodes.End();
            return reset;
        }

        /// <summary>
        /// Draws pinned rows and then the body of a view; an exception is logged and the pane shows
        /// a short notice instead of stopping the render.
        /// </summary>
        private void SafeDraw(View view, Pane pane) {
            try { if (pane.Id == PaneId.List) view.Pinned(_d, pane); else view.Pinned(_d, pane); view.Draw(_d, pane); }
            catch (Exception failed) { Log.Error($"[ui] {view.Key} failed to draw: {failed}"); pane.Empty("This part of the panel could not be drawn - see the log."); }
        }

        /// <summary>
        /// The header has one pinned row: the app title, the app's own header cells, then a close
        /// button.
        /// </summary>
        private void DrawHeader(LayoutMode mode) {
            Box box = Geometry.Header(mode);
            Pane header = new Pane(_d, PaneId.Header, box, "H", new ViewState(), 1);
            if (!header.Pinned(out Row row)) return;
            row.Label(_app.Title(_d), W.Fill, Tone.Accent, align: TextAnchor.MiddleLeft, size: 24);
            _app.Header(_d, row);
            row.Button("×", W.Of(Size.XS), Close, Look.Flat, tip: "Close (Esc from Home)", key: "close");
            header.Close();
        }

        /// <summary>
        /// One tab per shown section, with an optional badge after the label; the selected tab is
        /// the current section.
        /// </summary>
        private void DrawTabs(LayoutMode mode, SectionDef current) {
            Box box = Geometry.Tabs(mode);
            Pane tabs = new Pane(_d, PaneId.Tabs, box, "T", new ViewState(), 1);
            if (!tabs.Pinned(out Row row)) return;
            foreach (SectionDef section in _app.Sections) {
                if (!section.Shown()) continue;
                string badge = section.Badge?.Invoke(_d);
                string text = string.IsNullOrEmpty(badge) ? section.Label : section.Label + " · " + badge;
                // Copied into a local so each tab's button switches to its own section.
                string target = section.Id;
                string keys = section.Digit >= 0 ? section.Digit.ToString() : null;
                row.Button(text, W.Fill, () => SwitchTo(target), tip: keys != null ? section.Label + " (" + keys + ")" : section.Label, key: "tab:" + target, selected: current != null && current.Id == target);
            }
            tabs.Close();
        }

        /// <summary>
        /// The title row of the body pane has a back button only while a detail can pop, then the
        /// title and an optional subtitle on the right.
        /// </summary>
        private void DrawTitleRow(Pane pane, View view) {
            if (!pane.Pinned(out Row row, "title")) return;
            if (Ui.Nav.CanPop) row.Button("‹", W.Of(Size.XS), Back, Look.Flat, tip: "Back (Esc)", key: "back");
            row.Label(view.Title, W.Fill, Tone.Accent, align: TextAnchor.MiddleLeft, size: 18);
            string sub = view.Subtitle(_d);
            if (!string.IsNullOrEmpty(sub)) row.Label(sub, W.Fr(0.4f), Tone.Muted, align: TextAnchor.MiddleRight);
            pane.Close();
        }

        /// <summary>
        /// The footer has two pinned rows: the latest message with undo and log buttons, then key
        /// hints, a sending badge and the Back and Close buttons.
        /// </summary>
        private void DrawFooter(LayoutMode mode) {
            Box box = Geometry.Footer(mode);
            Pane footer = new Pane(_d, PaneId.Footer, box, "F", new ViewState(), 2);
            if (footer.Pinned(out Row chat, "message")) {
                Said? latest = Ui.Messages.Latest;
                chat.Label(latest?.Text ?? string.Empty, W.Fill, latest?.Tone ?? Tone.Body);
                // The Undo button shows only while an undo is held and its window is still open.
                if (Ui.Undo != null && UndoRules.Open(Ui.UndoAt, Time.unscaledTimeAsDouble))
                    chat.Button("Undo", W.Of(Size.S), () => Dispatch.UndoLast(), Look.Primary, tip: "Undo (Ctrl+Z)", key: "undo");
                // The log button appears only once there is more than one message line.
                if (Ui.Messages.Lines.Count > 1) chat.Button("…", W.Of(Size.XS), () => Ui.Messages.LogOpen = !Ui.Messages.LogOpen, Look.Flat, tip: "Recent messages", key: "log");
            }
            if (footer.Pinned(out Row hints, "hints")) {
                hints.Label(Hints(), W.Fill, Tone.Muted, align: TextAnchor.MiddleLeft, size: 14);
                if (Dispatch.PendingCount > 0) hints.Badge("sending…", Tone.Muted, "Waiting for the server to confirm");
                // Back is offered when a detail can pop or a list row is selected, the cases where
                // Back changes something.
                bool back = Ui.Nav.CanPop || Ui.Nav.Current?.ListState.Selected != null;
                if (back) hints.Button("Back", W.Of(Size.M), Back, Look.Secondary, key: "back");
                hints.Button("Close", W.Of(Size.M), Close, Look.Secondary, key: "close");
            }
            footer.Close();
        }

        /// <summary>
        /// Builds the key hint line: modal hints while a modal is open, otherwise the fixed hints,
        /// the section digits outside Single mode, and each shortcut that has a hint, joined with
        /// middle dots.
        /// </summary>
        private string Hints() {
            if (Ui.Modal != null) return "Tab next · Enter press · Esc cancel";
            List<string> parts = new List<string> { "↑↓ select", "Enter open", "Tab next", "Esc back" };
            if (_mode != LayoutMode.Single) parts.Add("1–9 sections");
            foreach (Draw.Shortcut s in _d.Shortcuts) if (!string.IsNullOrEmpty(s.Hint)) parts.Add((s.Ctrl ? "Ctrl+" : string.Empty) + KeyGlyphs.Friendly(s.Key.ToString()) + " " + s.Hint);
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Stacks toasts at the top right of the body, 420 wide and 32 high, every 36 pixels; the
        /// third toast sits at the body top plus 76. Clicking one dismisses it by index.
        /// </summary>
        private void DrawToasts(LayoutMode mode) {
            IReadOnlyList<Said> toasts = Ui.Messages.Toasts;
            if (toasts.Count == 0) return;
            Box body = Geometry.Body(mode);
            const float Width = 420f;
            for (int i = 0; i < toasts.Count; i++) {
                Box box = new Box(body.Right - Width, body.Y + 4f + i * 36f, Width, 32f);
                int at = i;
                Plate("toast" + i, box, Theme.TooltipBack, blocking: true, click: () => { Ui.Messages.Dismiss(at); Ui.Dirty = true; });
                Text("toast" + i + ":t", new Box(box.X + 8f, box.Y + 1f, box.W - 16f, 30f), toasts[i].Text, toasts[i].Tone);
            }
        }

        /// <summary>
        /// Draws the message log above the body bottom, with its height capped at the body height;
        /// five lines give 5 × 24 + 20 = 140. Clicking it closes it.
        /// </summary>
        private void DrawLog(LayoutMode mode) {
            Box body = Geometry.Body(mode);
            IReadOnlyList<Said> lines = Ui.Messages.Lines;
            float height = Math.Min(body.H, LogLineHeight * lines.Count + 20f);
            Box box = new Box(body.X + 40f, body.Bottom - height, body.W - 80f, height);
            Plate("log", box, Theme.TooltipBack, blocking: true, click: () => { Ui.Messages.LogOpen = false; Ui.Dirty = true; });
            for (int i = 0; i < lines.Count; i++) {
                Text("log:" + i, new Box(box.X + 12f, box.Y + 10f + i * LogLineHeight, box.W - 24f, LogLineHeight), lines[i].Text, lines[i].Tone);
            }
        }

        /// <summary>
        /// Dims the whole panel and centres a card at most 560 wide. The text is measured to
        /// estimate between 1 and 5 lines, and each extra line adds 38 to the base height: a value
        /// dialog with 1000 pixels of text in a 560 card gives 1000 / 500 = 2 lines and 230 + 38 =
        /// 268. The card then lays out the title, text, field or spacer and buttons.
        /// </summary>
        private void DrawModal(LayoutMode mode) {
            ModalSpec modal = Ui.Modal;
            Box panel = Geometry.Panel(mode);
            Plate("modal:dim", panel, Theme.Dim, true);
            float width = Math.Min(560f, panel.W - 80f);
            string message = modal.Text ?? string.Empty;
            float textWidth = TextMeasure.Width(message, Theme.Bold, 16, FontStyle.Normal);
            int lines = Math.Max(1, Math.Min(5, (int)Math.Ceiling(textWidth / Math.Max(1f, width - 60f))));
            float height = (modal.Submit != null ? ValueModalHeight : NotifyModalHeight) + (lines - 1) * (ModalLineHeight + 8f);
            Box centre = new Box((panel.W - width) / 2f, (panel.H - height) / 2f, width, height);
            Plate("modal:card", centre, new Color(0.13f, 0.11f, 0.09f, 0.98f), true);
            Box inner = new Box(centre.X + 20f, centre.Y + 16f, centre.W - 40f, centre.H - 32f);
            // The row count is title plus text lines plus field or spacer plus buttons, which
            // gives 3 + lines.
            Pane pane = new Pane(_d, PaneId.Modal, inner, "M", new ViewState(), 3 + lines);
            if (pane.Pinned(out Row title, "title")) title.Label(modal.Title, W.Fill, Tone.Accent, size: 18);
            // The text is drawn in the shape the card was sized for, over as many rows as it needs.
            if (pane.Pinned(out Row line, "text")) {
                // The message is one wrapping label tall enough for all of its lines, placed in
                // the first text row.
                Cell text = new Cell { Kind = NodeKind.Label, Key = "M/text:body", Text = message, Tone = Tone.Body, Wrap = true, Align = TextAnchor.UpperLeft, Box = new Box(line.Box.X, line.Box.Y, line.Box.W, ModalLineHeight + (lines - 1) * (ModalLineHeight + 8f)) };
                NodeKinds.Apply(Nodes.Touch(_d.Content, text.Key, NodeKind.Label, Theme), text, Theme);
            }
            // The remaining text rows are reserved empty so the rows below start after the wrapped
            // text.
            for (int i = 1; i < lines; i++) pane.Pinned(out _, "text" + i);
            // A notification (OK only) has no field; its Tab order starts on the button it does have.
            if (modal.Submit != null && pane.Pinned(out Row field, "field")) {
                field.TextField(modal.Value, value => { modal.Value = value; }, W.Fill, key: "modal-input");
            } else if (pane.Pinned(out Row spacer, "spacer")) spacer.Spacer(W.Fill);
            if (pane.Pinned(out Row buttons, "buttons")) {
                buttons.Spacer(W.Fill);
                buttons.Button(modal.CancelLabel, W.Of(Size.M), () => Ui.Modal = null, Look.Secondary, key: "cancel");
                buttons.Button(modal.ConfirmLabel, W.Of(Size.L), () => Submit(modal), modal.Look, key: "confirm");
            }
            pane.Close();
            // On the first draw of each modal object, focus is saved once (a second modal opened
            // over a first keeps the first save). A value dialog clears focus for its field, and a
            // notification focuses its cancel button.
            if (!ReferenceEquals(_focusPlacedFor, modal)) {
                _focusPlacedFor = modal;
                if (!_focusSaved) { _focusBeforeModal = Ui.FocusKey; _focusIndexBeforeModal = Ui.FocusIndex; _focusSaved = true; }
                Ui.FocusKey = modal.Submit != null ? null : "M/pbuttons/cancel";
            }
            // A value dialog puts the caret straight into its field, once (client-007).
            if (modal.Submit != null && !ReferenceEquals(_caretGivenTo, modal))
                { _caretGivenTo = modal; foreach (Node n in Nodes.Live) if (n.Key != null && n.Key.EndsWith("/modal-input", StringComparison.Ordinal)) { FocusField(n); break; } }
        }
        internal void NavForTest(NavKey key) => Navigate(key);
        internal Draw DrawForTest => _d;

        private void ForgetFocusBeforeModal() {
            _focusSaved = false; _focusBeforeModal = null; _focusIndexBeforeModal = -1;
        }

        /// <summary>
        /// Deselects an input field that stays selected without being focused for two frames in a
        /// row; the first such frame only remembers it.
        /// </summary>
        private void ReleaseIdleField() {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            InputField field = selected != null ? selected.GetComponent<InputField>() : null;
            if (field == null || field.isFocused) { _idleField = null; return; }
            if (_idleField == selected) { events.SetSelectedGameObject(null); _idleField = null; }
            else _idleField = selected;
        }

        private void ReleaseClosedDropdown() {
            // A dropdown that has closed keeps the selection it was opened with. Return would press
            // that button and reopen the list.
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            // "Dropdown List" is the child a dropdown has while its list is open, so only a closed
            // dropdown of this surface is deselected.
            if (selected == null || selected.GetComponent<Dropdown>() == null || selected.transform.Find("Dropdown List") != null) return;
            foreach (Node node in Nodes.Live) if (node.Kind == NodeKind.Dropdown && node.Go == selected) { events.SetSelectedGameObject(null); return; }
        }

        /// <summary>
        /// Returns the first dropdown of this surface whose list child is present, meaning its list
        /// is open.
        /// </summary>
        private Node OpenDropdown() {
            foreach (Node node in Nodes.Live) if (node.Kind == NodeKind.Dropdown && node.Go != null && node.Go.transform.Find("Dropdown List") != null) return node;
            return null;
        }

        private bool IsModalField(InputField field) {
            // The first live node owning the field decides; a field that no node owns is not a
            // modal field.
            foreach (Node node in Nodes.Live) if (node.Input == field) return node.Key != null && node.Key.EndsWith("/modal-input", StringComparison.Ordinal);
            return false;
        }

        /// <summary>
        /// Clears the modal before running its action, so the action can open another. A value
        /// dialog calls Submit with the value, otherwise Yes is called; an exception is logged.
        /// </summary>
        private void Submit(ModalSpec modal) {
            Ui.Modal = null;
            try { if (modal.Submit != null) modal.Submit(modal.Value); else modal.Yes?.Invoke(); }
            catch (Exception failed) { Log.Error($"[ui] dialog '{modal.Title}' failed: {failed}"); }
            Ui.Dirty = true;
        }

        /// <summary>
        /// Sizes a tooltip to its text, at most 380 wide: 500 pixels of text gives width 380,
        /// ceil(500 / 360) = 2 lines and height 46. It sits under the hovered node, flips above
        /// when it would pass the bottom margin, and is kept at least 8 pixels from the left and
        /// top.
        /// </summary>
        private void DrawTooltip() {
            string tip = Tooltips.Showing(out Node hovered);
            _tipShown = tip != null;
            if (tip == null || hovered == null) return;
            float textWidth = TextMeasure.Width(tip, Theme.Bold, 14, FontStyle.Normal);
            float width = Math.Min(380f, textWidth + 20f);
            int lines = Math.Max(1, (int)Math.Ceiling(textWidth / (width - 20f)));
            float height = lines * TooltipLineHeight + 10f;
            Box panel = Geometry.Panel(_mode);
            Box anchor = hovered.Box;
            float x = Math.Min(anchor.X, panel.W - width - MarginPx);
            float y = anchor.Bottom + 4f;
            if (y + height > panel.H - MarginPx) y = anchor.Y - height - 4f;
            Box box = new Box(Math.Max(8f, x), Math.Max(8f, y), width, height);
            Plate("tip", box, Theme.TooltipBack, false);
            Cell cell = new Cell { Kind = NodeKind.Label, Key = "tip:text", Text = tip, Wrap = true, FontSize = 14, Align = TextAnchor.UpperLeft, Box = new Box(box.X + 10f, box.Y + 5f, box.W - 20f, box.H - 8f) };
            NodeKinds.Apply(Nodes.Touch(_d.Content, cell.Key, NodeKind.Label, Theme), cell, Theme);
        }

        /// <summary>
        /// Carries out a parked focus move, or failing that keeps the current focus, recovering it
        /// by index when its key vanished. It then draws the focus ring in keyboard mode.
        /// </summary>
        private void PlaceFocus() {
            if (_pendingFocusPane != null) {
                // A move asked for during the last frame lands now that the pane it goes to has been drawn.
                PaneId pane = _pendingFocusPane == "list" ? PaneId.List : PaneId.Detail;
                _pendingFocusPane = null;
                int edge = _pendingEdge;
                int below = _pendingBelowRow;
                // When a row limit is set every row after it counts; otherwise the pinned rows of
                // the target pane are skipped.
                int firstRow = below >= 0 ? 0 : (pane == PaneId.List ? LastList : LastDetail)?.PinnedCount ?? 0;
                bool selects = _pendingEdgeSelects;
                _pendingEdge = 0;
                _pendingBelowRow = -1;
                _pendingEdgeSelects = false;
                int target = -1;
                if (edge != 0) {
                    for (int i = 0; i < Focus.Spots.Count; i++) {
                        Focusable candidate = Focus.Spots[i];
                        if (candidate.Pane != pane || !candidate.Enabled || candidate.Row <= below || candidate.Row < firstRow) continue;
                        if (pane == PaneId.List && !IsRow(candidate.Key)) continue;
                        // For a top edge the loop stops at the first match, and for a bottom edge
                        // it keeps overwriting, so the last match wins.
                        if (target < 0 || edge < 0) target = i;
                        if (edge > 0) break;
                    }
                    // Without selecting, a list landing prefers the currently selected row's plate
                    // when it is drawn.
                    if (!selects && pane == PaneId.List) {
                        string selected = Ui.Nav.Current?.ListState.Selected;
                        for (int i = 0; i < Focus.Spots.Count && selected != null; i++)
                            if (Focus.Spots[i].Pane == PaneId.List && Focus.Spots[i].Key.Contains("/" + selected + "/plate")) target = i;
                    }
                    // A selecting landing activates the row, which rebuilds the detail pane on a
                    // later render.
                    if (target >= 0 && pane == PaneId.List && selects) { Focus.Entries[target].Activate?.Invoke(); Ui.Dirty = true; }
                } else if (pane == PaneId.List) {
                    // With no edge, a list landing goes to the selected row.
                    string selected = Ui.Nav.Current?.ListState.Selected;
                    for (int i = 0; i < Focus.Entries.Count && selected != null; i++)
                        if (Focus.Spots[i].Pane == PaneId.List && Focus.Spots[i].Key.Contains("/" + selected + "/plate")) target = i;
                }
                // Anything unresolved falls back to the first spot of the pane.
                if (target < 0) target = FocusRules.FirstIn(Focus.Spots, pane);
                if (target >= 0) { Ui.FocusKey = Focus.Spots[target].Key; Ui.KeyboardMode = true; }
            }
            int spot = Focus.IndexOf(Ui.FocusKey);
            // A focus key gone from this render is recovered through FocusRules.Recover using the
            // index it had last time.
            if (spot < 0 && Ui.FocusKey != null && Ui.KeyboardMode) {
                // The same door, now with more lines above it: said once in FocusRules (crew-b16).
                spot = FocusRules.Recover(Focus.Spots, Ui.FocusKey, Ui.FocusIndex);
                if (spot >= 0) Ui.FocusKey = Focus.Spots[spot].Key;
            }
            // The index is kept for the next recovery, and is -1 when focus is on nothing drawn.
            Ui.FocusIndex = spot;
            if (!Ui.KeyboardMode || spot < 0 || Focus.Entries[spot].Node == null) return;
            Box box = Focus.Entries[spot].Node.Box;
            // The ring is a node drawn 3 pixels outside the focused node's box.
            Cell ring = new Cell { Kind = NodeKind.Ring, Key = "focus-ring", Box = new Box(box.X - 3f, box.Y - 3f, box.W + 6f, box.H + 6f) };
            NodeKinds.Apply(Nodes.Touch(_d.Content, ring.Key, NodeKind.Ring, Theme), ring, Theme);
        }

        private void Plate(string key, Box box, Color colour, bool blocking, Action click = null) {
            // A blocking plate is given the Primary look and a non-blocking one the Flat look; the
            // optional click goes on the plate.
            Cell cell = new Cell { Kind = NodeKind.Plate, Key = key, Colour = colour, Box = box, Look = blocking ? Look.Primary : Look.Flat, Click = click };
            NodeKinds.Apply(Nodes.Touch(_d.Content, key, NodeKind.Plate, Theme), cell, Theme);
        }

        private void Text(string key, Box box, string text, Tone tone) {
            Cell cell = new Cell { Kind = NodeKind.Label, Key = key, Text = text, Tone = tone, Box = box };
            NodeKinds.Apply(Nodes.Touch(_d.Content, key, NodeKind.Label, Theme), cell, Theme);
        }

        /// <summary>
        /// Anchors a rect to its parent's corners with zero offsets, so it fills the parent.
        /// </summary>
        private static void Stretch(RectTransform rect) {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        }
    }
}
