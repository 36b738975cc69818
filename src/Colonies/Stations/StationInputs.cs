/*
 * Picks the next input for a processing station and how much of it to bring. A carried item is
 * accepted only if it is a listed input the station still wants. Otherwise Turns.Next rotates
 * through the inputs keyed by the station's ZDO id, first among wanted inputs that are at hand,
 * then among any wanted input. The amount is split by StationAppetite across the wanted inputs
 * that are at hand.
 */
using System;
using System.Linq;
using Jalnolor.Core;
using Jalnolor.Jobs;

namespace Jalnolor.Colonies.Stations
{
    // Choosing what a processing station still wants. Where the settlement keeps
    // stock limits, only inputs whose product is still wanted are chosen.
    internal static class StationInputs
    {
        internal static StationWant Choose(ZNetView station, StructureSettings settings, string carrying, Func<string, bool> takes, Func<string, bool> available, int amount)
        {
            if (settings == null || settings.Input == null || settings.Input.Count == 0 || station == null || !station.IsValid())
                return StationWant.Nothing;

            ZDO zdo = station.GetZDO();
            Colony colony = Colony.FindFor(zdo);
            Settlement kolony = colony != null ? (Settlement)colony : default(Settlement);
            bool limited = kolony.IsValid && KolonyStock.Any(kolony);
            string prefab = limited ? Utils.GetPrefabName(station.gameObject) : string.Empty;

            bool wants(string input) =>
                !string.IsNullOrEmpty(input) && takes(input) && (!limited || Limits.StationWants(kolony, ProcessingOptions.ProductOf(prefab, input)));

            if (!string.IsNullOrEmpty(carrying))
                return settings.Input.Contains(carrying) && wants(carrying) ? new StationWant(carrying, false, amount) : StationWant.Nothing;

            string input2;
            input2 = Turns.Next(zdo.m_uid, settings.Input, input => wants(input) && (available == null || available(input)));
            // When no wanted input is at hand, a wanted one is still named; without an
            // availability check this second pass would only repeat the first.
            if (input2 == null && available != null) input2 = Turns.Next(zdo.m_uid, settings.Input, wants);
            if (input2 == null) return StationWant.Nothing;

            int routes = 0;
            foreach (string input in settings.Input)
                if (wants(input) && (available == null || available(input))) routes++;
            return new StationWant(input2, false, StationAppetite.ShareOf(amount, routes));
        }
    }
}
