using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt
{
    internal static partial class HuntJob
    {
        // Loot sites: a kill remembers where it fell and what would have come from it, so
        // the hunter gathers only its own kill's drops.
        private static void KillSite(JobContext context, HuntMemory mem, string ended)
        {
            Vector3 at = mem.QuarryAt;
            // The site is recorded for both deaths and vanishings. It expires LootSeconds (120 s)
            // later.
            LootSiteRules.Add(mem.Sites, at.x, at.y, at.z, Time.time + LootSeconds, mem.QuarryDrops);
            SayEngagement(context, mem.Quarry, ended);
            // Only an actual kill emotes and counts toward completion.
            if (ended != "killed") return;
            // The kill is the villager's own work, told as such.
            Emoting.Try(context.Villager, EmoteMoment.Kill);

            // Kills close together are counted once.
            if (mem.Uncounted == 0) mem.CountAfter = Time.time + 2f; // let any second animal show itself
            mem.Uncounted++;
        }

        // One diagnostic line per chase: how it ended, and what the shots did.
        private static void SayEngagement(JobContext context, Character quarry, string ended)
        {
            // The shot tally is read at the end of each chase.
            Archery.Shots shots = Archery.TakeShots(context.Villager.Body);
            string quarryName = quarry != null ? quarry.m_name : "its quarry";
            if (Localization.instance != null) quarryName = Localization.instance.Localize(quarryName);
            global::Jalnolor.Core.Log.Info("[hunt-diag] " + context.State.Name + " vs " + quarryName + ": " + ended
                + " - " + shots.Loosed + " shot(s), "
                + shots.Blocked + " stopped" + (shots.Blocked > 0 ? " by " + shots.StoppedBy : string.Empty) + ", "
                + shots.Landed + " landed"
                + (shots.Moved > 0 ? ", moved " + shots.Moved + " time(s) for a line" : string.Empty));
        }
    }
}
