using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// A villager idle at home upgrades a piece of their own gear that one of the
    /// kolony's make lines targets, while the chests hold none of the item below
    /// that target; the attempt is given up after a while.
    /// </summary>
    internal static class OwnUpgrade
    {
        internal sealed class OwnMemory
        {
            internal Cadence Look;
            internal bool Active;
            internal string Item = string.Empty;
            internal int Target;
            internal float Since;
        }

        private const float LookSeconds = 120f;
        private const float GiveUpSeconds = 120f;

        internal static bool Tick(JobContext context, out string activity)
        {
            activity = string.Empty;
            // Parties, invalid state and missing context never start or run an own upgrade.
            if (context?.Villager == null || context.Colony == null || !context.State.IsValid || context.State.InAParty) return false;
            if (!FeatureGates.Job(JobKind.Make)) return false;
            OwnMemory mem = context.Villager.Memory.Of<OwnMemory>();
            if (!mem.Active)
            {
                // A villager looks for gear to upgrade only when the look timer is due, the
                // villager is idle at the hearth, and neither an upgrade nor a make piece is under
                // way.
                if (!mem.Look.Due || !context.State.Target.IsNone() || Upgrading.Under(context)
                    || context.Villager.Memory.Of<MakeWork.MakeMemory>().InPiece
                    || !context.Colony.AtHearth(context.Villager.transform.position)) return false;
                // The timer is rearmed before searching, so a failed search waits the full 120 s.
                mem.Look.Rearm(LookSeconds);
                if (!Wanted(context, out mem.Item, out mem.Target)) return false;
                mem.Active = true;
                mem.Since = Time.time;
            }
            // An attempt is given up 120 s after it began. The target and the walk are cleared so
            // the villager isn't left heading to a bench.
            if (Time.time - mem.Since > GiveUpSeconds)
            {
                mem.Active = false;
                mem.Look.Rearm(LookSeconds);
                context.State.ClearTarget();
                context.Walk.Forget();
                return false;
            }
            JobResult one = Upgrading.Tick(context, mem.Item, mem.Target, own: true, out activity, out LineWhy ignored);
            if (one != JobResult.Running)
            {
                mem.Active = false;
                // After a completed upgrade the next look comes in 5 s, so further pieces follow
                // quickly. Other endings wait 120 s.
                mem.Look.Rearm(one == JobResult.Completed ? 5f : LookSeconds);
            }
            // The tick is reported as taken even on the tick where the attempt ends.
            return true;
        }

        /// <summary>
        /// The first make line with a target above 1 for which the villager holds a piece
        /// below the target and the chests hold none below it.
        /// </summary>
        private static bool Wanted(JobContext context, out string item, out int target)
        {
            item = string.Empty;
            target = 1;
            Inventory gear = context.Villager.Gear();
            if (gear == null) return false;
            foreach (JobDefinition job in JobsIndex.Current(context.Colony))
            {
                if (job == null || job.Kind != JobKind.Make) continue;
                foreach (JobLine line in job.Lines)
                {
                    // Only lines targeting above ★1 for which the villager holds a lower piece
                    // count.
                    if (line.Target <= 1 || Upgrading.Lowest(gear, line.Item, line.Target) == null) continue;
                    QualityStock.Below(context.Colony, line.Item, line.Target, out int below, out _);
                    // Chest pieces below the target come first. Own gear waits until the chests
                    // have none below it.
                    if (below > 0) continue;
                    item = line.Item;
                    target = line.Target;
                    return true;
                }
            }
            return false;
        }
    }
}
