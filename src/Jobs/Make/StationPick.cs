/*
 * Lists the crafting benches of a colony that can make a recipe at a given quality, and when none
 * can, names the furthest stage any bench reached. Each bench is checked in turn: whether it is
 * workable and in service, whether it lies in the job's work areas, its prefab, whether it makes
 * the recipe, its level through StationLevel, claims and refusals, and whether its station is
 * usable. Flags record the stages passed. The result is put in order by Turns, and why is worked
 * out from the flags.
 */
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>Which of a kolony's workbenches in a job's territory can make a recipe at a given quality, and why none can.</summary>
    internal static class StationPick
    {
        internal static List<StructureRecord> Benches(Colony colony, JobDefinition job, Villager villager, Recipe recipe,
            int quality, out LineWhy why, out string detail)
        {
            var result = new List<StructureRecord>();
            why = LineWhy.NoStation;
            detail = CraftCatalogue.StationLabel(recipe);
            if (colony == null || recipe == null) return result;
            // Without a job, work areas are not checked.
            List<WorkArea> pinned = job == null ? null : WorkArea.AllFor(colony, job, villager);
            // A quality below 1 is treated as 1.
            int needed = recipe.GetRequiredStationLevel(Mathf.Max(1, quality));
            bool built = false, levelUnknown = false, reachable = false, open = false;
            foreach (StructureRecord record in SettlementIndex.Crafting(colony))
            {
                if (!record.WorkableIn(colony) || !record.Settings.InService) continue;
                ZDO zdo = Records.Zdo(record.Id); if (zdo == null) continue;
                if (pinned != null && !WorkArea.AnyContains(pinned, zdo.GetPosition())) continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab == null || CraftProbe.Upgrades(prefab)) continue;
                // Which pieces each workbench makes, by the game's own list.
                if (!CraftCatalogue.MadeAt(recipe, CraftProbe.NameOfPrefab(prefab), CraftProbe.ShowsBasic(prefab))) continue;
                built = true;
                int stationLevel = StationLevel.Of(record);
                // A bench whose level has never been read counts as built but of unknown level.
                if (stationLevel < 0) { levelUnknown = true; continue; }
                if (!UpgradeRules.LevelOk(stationLevel, needed)) continue;
                reachable = true;
                // Benches claimed by another villager or refused as unreachable still count as
                // high enough, and so lead to StationBusy rather than StationTooLow.
                if (villager != null && (TargetClaims.IsClaimedByOther(record.Id, villager)
                    || Unreachable.Refuses(villager, record.Id))) continue;
                GameObject instance = Records.Instance(record.Id);
                if (instance != null && CraftProbe.TryFind(instance, out CraftStation station)
                    && !station.Usable(out _)) continue;
                open = true;
                result.Add(record);
            }
            Turns.Order(result, (StructureRecord record) => record.Id, false);
            // The first case that applies wins: any bench found, then no matching bench, then
            // unknown levels with none high enough, then too low with the needed level added (for
            // example "level 3 for ★2"), then all taken or unusable.
            if (result.Count > 0) why = LineWhy.None;
            else if (!built) why = LineWhy.NoStation;
            else if (!reachable && levelUnknown) why = LineWhy.LevelUnknown;
            else if (!reachable) { why = LineWhy.StationTooLow; detail = $"{detail} level {needed}" + (quality > 1 ? $" for ★{quality}" : string.Empty); }
            else if (!open) why = LineWhy.StationBusy;
            return result;
        }
    }
}
