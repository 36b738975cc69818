using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Lines
{
    internal static class LineCrew
    {
        /// <summary>
        /// One count per colony and job. At is the Time.time of the last recount, and -1 means
        /// never.
        /// </summary>
        private sealed class Crew
        {
            internal float At = -1f;
            internal readonly Dictionary<string, int> On = new Dictionary<string, int>();
        }

        private static readonly Dictionary<(ZDOID Id, string Job), Crew> Crews = new Dictionary<(ZDOID Id, string Job), Crew>();

        static LineCrew()
        {
            WorldScoped.OnReset(Crews.Clear);
        }

        private const float CountSeconds = 2f;

        /// <summary>Who is on what, right now, for one job - one place, because the line
        /// a picker avoids and the line the UI reads must not be able to disagree.</summary>
        internal static IReadOnlyDictionary<string, int> Of(Settlement colony, JobDefinition job)
        {
            (ZDOID, string) key = (colony.Id, job.Id);
            if (!Crews.TryGetValue(key, out Crew counted))
            {
                // Clearing everything is harmless here. Every count is rebuilt from the records
                // within the next recount.
                if (Crews.Count > 128) Crews.Clear();   // backstop: a missed exit cannot grow this forever
                Crews[key] = counted = new Crew();
            }

            // Counts are reused for two seconds. Within that window Moved keeps them current.
            if (counted.At >= 0f && UnityEngine.Time.time - counted.At < CountSeconds)
            {
                return counted.On;
            }

            counted.At = UnityEngine.Time.time;
            counted.On.Clear();
            // An invalid colony gives an empty count, which is still stamped so it is not asked
            // again at once.
            if (!colony.IsValid)
            {
                return counted.On;
            }

            // The record, not any one villager's memory - a stale name in somebody's mind
            // would otherwise count as working a line.
            foreach (ZDOID member in colony.State.ReadMembers())
            {
                if (!WorkLine.OfKolony(Records.Zdo(member), out string own, out string item) || own != job.Id)
                {
                    continue;
                }

                counted.On.TryGetValue(item, out int had);
                counted.On[item] = had + 1;
            }

            return counted.On;
        }

        /// <summary>Keeps one counted view true between two recounts, so one villager
        /// switching lines does not show as two until the next recount.</summary>
        internal static void Moved(Settlement colony, JobDefinition job, string from, string to)
        {
            // Nothing is cached yet, so the next Of counts from the records and there is nothing
            // to adjust.
            if (!Crews.TryGetValue((colony.Id, job.Id), out Crew counted)) return;

            // Clamped at zero, because a villager counted only after the last recount could
            // otherwise take a line below zero.
            if (!string.IsNullOrEmpty(from) && counted.On.TryGetValue(from, out int had)) counted.On[from] = Math.Max(0, had - 1);
            if (string.IsNullOrEmpty(to)) return;

            counted.On.TryGetValue(to, out int now);
            counted.On[to] = now + 1;
        }

        /// <summary>What a job's own lines get done, as a player reads it.</summary>
        internal static string Words(JobDefinition job, IReadOnlyDictionary<string, int> crew)
        {
            List<string> words = new List<string>();
            foreach (JobLine line in job.Lines)
            {
                // Lines nobody works are left out, so an idle job reads as an empty string.
                if (crew.TryGetValue(line.Item, out int count) && count > 0)
                {
                    words.Add($"{ItemCatalogue.Label(line.Item)} ×{count}");
                }
            }

            return string.Join(" · ", words);
        }
    }
}
