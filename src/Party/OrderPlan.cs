using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

using Jalnolor.Jobs.Lines;

namespace Jalnolor.Party
{
    /// <summary>
    /// Turns a gather order into a job the villagers can run. An order gets one job, kept until the order itself changes, so the same job object comes back for as long as the order says the same thing.
    /// </summary>
    internal static class OrderPlan
    {
        internal const string Prefix = "exp:";
        /// <summary>The same job shape, serving a band that was sent for it; what follows the prefix is <c>band|goods</c> — see <see cref="PartyCopy"/> and <see cref="FromCopy"/>.</summary>
        internal const string PartyPrefix = "pty:";

        /// <summary>
        /// The last job built for each order, against what it was built from, so an unchanged order gets back the same job object.
        /// </summary>
        private static readonly Dictionary<string, Kept> Made = new();

        /// <summary><see cref="FromCopy"/>'s own answer keyed by the copy it was given. Cleared on a world change.</summary>
        private static readonly Dictionary<string, GatherOrder> Copies = new();

        /// <summary>A reused list for <see cref="Gives"/>' question to <see cref="Ways"/>.</summary>
        private static readonly List<OrderJob> Asked = new();
        /// <summary><see cref="Describe"/>'s answer per item, cleared on a world change.</summary>
        private static readonly Dictionary<string, string> Described = new();

        static OrderPlan()
        {
            // All three caches hold answers tied to one world's items and orders, so they are
            // dropped together when the world changes.
            global::Jalnolor.Core.WorldScoped.OnReset(() => { Made.Clear(); Described.Clear(); Copies.Clear(); });
        }

        /// <summary>The order an expedition is on, read from its own record, or null when the record gives none.</summary>
        internal static GatherOrder Of(ExpeditionRecord record)
        {
            // The goods list is shared with the record, not copied, so JobFor can see by reference
            // whether the record still holds the same list.
            return record != null && record.Orders
                ? new GatherOrder { Key = Prefix + record.Id, Name = record.Name, Goods = record.Goods, PickUpAll = record.PickUpAll }
                : null;
        }

        /// <summary>Whether a job id is one of these jobs, of either kind.</summary>
        internal static bool IsOrderJob(string id) => id != null && (id.StartsWith(Prefix, System.StringComparison.Ordinal) || id.StartsWith(PartyPrefix, System.StringComparison.Ordinal));

        /// <summary>The id a planned order makes its job under - one job for the whole order.</summary>
        internal static string IdOf(GatherOrder order) => order.Key + ":gather";

        /// <summary>The order line a villager is gathering for, read off its work line. <c>-1</c> for one that gathers for no line of this order.</summary>
        internal static int LineOf(GatherOrder order, ZDO member)
        {
            if (order == null || member == null) return -1;
            // The work line only counts when its queue is this order's job id; a villager working
            // the same item for another job reads -1.
            return WorkLine.OfKolony(member, out string queue, out string id) && queue == IdOf(order) ? order.LineOf(id) : -1;
        }

        /// <summary>Whether the order is the one this villager is on - the head of its queue.</summary>
        internal static bool OnIt(GatherOrder order, IReadOnlyList<string> queue) => order != null && queue != null && queue.Count > 0 && queue[0] == IdOf(order);

        /// <summary>
        /// What a band is sent for, as one string that can be kept on it: the band's id and its goods. Empty when there is nothing to name.
        /// </summary>
        internal static string PartyCopy(string bandId, List<RouteGood> goods)
        {
            // A band with no id or no goods gets an empty copy, which FromCopy answers with null.
            if (string.IsNullOrEmpty(bandId) || goods == null || goods.Count == 0) return string.Empty;
            var wanted = new List<(string, int, int)>(goods.Count);
            // The third field is always 0 because a copy carries only item and amount.
            foreach (var g in goods) wanted.Add((g.Item, g.Amount, 0));
            return PartyPrefix + bandId + "|" + ExpeditionWire.Goods(wanted);
        }

        /// <summary>
        /// The order a <see cref="PartyPrefix"/> copy names, or null when the copy names none. Answers are kept per copy text.
        /// </summary>
        internal static GatherOrder FromCopy(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            if (Copies.TryGetValue(text, out var known)) return known;
            GatherOrder order = null;
            int sep = text.IndexOf('|');
            // A copy with no bar, a bar in the first place, goods that fail to parse under the cap
            // of 16, or no goods at all names no order; that null answer is kept too.
            if (sep > 0 && ExpeditionWire.TryGoods(text.Substring(sep + 1), 16, out var goods) && goods.Count > 0)
            {
                // The key is the text before the bar, so it keeps the "pty:" prefix and the job id
                // it gives still passes IsOrderJob.
                order = new GatherOrder { Key = text.Substring(0, sep), Name = "party", Goods = new List<RouteGood>(goods.Count) };
                foreach (var t in goods) order.Goods.Add(new RouteGood { Item = t.Item1, Amount = t.Item2 });
            }
            // Clearing everything past 64 entries bounds the cache without tracking use; the next
            // call just parses again.
            if (Copies.Count > 64) Copies.Clear();
            // Null answers are kept as well, so a broken copy is not parsed again on every call.
            Copies[text] = order;
            return order;
        }

        /// <summary>
        /// The order a villager is on, whatever it was sent out as: an expedition's own, or the copy its band carried. Null for anyone on nothing.
        /// </summary>
        internal static GatherOrder OrderOf(VillagerState state)
        {
            if (!state.IsValid) return null;
            // An expedition's own record wins over any band copy the villager may also hold.
            if (state.OnExpedition) return Of(Expeditions.Of(state));
            // PartyOwner of 0 means no band, so any leftover PartyGather text is ignored.
            return state.PartyOwner != 0 ? FromCopy(state.PartyGather) : null;
        }

        /// <summary>Whether a villager on an order job is away from its colony.</summary>
        internal static bool FarFromTools(JobContext context)
        {
            // Only order jobs count, so a villager out on ordinary colony work is never reported
            // as away from its tools.
            if (context?.Job == null || !context.Job.ForOrder) return false;
            return Away(context.Villager, context.Colony);
        }

        /// <summary>
        /// Whether a villager stands outside its colony's effective radius, measured flat.
        /// </summary>
        internal static bool Away(Villager villager, Colony colony) =>
            villager != null && colony != null && Utils.DistanceXZ(villager.transform.position, colony.transform.position)
            > colony.EffectiveRadius;

        /// <summary>Whether <paramref name="villager"/> can still be asked for <paramref name="item"/>, by the way the item is normally gathered. Anything with no tool to its name is always worth asking for.</summary>
        internal static bool CanGather(Villager villager, string item, Colony chests) => CanGather(villager, item, chests, JobOf(item));

        /// <summary>The same question against one way of getting the good.</summary>
        internal static bool CanGather(Villager villager, string item, Colony chests, OrderJob way)
        {
            // A good gathered by no tool, or an unknown item, never blocks a villager.
            if (!ToolFor(item, way, out var kind, out var tier)) return true;
            // With no villager to check, the answer leans to yes rather than dropping the line.
            if (villager == null) return true;
            // A tool the villager can already get to is enough.
            if (GearView.Tool(villager, villager.Bag, kind, tier) != null) return true;
            // Otherwise the chests must offer one good enough.
            return chests != null && Errand.BestToolTierOffered(chests, villager, kind) >= tier;
        }

        /// <summary>The one way <paramref name="item"/> is gathered, as <see cref="OrderRules.JobFor(bool, bool, bool, bool, bool, bool)"/> picks it; <see cref="OrderJob.None"/> for an item nothing gives.</summary>
        internal static OrderJob JobOf(string item)
        {
            ItemSource s = Sources.Of(item);
            return s == null ? OrderJob.None : OrderRules.JobFor(s.Mine, s.Chop, s.Forage, s.Hunt, s.ForageRegrows, s.MineWild);
        }

        /// <summary>Every way into <paramref name="item"/> the world offers, in order of preference, into <paramref name="into"/>; empty when nothing gathers it.</summary>
        internal static void Ways(string item, List<OrderJob> into)
        {
            ItemSource s = Sources.Of(item);
            if (s == null) { into.Clear(); return; }
            OrderRules.Ways(s.Mine, s.Chop, s.Forage, s.Hunt, s.ForageRegrows, s.MineWild, into);
        }

        /// <summary>Whether <paramref name="item"/> gives by <paramref name="way"/> at all.</summary>
        internal static bool Gives(string item, OrderJob way)
        {
            // Asked is a shared list that is overwritten on every call, so the answer must be read
            // before anything else calls Gives.
            Ways(item, Asked);
            return Asked.Contains(way);
        }

        /// <summary>Whether a way is worth a tool for <paramref name="item"/>: never for an unknown item, and not for mining a good that is not mined in the wild when it has other ways.</summary>
        internal static bool WorthATool(string item, OrderJob way, int ways)
        {
            ItemSource s = Sources.Of(item);
            // Mining a good not found in the wild is only worth a tool when it is the item's only
            // way; an item with two ways skips the pickaxe for that route.
            return s != null && (!(way == OrderJob.Mine && !s.MineWild) || ways <= 1);
        }

        /// <summary>The tool <paramref name="item"/> is gathered with, and the tier it must reach. A way no tool gathers answers false.</summary>
        internal static bool ToolFor(string item, out ToolKind kind, out int tier) => ToolFor(item, JobOf(item), out kind, out tier);

        internal static bool ToolFor(string item, OrderJob way, out ToolKind kind, out int tier)
        {
            // These defaults are what callers read when the answer is false, so they must not be
            // taken as a real need.
            kind = ToolKind.Axe;
            tier = 0;
            ItemSource s = Sources.Of(item);
            if (s == null) return false;
            switch (way)
            {
                // int.MaxValue marks a tier that is not set; it is read as tier 0 so any pickaxe
                // counts.
                case OrderJob.Mine: kind = ToolKind.Pickaxe; tier = s.MineTier == int.MaxValue ? 0 : s.MineTier; return true;
                case OrderJob.Chop: kind = ToolKind.Axe; tier = s.ChopTier == int.MaxValue ? 0 : s.ChopTier; return true;
            }
            // Forage, Hunt and None need no tool.
            return false;
        }

        /// <summary>What it would take to pick up <paramref name="item"/>, put in words. Kept per item.</summary>
        internal static string Describe(string item)
        {
            // A null item is described every time and never cached, because a dictionary cannot
            // hold a null key.
            if (item != null && Described.TryGetValue(item, out string got)) return got;
            got = DescribeNow(item);
            if (item != null)
            {
                // Past 256 items the whole cache is dropped rather than trimmed.
                if (Described.Count > 256) Described.Clear();
                Described[item] = got;
            }
            return got;
        }

        /// <summary>Every way into the item, each named with what it needs.</summary>
        private static string DescribeNow(string item)
        {
            List<OrderJob> ways = new List<OrderJob>();
            Ways(item, ways);
            if (ways.Count == 0) return "nothing in the world gives it";
            List<string> routes = new List<string>();
            foreach (OrderJob way in ways) routes.Add(DescribeWay(item, way));
            // Ways come back in preference order, so the text reads as first choice, then the
            // fallbacks.
            return string.Join(", then ", routes.ToArray());
        }
        private static string DescribeWay(string item, OrderJob job)
        {
            if (job == OrderJob.Hunt) return "Hunt - with whatever weapon they have";
            if (job == OrderJob.Forage) return "Forage - by hand";
            // The result of ToolFor is ignored: Mine and Chop always get a kind and tier, and only
            // those reach this line.
            ToolFor(item, job, out var kind, out var tier);
            string tool = WeakestTool(kind, tier);
            // Where no item in the game fits, the text falls back to naming the kind and tier,
            // e.g. "a pickaxe of tier 2".
            return $"{job} - {(tool.Length > 0 ? tool + " or better" : $"a {kind.ToString().ToLowerInvariant()} of tier {tier}")}";
        }

        /// <summary>The weakest tool of <paramref name="kind"/> that is still good enough for <paramref name="tier"/>. Blank where the game has no such tool.</summary>
        internal static string WeakestTool(ToolKind kind, int tier)
        {
            if (ObjectDB.instance == null) return string.Empty;
            string best = string.Empty;
            int bestTier = int.MaxValue;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) continue;
                var shared = drop.m_itemData?.m_shared;
                if (shared == null || !VillagerTool.Does(shared, kind)) continue;
                // The tier must be at least the one asked for and lower than the best so far, so
                // the lowest tier that still qualifies wins; on a tie the first one in the list
                // stays.
                if (shared.m_toolTier < tier || shared.m_toolTier >= bestTier) continue;
                bestTier = shared.m_toolTier;
                // The localized display name is used where localization is loaded, otherwise the
                // prefab name.
                best = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : prefab.name;
            }
            return best;
        }

        /// <summary>The job an order is made as.</summary>
        internal static JobDefinition JobFor(GatherOrder order)
        {
            if (order == null || order.Goods == null || order.Goods.Count == 0) return null;
            // Fast path: the same goods list object and the same pick-up flag mean nothing
            // changed.
            if (Made.TryGetValue(order.Key, out var kept) && ReferenceEquals(kept.From, order.Goods) && kept.PickUpAll == order.PickUpAll) return kept.Job;
            // The signature holds only the item names and the flag; amounts are left out, so a
            // change in amount alone keeps the same job.
            string signature = Signature(order.Goods) + (order.PickUpAll ? "|all" : "|listed");
            // A new list with the same items keeps the old job, and the list is stored again so
            // the next call takes the fast path.
            if (kept != null && kept.Signature == signature) { kept.From = order.Goods; return kept.Job; }
            JobDefinition job = new JobDefinition
            {
                Id = IdOf(order),
                Name = string.IsNullOrEmpty(order.Name) ? "Gather" : "Gather for " + order.Name,
                Kind = JobKind.Gather,
                ForOrder = true,
                ClearScenery = true,
                PickUpAll = order.PickUpAll,
                GatherHunts = true,
                Repeat = 1,
            };
            // Every line is added with 1, whatever amount the order asks for.
            foreach (RouteGood g in order.Goods) job.AddLine(g.Item, 1);
            // Past 32 orders every kept job is dropped, so jobs already handed out stop being
            // reused and are built again.
            if (Made.Count > 32) Made.Clear();
            Made[order.Key] = new Kept { Signature = signature, Job = job, From = order.Goods, PickUpAll = order.PickUpAll };
            return job;
        }

        /// <summary>
        /// The kolony's jobs with the villager's order job added, or the kolony's jobs alone where the villager is on no order. The joined list is kept while the kolony's list is the same object.
        /// </summary>
        internal static List<JobDefinition> With(List<JobDefinition> kolony, VillagerState state)
        {
            GatherOrder order = OrderOf(state);
            JobDefinition job = JobFor(order);
            if (job == null) return kolony;
            // The joined list is reused only while Made still holds this very job and the kolony
            // list is the same object; otherwise a fresh list is built.
            if (Made.TryGetValue(order.Key, out var kept) && ReferenceEquals(kept.Job, job))
            {
                if (kept.Joined != null && ReferenceEquals(kept.JoinedWith, kolony)) return kept.Joined;
                kept.Joined = Join(kolony, job); kept.JoinedWith = kolony; return kept.Joined;
            }
            // If the cache was cleared between JobFor and here, a new list is joined on each call.
            return Join(kolony, job);
        }

        /// <summary>
        /// What a villager on this order is looking for right now, for its line on the log. Null where it is not on its order job.
        /// </summary>
        internal static string LookingFor(VillagerState state, IReadOnlyList<string> queue)
        {
            GatherOrder order = OrderOf(state);
            if (!OnIt(order, queue)) return null;
            int line = LineOf(order, state.Record);
            // A line index from LineOf is either -1 or a valid index into this order's goods.
            return line < 0 ? "looking for what the order lists" : "looking for " + ItemCatalogue.Label(order.Goods[line].Item);
        }

        private static List<JobDefinition> Join(List<JobDefinition> kolony, JobDefinition order)
        {
            // A null kolony list still gives a list holding just the order job.
            var list = new List<JobDefinition>((kolony?.Count ?? 0) + 1);
            if (kolony != null) list.AddRange(kolony);
            list.Add(order);
            return list;
        }

        private static string Signature(List<RouteGood> goods)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var g in goods) sb.Append(g.Item).Append(';');
            return sb.ToString();
        }

        /// <summary>The one-good job for <paramref name="item"/>, as the work it is.</summary>
        internal static JobDefinition Make(string item, string id, MakeOptions options)
        {
            string label = ItemCatalogue.Label(item);
            // An unknown item gets an empty source, so the switch below falls back to a hunt.
            ItemSource s = Sources.Of(item) ?? new ItemSource();
            JobDefinition j = new JobDefinition
            {
                Id = id,
                ForOrder = options.ForOrder,
                OrderFor = new List<string> { item },
                TidyContainers = false,
                ChopTrees = false,
                ChopLogs = false,
                HuntGathers = true,
            };
            // options.As, when set, overrides the way JobOf would pick.
            switch (options.As != OrderJob.None ? options.As : JobOf(item))
            {
                case OrderJob.Mine:
                    j.Kind = JobKind.Mine;
                    j.Name = "Mine " + label;
                    j.Ores.Add(item);
                    // Boulders are also mined for a good that only comes from loose rock, even
                    // when scenery is not being cleared.
                    j.MineBoulders = options.ClearScenery || s.OnlyLooseRock;
                    break;
                case OrderJob.Chop:
                    j.Kind = JobKind.Chop;
                    j.Name = "Chop for " + label;
                    // ChopTrees and ChopLogs start false above, so only a chop job turns them on.
                    j.ChopTrees = true;
                    j.ChopLogs = true;
                    j.ChopUndergrowth = options.ClearScenery;
                    j.ChopBushes = true;
                    j.LeaveStanding = options.LeaveStanding;
                    j.Species.AddRange(s.Trees);
                    break;
                case OrderJob.Forage:
                    j.Kind = JobKind.Forage;
                    j.Name = "Pick " + label;
                    j.Harvest.Add(item);
                    break;
                default:
                    // No way into this good, or Hunt: hunt for it.
                    j.Kind = JobKind.Hunt;
                    j.Name = "Hunt for " + label;
                    j.HuntFor.Add(item);
                    break;
            }
            return j;
        }

        /// <summary>A made order job and what it was made from.</summary>
        private sealed class Kept
        {
            internal string Signature;
            internal JobDefinition Job;
            internal List<RouteGood> From;
            internal bool PickUpAll;
            /// <summary>The kolony's jobs with this one added, kept for the kolony list in <see cref="JoinedWith"/>.</summary>
            internal List<JobDefinition> Joined;
            internal List<JobDefinition> JoinedWith;
        }

        /// <summary>What <see cref="Make"/> is made with.</summary>
        internal struct MakeOptions
        {
            internal bool ForOrder;
            internal bool ClearScenery;
            internal int LeaveStanding;
            internal OrderJob As;
            /// <summary>
            /// The preset for order work: marked as an order, and clears scenery on the way.
            /// </summary>
            internal static MakeOptions Order => new MakeOptions { ForOrder = true, ClearScenery = true };
        }
    }
}
