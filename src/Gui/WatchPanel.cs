using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Static panel for one villager at a time. It is built once and then only shown, hidden and
    /// repainted, so its text objects live for the rest of the session.
    /// </summary>
    internal static class WatchPanel
    {
        private const float Width = 460f, LineHeight = 26f, Padding = 18f;
        /// <summary>
        /// Twelve rows of villager lines plus a last row that always holds the key hints. Describe
        /// makes at most twelve lines, so none is cut off.
        /// </summary>
        private const int Lines = 13;
        internal const string Keys = "Tab next   Shift+Tab previous   E manage   Esc leave";
        private const int TitleSize = 20, LineSize = 16;
        internal const float RefreshSeconds = 0.25f;

        private static GameObject _root;
        private static Text _title;
        private static readonly List<Text> _rows = new List<Text>();
        /// <summary>
        /// ZDOID.None means nothing is being watched, and Refresh then paints nothing.
        /// </summary>
        private static ZDOID _watching = ZDOID.None;
        /// <summary>What was last painted, kept after the panel is hidden.</summary>
        private static readonly List<string> _said = new List<string>();
        /// <summary>
        /// Read-only view of the last painted lines. Hide does not clear it, so it still holds what
        /// was said after the panel is shut.
        /// </summary>
        internal static IReadOnlyList<string> Said => _said;

        /// <summary>The settlement a villager belongs to, read from the
        /// mirrored colony glimpse when its colony is not loaded here.</summary>
        private static Settlement Afar(ZDO villager)
        {
            // Without the mirror there is no glimpse to read. The caller then gets an invalid
            // settlement and the title says "no Kolony".
            if (!Net.ColonyMirror.InUse) return default;
            ZDOID id = Colonies.ColonyMembership.GetColony(villager);
            Net.ColonyGlimpse glimpse = Net.ColonyMirror.Colony(id.ToString());
            return glimpse != null ? new Settlement(glimpse.State, id, glimpse.Where) : default;
        }

        internal static bool Shown =>
            _root != null && _root.activeSelf;

        /// <summary>Opens the panel on a villager and paints it at once.</summary>
        internal static void Show(ZDOID villager)
        {
            // Without Jotunn's front GUI layer there is nothing to build under. The panel stays
            // closed and keeps watching nothing.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
            Build();
            _watching = villager;
            _root.SetActive(true);
            Refresh();
        }

        internal static void Hide()
        {
            _watching = ZDOID.None;
            if (_root != null) _root.SetActive(false);
        }

        /// <summary>Repaints what is already built, only touching text
        /// that changed.</summary>
        internal static void Refresh()
        {
            // Nothing is built or nothing is watched, so there is nothing to paint.
            if (_root == null || _watching.IsNone()) return;
            List<string> said = Describe(_watching, out string title);
            if (_title != null && _title.text != title) _title.text = title;
            // The last row is left out here because it always holds the keys. Rows past what
            // Describe returned are blanked, so lines from an earlier, longer panel do not linger.
            for (int i = 0; i < _rows.Count - 1; i++)
            {
                string shown = i < said.Count ? said[i] : string.Empty;
                // Text is written only when it differs, which avoids Unity rebuilding the text
                // mesh on every 0.25 s refresh.
                if (_rows[i].text != shown) _rows[i].text = shown;
            }
            Text keys = _rows[_rows.Count - 1];
            if (keys.text != Keys) keys.text = Keys;
            _said.Clear();
            _said.AddRange(said);
        }

        /// <summary>Every line a villager's panel says, and its title.</summary>
        internal static List<string> Describe(ZDOID villager, out string title)
        {
            List<string> said = new List<string>();
            title = "Watching";
            ZDO zdo = Core.Records.Zdo(villager);
            // The record is gone, for example after death or removal. The panel keeps its title
            // "Watching" and says so in one line instead of closing.
            if (zdo == null)
            {
                said.Add("This villager is no longer here.");
                return said;
            }

            VillagerState state = new VillagerState(zdo);
            Colony owner = Colony.FindFor(zdo);
            // Away from its colony a villager is still its villager: the
            // mirrored settlement stands in, so the panel need not be
            // shut just because we left its zone.
            Settlement settlement = owner != null ? new Settlement(owner)
                : Afar(zdo);
            // A nameless or unknown settlement is shown as "no Kolony". The title then reads, for
            // example, "Ada of no Kolony".
            string colony = settlement.IsValid && settlement.State.Name.Length > 0
                ? settlement.State.Name : "no Kolony";
            title = state.Name + " of " + colony;

            said.Add("Doing: " + VillagerViews.Doing(villager));

            List<string> queue = state.ReadActiveQueue();
            // With no valid settlement the job list is null. Peek still has to cope with that and
            // with the queue's ids.
            List<JobDefinition> jobs = settlement.IsValid
                ? Party.OrderPlan.With(JobsIndex.Current(settlement), state) : null;
            JobDefinition current = QueueRunner.Peek(state, queue, jobs,
                out int at);
            if (current == null)
            {
                // Say "nothing given" only when there genuinely is nothing
                // on the list - an empty queue is a valid idle state. A list
                // that is all gone jobs is still waiting on something.
                said.Add(queue.Count == 0 ? "Work: nothing given"
                    : "Work: waiting for the world");
                said.Add("Step: -");
            }
            else
            {
                // "2/3 on its list" only means anything with another on it -
                // a list of one is said plainly.
                string position = queue.Count > 1
                    ? string.Format(" ({0}/{1} on its list)", at + 1, queue.Count)
                    : string.Empty;
                // An order names what it fetches, so the work line wears
                // that name; every other job is nameless.
                string piece = Jobs.Lines.WorkLine.OfKolony(state.Record, out string job, out string made)
                    && job == current.Id ? " - " + ItemCatalogue.Label(made)
                    : string.Empty;
                said.Add("Work: " + current.Name + position + piece);
                Villager body = Villager.ById(villager);
                // A villager not loaded here has no body and is treated as running its queue. Its
                // step is then read from the recorded work state.
                string took = body != null ? body.TookTheTick : "queue";
                // "queue" means the work queue took the tick. Any other value names what took it
                // instead, and is shown as not on its work.
                said.Add("Step: " + (took == "queue"
                        && body != null && Villagers.Leisure.Active(body)
                    ? "at leisure - nothing to do"
                    : took == "queue"
                        // The work's own name for the state it has got to.
                        ? StepWord(Jobs.Lines.LineRouter.Effective(current, state), state.WorkState)
                        : took + " (not on its work)"));
                said.Add(NextText(jobs, state, queue, at));
            }

            said.Add("Energy: " + Villager.EnergyText(state)
                .Replace("energy ", string.Empty));
            said.Add("Food: " + Villager.FoodText(state));
            // A scene object exists only where the villager is loaded. Health, distance and home
            // distance fall back to text when it is absent.
            GameObject body2 = Core.Records.Instance(villager);
            Character character = body2 != null ? body2.GetComponent<Character>() : null;
            said.Add(character != null
                ? string.Format("Health: {0:0} / {1:0}",
                    character.GetHealth(), character.GetMaxHealth())
                : "Health: not loaded here");

            // Its stance, and whose party it is in, if any.
            string with = state.InAParty && Party.PartyMembership.TryLocate(state, out Party.PartyAnchor anchor)
                ? anchor.Name : null;
            said.Add(state.InAParty
                ? "Stance: " + Party.Stances.Label(state.Stance)
                    + " - in " + (with != null ? with + "'s" : "a") + " party"
                : "Stance: " + Party.Stances.Label(state.Stance) + " - at home");

            said.Add("Carrying: " + CarryingText(zdo, state));

            // Where it is going: its target, or else its destination.
            said.Add("Going to: " + TargetText(settlement, state, body2));

            said.Add(HomeText(state, body2));
            return said;
        }

        /// <summary>What comes next on the list, and how much is left of
        /// this turn.</summary>
        private static string NextText(List<JobDefinition> jobs, VillagerState state,
            List<string> queue, int at)
        {
            // With fewer than two entries there is no other job to rotate to.
            if (queue.Count < 2) return "Next: nothing else on its list";
            // The index wraps, so after the last entry comes the first. With at = 2 and 3 entries,
            // the next is queue[0].
            JobDefinition next = JobDefinition.ById(jobs, queue[(at + 1) % queue.Count]);
            string name = next != null ? next.Name : "a job that is gone";
            float span = QueueRunner.TurnSeconds();
            // A turn length of zero or less means turns never end.
            if (span <= 0f) return "Next: " + name + " - no turn limit";
            // A TurnSince of zero or less means no turn start has been recorded yet.
            if (state.TurnSince <= 0d) return "Next: " + name + " - turn just started";
            double left = TurnRules.Left(Core.WorldClock.Now, state.TurnSince, span);
            return left > 0
                ? "Next: " + name + " - " + IdleWatch.Spell(left) + " left of this turn"
                : "Next: " + name + " - turn over, finishing this one";
        }

        /// <summary>The job runtime's own name for the state a work has
        /// got to.</summary>
        private static string StepWord(JobKind kind, int recorded)
        {
            JobRuntime runtime = JobKinds.Find(kind);
            if (runtime == null) return "starting";
            // A runtime with no state enum has only one state, which is shown as seeking.
            if (runtime.StateEnum == null) return "seeking";
            string raw = System.Enum.GetName(runtime.StateEnum, recorded);
            // A recorded number that names no value in the enum falls back to "starting".
            return string.IsNullOrEmpty(raw) ? "starting" : raw.ToLowerInvariant();
        }

        /// <summary>What a villager is carrying, and what of it must still
        /// reach a chest.</summary>
        private static string CarryingText(ZDO zdo, VillagerState state)
        {
            Inventory inventory = VillagerInventory.Stored(zdo);
            // The inventory may be missing, and then counts as carrying nothing. This also guards
            // the GetAllItems call below, since it is reached only when the count is above zero.
            int carrying = inventory != null ? inventory.NrOfItems() : 0;
            if (carrying == 0) return "nothing";
            // Cargo is a comma-separated list of prefab names. Only names still found in the
            // inventory are listed as "to deliver".
            string cargo = state.Cargo ?? string.Empty;
            if (cargo.Length > 0)
            {
                List<string> delivering = new List<string>();
                foreach (string prefab in cargo.Split(','))
                {
                    string trimmed = prefab.Trim();
                    if (trimmed.Length == 0) continue;
                    if (!inventory.GetAllItems().Exists(
                        item => Jobs.Carrying.NameOf(item) == trimmed)) continue;
                    delivering.Add(ItemCatalogue.Label(trimmed));
                }
                if (delivering.Count > 0)
                    return string.Format("{0} item(s) - {1} to deliver",
                        carrying, string.Join(", ", delivering.ToArray()));
            }
            return string.Format("{0} item(s)", carrying);
        }

        /// <summary>Where it is going - its target, or its destination when
        /// it has no target, with the distance when both are loaded.</summary>
        private static string TargetText(Settlement colony, VillagerState state,
            GameObject body)
        {
            ZDOID target = state.Target;
            // The target wins. The destination is used only when no target is set.
            if (target.IsNone()) target = state.Destination;
            if (target.IsNone()) return "nowhere in particular";
            StructureRecord record = colony.IsValid ? SettlementIndex.Find(colony, target) : null;
            ZDO zdo = Core.Records.Zdo(target);
            // A distance is shown only when both ends are loaded here, and it is measured flat on
            // the XZ plane.
            string metres = zdo != null && body != null
                ? string.Format(" ({0:0}m away)", Utils.DistanceXZ(zdo.GetPosition(), body.transform.position))
                : string.Empty;
            // A known structure is named from its record; anything else by
            // its prefab.
            if (record != null) return record.Name + metres;
            // The target is unknown to the settlement and not loaded, so nothing more can be said
            // about it.
            if (zdo == null) return "something that is gone";
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            string kind = prefab != null
                ? Colonies.StructureRegistry.DisplayName(prefab) : "something";
            return kind + metres;
        }

        /// <summary>How far away its home is, or that it has none.</summary>
        private static string HomeText(VillagerState state, GameObject body)
        {
            // With no body loaded the distance cannot be measured, so this is shown as "not set"
            // even when a home exists.
            if (!state.HasHome || body == null)
                return "Home: not set";
            Villager controller = body.GetComponent<Villager>();
            // The live controller's home point is preferred over the stored one.
            Vector3 home = controller != null ? controller.HomePoint : state.Home;
            float distance = Utils.DistanceXZ(home, body.transform.position);
            // Anything closer than 3 m counts as being home.
            return distance < 3f ? "Home: here"
                : string.Format("Home: {0:0}m away", distance);
        }

        /// <summary>Built once, in the top-left corner of the front GUI
        /// layer.</summary>
        private static void Build()
        {
            if (_root != null) return;
            // Padding above and below, plus one row height more than Lines to leave room for the
            // taller title. For example, 36 + 14*26 = 400.
            float height = Padding * 2 + (Lines + 1) * LineHeight;
            _root = (GameObject)GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(248f, -(Padding + height / 2f)),
                Width, height, false);
            _root.name = "JalnolorWatchPanel";
            float y = -Padding;
            _title = Line(_root.transform, y, TitleSize,
                GUIManager.Instance.ValheimOrange);
            y -= LineHeight * 1.2f;
            _rows.Clear();
            for (int i = 0; i < Lines; i++)
            {
                // The last row is the key hint row, so it is smaller and grey.
                _rows.Add(Line(_root.transform, y,
                    i == Lines - 1 ? LineSize - 2 : LineSize,
                    i == Lines - 1 ? Color.gray : Color.white));
                y -= LineHeight;
            }
        }

        private static Text Line(Transform parent, float y, int size, Color colour)
        {
            Text text = GUIManager.Instance.CreateText(string.Empty, parent,
                new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(230f, y - LineHeight / 2f),
                GUIManager.Instance.AveriaSerifBold, size, colour, true,
                Color.black, Width - 2 * Padding, LineHeight, false)
                .GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            // Overflow stops long lines from wrapping into the row below; the extra text spills
            // out sideways instead.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }
    }
}
