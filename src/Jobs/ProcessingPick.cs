using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>The processing stations serving one product, for the pass to choose among.</summary>
    internal static class ProcessingPick
    {
        /// <summary>The stations that process <paramref name="product"/>
        /// and stand in a work area the pass reaches. Empty when none does.</summary>
        internal static List<StructureRecord> For(Settlement colony, JobDefinition job, string product)
        {
            var stations = new List<StructureRecord>();
            if (!colony.IsValid || job == null) return stations;
            // Stations are looked up by product first, so an unprocessable product returns before
            // any work area is built.
            List<string> serving = ProcessingOptions.StationsFor(product);
            if (serving.Count == 0) return stations;

            var areas = new List<WorkArea>();
            WorkArea.AllFor(colony, job, areas);
            foreach (StructureRecord record in SettlementIndex.Processing(colony))
            {
                // Records that are not workable, out of service or the wrong prefab are skipped
                // before the costlier position lookup.
                if (!record.WorkableIn(colony) || !record.Settings.InService
                    || !serving.Contains(record.Prefab))
                    continue;
                // Belonging follows standing, not the recorded position.
                ZDO zdo = Records.Zdo(record.Id);
                // A record with no live ZDO is left out, because its position cannot be checked
                // against the areas.
                if (zdo == null || !WorkArea.AnyContains(areas, zdo.GetPosition())) continue;
                stations.Add(record);
            }
            return stations;
        }

        /// <summary>A station's display name, as the console and the HUD read it.</summary>
        internal static string Label(string prefab)
        {
            GameObject prefabObject = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            string raw = prefabObject != null && prefabObject.TryGetComponent(out Piece piece)
                ? piece.m_name : prefab;
            // The name is localized only when localization is loaded; before then the raw piece
            // name or prefab id is shown.
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }
    }
}
