using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Villagers;

namespace Jalnolor.Npc
{
    /// <summary>
    /// The server-side pass over the NPC colonies, every twenty seconds. It keeps the number of lords standing,
    /// tops villages back up, and for each colony in turn:
    ///   - a colony under attack calls for help from the player and from a neighbour that answers;
    ///   - a colony with a hostile neighbour sends a few raiders against it;
    ///   - a colony with a surplus in storage sends a caravan with half of it to a friendly colony.
    /// </summary>
    internal sealed class WorldDirector : UnityEngine.MonoBehaviour
    {
        internal static WorldDirector Instance { get; private set; }

        private const float PassSeconds = 20f;
        private const float CaravanCooldownSeconds = 8f * 60f;
        private const float RaidCooldownSeconds = 15f * 60f;

        /// <summary>A colony keeps a small reserve; what is over and above may be spent on kindness.</summary>
        private const int SurplusAbove = 30;

        private float _nextPass;
        /// <summary>
        /// Cooldowns are keyed by colony id and hold Unity time, so they reset when ClearAll is
        /// called.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> NextCaravan = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> NextRaid = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> HelpCalled = new Dictionary<ZDOID, float>();
        private static readonly List<(Minimap.PinData pin, float at)> HelpPins
            = new List<(Minimap.PinData, float)>();

        private void Awake() => Instance = this;
        internal static void Register(UnityEngine.GameObject host) => host.AddComponent<WorldDirector>();

        // The cooldowns name colonies of this world.
        static WorldDirector() => WorldScoped.OnReset(ClearAll);

        internal static void ClearAll()
        {
            NextCaravan.Clear();
            NextRaid.Clear();
            HelpCalled.Clear();
        }

        /// <summary>Let the next director pass happen at once, for a test — not the twenty seconds.</summary>
        internal void HurryForTest() => _nextPass = 0f;

        private void Update()
        {
            if (UnityEngine.Time.time < _nextPass) return;
            // The next pass is booked before the server and config checks, so a client or a
            // disabled setting still waits the full twenty seconds between checks.
            _nextPass = UnityEngine.Time.time + PassSeconds;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ModConfig.NpcColoniesEnabled == null || !ModConfig.NpcColoniesEnabled.Value) return;

            // Help pins expire: a pin that stayed would keep naming a fight nobody is in.
            for (int i = HelpPins.Count - 1; i >= 0; i--)
            {
                if (UnityEngine.Time.time < HelpPins[i].at) continue;
                if (Minimap.instance != null) Minimap.instance.RemovePin(HelpPins[i].pin);
                HelpPins.RemoveAt(i);
            }

            // Mute stays entered for the whole pass and is exited in finally, even when a step
            // throws.
            Mute.Enter();
            try
            {
                EnsureClaims();

                // Help outranks raids and raids outrank caravans, so at most one outgoing action
                // per colony per pass.
                foreach (Colony colony in Colony.Instances)
                {
                    if (colony == null || !colony.State.IsNpc) continue;
                    Replenish(colony);
                    // A colony under attack calls for help first; a raid sent takes the place of a caravan.
                    if (CallForHelp(colony)) continue;
                    if (SendRaid(colony)) continue;
                    SendCaravan(colony);
                }
            }
            finally
            {
                Mute.Exit();
            }
        }

        /// <summary>
        /// Hold the number of lords standing at the configured count — every pass, not once, so a village that
        /// is lost is replaced by a new claim.
        /// </summary>
        private void EnsureClaims()
        {
            int wanted = ModConfig.NpcColonyCount != null ? ModConfig.NpcColonyCount.Value : 6;
            // At most one ruin is claimed per pass, so a shortfall of several lords takes several
            // passes to fill.
            if (RuinClaims.Standing() >= wanted) return;
            if (RuinClaims.TryPick(out UnityEngine.Vector3 ruin)) RuinClaims.Claim(ruin);
        }

        /// <summary>
        /// Top an NPC village back up to the people its rest stations want, one newcomer at a time and only
        /// once the revive time has passed since the last death. The newcomer takes on a neighbour's job queue,
        /// or the colony's jobs, and is dressed for the region.
        /// </summary>
        private static void Replenish(Colony village)
        {
            if (village == null || !village.State.IsNpc) return;
            // A colony with BootstrapVersion 0 is never topped up.
            if (village.State.BootstrapVersion == 0) return;

            int stations = 0;
            foreach (StructureRecord structure in village.State.GetStructures())
                if ((structure.Capabilities & StructureCapability.Rest) != 0) stations++;

            int now = village.State.GetMembers(ColonyMemberKind.Villager).Count;
            double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

            int going = 0;
            double lastDeath = 0;
            foreach (DeathRecord record in DeathLedger.Read(village))
            {
                // Deaths not yet woken still count as people to come, so they are not replaced
                // twice.
                if (!record.Woken) going++;
                if (record.DiedAt > lastDeath) lastDeath = record.DiedAt;
            }

            int fill = ReplenishRules.Shortfall(ReplenishRules.Wanted(stations), now, going);
            float revive = ModConfig.ReviveSeconds != null ? ModConfig.ReviveSeconds.Value : 60f;
            // Spawning waits for the revive time after the latest death; with the default 60, a
            // death at 1000s blocks newcomers until 1060s.
            if (!ReplenishRules.MaySpawn(fill, time, lastDeath, revive)) return;

            var newcomer = VillagerLifecycle.Spawn(village);
            if (newcomer == null) return;

            // Shares its elders' working day.
            List<string> queue = null;
            foreach (Villager existing in Villager.Instances)
            {
                if (existing == null || existing == newcomer) continue;
                ZNetView view;
                if (Colony.FindFor(existing.TryGetComponent(out view) && view.IsValid() ? view.GetZDO() : null)
                    != village) continue;
                queue = existing.State.GetQueue();
                // Takes the first neighbour with a non-empty queue; an empty one is passed over,
                // but its list is kept if nothing better is found.
                if (queue.Count > 0) break;
            }
            // With no neighbour queue to copy, the newcomer takes every job the colony defines, in
            // order.
            if (queue == null || queue.Count == 0)
            {
                queue = new List<string>();
                foreach (JobDefinition job in village.State.GetJobs()) queue.Add(job.Id);
            }
            ZNetView own;
            if (newcomer.TryGetComponent(out own) && own.IsValid())
            {
                new VillagerState(own.GetZDO()).SetQueue(queue);
            }
            NpcOutfitter.Dress(newcomer, NpcOutfitter.TierAt(village.transform.position));

            Log.Info($"[npc] {village.State.Name} took in a newcomer - {now + 1} of "
                     + $"{ReplenishRules.Wanted(stations)}, {going} still to wake");
        }

        private void SendCaravan(Colony from)
        {
            // No cooldown entry means a caravan may go at once.
            if (NextCaravan.TryGetValue(from.Id, out float next) && UnityEngine.Time.time < next) return;

            // A surplus shared out, not hoarded: whatever a storage block holds a lot of, somewhere a friendly
            // colony stands.
            Container block = null;
            ItemDrop.ItemData stock = null;
            foreach (StructureRecord structure in from.State.GetStructures())
            {
                if ((structure.Capabilities & StructureCapability.Storage) == 0) continue;
                UnityEngine.GameObject placed = ZNetScene.instance?.FindInstance(structure.Id)?.gameObject;
                var container = placed != null ? placed.GetComponentInChildren<Container>(true) : null;
                if (container == null) continue;
                foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                {
                    // Only a stack of at least 30 counts as surplus; the first one found in the
                    // first storage block holding one is used.
                    if (item == null || item.m_stack < SurplusAbove) continue;
                    block = container; stock = item;
                    break;
                }
                if (stock != null) break;
            }
            if (stock == null) return;

            Colony to = NearestByBand(from, RelationBand.Friendly, includePlayer: true);
            if (to == null) return;

            Villager carrier = SpareResident(from);
            if (carrier == null) return;

            // Integer halving: a stack of 31 sends 15 and keeps 16.
            int half = stock.m_stack / 2;
            var load = stock.Clone();
            load.m_stack = half;
            // Taken from storage before the carrier's bag is tried, and put back if the bag takes
            // nothing.
            stock.m_stack -= half;
            block.GetInventory().Changed(false, false);
            if (carrier.Bag == null || !carrier.Bag.GetInventory().AddItem(load))
            {
                stock.m_stack += half;      // no room — do not lose goods in the move
                block.GetInventory().Changed(false, false);
                return;
            }

            MissionRun.Assign(carrier.State, "caravan", Relations.IdOf(to));
            // The cooldown starts only once a caravan has actually left.
            NextCaravan[from.Id] = UnityEngine.Time.time + CaravanCooldownSeconds;
            Log.Info($"[director] {from.State.Name} sends a caravan (" + $"{half}x goods) to {to.State.Name}");
            WorldNews.Add(from.State.Name + " sent a caravan to " + to.State.Name + ".");
        }

        /// <summary>
        /// A colony whose alarm has rung sends for help: the player, if on good enough terms, gets a message
        /// and a map pin for three minutes, and the first neighbour that answers sends a spare resident. Done
        /// at most once every two minutes per colony.
        /// </summary>
        private bool CallForHelp(Colony besieged)
        {
            // Only an alarm that rang within the last 15 seconds counts.
            if (!ColonyAlarm.Rang(besieged.Id, 15f)) return false;
            // At most one call per colony every 120 seconds; within that window this returns
            // false, so the colony may raid or trade instead.
            if (HelpCalled.TryGetValue(besieged.Id, out float last) && UnityEngine.Time.time - last < 120f) return false;
            HelpCalled[besieged.Id] = UnityEngine.Time.time;
            WorldNews.Add(besieged.State.Name + " is under attack!");

            int toPlayer = Relations.StandingOf(besieged.State, "player");
            if (RelationRules.AnswersHelp(RelationRules.Band(toPlayer)))
            {
                // Mute is lifted just for this message so the player hears it, then entered again
                // so the rest of the pass stays muted.
                Mute.Exit();
                try { Report.Say($"{besieged.State.Name} is under attack and calls for your help!"); }
                finally { Mute.Enter(); }
                if (Minimap.instance != null)
                {
                    Minimap.PinData pin = Minimap.instance.AddPin(
                        besieged.transform.position, Minimap.PinType.RandomEvent, $"Help {besieged.State.Name}!",
                        false, false, 0L, default(Splatform.PlatformUserID));
                    // The pin expires 180 seconds later, in a later pass.
                    HelpPins.Add((pin, UnityEngine.Time.time + 180f));
                }
            }

            foreach (Colony neighbour in Colony.Instances)
            {
                if (neighbour == null || !neighbour.State.IsNpc || neighbour == besieged) continue;
                int toTheirRival = Relations.StandingOf(neighbour.State, Relations.IdOf(besieged));
                if (!RelationRules.AnswersHelp(RelationRules.Band(toTheirRival))) continue;
                Villager helper = SpareResident(neighbour);
                if (helper == null) continue;
                MissionRun.Assign(helper.State, "defend", Relations.IdOf(besieged));
                Log.Info($"[director] {neighbour.State.Name} sends aid to {besieged.State.Name}");
                WorldNews.Add(neighbour.State.Name + " sends aid to " + besieged.State.Name + ".");
                // Only the first neighbour that can send a spare resident answers.
                break;
            }
            // True even when nobody answers, so a colony calling for help sends neither a raid nor
            // a caravan this pass.
            return true;
        }

        private bool SendRaid(Colony from)
        {
            if (NextRaid.TryGetValue(from.Id, out float next) && UnityEngine.Time.time < next) return false;
            Colony target = NearestByBand(from, RelationBand.Hostile, includePlayer: true, exactBand: true);
            if (target == null) return false;

            List<Villager> raiders = Residents(from, 2);
            // Checks the two-raider count against the rules; a raid with too few people is not
            // sent.
            if (!RelationRules.Raids(RelationBand.Hostile, raiders.Count, true)) return false;

            foreach (Villager raider in raiders)
            {
                MissionRun.Assign(raider.State, "raid", Relations.IdOf(target));
            }
            // The cooldown is set only when a raid is actually sent.
            NextRaid[from.Id] = UnityEngine.Time.time + RaidCooldownSeconds;
            Log.Info($"[director] {from.State.Name} marches {raiders.Count} raiders " + $"on {target.State.Name}");
            WorldNews.Add(from.State.Name + " marches on " + target.State.Name + "!");
            return true;
        }

        /// <summary>
        /// The nearest colony whose band is at least the one asked for. Raids give the last word to the band
        /// they name exactly, so they compare with equality instead.
        /// </summary>
        private static Colony NearestByBand(Colony from, RelationBand band, bool includePlayer,
            bool exactBand = false)
        {
            Colony best = null;
            float bestDistance = float.MaxValue;
            foreach (Colony other in Colony.Instances)
            {
                if (other == null || other == from) continue;
                if (!includePlayer && !other.State.IsNpc) continue;
                // Colonies without a name are never chosen as a target.
                if (string.IsNullOrEmpty(other.State.Name)) continue;
                string theirId = other.State.IsNpc ? Relations.IdOf(other) : Relations.IdOf(other);
                RelationBand theirBand = RelationRules.Band(Relations.StandingOf(from.State, theirId));
                // Relies on the bands being ordered so that >= means at least as friendly as the
                // one asked for.
                bool match = exactBand ? theirBand == band : theirBand >= band;
                if (!match) continue;
                float d = Utils.DistanceXZ(from.transform.position, other.transform.position);
                if (d >= bestDistance) continue;
                best = other;
                bestDistance = d;
            }
            return best;
        }

        /// <summary>A resident of this colony who is neither on a mission nor in a party.</summary>
        private static Villager SpareResident(Colony colony)
        {
            foreach (Villager villager in Villager.Instances)
            {
                if (villager == null) continue;
                ZNetView view;
                if (Colony.FindFor(villager.TryGetComponent(out view) && view.IsValid()
                    ? view.GetZDO() : null) != colony) continue;
                if (!string.IsNullOrEmpty(villager.State.Mission)) continue;
                // Party members are excluded here, as in Residents.
                if (villager.State.InAParty) continue;
                return villager;
            }
            return null;
        }

        /// <summary>Up to <paramref name="upTo"/> of a colony's people who are free to be sent out.</summary>
        private static List<Villager> Residents(Colony colony, int upTo)
        {
            var found = new List<Villager>();
            foreach (Villager villager in Villager.Instances)
            {
                // Villager.Instances order decides who goes; the search stops after upTo free
                // residents.
                if (found.Count >= upTo) break;
                if (villager == null) continue;
                ZNetView view;
                if (Colony.FindFor(villager.TryGetComponent(out view) && view.IsValid()
                    ? view.GetZDO() : null) != colony) continue;
                if (!string.IsNullOrEmpty(villager.State.Mission)) continue;   // already out
                if (villager.State.InAParty) continue;
                found.Add(villager);
            }
            return found;
        }
    }
}
