using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Make;
using Jalnolor.Npc;
using Jalnolor.Party;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers.Life;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// The villager on the body: it keeps the bag and the gear locker bound to the record, and
    /// it thinks the villager's day in place of the creature's own AI tick - needs first, then
    /// whichever of the day's callings takes the tick, the work list last.
    /// </summary>
    internal sealed class Villager : MonoBehaviour
    {
        private const string Nameless = "A villager";

        /// <summary>Within this far of a player a villager thinks every frame.</summary>
        private const float NearMeters = 60f;

        /// <summary>What they are doing is written to the record at most this often, and only when it changed.</summary>
        private const float PublishSeconds = 2f;

        /// <summary>Standing still on purpose keeps the body's stillness from counting as a stall for this long.</summary>
        private const float StillOnPurposeSeconds = 2f;

        private static readonly int DoingKey = "jalnolor.villager.doing".GetStableHashCode();

        private static readonly List<Villager> Loaded = new List<Villager>();

        /// <summary>Every villager loaded here.</summary>
        internal static IReadOnlyList<Villager> Instances => Loaded;

        private ZNetView _view;
        private MonsterAI _ai;
        private Character _body;
        private VisEquipment _equipment;
        private VillagerAnimation _animation;
        private VillagerWalk _walk;
        private Container _bag;
        private Inventory _gear;
        private readonly JobContext _context = new JobContext();

        private bool _read;
        private bool _dressDue = true;
        private bool _closing;
        private float _phase;
        private long _lastSlot = long.MinValue;
        private float _thoughtAt = -1f;
        private float _stillAt = -99f;
        private float _publishedAt = -99f;

        /// <summary>What the villager keeps in mind between ticks, one of each kind.</summary>
        internal VillagerMemory Memory { get; } = new VillagerMemory();

        internal VillagerState State => new VillagerState(Bind() ? _view.GetZDO() : null);

        internal ZDOID Id => Bind() ? _view.GetZDO().m_uid : ZDOID.None;

        internal Character Body => _body;

        /// <summary>The bag the jobs fill and empty.</summary>
        internal Container Bag => _bag;

        internal VillagerAnimation Animation => _animation;

        /// <summary>What the last think was doing, in words.</summary>
        internal string Activity { get; private set; } = string.Empty;

        /// <summary>What the record says they are doing: the words others are shown.</summary>
        internal string PublishedActivity { get; private set; } = string.Empty;

        /// <summary>Which of the day's callings took the last think: "queue" when the work list did.</summary>
        internal string TookTheTick { get; private set; } = "queue";

        /// <summary>True while the work list has them at a job that is under way.</summary>
        internal bool BusyWithWork { get; private set; }

        /// <summary>When a whole lap of the work list last found nothing to do; 0 before the first.</summary>
        internal float DryLapAt { get; private set; }

        /// <summary>Where home is: the recorded home, else the hearth, else where they stand.</summary>
        internal Vector3 HomePoint
        {
            get
            {
                VillagerState state = State;
                if (state.HasHome) return state.Home;
                Colony colony = Colony.FindFor(state.Record);
                return colony != null ? colony.transform.position : transform.position;
            }
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _body = GetComponent<Character>();
            _equipment = GetComponent<VisEquipment>();
            _animation = GetComponent<VillagerAnimation>();
            if (_animation == null) _animation = gameObject.AddComponent<VillagerAnimation>();
            if (_ai != null) _walk = new VillagerWalk(_ai);
            Loaded.Add(this);
            if (!Bind()) return;
            _bag = VillagerInventory.Attach(gameObject, _view);
            _gear = GearStore.Bind(_view, GearChanged);
            _phase = ThinkRules.Phase((int)_view.GetZDO().m_uid.ID);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        private bool Bind() => _view != null && _view.IsValid();

        // ---- Who and where ----

        internal static Villager ById(ZDOID id)
        {
            if (id.IsNone()) return null;
            GameObject body = Records.Instance(id);
            return body != null && body.TryGetComponent(out Villager villager) ? villager : null;
        }

        /// <summary>The villagers loaded here whose home is the hearth <paramref name="colony"/>.</summary>
        internal static IEnumerable<Villager> LoadedIn(ZDOID colony)
        {
            // Copied first, so a villager spawned or gone while the caller walks them does not
            // break the walk.
            foreach (Villager villager in Loaded.ToArray())
            {
                if (villager == null || !villager.Bind()) continue;
                if (ColonyMembership.GetColony(villager._view.GetZDO()) == colony) yield return villager;
            }
        }

        /// <summary>What a villager not loaded here was last recorded doing.</summary>
        internal static string ActivityOf(ZDO villager)
            => villager != null ? villager.GetString(DoingKey, string.Empty) : string.Empty;

        internal string DisplayName()
        {
            string name = State.Name;
            return name.Length > 0 ? name : Nameless;
        }

        internal string DescribeForHover()
        {
            string text = DisplayName();
            if (PublishedActivity.Length > 0) text += "\n" + PublishedActivity;
            return text + "\n" + KeyGlyphs.Hint(KolonyLook.KeyName(ModConfig.TalkHotkey.Value), "talk");
        }

        /// <summary>"energy 72", and whether they are resting it back or are tired.</summary>
        internal static string EnergyText(VillagerState state)
        {
            float now = Resting.Now(state);
            string text = $"energy {now:0}";
            if (state.Resting) return text + ", resting";
            return now < ModConfig.TiredBelow.Value ? text + ", tired" : text;
        }

        /// <summary>How long the food they have in them lasts, or that they are starving.</summary>
        internal static string FoodText(VillagerState state)
        {
            float fed = state.Fed;
            if (Hunger.IsStarving(fed)) return "starving";
            string left = IdleWatch.Spell(fed) + " of food left";
            return Hunger.Wants(fed, ModConfig.HungryBelowSeconds.Value) ? "hungry, " + left : left;
        }

        // ---- The body ----

        /// <summary>The gear locker: what they own to wear and wield, apart from the bag.</summary>
        internal Inventory Gear() => _gear;

        /// <summary>
        /// Reads the bag and the locker from the record again, for a peer that has just taken the
        /// villager over and may hold an older copy.
        /// </summary>
        internal void ReadRecord()
        {
            if (!Bind()) return;
            _bag = VillagerInventory.Attach(gameObject, _view);
            _gear = GearStore.Bind(_view, GearChanged);
            _dressDue = true;
        }

        /// <summary>The gear or what they should wear changed: they dress again on the next think.</summary>
        internal void GearChanged() => _dressDue = true;

        /// <summary>Puts the body down at <paramref name="to"/> at once, with nothing of the walk left over.</summary>
        internal void Displace(Vector3 to)
        {
            _walk?.Forget();
            transform.position = to;
            Rigidbody rigid = _body != null ? _body.m_body : null;
            if (rigid != null)
            {
                rigid.position = to;
                rigid.linearVelocity = Vector3.zero;
            }
            _walk?.NoteMoved();
        }

        /// <summary>Up or down a ladder: the body is put at its other end, facing the way it climbed.</summary>
        internal void ClimbTo(Vector3 to, Quaternion facing)
        {
            Displace(to);
            transform.rotation = facing;
            _body?.SetLookDir(facing * Vector3.forward);
        }

        internal void FaceTowards(Vector3 point, float deltaTime)
            => VillagerMovement.FaceTowards(_ai, point, deltaTime);

        /// <summary>
        /// Standing still is meant: the walk lets go, and the stillness is not taken for a stall
        /// by the work list.
        /// </summary>
        internal void StandingStillOnPurpose()
        {
            _stillAt = Time.time;
            _walk?.Stop();
        }

        /// <summary>Up from a bed, a fire, a chair or the ground.</summary>
        internal void GetUp()
        {
            Resting.Rouse(this, State, _animation);
            Sitting.Stand(this, _animation);
            Leisure.ReleaseIfLoose(this, _animation);
        }

        /// <summary>Empty hands: no tool, no weapon, no shield.</summary>
        internal void BareHands()
        {
            CombatArms.Standown(this);
            VillagerTool.Show(_equipment, _animation, Bind() ? _view.GetZDO() : null, null);
            VillagerWardrobe.Set(_equipment, WearSlot.LeftHand, null);
        }

        /// <summary>What a fight run by the creature's own AI says they are doing, while it has them.</summary>
        internal void ReportFromOutside(string doing)
        {
            TookTheTick = "fight";
            BusyWithWork = false;
            Activity = doing ?? string.Empty;
            Publish();
        }

        // ---- The think ----

        /// <summary>
        /// The creature's AI tick, taken over: true when the villager handled the frame, and the
        /// base tick is skipped. A frame not due a think only carries on the walk.
        /// </summary>
        internal bool TryTakeOver(float deltaTime)
        {
            if (!Bind() || _walk == null || _body == null || _body.IsDead()) return false;
            if (!_view.IsOwner()) return false;
            if (!_read) FirstRead();
            _walk.ObserveBody();

            float now = Time.time;
            float far = ModConfig.VillagerFarThinkSeconds.Value;
            bool near = PlayersNear.Within(transform.position, NearMeters);
            int urgent = _walk.UrgentWhy;
            long slot = ThinkRules.Slot(now, far, _phase);
            bool due = ThinkRules.Due(near, urgent != 0, far, slot, _lastSlot);
            // Past its turn a think is overdue, and the frame's budget gives way to it.
            bool overdue = _thoughtAt >= 0f && FrameBudgetRules.Overdue(now - _thoughtAt, near ? 0f : far);
            if (!due || !FrameBudget.Take(Budget.Think, overdue))
            {
                _walk.Coast(deltaTime);
                FrameBudget.Coasted();
                return true;
            }

            // The time since the last think is what this one has to catch up on.
            float step = _thoughtAt >= 0f ? now - _thoughtAt : deltaTime;
            _thoughtAt = now;
            _lastSlot = slot;
            FrameBudget.Thought(near, urgent);
            Think(step);
            return true;
        }

        /// <summary>The first think on this peer: the bag and locker as recorded, a look if never given one.</summary>
        private void FirstRead()
        {
            _read = true;
            ReadRecord();
            VillagerState state = State;
            if (!state.HasAppearance) RollAppearance(state);
        }

        private void Think(float deltaTime)
        {
            VillagerState state = State;
            Colony colony = Colony.FindFor(state.Record);
            if (_dressDue) EnsureDressed();

            // Needs come before any calling, and never take the tick.
            Eat(state);
            Resting.Charge(this, state);
            float most = Vitality.MaxHealth(this);
            if (!Mathf.Approximately(_body.GetMaxHealth(), most)) _body.SetMaxHealth(most);
            VillagerHealing.Tick(this, state, _body);
            VillagerLife.Tick(this);
            SmallTalk.Tick(this, _ai, state);
            Leisure.ReleaseIfLoose(this, _animation);

            string took = Calling(colony, state, deltaTime, out string doing);
            // A rest the think did not keep them at is over.
            if (took != "sleeping" && took != "resting" && state.Resting) Resting.Rouse(this, state, _animation);
            if (took != "queue") BusyWithWork = false;
            TookTheTick = took;
            Activity = doing ?? string.Empty;
            Publish();
        }

        /// <summary>
        /// The day's callings in the order they outrank each other; the first that takes the tick
        /// drives the villager, and its name is returned.
        /// </summary>
        private string Calling(Colony colony, VillagerState state, float deltaTime, out string doing)
        {
            if (_bag != null && Fighting.Tick(this, colony, state, _bag, _walk, _animation, deltaTime, out doing)) return "fight";
            if (Sailing.Tick(this, state, _walk, deltaTime, out doing)) return "sailing";
            if (MissionRun.Tick(this, colony, state, _walk, deltaTime, out doing)) return "mission";
            if (SupplyRun.Tick(this, colony, state, _bag, _walk, _animation, deltaTime, out doing)) return "supply";
            if (ExpeditionRest.Tick(this, state, _walk, _animation, deltaTime, out doing)) return "resting";
            if (RouteCarry.Tick(this, colony, state, _bag, _walk, _animation, deltaTime, out doing)) return "carrying";
            if (DressErrand.Tick(this, colony, state, _walk, deltaTime, out doing)) return "dressing";
            if (Escort.Tick(this, state, _walk, ref _closing, deltaTime, out doing)) return "following";
            if (Gleaning.Tick(this, state, _bag, _walk, _animation, deltaTime, out doing)) return "gleaning";
            if (CampKeeping.Tick(this, state, _bag, _walk, _animation, deltaTime, out doing)) return "camp";
            if (colony == null)
            {
                // Without a home there is no work and no routine: they stand where they are.
                VillagerMovement.Stop(_ai);
                doing = "standing about";
                return "idle";
            }
            if (Hunger.Wants(state.Fed, ModConfig.HungryBelowSeconds.Value)
                && ErrandRules.Busy(FoodErrand.Run(this, colony, _bag, _walk, state, deltaTime, out doing))) return "eating";
            if (Routine.Bedtime(this, colony, state, out string until))
            {
                StructureRecord bed = SettlementIndex.BedOf(colony, Id);
                doing = Resting.Sleep(this, state, _walk, _animation, bed != null ? Records.Instance(bed.Id) : null, deltaTime)
                    + " until " + until;
                return "sleeping";
            }
            if (KitErrand.Tick(this, colony, state, _walk, deltaTime, out doing)) return "kit";
            if (Routine.Tick(this, colony, state, _walk, _animation, _ai, deltaTime, out doing)) return "routine";
            _context.Fill(this, colony, _bag, _walk, _animation, _equipment, null, state, deltaTime);
            if (OwnUpgrade.Tick(_context, out doing)) return "upgrade";
            if (TryWork(colony, state, deltaTime, out doing)) return "queue";

            // Nothing to do: a stroll, a seat, or standing where they are.
            if (IdleStroll.Tick(this, colony, _walk, _animation, _ai, deltaTime, out string strolling))
            {
                if (!string.IsNullOrEmpty(strolling)) doing = strolling;
            }
            else
            {
                VillagerMovement.Stop(_ai);
            }
            return "idle";
        }

        /// <summary>
        /// One step of the work list. A job with nothing to do hands on to the next in the same
        /// think; a whole lap of that is a dry lap, said in one line. False when there is no work
        /// to be at.
        /// </summary>
        private bool TryWork(Colony colony, VillagerState state, float deltaTime, out string doing)
        {
            BusyWithWork = false;
            List<string> queue = state.ReadActiveQueue();
            if (queue.Count == 0)
            {
                doing = "no work given";
                return false;
            }

            List<JobDefinition> jobs = OrderPlan.With(JobsIndex.Current(colony), state);
            List<string> reasons = new List<string>();
            List<string> names = new List<string>();
            for (int tried = 0; tried < queue.Count; tried++)
            {
                JobDefinition job = QueueRunner.Current(state, queue, jobs);
                if (job == null) break;
                // A list whose turn never began begins it with this job.
                if (state.TurnSince <= 0d) state.RestartQueue(state.QueuePosition);

                JobResult result;
                string said;
                JobRuntime runtime = JobKinds.Find(job.Kind);
                if (runtime == null)
                {
                    result = JobResult.Failed;
                    said = "I do not know how to do that";
                }
                else
                {
                    _context.Fill(this, colony, _bag, _walk, _animation, _equipment, job, state, deltaTime);
                    result = runtime.Tick(_context, out said);
                }

                // Standing still on purpose is not standing still for want of a way.
                float motionless = Time.time - _stillAt < StillOnPurposeSeconds ? 0f : _walk.MotionlessFor;
                QueueRunner.Apply(state, queue, jobs, ref result, _walk.TripStalledFor, _context, out string abandoned, motionless);
                if (result == JobResult.Completed) ChronicleLog.Job(this, job.Name);
                if (result != JobResult.Skipped)
                {
                    BusyWithWork = result == JobResult.Running;
                    doing = !string.IsNullOrEmpty(abandoned) ? abandoned
                        : string.IsNullOrEmpty(said) ? job.Name : job.Name + " - " + said;
                    return true;
                }

                reasons.Add(said);
                names.Add(job.Name);
            }

            if (reasons.Count == 0)
            {
                // Every job on the list is one the colony no longer has.
                doing = "waiting for the world";
                return false;
            }

            DryLapAt = Time.time;
            doing = DryLap.Say(reasons, names);
            return false;
        }

        /// <summary>
        /// Hunger is charged for the time since it last was, and a hungry villager eats the best
        /// food in the bag there and then. Fetching food from a chest is a calling of its own.
        /// </summary>
        private void Eat(VillagerState state)
        {
            ZDO zdo = state.Record;
            if (zdo == null) return;
            double now = WorldClock.Now;
            long at = zdo.GetLong(VillagerState.FedAtKey, 0L);
            // The first charge only starts the clock.
            if (at == 0L)
            {
                zdo.Set(VillagerState.FedAtKey, Ticks(now));
                return;
            }

            float fed = state.Fed;
            float charged = Hunger.Step(now - at / (double)TimeSpan.TicksPerSecond);
            if (charged > 0f)
            {
                // A deficit reads no deeper than a full stomach's worth.
                fed = Hunger.Left(fed, charged, -ModConfig.FedCapSeconds.Value);
                zdo.Set(VillagerState.FedKey, fed);
                zdo.Set(VillagerState.FedAtKey, Ticks(now));
            }

            if (!Hunger.Wants(fed, ModConfig.HungryBelowSeconds.Value) || _bag == null) return;
            Inventory bag = _bag.GetInventory();
            ItemDrop.ItemData food = FoodErrand.Best(bag);
            if (food == null) return;

            zdo.Set(VillagerState.FedKey, Hunger.Ate(fed, FoodErrand.Worth(food), ModConfig.FedCapSeconds.Value));
            zdo.Set(VillagerState.MealHealthKey, food.m_shared.m_food);
            zdo.Set(VillagerState.MealRegenKey, food.m_shared.m_foodRegen);
            string name = Localization.instance.Localize(food.m_shared.m_name);
            bag.RemoveItem(food, 1);
            bag.Changed();
            Log.Info("[villager] " + DisplayName() + " ate " + name);
        }

        private static long Ticks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

        /// <summary>Writes what they are doing to the record, when it changed and not too often.</summary>
        private void Publish()
        {
            if (!Bind() || Activity == PublishedActivity || Time.time - _publishedAt < PublishSeconds) return;
            _publishedAt = Time.time;
            PublishedActivity = Activity;
            if (_view.IsOwner()) _view.GetZDO().Set(DoingKey, PublishedActivity);
        }

        // ---- Dress and looks ----

        /// <summary>
        /// Wears the best of the locker on every worn slot: the piece the preset names where it
        /// names one, the strongest of its kind otherwise; an empty slot where there is nothing.
        /// </summary>
        private void EnsureDressed()
        {
            _dressDue = false;
            if (_equipment == null || _gear == null) return;
            Wear(GearCategory.Head, WearSlot.Helmet);
            Wear(GearCategory.Chest, WearSlot.Chest);
            Wear(GearCategory.Legs, WearSlot.Legs);
            Wear(GearCategory.Cape, WearSlot.Shoulder);
            Wear(GearCategory.Belt, WearSlot.Utility);
        }

        private void Wear(GearCategory category, WearSlot slot)
        {
            string named = GearPresets.Preferred(this, category);
            ItemDrop.ItemData best = null;
            float worth = float.MinValue;
            foreach (ItemDrop.ItemData item in _gear.GetAllItems())
            {
                if (item?.m_dropPrefab == null || GearReader.Classify(item) != category) continue;
                if (named != null && PrefabNames.Of(item.m_dropPrefab) == named)
                {
                    best = item;
                    break;
                }
                float value = GearReader.WorthOf(item, category);
                if (!GearRules.Better(value, worth)) continue;
                worth = value;
                best = item;
            }
            VillagerWardrobe.Set(_equipment, slot, best);
        }

        private static readonly Vector3[] SkinTones =
        {
            new Vector3(1f, 0.88f, 0.8f), new Vector3(0.95f, 0.78f, 0.66f), new Vector3(0.85f, 0.66f, 0.52f),
            new Vector3(0.7f, 0.52f, 0.4f), new Vector3(0.55f, 0.4f, 0.3f),
        };

        private static readonly Vector3[] HairTones =
        {
            new Vector3(0.95f, 0.85f, 0.6f), new Vector3(0.75f, 0.5f, 0.25f), new Vector3(0.55f, 0.3f, 0.15f),
            new Vector3(0.3f, 0.2f, 0.12f), new Vector3(0.12f, 0.1f, 0.08f), new Vector3(0.7f, 0.7f, 0.7f),
        };

        /// <summary>A look of their own, rolled once and kept: body, skin, hair and, for a man, a beard.</summary>
        private void RollAppearance(VillagerState state)
        {
            if (_equipment == null) return;
            int model = UnityEngine.Random.Range(0, 2);
            _equipment.SetModel(model);
            _equipment.SetSkinColor(SkinTones[UnityEngine.Random.Range(0, SkinTones.Length)]);
            _equipment.SetHairColor(HairTones[UnityEngine.Random.Range(0, HairTones.Length)]);
            _equipment.SetHairItem(Pick("Hair"));
            // Model 1 is the woman's body, which wears no beard.
            _equipment.SetBeardItem(model == 0 ? Pick("Beard") : 0);
            state.MarkAppearanceRolled();
        }

        /// <summary>The hash of a random item whose name starts so, such as "Hair3"; 0 when there is none.</summary>
        private static int Pick(string kind)
        {
            if (ObjectDB.instance == null) return 0;
            List<string> found = new List<string>();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null || !item.name.StartsWith(kind, StringComparison.Ordinal)) continue;
                // "HairNone" and "BeardNone" are the game's empty choice.
                if (item.name.EndsWith("None", StringComparison.Ordinal)) continue;
                found.Add(item.name);
            }
            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)].GetStableHashCode() : 0;
        }
    }

    /// <summary>
    /// What one villager keeps in mind, one object of each kind, made the first time it is asked
    /// for. Forgetting drops it, and the next ask starts afresh.
    /// </summary>
    internal sealed class VillagerMemory
    {
        private readonly Dictionary<Type, object> _kept = new Dictionary<Type, object>();

        internal T Of<T>() where T : class, new()
        {
            if (_kept.TryGetValue(typeof(T), out object kept)) return (T)kept;
            T fresh = new T();
            _kept[typeof(T)] = fresh;
            return fresh;
        }

        internal void Forget<T>() where T : class
            => _kept.Remove(typeof(T));

        internal void ForgetAll()
            => _kept.Clear();
    }
}
