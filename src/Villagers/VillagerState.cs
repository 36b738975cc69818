using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// A villager's record, read and written key by key: the twin of ColonyState for the people.
    /// A null record reads as the defaults and ignores every write, so a state can be built before
    /// the record is known to be there.
    /// </summary>
    internal readonly struct VillagerState
    {
        private static readonly int NameKey = "jalnolor.villager.name".GetStableHashCode();
        private static readonly int AppearanceKey = "jalnolor.villager.appearance".GetStableHashCode();
        private static readonly int HomeKey = "jalnolor.villager.home".GetStableHashCode();

        private static readonly int QueueKey = "jalnolor.villager.queue.v1".GetStableHashCode();
        private static readonly int PartyQueueKey = "jalnolor.villager.partyqueue.v1".GetStableHashCode();
        private static readonly int QueuePositionKey = "jalnolor.villager.queue.position".GetStableHashCode();
        private static readonly int QueueAttemptKey = "jalnolor.villager.queue.attempt".GetStableHashCode();
        private static readonly int TurnSinceKey = "jalnolor.villager.turn.since".GetStableHashCode();
        private static readonly int WorkedAtKey = "jalnolor.villager.worked.at".GetStableHashCode();
        private static readonly int PointersKey = "jalnolor.villager.pointers.v1".GetStableHashCode();

        private static readonly int TargetKey = "jalnolor.villager.target".GetStableHashCode();
        private static readonly int ClaimedAtKey = "jalnolor.villager.target.claimed".GetStableHashCode();
        private static readonly int DestinationKey = "jalnolor.villager.destination".GetStableHashCode();
        private static readonly int CargoKey = "jalnolor.villager.cargo".GetStableHashCode();
        private static readonly int WorkStateKey = "jalnolor.villager.work.state".GetStableHashCode();
        private static readonly int HasGoodsKey = "jalnolor.villager.work.goods".GetStableHashCode();

        /// <summary>
        /// Food is a level in seconds that the villager's own think charges and meals fill; the
        /// two meal values are those of the last thing eaten.
        /// </summary>
        internal static readonly int FedKey = "jalnolor.villager.fed".GetStableHashCode();
        internal static readonly int FedAtKey = "jalnolor.villager.fed.at".GetStableHashCode();
        internal static readonly int MealHealthKey = "jalnolor.villager.meal.health".GetStableHashCode();
        internal static readonly int MealRegenKey = "jalnolor.villager.meal.regen".GetStableHashCode();

        /// <summary>Energy out of 100, and whether the villager is resting it back; Resting keeps them.</summary>
        internal static readonly int EnergyKey = "jalnolor.villager.energy".GetStableHashCode();
        internal static readonly int EnergyAtKey = "jalnolor.villager.energy.at".GetStableHashCode();
        internal static readonly int RestingKey = "jalnolor.villager.resting".GetStableHashCode();

        private static readonly int PartyOwnerKey = "jalnolor.villager.party.owner".GetStableHashCode();
        private static readonly int PartyRolesKey = "jalnolor.villager.party.roles".GetStableHashCode();
        private static readonly int PartyGatherKey = "jalnolor.villager.party.gather".GetStableHashCode();
        private static readonly int StanceKey = "jalnolor.villager.stance".GetStableHashCode();
        private static readonly int ClosenessKey = "jalnolor.villager.closeness".GetStableHashCode();
        private static readonly int FormationKey = "jalnolor.villager.formation".GetStableHashCode();
        private static readonly int FormationSlotKey = "jalnolor.villager.formation.slot".GetStableHashCode();
        private static readonly int FormationCountKey = "jalnolor.villager.formation.count".GetStableHashCode();
        private static readonly int FormationLineKey = "jalnolor.villager.formation.line".GetStableHashCode();
        private static readonly int ExpeditionKey = "jalnolor.villager.expedition".GetStableHashCode();
        private static readonly int PartyKindKey = "jalnolor.villager.party.kind".GetStableHashCode();
        private static readonly int ArrivesKey = "jalnolor.villager.arrives".GetStableHashCode();
        private static readonly int CampFireKey = "jalnolor.villager.campfire".GetStableHashCode();
        private static readonly int SupplyLegKey = "jalnolor.villager.supply.leg".GetStableHashCode();
        private static readonly int ToolRunKey = "jalnolor.villager.toolrun".GetStableHashCode();
        private static readonly int ToolRunKindKey = "jalnolor.villager.toolrun.kind".GetStableHashCode();
        private static readonly int ToolRunTierKey = "jalnolor.villager.toolrun.tier".GetStableHashCode();

        private static readonly int AboardKey = "jalnolor.villager.aboard".GetStableHashCode();
        private static readonly int ShipChairKey = "jalnolor.villager.ship.chair".GetStableHashCode();
        private static readonly int SeatKey = "jalnolor.villager.ship.seat".GetStableHashCode();
        private static readonly int CalledAboardKey = "jalnolor.villager.called.aboard".GetStableHashCode();
        private static readonly int CalledAboardAtKey = "jalnolor.villager.called.at".GetStableHashCode();
        private static readonly int VoyageShipKey = "jalnolor.villager.voyage.ship".GetStableHashCode();
        private static readonly int HelmsmanKey = "jalnolor.villager.voyage.helmsman".GetStableHashCode();

        private static readonly int MissionKey = "jalnolor.villager.mission".GetStableHashCode();

        /// <summary>A chair of -1 is a place standing on the deck; -2 is the helm.</summary>
        private const int StandingChair = -1;

        private readonly ZDO _zdo;

        internal VillagerState(ZDO zdo)
        {
            _zdo = zdo;
        }

        internal bool IsValid => _zdo != null;

        internal ZDO Record => _zdo;

        // ---- Who they are ----

        /// <summary>Empty until a name is given.</summary>
        internal string Name => _zdo != null ? _zdo.GetString(NameKey, string.Empty) : string.Empty;

        internal bool HasName => Name.Length > 0;

        internal void SetName(string name)
            => _zdo?.Set(NameKey, name ?? string.Empty);

        /// <summary>True once a look has been rolled for them and written to the body.</summary>
        internal bool HasAppearance => _zdo != null && _zdo.GetBool(AppearanceKey, false);

        internal void MarkAppearanceRolled()
            => _zdo?.Set(AppearanceKey, true);

        /// <summary>Zero means no home was ever set.</summary>
        internal Vector3 Home => _zdo != null ? _zdo.GetVec3(HomeKey, Vector3.zero) : Vector3.zero;

        internal bool HasHome => Home != Vector3.zero;

        internal void SetHome(Vector3 home)
            => _zdo?.Set(HomeKey, home);

        // ---- The work list ----

        /// <summary>A copy the caller may change.</summary>
        internal List<string> GetQueue()
            => DecodeMemo.Copy(Queues.Get(Text(QueueKey)));

        internal void SetQueue(List<string> queue)
            => _zdo?.Set(QueueKey, JobQueueCodec.Encode(queue ?? new List<string>()));

        /// <summary>The party's work, which takes the place of the home list while in a party.</summary>
        internal List<string> GetPartyQueue()
            => DecodeMemo.Copy(Queues.Get(Text(PartyQueueKey)));

        internal void SetPartyQueue(List<string> queue)
            => _zdo?.Set(PartyQueueKey, JobQueueCodec.Encode(queue ?? new List<string>()));

        /// <summary>
        /// The list being worked now: the party's while in a party, the home list otherwise.
        /// Shared with every other reader, so it is read and never changed; ActiveQueue is the
        /// copy.
        /// </summary>
        internal List<string> ReadActiveQueue()
            => Queues.Get(Text(InAParty ? PartyQueueKey : QueueKey)) ?? new List<string>();

        internal List<string> ActiveQueue()
            => DecodeMemo.Copy(ReadActiveQueue());

        private static readonly DecodeMemo<List<string>> Queues =
            new DecodeMemo<List<string>>(JobQueueCodec.Decode, 5f, 512);

        /// <summary>Both lists, with each renamed job under its new id.</summary>
        internal void RenameJobs(Dictionary<string, string> renamed)
        {
            if (_zdo == null || renamed == null || renamed.Count == 0) return;
            _zdo.Set(QueueKey, JobQueueCodec.Renamed(Text(QueueKey), renamed));
            _zdo.Set(PartyQueueKey, JobQueueCodec.Renamed(Text(PartyQueueKey), renamed));
        }

        /// <summary>Takes every job <paramref name="gone"/> names out of both lists; true when either changed.</summary>
        internal bool DropJobs(Predicate<string> gone)
        {
            if (_zdo == null || gone == null) return false;
            bool changed = false;
            List<string> queue = GetQueue();
            if (queue.RemoveAll(gone) > 0)
            {
                SetQueue(queue);
                changed = true;
            }

            List<string> party = GetPartyQueue();
            if (party.RemoveAll(gone) > 0)
            {
                SetPartyQueue(party);
                changed = true;
            }

            // The position is left as it is; QueueRunner pins it back into range on its next read.
            return changed;
        }

        internal int QueuePosition => _zdo != null ? _zdo.GetInt(QueuePositionKey, 0) : 0;

        internal void SetQueuePosition(int position)
            => _zdo?.Set(QueuePositionKey, position);

        internal void SetQueueAttempt(int attempt)
            => _zdo?.Set(QueueAttemptKey, attempt);

        /// <summary>
        /// A new turn at <paramref name="position"/>: the attempts start over, the turn clock
        /// starts now, and what the last job was doing is let go.
        /// </summary>
        internal void RestartQueue(int position)
        {
            if (_zdo == null) return;
            SetQueuePosition(position);
            SetQueueAttempt(0);
            SetStamp(TurnSinceKey, WorldClock.Now);
            ResetJob();
        }

        /// <summary>When the running turn began; 0 when no turn has begun.</summary>
        internal double TurnSince => Stamp(TurnSinceKey);

        /// <summary>When a job last finished something; 0 before the first.</summary>
        internal double WorkedAt => Stamp(WorkedAtKey);

        internal void MarkWorked()
            => SetStamp(WorkedAtKey, WorldClock.Now);

        /// <summary>A step of real work inside a job counts on the same clock as a job done.</summary>
        internal void MarkProgress()
            => MarkWorked();

        /// <summary>Where a job's rotation stopped last: the item and its place in the list.</summary>
        internal void ItemPointer(string jobId, out string item, out int index)
        {
            item = string.Empty;
            index = -1;
            if (string.IsNullOrEmpty(jobId)) return;
            foreach (KeyValuePair<string, KeyValuePair<string, int>> pointer in Pointers())
            {
                if (pointer.Key != jobId) continue;
                item = pointer.Value.Key;
                index = pointer.Value.Value;
                return;
            }
        }

        internal void SetItemPointer(string jobId, string item, int index)
        {
            if (_zdo == null || string.IsNullOrEmpty(jobId)) return;
            List<KeyValuePair<string, KeyValuePair<string, int>>> pointers = Pointers();
            pointers.RemoveAll(pointer => pointer.Key == jobId);
            pointers.Add(new KeyValuePair<string, KeyValuePair<string, int>>(jobId,
                new KeyValuePair<string, int>(item ?? string.Empty, index)));
            // Kept to the last few jobs, so a list that has seen many jobs does not grow forever.
            while (pointers.Count > MostPointers) pointers.RemoveAt(0);

            ZPackage pkg = new ZPackage();
            pkg.Write(pointers.Count);
            foreach (KeyValuePair<string, KeyValuePair<string, int>> pointer in pointers)
            {
                pkg.Write(pointer.Key);
                pkg.Write(pointer.Value.Key);
                pkg.Write(pointer.Value.Value);
            }
            _zdo.Set(PointersKey, pkg.GetBase64());
        }

        private const int MostPointers = 16;

        private List<KeyValuePair<string, KeyValuePair<string, int>>> Pointers()
        {
            List<KeyValuePair<string, KeyValuePair<string, int>>> pointers = new List<KeyValuePair<string, KeyValuePair<string, int>>>();
            string text = Text(PointersKey);
            if (text.Length == 0) return pointers;
            // An unreadable list is logged and read as the pointers got so far.
            try
            {
                ZPackage pkg = new ZPackage(text);
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string job = pkg.ReadString();
                    string item = pkg.ReadString();
                    int index = pkg.ReadInt();
                    pointers.Add(new KeyValuePair<string, KeyValuePair<string, int>>(job, new KeyValuePair<string, int>(item, index)));
                }
            }
            catch (Exception e)
            {
                Log.Warning("[villager] unreadable line pointers: " + e.Message);
            }
            return pointers;
        }

        // ---- The job at hand ----

        internal ZDOID Target => Id(TargetKey);

        internal void SetTarget(ZDOID target)
        {
            if (_zdo == null) return;
            _zdo.Set(TargetKey, target);
            SetStamp(ClaimedAtKey, WorldClock.Now);
        }

        internal void ClearTarget()
        {
            if (_zdo == null) return;
            // Only written when set, so clearing nothing does not dirty the record.
            if (!Target.IsNone()) _zdo.Set(TargetKey, ZDOID.None);
            SetStamp(ClaimedAtKey, 0d);
        }

        /// <summary>The claim on the target is renewed by walking to it or working it.</summary>
        internal void TouchClaim()
        {
            if (_zdo == null || Target.IsNone()) return;
            SetStamp(ClaimedAtKey, WorldClock.Now);
        }

        /// <summary>Where a carry is taking what it holds; none while nothing is on the way.</summary>
        internal ZDOID Destination => Id(DestinationKey);

        /// <summary>A comma-separated list of the prefabs in the bag that are on their way somewhere.</summary>
        internal string Cargo => Text(CargoKey);

        internal void AddCargo(string prefab)
        {
            if (_zdo == null || string.IsNullOrEmpty(prefab)) return;
            List<string> cargo = CargoList();
            if (cargo.Contains(prefab)) return;
            cargo.Add(prefab);
            _zdo.Set(CargoKey, string.Join(",", cargo.ToArray()));
        }

        internal void DropCargo(string prefab)
        {
            if (_zdo == null || string.IsNullOrEmpty(prefab)) return;
            List<string> cargo = CargoList();
            if (cargo.RemoveAll(name => name == prefab) == 0) return;
            _zdo.Set(CargoKey, string.Join(",", cargo.ToArray()));
        }

        private List<string> CargoList()
        {
            List<string> cargo = new List<string>();
            foreach (string name in Cargo.Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0) cargo.Add(trimmed);
            }
            return cargo;
        }

        /// <summary>
        /// Lets go of what the job was doing: its target, where it was taking things and its own
        /// step. The cargo stays, since it names what is still in the bag.
        /// </summary>
        internal void ResetJob()
        {
            if (_zdo == null) return;
            ClearTarget();
            if (!Destination.IsNone()) _zdo.Set(DestinationKey, ZDOID.None);
            if (WorkState != 0) _zdo.Set(WorkStateKey, 0);
            if (_zdo.GetBool(HasGoodsKey, false)) _zdo.Set(HasGoodsKey, false);
        }

        /// <summary>The step a job's own state machine has got to, as its runtime numbers it.</summary>
        internal int WorkState => _zdo != null ? _zdo.GetInt(WorkStateKey, 0) : 0;

        internal void SetWorkState(int state)
            => _zdo?.Set(WorkStateKey, state);

        internal void SetHasGoods(bool goods)
            => _zdo?.Set(HasGoodsKey, goods);

        // ---- Needs ----

        /// <summary>
        /// Seconds of food left, as last charged; at or below zero they are starving. A villager
        /// never charged yet starts full.
        /// </summary>
        internal float Fed => _zdo != null ? _zdo.GetFloat(FedKey, ModConfig.FedCapSeconds.Value) : 0f;

        internal float MealHealth => _zdo != null ? _zdo.GetFloat(MealHealthKey, 0f) : 0f;

        internal float MealRegen => _zdo != null ? _zdo.GetFloat(MealRegenKey, 0f) : 0f;

        internal bool Resting => _zdo != null && _zdo.GetBool(RestingKey, false);

        // ---- The party ----

        /// <summary>The player they follow; 0 when they follow nobody.</summary>
        internal long PartyOwner => _zdo != null ? _zdo.GetLong(PartyOwnerKey, 0L) : 0L;

        internal void SetPartyOwner(long player)
            => _zdo?.Set(PartyOwnerKey, player);

        /// <summary>Following a player, or out on an expedition.</summary>
        internal bool InAParty => PartyOwner != 0L || OnExpedition;

        internal PartyRole PartyRoles => (PartyRole)Number(PartyRolesKey);

        internal void SetPartyRoles(PartyRole roles)
            => _zdo?.Set(PartyRolesKey, (int)roles);

        /// <summary>The band's gather order as last copied to them.</summary>
        internal string PartyGather => Text(PartyGatherKey);

        internal void SetPartyGather(string gather)
            => _zdo?.Set(PartyGatherKey, gather ?? string.Empty);

        internal Stance Stance => (Stance)Number(StanceKey);

        internal void SetStance(Stance stance)
            => _zdo?.Set(StanceKey, (int)stance);

        internal Closeness Closeness => (Closeness)Number(ClosenessKey);

        internal void SetCloseness(Closeness closeness)
            => _zdo?.Set(ClosenessKey, (int)closeness);

        internal Formation Formation => (Formation)Number(FormationKey);

        internal int FormationSlot => Number(FormationSlotKey);

        /// <summary>How many share the formation; 0 when none was set.</summary>
        internal int FormationCount => Number(FormationCountKey);

        internal FormationLine FormationLine => (FormationLine)Number(FormationLineKey);

        internal void SetFormation(Formation formation, int slot, int count, FormationLine line)
        {
            if (_zdo == null) return;
            _zdo.Set(FormationKey, (int)formation);
            _zdo.Set(FormationSlotKey, slot);
            _zdo.Set(FormationCountKey, count);
            _zdo.Set(FormationLineKey, (int)line);
        }

        /// <summary>The id of the expedition they are out on; empty when home.</summary>
        internal string Expedition => Text(ExpeditionKey);

        internal bool OnExpedition => Expedition.Length > 0;

        /// <summary>An empty id brings them home; the kind goes with the id.</summary>
        internal void SetExpedition(string expedition, PartyKind kind)
        {
            if (_zdo == null) return;
            _zdo.Set(ExpeditionKey, expedition ?? string.Empty);
            _zdo.Set(PartyKindKey, (int)kind);
        }

        /// <summary>An expedition's own kind; anyone else follows a player.</summary>
        internal PartyKind PartyKind => OnExpedition ? (PartyKind)Number(PartyKindKey) : PartyKind.WithPlayer;

        internal PartyKindFacts PartyFacts => PartyKindTable.Of(PartyKind);

        /// <summary>When a trip to the leader ends; 0 while none is under way.</summary>
        internal double Arrives => Stamp(ArrivesKey);

        internal void SetArrives(double at)
            => SetStamp(ArrivesKey, at);

        internal bool OnTheWay => Arrives > 0d;

        internal ZDOID CampFire => Id(CampFireKey);

        internal void SetCampFire(ZDOID fire)
            => _zdo?.Set(CampFireKey, fire);

        internal SupplyLeg SupplyLeg => (SupplyLeg)Number(SupplyLegKey);

        internal void SetSupplyLeg(SupplyLeg leg)
            => _zdo?.Set(SupplyLegKey, (int)leg);

        /// <summary>True while sent home for a tool, with the kind and least tier it is for.</summary>
        internal bool OnToolRun(out ToolKind kind, out int tier)
        {
            kind = (ToolKind)Number(ToolRunKindKey);
            tier = Number(ToolRunTierKey);
            return _zdo != null && _zdo.GetBool(ToolRunKey, false);
        }

        internal void SetToolRun(bool on, ToolKind kind, int tier)
        {
            if (_zdo == null) return;
            _zdo.Set(ToolRunKey, on);
            _zdo.Set(ToolRunKindKey, (int)kind);
            _zdo.Set(ToolRunTierKey, tier);
        }

        // ---- At sea ----

        /// <summary>The ship they are recorded aboard; none while ashore.</summary>
        internal ZDOID AboardShip => Id(AboardKey);

        internal void SetAboard(ZDOID ship)
            => _zdo?.Set(AboardKey, ship);

        /// <summary>The place aboard: a seat's index, -1 standing on the deck, -2 at the helm.</summary>
        internal int ShipChair => _zdo != null ? _zdo.GetInt(ShipChairKey, StandingChair) : StandingChair;

        internal void SetShipChair(int chair)
            => _zdo?.Set(ShipChairKey, chair);

        /// <summary>Where aboard they stand or sit, in the ship's own frame.</summary>
        internal Vector3 Seat => _zdo != null ? _zdo.GetVec3(SeatKey, Vector3.zero) : Vector3.zero;

        internal void SetSeat(Vector3 seat)
            => _zdo?.Set(SeatKey, seat);

        /// <summary>The ship their leader called them aboard.</summary>
        internal ZDOID CalledAboard => Id(CalledAboardKey);

        /// <summary>When the call was made; 0 when nobody called.</summary>
        internal double CalledAboardAt => Stamp(CalledAboardAtKey);

        internal void CallAboard(ZDOID ship)
        {
            if (_zdo == null) return;
            _zdo.Set(CalledAboardKey, ship);
            SetStamp(CalledAboardAtKey, WorldClock.Now);
        }

        /// <summary>The call is taken back; a villager aboard steps off by themselves once it is.</summary>
        internal void SendAshore()
        {
            if (_zdo == null) return;
            _zdo.Set(CalledAboardKey, ZDOID.None);
            SetStamp(CalledAboardAtKey, 0d);
        }

        /// <summary>The ship of the voyage they crew; none when not crewing one.</summary>
        internal ZDOID VoyageShip => Id(VoyageShipKey);

        internal bool Helmsman => _zdo != null && _zdo.GetBool(HelmsmanKey, false);

        internal void SetVoyage(ZDOID ship, bool helmsman)
        {
            if (_zdo == null) return;
            _zdo.Set(VoyageShipKey, ship);
            _zdo.Set(HelmsmanKey, helmsman);
        }

        internal bool Raider => Raiders.Is(_zdo);

        // ---- An NPC colonist's errand ----

        /// <summary>"kind|target|phase", as MissionRun writes it; empty when none.</summary>
        internal string Mission => Text(MissionKey);

        internal void SetMission(string mission)
            => _zdo?.Set(MissionKey, mission ?? string.Empty);

        // ---- The record ----

        private string Text(int key)
            => _zdo != null ? _zdo.GetString(key, string.Empty) : string.Empty;

        private int Number(int key)
            => _zdo != null ? _zdo.GetInt(key, 0) : 0;

        private ZDOID Id(int key)
            => _zdo != null ? _zdo.GetZDOID(key) : ZDOID.None;

        /// <summary>World seconds kept as ticks, the way HearthLimit keeps its stamp.</summary>
        private double Stamp(int key)
            => _zdo != null ? _zdo.GetLong(key, 0L) / (double)TimeSpan.TicksPerSecond : 0d;

        private void SetStamp(int key, double seconds)
            => _zdo?.Set(key, (long)(seconds * TimeSpan.TicksPerSecond));
    }
}
