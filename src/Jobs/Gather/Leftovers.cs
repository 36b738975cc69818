/*
 * Lets a gathering worker collect items lying near places it recently harvested. Note records
 * landing points in the villager's own LeftoverMemory, merging points within 3 m of each other and
 * keeping at most six. Tick drops points older than 90 seconds, then either keeps the drop already
 * chosen or scans for the nearest fitting one, walks to it and takes it into the bag. A failed
 * path or a failed take books the drop as refused, so later scans pass it by.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Gather
{
    /// <summary>Fetching what fell next to a landing.</summary>
    internal static class Leftovers
    {
        /// <summary>
        /// Cap on remembered sites: once a seventh is added, the earliest-added one at the front is
        /// removed.
        /// </summary>
        private const int MostSites = 6;

        /// <summary>This worker's own memory. Never shared.</summary>
        internal sealed class LeftoverMemory
        {
            /// <summary>The drop claimed now - the one a villager runs to and is not taken off.</summary>
            internal ItemDrop Chosen;

            /// <summary>When the next scan is due.</summary>
            internal float NextScan;

            /// <summary>Landings fresh enough still to be collected.</summary>
            internal readonly List<Site> Sites = new();
        }

        /// <summary>One landing.</summary>
        internal struct Site
        {
            /// <summary>Where it was.</summary>
            internal Vector3 At;

            /// <summary>When it was noted.</summary>
            internal float Time;
        }

        /// <summary>Whether this tick fetches every drop, whatever the job gathers.</summary>
        private static bool _everything;

        /// <summary>Seconds between scans for a new drop.</summary>
        private const float ScanSeconds = 0.5f;

        /// <summary>Marks the landing point of what was just picked, worker only.</summary>
        internal static void Note(JobContext context, JobDefinition job)
        {
            // No target means nothing was just picked, so there is no landing point to note.
            if (context.State.Target.IsNone())
            {
                return;
            }

            // The target's position comes from its network record; without one the landing is not
            // noted.
            var ground = Records.Zdo(context.State.Target);
            if (ground == null)
            {
                return;
            }

            Note(context, ground.GetPosition());
        }

        /// <summary>Marks a landing point, worker only.</summary>
        internal static void Note(JobContext context, Vector3 at)
        {
            var mem = context.Villager.Memory.Of<LeftoverMemory>();
            var now = Time.time;
            for (var i = 0; i < mem.Sites.Count; i++)
            {
                // A new point within 3 m on the ground plane of a known site replaces that site,
                // which restarts its 90-second age instead of adding a near duplicate.
                if (Utils.DistanceXZ(mem.Sites[i].At, at) > 3f) continue;
                mem.Sites[i] = new Site { At = at, Time = now };
                return;
            }

            mem.Sites.Add(new Site { At = at, Time = now });
            while (mem.Sites.Count > MostSites) mem.Sites.RemoveAt(0);
        }

        /// <summary>One frame of fetching.</summary>
        internal static JobResult? Tick(JobContext context, JobDefinition job, out string activity,
            bool everything = false)
        {
            // Kept in a static field so that Takes, called from this tick's Nearest and from the
            // chosen-drop check, can read it; each Tick call overwrites it.
            _everything = everything;
            activity = string.Empty;
            var mem = context.Villager.Memory.Of<LeftoverMemory>();

            var now = Time.time;
            // Stale landings leave.
            mem.Sites.RemoveAll(site => now - site.Time > 90f);
            // With no fresh landing site there is nothing to fetch, and null hands the tick back
            // to the caller.
            if (mem.Sites.Count == 0)
            {
                return null;
            }

            // A missing bag or a full inventory also returns null, so the worker never walks to
            // something it could not carry.
            var inventory = context.Bag != null ? context.Bag.GetInventory() : null;
            if (inventory == null || !inventory.HaveEmptySlot())
            {
                return null;
            }

            // The drop already claimed is the one run to - not taken back off.
            var drop = mem.Chosen;
            // The claimed drop is kept only while its network view is valid and it still passes
            // Takes; the empty branch simply keeps it.
            if (drop != null && drop.TryGetComponent<ZNetView>(out var view) && view.IsValid() &&
                Takes(context, job, mem, drop))
            {
            }
            else
            {
                drop = null;
                // Scans are throttled: Nearest runs at most once per ScanSeconds, and between
                // scans the drop stays null.
                if (now >= mem.NextScan)
                {
                    mem.NextScan = now + ScanSeconds;
                    drop = Nearest(context, job, mem);
                }
            }

            // Any change of choice, including a change to none, starts a new walking leg.
            if (mem.Chosen != drop) context.Walk.NewLeg();
            mem.Chosen = drop;
            if (drop == null)
            {
                return null;
            }

            var name = Carrying.NameOf(drop.m_itemData);
            var nice = Gui.ItemCatalogue.Label(name);
            // Within 3.5 m the result is neither PathFailed nor Moving, and control falls through
            // to the pick-up below.
            switch (context.Walk.MoveTowards(drop.transform.position, 3.5f, false, context.DeltaTime, 0f, 0f))
            {
                case MoveResult.PathFailed:
                    // Booked, so the next scan passes it by.
                    var stuckOn = Records.IdOf(drop);
                    if (!stuckOn.IsNone()) Unreachable.Refuse(context.Villager, stuckOn, Unreachable.Cause.PathBlocked);
                    mem.Chosen = null;
                    return JobOutcomes.Running($"cannot reach the {nice} that fell", out activity);
                case MoveResult.Moving:
                    return JobOutcomes.Running($"picking up {nice} that fell", out activity);
            }

            context.Animation?.Reach();
            switch (Carrying.TakeFromGround(drop, inventory, out var acquired))
            {
                // A successful take adds the item to the cargo, logs it, marks the job as worked
                // and releases the choice, so the next tick scans afresh.
                case TakeResult.Took:
                    context.State.AddCargo(acquired);
                    Colonies.ChronicleLog.Note(context.Villager, Colonies.ChronicleSection.Collected, acquired, Carrying.LastMoved);
                    context.State.MarkWorked();
                    mem.Chosen = null;
                    return JobOutcomes.Running($"picked up {nice}", out activity);
                // Waiting leaves the drop chosen, so the next tick tries the take again.
                case TakeResult.Waiting:
                    return JobOutcomes.Running($"reaching for {nice}", out activity);
                // Any other result refuses the drop as given up, clears the choice and returns
                // null.
                default:
                    var vanished = Records.IdOf(drop);
                    if (!vanished.IsNone()) Unreachable.Refuse(context.Villager, vanished, Unreachable.Cause.GaveUp);
                    mem.Chosen = null;
                    return null;
            }
        }

        /// <summary>Nearest fitting drop.</summary>
        private static ItemDrop Nearest(JobContext context, JobDefinition job, LeftoverMemory mem)
        {
            ItemDrop best = null;
            var bestDistance = float.MaxValue;
            var from = context.Villager.transform.position;
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null) continue;
                var distance = Vector3.Distance(from, drop.transform.position);
                // Distance is checked first, so the costlier view, claim and refusal checks run
                // only for drops nearer than the best so far.
                if (distance >= bestDistance) continue;
                if (!drop.TryGetComponent<ZNetView>(out var view) || !view.IsValid()) continue;
                if (!Takes(context, job, mem, drop)) continue;
                best = drop;
                bestDistance = distance;
            }

            return best;
        }

        /// <summary>Whether this drop is one to fetch, for this job.</summary>
        private static bool Takes(JobContext context, JobDefinition job, LeftoverMemory mem, ItemDrop drop)
        {
            var place = drop.transform.position;
            // With no site both stay at float.MaxValue; otherwise they become the distance to the
            // nearest site and that site's age, for example sites 2 m and 5 m away give 2 and the
            // 2 m site's age.
            var sinceLanding = float.MaxValue;
            var landedAge = float.MaxValue;
            foreach (var site in mem.Sites)
            {
                var distance = Utils.DistanceXZ(place, site.At);
                if (distance >= sinceLanding) continue;
                sinceLanding = distance;
                landedAge = Time.time - site.Time;
            }

            var name = Carrying.NameOf(drop.m_itemData);
            // The job's PickUpAll and this tick's everything flag are passed as one value,
            // together with whether the job gathers this item by name.
            if (!GatherRules.PicksUp(sinceLanding, landedAge, job.PickUpAll || _everything, job.Gathers(name)))
            {
                return false;
            }

            // A drop that passes the site rules is still skipped when another villager claims it
            // or this villager has refused it.
            var claimedBy = Records.IdOf(drop);
            return !TargetClaims.IsClaimedByOther(claimedBy, context.Villager) &&
                   !Unreachable.Refuses(context.Villager, claimedBy);
        }
    }
}
