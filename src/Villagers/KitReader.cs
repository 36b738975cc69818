using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Party;

namespace Jalnolor.Villagers
{
    // What a villager's assigned jobs say she needs on her person, off the same queue
    // the jobs read and the tooltip's badges count.
    internal static class KitReader
    {
        // Exact prefabs the queue names that she doesn't own, and what the rest of the
        // queue asks of her in tools and hunting.
        internal static void Read(Villager villager, Colony colony, VillagerState state,
            out HashSet<string> missingPrefabs, out KitFacts derived)
        {
            missingPrefabs = new HashSet<string>();
            var tools = new List<ToolKind>();
            bool hunts = false;
            var owned = OwnedPrefabs(villager);
            List<JobDefinition> defs = colony != null ? colony.State.GetJobs() : null;
            if (defs != null)
            {
                foreach (string id in state.ReadActiveQueue())
                {
                    JobDefinition def = JobDefinition.ById(defs, id);
                    if (def == null) continue;
                    // A job with an explicit Kit contributes only the prefabs she lacks. Its tools
                    // and hunting are not derived on top.
                    if (def.Kit != null && def.Kit.Count > 0)
                    {
                        foreach (string want in def.Kit)
                        {
                            // Empty entries are skipped, and the set merges a prefab that several
                            // jobs name.
                            if (!string.IsNullOrEmpty(want) && !owned.Contains(want))
                                missingPrefabs.Add(want);
                        }
                    }
                    else
                        hunts |= ToolsOf(def, tools);
                }
            }
            // The combat switch is captured here, so these facts hold its value as of this read.
            derived = new KitFacts(tools, hunts, Core.FeatureGates.Combat);
        }

        // What she's still short of — an exact piece her queue names, else a tool,
        // weapon, bow or shield her jobs want with none held — by its label; empty
        // for nothing.
        internal static string FirstGap(Villager villager, Colony colony, VillagerState state)
        {
            KitReader.Read(villager, colony, state, out var missing, out var derived);
            // This returns on the first missing prefab. With several missing, set order decides
            // which one is labelled.
            foreach (string p in missing)
                return Gui.ItemCatalogue.Label(p); // exact gear the queue names — not read as a tool badge
            Inventory gear = villager.Gear();
            Container bag = villager.Bag;
            // The weapon test asks for melee only. A bow is tested separately, so a held bow
            // doesn't cover the weapon gap.
            return KitRules.FirstGap(derived,
                tool => GearView.Tool(villager, bag, tool) != null,
                GearView.Weapon(villager, bag, Party.WeaponKind.Melee) != null,
                GearView.Shield(villager, bag) != null,
                GearView.Weapon(villager, bag, Party.WeaponKind.Ranged) != null);
        }

        // Which tools her queued jobs will swing, and which gear-page picks name one —
        // filled into reused sets, since every caller is on the card-tick path.
        internal static void ToolsWanted(Villager villager, Colony colony, VillagerState state,
            HashSet<ToolKind> kinds, HashSet<string> named)
        {
            kinds.Clear();
            named.Clear();
            string chart = villager != null ? GearPresets.Preferred(villager, GearCategory.Tool) : null;
            // Her own pin is named even when the queue asks for no tool at all.
            if (chart != null) named.Add(chart);
            List<JobDefinition> defs = colony != null ? JobsIndex.Current(colony) : null;
            // With no job index, kinds stay empty and named holds at most her pin.
            if (defs == null) return;
            foreach (string id in state.ReadActiveQueue())
            {
                JobDefinition def = JobDefinition.ById(defs, id);
                if (def == null) continue;
                ToolsOf(def, kinds);
                GearSlotPick pick = GearPresets.ForJob(def).For(GearCategory.Tool);
                // Only explicit item picks add a name. Other pick modes name nothing here.
                if (pick.Pick == GearPick.Item
                    && !string.IsNullOrEmpty(pick.Item)) named.Add(pick.Item);
            }
        }

        // The queue's resolved tool need — the heaviest qualifying tool each swung
        // kind is asked for at (0 = any) — and whether work in it hunts.
        // Reuses the caller's map (shop pass).
        internal static bool Plan(Colony colony, VillagerState state, Dictionary<ToolKind, int> tiers)
        {
            tiers.Clear();
            List<JobDefinition> defs = colony != null ? JobsIndex.Current(colony) : null;
            // An invalid state, or no index, leaves the map cleared and reports no hunting.
            if (defs == null || !state.IsValid) return false;
            bool hunts = false;
            var buf = new List<ToolKind>();
            foreach (string id in state.ReadActiveQueue())
            {
                JobDefinition def = JobDefinition.ById(defs, id);
                if (def == null) continue;
                // Gather jobs are walked here rather than through ToolsOf, because ToolsOf drops
                // the tier that this map needs.
                if (def.Kind == JobKind.Gather)
                {
                    foreach (string item in def.LineItems())
                    {
                        // Ways is one shared list refilled for every item, so nothing may keep it
                        // past this iteration.
                        OrderPlan.Ways(item, Ways);
                        foreach (OrderJob way in Ways)
                        {
                            if (way == OrderJob.Hunt) hunts |= def.GatherHunts;
                            else if (OrderPlan.WorthATool(item, way, Ways.Count)
                                && OrderPlan.ToolFor(item, way, out ToolKind gKind, out int gTier))
                            {
                                // The heaviest tier asked wins. An axe asked for at 1 and then at
                                // 3 is stored as 3.
                                tiers[gKind] = tiers.TryGetValue(gKind, out int seen)
                                    ? System.Math.Max(seen, gTier) : gTier;
                            }
                        }
                    }
                    continue;
                }
                buf.Clear();
                hunts |= ToolsOf(def, buf);
                foreach (ToolKind kind in buf)
                    if (!tiers.ContainsKey(kind)) tiers[kind] = 0;
            }
            return hunts;
        }

        // What a job swings: the tool, and whether the kind strikes with a weapon
        // instead.
        internal static bool ToolsOf(JobDefinition job, ICollection<ToolKind> tools)
        {
            if (job == null) return false;
            if (job.Kind == JobKind.Gather)
            {
                bool hunts = false;
                foreach (string item in job.LineItems())
                {
                    OrderPlan.Ways(item, Ways);
                    foreach (OrderJob way in Ways)
                    {
                        // A hunting way counts only when the job has GatherHunts set.
                        if (way == OrderJob.Hunt) hunts |= job.GatherHunts;
                        else if (OrderPlan.WorthATool(item, way, Ways.Count)
                            && OrderPlan.ToolFor(item, way, out ToolKind kind, out int tier))
                            tools.Add(kind);
                    }
                }
                return hunts;
            }
            switch (JobKindTable.Of(job.Kind).Tool)
            {
                case KindTool.Axe: tools.Add(ToolKind.Axe); break;
                case KindTool.Pickaxe: tools.Add(ToolKind.Pickaxe); break;
                case KindTool.Hammer: tools.Add(ToolKind.Hammer); break;
                // A weapon-striking kind adds no tool and reports hunting.
                case KindTool.Weapon: return true;
            }
            return false;
        }

        // Collected once per call, not once per gap check.
        private static HashSet<string> OwnedPrefabs(Villager villager)
        {
            var held = new HashSet<string>();
            if (villager == null) return held;
            foreach (ItemDrop.ItemData item in villager.Gear().GetAllItems())
            {
                // Items without a drop prefab can't satisfy a Kit entry.
                if (item?.m_dropPrefab != null)
                    held.Add(Core.PrefabNames.Of(item.m_dropPrefab));
            }
            return held;
        }

        // A reused list of the ways an item is had, kept across calls.
        private static readonly List<OrderJob> Ways = new List<OrderJob>();
    }

    // What a gap check needs of her by her jobs — captured once per query from the
    // queue KitReader reads — so Wants and the carry tests read without re-walking a
    // villager's kit or scanning assignments for every candidate.
    internal readonly struct KitFacts
    {
        private readonly int _tools;

        internal KitFacts(System.Collections.Generic.IEnumerable<ToolKind> tools,
            bool hunts, bool combatOn)
        {
            int bits = 0;
            // Repeated kinds collapse into one bit, and null tools means none.
            if (tools != null) foreach (ToolKind t in tools) bits |= Bit(t);
            _tools = bits;
            Hunts = hunts;
            CombatOn = combatOn;
        }

        internal bool Uses(ToolKind tool) => (_tools & Bit(tool)) != 0;
        /// <summary>
        /// Each kind needs an enum value under 32. C# masks the shift count, so a value of 32 would
        /// land on the bit for 0.
        /// </summary>
        private static int Bit(ToolKind tool) => 1 << (int)tool;
        internal bool Hunts { get; }
        internal bool CombatOn { get; }
    }
}
