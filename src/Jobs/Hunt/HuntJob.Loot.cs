/*
 * Loot gathering for the hunter's own kills: Gather checks that the job gathers and the bag has a
 * free slot, then uses a cached drop that is refreshed by NearestDrop only when the loot scan is
 * due. NearestDrop keeps a drop only if it lies at one of this hunter's kill sites, is of a kind
 * that kill offered, and is neither claimed by another villager nor remembered as unreachable.
 * Collect walks to the chosen drop and takes it into the bag. A null result from Gather means
 * nothing was gathered, so the caller carries on hunting.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt
{
    internal static partial class HuntJob
    {
        // Loot from this hunter's kills, if the job gathers and the bag has room.
        private static JobResult? Gather(JobContext context, HuntMemory mem, out string activity)
        {
            activity = string.Empty;
            // Returning null rather than a result lets the caller move on to hunting when
            // gathering doesn't apply.
            if (context.Job == null || !context.Job.HuntGathers || context.Bag == null) return null;
            Inventory inside = context.Bag.GetInventory();
            // Only an empty slot counts as room, so a drop that might stack onto a partly filled
            // slot still waits.
            if (inside == null || !inside.HaveEmptySlot()) return null;

            ItemDrop loot = mem.Loot;
            // Between scans the cached drop is reused, so a new drop at a site can wait up to
            // ScanSeconds before it is noticed.
            if (mem.LootScan.Due)
            {
                mem.LootScan.Rearm(ScanSeconds);
                loot = NearestDrop(context, mem);
                mem.Loot = loot;
            }
            if (loot == null) return null;
            return Collect(context, loot, inside, out activity);
        }

        // A drop belongs to a kill site only if it lies near one and is of a kind that kill
        // offered.
        private static bool NearASite(HuntMemory mem, Vector3 at, string item)
        {
            foreach (LootSite site in mem.Sites)
            {
                // Distance is measured on the ground plane only, so a drop up to 8 metres away
                // counts whatever its height.
                if (Utils.DistanceXZ(at, new Vector3(site.X, site.Y, site.Z)) > LootReach) continue;
                // The first nearby site that offered this kind is enough to claim the drop.
                if (LootSiteRules.Takes(item, site.Drops)) return true;
            }
            return false;
        }

        private static ItemDrop NearestDrop(JobContext context, HuntMemory mem)
        {
            // Rate-limited by the loot scan.
            ItemDrop best = null;
            float bestDrop = float.MaxValue;
            Vector3 point = context.Villager.transform.position;
            foreach (ItemDrop instance in ItemDrop.s_instances)
            {
                if (instance == null) continue;
                ZDOID naming = Records.IdOf(instance);
                if (naming.IsNone()) continue;     // not saved to a world yet - cannot be claimed
                Vector3 at = instance.transform.position;
                if (instance.m_itemData?.m_dropPrefab == null) continue;

                // Only drops at this hunter's own kill sites.
                if (!NearASite(mem, at, PrefabNames.Of(instance.m_itemData.m_dropPrefab))) continue;

                // Drops another villager has claimed are left to them.
                if (TargetClaims.IsClaimedByOther(naming, context.Villager)) continue;

                // Unreachable-target memory.
                if (Unreachable.Refuses(context.Villager, naming)) continue;

                float distance = UnityEngine.Vector3.Distance(point, at);
                // On equal distance the drop found first is kept.
                if (distance >= bestDrop) continue;

                best = instance;
                bestDrop = distance;
            }
            return best;
        }

        private static JobResult? Collect(JobContext context, ItemDrop best, Inventory inside, out string activity)
        {
            activity = string.Empty;
            string name = Carrying.NameOf(best.m_itemData);
            // The hunter stops within 3.5 metres. Any result other than PathFailed or Moving falls
            // through to the pickup below.
            switch (context.Walk.MoveTowards(best.transform.position, 3.5f, false, context.DeltaTime))
            {
                case MoveResult.PathFailed:
                    ZDOID naming = Records.IdOf(best);
                    // Marking the drop unreachable makes later scans in NearestDrop skip it.
                    if (!naming.IsNone()) Unreachable.Refuse(context.Villager, naming, Unreachable.Cause.PathBlocked);
                    return JobOutcomes.Running("cannot reach the " + name + " it dropped", out activity);
                case MoveResult.Moving:
                    return JobOutcomes.Running("going for the " + name + " it dropped", out activity);
            }

            context.Animation?.Reach();
            string moved;
            switch (Carrying.TakeFromGround(best, inside, out moved))
            {
                case TakeResult.Took:
                    context.State.AddCargo(moved);
                    ChronicleLog.Note(context.Villager, ChronicleSection.Collected, moved, Carrying.LastMoved);
                    context.State.MarkWorked();
                    return JobOutcomes.Running("picked up " + name, out activity);
                case TakeResult.Waiting:
                    return JobOutcomes.Running("reaching for " + name, out activity);
            }
            // Any other take result gives null, so Tick goes on with the hunt.
            return null;
        }
    }
}
