using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The one filter every job builder applies to a candidate target, counting why
    /// targets were turned down: outside the work area or on another floor,
    /// unreachable, or claimed by someone else.
    /// </summary>
    internal class TargetScan
    {
        /// <summary>
        /// Counts add up over every Rejects call on this instance, for CommonReason.
        /// </summary>
        internal int Outside;
        internal int Refused;
        internal int Taken;

        /// <summary>
        /// True rejects; each rejected target is counted under the first reason it meets only.
        /// </summary>
        internal bool Rejects(JobContext context, ZDOID id, ZDO zdo, WorkArea area,
                              System.Func<ZDO, bool> wanted)
        {
            if (zdo == null) return true;
            Vector3 point = zdo.GetPosition();
            // The floor test is skipped when there is no actor.
            if (!area.Contains(point)
                || (context.Villager != null
                    && !Floors.Same(context.Villager.transform.position.y, point.y)))
            { Outside++; return true; }
            // Unwanted targets are turned down without being counted, so they never show in
            // CommonReason.
            if (!wanted(zdo)) return true;
            if (Unreachable.Refuses(context.Villager, id)) { Refused++; return true; }
            if (TargetClaims.IsClaimedByOther(id, context.Villager)) { Taken++; return true; }
            return false;
        }

        /// <summary>
        /// Why nothing was found, from the refusals counted: taken by somebody else first,
        /// then unreachable; null when neither applies.
        /// </summary>
        internal string CommonReason(string doing, string what)
        {
            // Taken outranks unreachable when both were counted.
            if (Taken > 0) return "somebody else is " + doing + " it";
            if (Refused > 0) return "cannot get to " + what;
            return null;
        }
    }
}
