using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The colour a Kolony's pins and rings are drawn in. It comes from the Kolony's name, so every
    /// base, every machine and every session draws the same Kolony alike.
    /// </summary>
    internal static class SettlementPins
    {
        private static readonly Color[] Palette =
        {
            new Color(0.40f, 0.80f, 1.00f), new Color(1.00f, 0.78f, 0.30f),
            new Color(0.55f, 0.95f, 0.50f), new Color(1.00f, 0.50f, 0.45f),
            new Color(0.78f, 0.58f, 1.00f), new Color(0.40f, 1.00f, 0.90f),
            new Color(1.00f, 0.58f, 0.85f), new Color(0.90f, 0.92f, 0.55f),
        };

        /// <summary>An empty name is drawn in the first colour.</summary>
        internal static Color Tint(string name)
        {
            if (string.IsNullOrEmpty(name)) return Palette[0];
            // The stable hash, not the runtime one, so the colour does not change between runs.
            uint hash = unchecked((uint)name.GetStableHashCode());
            return Palette[hash % (uint)Palette.Length];
        }

        internal static Color TintOf(ColonyState kolony) => Tint(kolony.IsValid ? kolony.Name : string.Empty);

        /// <summary>Runs first among the map's drawers, so the marks drawn after it are this frame's.</summary>
        internal static void Register() => Gui.MapOverlay.Add(Refresh);

        /// <summary>While the large map is open: every loaded Kolony's hearth ring, work areas and expeditions, in its colour.</summary>
        private static void Refresh(Gui.MapOverlay map)
        {
            Gui.WorkAreaMarks.Begin();
            Gui.ExpeditionMarks.Begin();
            foreach (var colony in Colony.Instances)
            {
                if (colony == null) continue;
                var tint = TintOf(colony.State);
                Gui.WorkAreaMarks.Hearth(colony.transform.position, colony.EffectiveRadius, tint);
                foreach (var area in WorkAreas.Of(colony.State)) Gui.WorkAreaMarks.Area(area, tint);
                foreach (var record in Party.Expeditions.Of(colony.State)) Gui.ExpeditionMarks.Seen(record, tint);
            }
        }
    }
}
