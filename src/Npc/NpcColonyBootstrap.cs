using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Gives an NPC hearth its FIRST citizens - disposition, jobs and folk -
    /// and, where one of the old village locations stands near it, stamps the
    /// planned hamlet around it.
    /// </summary>
    internal sealed class NpcColonyBootstrap : MonoBehaviour
    {
        private const float IntervalSeconds = 3f;

        private static readonly int NpcHearthHash = "Jalnolor_NpcHearth".GetStableHashCode();

        private float _next;

        internal static void Register(GameObject host)
            => host.AddComponent<NpcColonyBootstrap>();

        /// <summary>The tests' way in, without waiting on the scan loop.</summary>
        internal static void RunForTest(Colony colony, ZNetView view)
        {
            if (colony == null || view == null || !view.IsValid()) return;
            // A non-zero BootstrapVersion marks a colony already seeded, so each one is
            // bootstrapped at most once.
            if (colony.State.BootstrapVersion != 0) return;

            Mute.Enter();
            try { Bootstrap(colony, view); }
            finally { Mute.Exit(); }
        }

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // The scan runs at most every 3s, only on the server, so only one peer seeds colonies.
            if (Time.time < _next) return;
            _next = Time.time + IntervalSeconds;

            foreach (var colony in Colony.Instances)
            {
                if (colony == null) continue;
                if (!colony.TryGetComponent<ZNetView>(out var view) || !view.IsValid()) continue;
                // Only colonies anchored on the NPC hearth prefab are seeded; player colonies
                // share Colony.Instances and are skipped here.
                if (view.GetZDO().GetPrefab() != NpcHearthHash) continue;
                if (colony.State.BootstrapVersion != 0) continue;

                // Only once the terrain is REALLY there - a guessed height is
                // how a building ends up through a hill
                if (ZoneSystem.instance == null
                    || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(colony.transform.position))) continue;

                Mute.Enter();
                try { Bootstrap(colony, view); }
                finally { Mute.Exit(); }
            }
        }

        private static void Bootstrap(Colony colony, ZNetView view)
        {
            // Ownership is taken before any ZDO writes so that the writes below are made by the
            // owner.
            Ownership.Edit(view);

            var state = colony.State;
            // Named FIRST - a refused bootstrap used to leave its colony
            // nameless for good.
            colony.EnsureNamed();

            state.SetNpc(true);

            // HASHED FROM THE WORLD AND THE ZONE, not from the anchor's position,
            // so the roll is the same on every run.
            var home = colony.transform.position;
            var zone = ZoneSystem.GetZone(home);
            int worldSeed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            // The disposition roll and the plan seed both depend only on the world seed and the
            // zone, so a reload rolls the same colony again.
            var rolled = NpcRules.Roll(worldSeed, zone.x, zone.y);

            bool hostileVillages = ModConfig.NpcHostileVillages != null && ModConfig.NpcHostileVillages.Value;
            state.SetDisposition(NpcRules.Effective(rolled, hostileVillages));

            // The plan's seed comes from the same world and zone.
            int seed = worldSeed + zone.x * 4271 + zone.y * 9187;
            var plan = HamletPlan.Generate(seed);

            // The hamlet is stamped only near a Jalnolor_Village location with no fire already in
            // the radius, so a retried pass that finds the stamped fire pit will not stamp again.
            if (!FireNearby(home, colony.EffectiveRadius) && NearLegacyVillageLocation(home))
            {
                StampHamlet(plan, home);
            }

            // Registration runs whether or not anything was stamped, so pieces already standing
            // there also join the colony and get stocked.
            RegisterAndStock(colony, view, home, plan);

            // What this colony can be asked to do comes from what is ON it.
            bool hasCooking = false;
            bool hasField = false;
            bool hasCrafting = false;
            int homes = 0;
            // Capabilities are read from what registered, not from the plan, so the jobs match
            // what really exists.
            foreach (var record in state.GetStructures())
            {
                if ((record.Capabilities & StructureCapability.Processing) != 0) hasCooking = true;
                if ((record.Capabilities & StructureCapability.Field) != 0) hasField = true;
                if ((record.Capabilities & StructureCapability.Crafting) != 0) hasCrafting = true;
                if ((record.Capabilities & StructureCapability.Rest) != 0) homes++;
            }

            state.SetJobs(BuildJobs(hasCooking, hasField, hasCrafting));

            var dress = NpcOutfitter.TierAt(colony.transform.position);
            // Real Rest structures set the headcount; the plan's folk count is used only when none
            // registered.
            int want = homes > 0 ? homes : plan.Villagers;
            int have = state.GetMembers(ColonyMemberKind.Villager).Count;

            // One list of job ids, handed to each villager's queue.
            var queue = QueueIds(hasCooking, hasField, hasCrafting);
            for (int i = have; i < want; i++)
            {
                var villager = VillagerLifecycle.Spawn(colony);
                // A refused spawn ends the loop; the version check below decides whether the next
                // pass retries.
                if (villager == null) break;   // refused - stop, do not try again now

                if (villager.TryGetComponent<ZNetView>(out var npcView)
                    && npcView.IsValid())
                {
                    new VillagerState(npcView.GetZDO()).SetQueue(new List<string>(queue));
                }

                // THE COLONY'S TIER, not their own
                NpcOutfitter.Dress(villager, dress);
            }

            int folk = state.GetMembers(ColonyMemberKind.Villager).Count;

            // A household with no ground is a scan to retry against: the
            // version stays 0 and the next pass tries again.
            if (folk == 0)
            {
                Log.Info($"[npc] '{state.Name}' has ground for nobody yet - the bootstrap will"
                    + " retry once its zone finishes loading");
                return;
            }

            // Marking the version last means a pass that fails partway is retried instead of
            // counted as done.
            state.SetBootstrapVersion(NpcBootstrapPlan.Format);

            Log.Info($"[npc] bootstrapped '{state.Name}' ({rolled}, {want} villagers, "
                + $"cooking={hasCooking} craft={hasCrafting} field={hasField})");
        }

        /// <summary>Whether a fire already burns within the radius.</summary>
        private static bool FireNearby(Vector3 home, float radius)
        {
            // The radius is a sphere, so fires above or below the hearth within it count too.
            var hits = Physics.OverlapSphere(home, radius);
            foreach (var col in hits)
            {
                if (col == null) continue;
                if (col.GetComponentInParent<Fireplace>() != null) return true;
            }
            return false;
        }

        /// <summary>Whether one of the old village locations lies within 30m.</summary>
        private static bool NearLegacyVillageLocation(Vector3 home)
        {
            if (ZoneSystem.instance == null) return false;
            foreach (var loc in ZoneSystem.instance.GetLocationList())
            {
                if (loc.m_location == null
                    || loc.m_location.m_prefabName != "Jalnolor_Village") continue;
                if (Utils.DistanceXZ(loc.m_position, home) < 30f) return true;
            }
            return false;
        }

        /// <summary>
        /// Lays the plan's pieces in world space around the hearth, each on
        /// the solid ground beneath it. The hearth itself is already there.
        /// </summary>
        private static void StampHamlet(Hamlet hamlet, Vector3 home)
        {
            if (ZNetScene.instance == null) return;

            foreach (var piece in hamlet.Pieces)
            {
                // The hearth is skipped because the colony's own anchor already stands there.
                if (piece.Role == PieceRole.Hearth) continue;

                var prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                if (prefab == null)
                {
                    Log.Warning($"[npc] piece '{piece.Prefab}' not in this build - skipped");
                    continue;
                }

                Vector3 at = home + new Vector3(piece.X, 0f, piece.Z);
                // With no solid hit the piece keeps the hearth's height, which on a slope can
                // leave it floating or buried.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
                {
                    at.y = height;
                }

                Object.Instantiate(prefab, at, Quaternion.Euler(0f, piece.RotationY, 0f));
            }
        }

        /// <summary>
        /// Registers everything networked within the colony's radius with it,
        /// fuels its cooking stations with wood and fills its chests with the
        /// loot of the nearest planned chest.
        /// </summary>
        private static void RegisterAndStock(Colony colony, ZNetView hearthView, Vector3 home, Hamlet hamlet)
        {
            var hits = Physics.OverlapSphere(home, colony.EffectiveRadius);
            var seen = new HashSet<ZDOID>();
            foreach (var col in hits)
            {
                if (col == null) continue;

                var view = col.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || view == hearthView) continue;
                // A building has many colliders; the set keeps each networked object to one
                // registration and one fill.
                if (!seen.Add(view.GetZDO().m_uid)) continue;

                var outcome = ColonyOperations.Register(colony, view.gameObject);
                // Only newly registered objects are fuelled and stocked, so anything already held
                // is not filled twice.
                if (outcome != RegisterOutcome.Registered) continue;

                // The name check also catches station pieces whose CookingStation component is not
                // on the same object as the view.
                if (view.TryGetComponent<CookingStation>(out _) || view.name.StartsWith("piece_cookingstation"))
                {
                    ColonyOperations.EditSettings(colony, view.GetZDO().m_uid,
                        s => s.Fuel = new List<string> { "Wood" });
                }

                if (view.TryGetComponent<Container>(out var container))
                {
                    // Real chests are matched to the nearest planned chest by flat distance,
                    // falling back to Materials when the plan has none.
                    var theme = NearestChestTheme(hamlet, home, view.transform.position);
                    FillChest(container, theme);
                }
            }
        }

        /// <summary>The loot theme of the planned chest nearest to a real one.</summary>
        private static LootTheme NearestChestTheme(Hamlet hamlet, Vector3 home, Vector3 chestPos)
        {
            var theme = LootTheme.Materials;
            float best = float.MaxValue;
            foreach (var piece in hamlet.Pieces)
            {
                if (piece.Role != PieceRole.Chest) continue;

                Vector3 at = home + new Vector3(piece.X, 0f, piece.Z);
                float dx = at.x - chestPos.x;
                float dz = at.z - chestPos.z;
                float d = dx * dx + dz * dz;
                // Ties keep the earlier piece, so an equal distance never changes the theme.
                if (d >= best) continue;

                best = d;
                theme = piece.Loot;
            }
            return theme;
        }

        private static void FillChest(Container container, LootTheme theme)
        {
            if (ObjectDB.instance == null) return;
            var inventory = container.GetInventory();
            if (inventory == null) return;

            foreach (var (prefab, count) in LootFor(theme))
                Add(inventory, prefab, count);
        }

        /// <summary>What each theme is built of.</summary>
        private static (string prefab, int count)[] LootFor(LootTheme theme)
        {
            switch (theme)
            {
                case LootTheme.Food:
                    return new[] { ("Mushroom", 10), ("Raspberry", 10), ("Carrot", 4) };
                case LootTheme.Tools:
                    return new[] { ("Flint", 6), ("Stone", 15), ("Resin", 8), ("Hammer", 1) };
                case LootTheme.Valuables:
                    return new[] { ("Coins", 40), ("Amber", 3) };
                default:
                    return new[] { ("Wood", 20), ("Stone", 15), ("LeatherScraps", 6) };
            }
        }

        private static List<JobDefinition> BuildJobs(
            bool hasCooking, bool hasField, bool hasCrafting)
        {
            var jobs = new List<JobDefinition>();
            foreach (var job in NpcBootstrapPlan.Jobs(hasCooking, hasField, hasCrafting))
                jobs.Add(new JobDefinition
                {
                    Id = IdOf(job),
                    Name = Kind(job).ToString(),
                    Kind = Kind(job),
                    Repeat = 4,
                });
            return jobs;
        }

        private static List<string> QueueIds(
            bool hasCooking, bool hasField, bool hasCrafting)
        {
            var ids = new List<string>();
            foreach (var job in NpcBootstrapPlan.Queue(hasCooking, hasField, hasCrafting))
                ids.Add(IdOf(job));
            return ids;
        }

        /// <summary>
        /// HamletJob.Cook becomes "npc-cook"; the book ids and the queue ids come from this one
        /// function, so they always match.
        /// </summary>
        private static string IdOf(HamletJob job) =>
            "npc-" + job.ToString().ToLowerInvariant();

        private static JobKind Kind(HamletJob job)
        {
            switch (job)
            {
                case HamletJob.Forage: return JobKind.Forage;
                case HamletJob.Haul: return JobKind.Haul;
                case HamletJob.Chop: return JobKind.Chop;
                case HamletJob.Tend: return JobKind.Tend;
                case HamletJob.Farm: return JobKind.Farm;
                case HamletJob.Repair: return JobKind.Repair;
                case HamletJob.Cook: return JobKind.Cook;
                // Unknown jobs fall back to Haul.
                default: return JobKind.Haul;
            }
        }

        private static void Add(Inventory inventory, string prefabName, int count)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || !prefab.TryGetComponent<ItemDrop>(out var drop)) return;

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The clone is set to the full count in one stack, and a count above the item's stack
            // limit is not split here.
            item.m_stack = count;

            // An item that does not fit is dropped without notice.
            if (inventory.CanAddItem(item)) inventory.AddItem(item);
        }
    }
}
