/*
 * Choosing quarry: DropsOf lists the distinct prefab names a creature can drop. BowOnly works out,
 * for the job's list of kinds, how many prefabs yielding those kinds run and how many do not, and
 * caches the answer per list. Nearest goes through every character, keeps game inside the work
 * areas in Areas (which must be filled before it is called), and applies the wanted-yield and
 * job-kind tests. Without a ranged weapon, runners are counted rather than chosen.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt
{
    internal static partial class HuntJob
    {
        private static System.Collections.Generic.List<string> DropsOf(Character creature)
        {
            var names = new System.Collections.Generic.List<string>();
            CharacterDrop loot;
            // A creature without a drop table gives an empty list, not null.
            if (creature == null || !creature.TryGetComponent(out loot) || loot.m_drops == null) return names;
            foreach (CharacterDrop.Drop drop in loot.m_drops)
            {
                if (drop?.m_prefab == null) continue;
                string item = drop.m_prefab.name;
                // Each prefab name is listed once even if the table names it several times.
                if (!names.Contains(item)) names.Add(item);
            }
            return names;
        }

        // A hunter whose listed kinds come only from runners needs a bow. Remembered per list
        // of kinds.
        private static bool BowOnly(JobDefinition job)
        {
            if (job == null || job.HuntFor.Count == 0) return false;
            // The key keeps the list's order, so ["RawMeat","DeerHide"] gives "RawMeat|DeerHide"
            // and the same kinds in another order are cached apart.
            string key = string.Join("|", job.HuntFor.ToArray());
            bool known;
            if (RunnersOnly.TryGetValue(key, out known)) return known;

            int prey = 0;
            int runners = 0;
            foreach (string kind in job.HuntFor)
            {
                ItemSource source = Sources.Of(kind);
                // A kind with no source, or any kind while no scene is loaded, adds to neither
                // count.
                if (source == null || ZNetScene.instance == null) continue;
                foreach (int id in source.Prefabs)
                {
                    // Only prefabs that really yield this kind are counted.
                    if (!Huntable.Yields(id).Contains(kind)) continue;
                    GameObject prefab = ZNetScene.instance.GetPrefab(id);
                    if (prefab == null) continue;
                    if (Foes.Runs(prefab.GetComponent<BaseAI>())) runners++; else prey++;
                }
            }
            bool answer = PatrolRules.BowOnly(false, prey, runners);

            // Clearing the whole cache once it passes 256 entries keeps its size bounded.
            if (RunnersOnly.Count > 256) RunnersOnly.Clear();
            RunnersOnly[key] = answer;
            return answer;
        }

        private static Character Nearest(JobContext context, bool ranged, out int runners)
        {
            Villager from = context.Villager;
            runners = 0;
            Character body = from.Body;
            if (body == null) return null;
            Character best = null;
            float bestDistance = float.MaxValue;
            Vector3 point = from.transform.position;

            foreach (Character foe in Character.GetAllCharacters())
            {
                if (!Foes.Game(body, foe)) continue;

                // Only game inside this job's work areas.
                if (!Worked(foe.transform.position)) continue;

                // A bolter is not hunted without a ranged weapon, only counted.
                bool bolts = !ranged && Foes.Runs(foe);
                // Game already given up on is skipped, but a runner is still counted.
                if (!bolts && Fighting.GaveUpOn(from, foe, body)) continue;

                float distance = Vector3.Distance(point, foe.transform.position);

                // What it offers is asked of nearest and of runners alike.
                if (!bolts && distance >= bestDistance) continue;
                // Runners skip the distance test, so each runner that passes the yield and kind
                // tests is counted, however far away it is.
                List<string> offers = DropsOf(foe);
                if (!Limits.YieldWanted(context, offers)) continue;

                // And this job's own terms: a job without kinds hunts anything it is allowed to.
                if (context.Job != null && context.Job.HuntFor.Count > 0
                    && !offers.Exists(context.Job.HuntFor.Contains)) continue;

                if (bolts) { runners++; continue; }
                best = foe;
                bestDistance = distance;
            }
            return best;
        }
    }
}
