using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Net;
using Jalnolor.Resources;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    internal static partial class JobViews
    {
        // The Places picker's rows: the whole Kolony first, the work areas drawn in the world (their size, or
        // paused), then the structures flagged as work areas and any chosen ones that have since lost their
        // flag - those are shown named, so a saved choice is never a blank.
        private static PickerView PlacesPicker(Settlement colony, string key, List<string> chosen,
            ICollection<string> also, System.Action<List<string>> set)
        {
            // This snapshot is used only to name chosen ids; the rows themselves read the
            // structures again on each query.
            List<StructureRecord> records = GuiStructures.Of(colony);
            return new PickerView("Where it works", key, query =>
            {
                List<Option> all = new List<Option>
                {
                    new Option(string.Empty, WholeKolony, null, null, "around the hearth"),
                };
                foreach (WorkAreaRecord area in WorkAreas.Areas(colony.State))
                {
                    if (!Picks.Match(query, area.Name)) continue;
                    all.Add(new Option(area.Token, area.Name, null, null,
                        area.InService ? $"work area, {Mathf.RoundToInt(area.Radius)} m" : "work area, paused"));
                }
                foreach (StructureRecord record in GuiStructures.Of(colony))
                {
                    bool flagged = (record.Capabilities & StructureCapability.WorkArea) != 0;
                    // A structure whose flag was taken off still shows while it is in also, the
                    // job's saved places, so a choice made before can be seen and unticked.
                    if (!flagged && (also == null || !also.Contains(record.PersistentId))) continue;
                    if (!Picks.Match(query, record.Name)) continue;
                    // A structure that is still flagged gets the "flag" note; a kept, unflagged
                    // one shows with no note.
                    all.Add(new Option(record.PersistentId, record.Name, null, null, flagged ? "flag" : null));
                }
                return all;
            },
            id => string.IsNullOrEmpty(id) ? new Option(id, WholeKolony, null, null, null)
                : WorkAreaRules.IsToken(id)
                    ? new Option(id, WorkAreas.FindByToken(colony.State, id)?.Name ?? "(gone)", null, null, null)
                    : new Option(id, records.Find(r => r.PersistentId == id)?.Name ?? "(gone)", null, null, null),
            chosen, true, set);
        }

        /// <summary>
        /// Only kinds that the table knows are checked; an unknown kind never needs PlanBuild.
        /// </summary>
        private static bool NeedsPlanBuild(JobKind kind)
            => JobKindTable.Known(kind) && JobKindTable.Of(kind).NeedsPlanBuild && !PlanBuildBridge.Present;

        // The list's filter: All, each verb on offer, and on the server the jobs nobody runs.
        private static string[] Types()
        {
            List<string> types = new List<string> { "All" };
            foreach (JobKind kind in System.Enum.GetValues(typeof(JobKind)))
            {
                string label = JobDefinition.Describe(kind);
                // Kinds with no label are left out, as are kinds that combat gating, their own
                // gate or a missing PlanBuild keep off offer.
                if (!string.IsNullOrEmpty(label)
                    && JobKindTable.Offered(kind, Core.FeatureGates.Combat, Core.FeatureGates.Job(kind), PlanBuildBridge.Present)) types.Add(label);
            }
            // The unstaffed filter is offered only on the server, because a mirror has no roster
            // to count runners from.
            if (!ColonyMirror.InUse) types.Add(FilterUnstaffed);
            return types.ToArray();
        }

        // The drawer behind "+ New job": the verbs, locked ones marked - one you pick is made at once and its card
        // opens; a locked verb or one that needs PlanBuild only says why not.
        private static PickerView NewJobPicker(Draw d)
        {
            return new PickerView("What kind of job", "newjob", query =>
            {
                List<Option> all = new List<Option>();
                foreach (JobKind kind in System.Enum.GetValues(typeof(JobKind)))
                {
                    string label = JobDefinition.Describe(kind);
                    // Locked and PlanBuild-needing verbs are still listed with a mark, so the
                    // player learns why they cannot be made; the table's last two arguments are
                    // passed as true so they are not hidden.
                    bool locked = !Core.FeatureGates.Job(kind);
                    bool needsPlanBuild = NeedsPlanBuild(kind);
                    if (string.IsNullOrEmpty(label)
                        || !JobKindTable.Offered(kind, Core.FeatureGates.Combat | locked, true, true)) continue;
                    if (!Picks.Match(query, label)) continue;
                    // The option's id is the kind's number as a string; the chosen handler parses
                    // it back into the kind.
                    all.Add(new Option(((int)kind).ToString(), locked ? $"{label}  (WIP)"
                        : needsPlanBuild ? $"{label}  ({RequiresPlanBuild})" : label));
                }
                return all;
            },
            id => new Option(id, id), null, false, chosen =>
            {
                // Nothing is done when the choice is empty or its id does not parse.
                if (chosen.Count == 0 || !int.TryParse(chosen[0], out int kind)) return;
                // The gates are checked again here because the player can pick a marked row; the
                // picker only labels those rows.
                if (!Core.FeatureGates.Job((JobKind)kind))
                {
                    LockedViews.Info(d, Rules.Locks.Of((JobKind)kind));
                    return;
                }
                if (NeedsPlanBuild((JobKind)kind))
                {
                    d.Say("Build needs the PlanBuild mod: install it (every player and the server), then plan "
                        + "with its Plan Hammer and villagers build it - foundation first.", Tone.Warn);
                    return;
                }
                string name = JobDefinition.Describe((JobKind)kind);
                List<JobDefinition> jobs = Colony.State.GetJobs();
                JobDefinition job = new JobDefinition
                {
                    Id = System.Guid.NewGuid().ToString("N"), Name = name, Kind = (JobKind)kind, Repeat = 4,
                };
                jobs.Add(job);
                Colony.State.SetJobs(jobs);
                // The card is flagged first so it stays valid until the saved job arrives back,
                // instead of closing as missing.
                JobViews.Card.Made(job.Id);         // its card is valid before the Kolony returns it
                d.Say($"Made '{job.Name}'. Give it to some villagers below.", Tone.Good);
                d.Select(job.Id);
            });
        }
    }
}
