using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Going for a better tool than the one held: a better one offered in the Kolony
    /// is remembered per tool kind and pursued until the hand holds one at least as
    /// good, or the pursuit is given up.
    /// </summary>
    internal static class ToolUpgrade
    {
        /// <summary>
        /// A better tool of this kind offered anywhere in the Kolony.
        ///
        /// Once a better one is being gone for, the answer stays yes (naming it in
        /// <paramref name="bar"/>) until the hand holds one at least as good; otherwise
        /// the Kolony is looked over at most every 10 seconds.
        /// </summary>
        internal static bool Wanted(JobContext context, ToolKind kind, ItemDrop.ItemData held,
                                    out ToolOffer bar)
        {
            bar = default(ToolOffer);
            if (held?.m_shared == null || context?.Villager == null) return false;
            int at = (int)kind;
            UpgradeMemory memory = context.Villager.Memory.Of<UpgradeMemory>();
            // A kind outside the table is answered without one.
            if (at < 0 || at >= memory.Going.Length) return false;

            if (memory.Going[at])
            {
                // While a pursuit runs, a tool in hand at least as good as the remembered offer
                // ends it.
                if (ToolRules.AtLeast(held.m_shared.m_toolTier, VillagerTool.Power(held, kind),
                                      memory.Bar[at].Tier, memory.Bar[at].Damage))
                { Done(context, kind); return false; }
                bar = memory.Bar[at];
                return true;
            }
            float now = Time.time;
            // Each kind is looked over at most once every ten seconds.
            if (now < memory.NextLook[at]) return false;
            // Set before the search, so a search that finds nothing also waits ten seconds.
            memory.NextLook[at] = now + 10f;

            // A pinned tool of this kind stops any search.
            if (GearView.Pinned(context.Villager, kind) != null) return false;
            ToolOffer found = Errand.BestToolOffered(context.Colony, context.Villager, kind);
            if (!found.Found) return false;
            // The offer must beat what is held; the pursuit then ends once the hand holds one
            // merely as good.
            if (!ToolRules.Better(found.Tier, found.Damage, held.m_shared.m_toolTier, VillagerTool.Power(held, kind))) return false;
            memory.Going[at] = true;
            memory.Bar[at] = found;
            bar = found;
            return true;
        }

        /// <summary>The pursuit of a tool of this kind ends, and the next look waits a
        /// minute.</summary>
        internal static void Done(JobContext context, ToolKind kind)
        {
            if (context?.Villager == null) return;
            int at = (int)kind;
            UpgradeMemory memory = context.Villager.Memory.Of<UpgradeMemory>();
            if (at < 0 || at >= memory.Going.Length) return;
            memory.Going[at] = false;
            // Ending a pursuit holds off the next look for a minute.
            memory.NextLook[at] = Time.time + 60f;
        }

        /// <summary>The upgrade state of one actor, kept in his memory, per tool kind.</summary>
        internal sealed class UpgradeMemory
        {
            /// <summary>
            /// Three slots, one per kind index from 0 to 2; any other kind is refused above.
            /// </summary>
            internal readonly float[] NextLook = new float[3];
            internal readonly bool[] Going = new bool[3];
            internal readonly ToolOffer[] Bar = new ToolOffer[3];
        }
    }
}
