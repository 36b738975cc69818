/*
 * Shows and edits one sowing order of one field, where the order is picked out by its plant name
 * inside the structure's settings. Build looks the structure up again by token and fallback id
 * every time it runs, finds the matching order, and draws the plant's details from the planting
 * catalogue, followed by the mode, count and progress controls. Each change goes through Edit,
 * which rewrites the stored order through ColonyOperations.EditSettings and then refreshes the
 * host. Removing the order pops this screen instead.
 */
using System;
using Jalnolor.Colonies;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// What one field is to grow, and how much of it.
    ///
    /// The cost lines come from the catalogue rather than being typed in, so a species that
    /// takes more seed or fetches something else is described as it really is.
    /// </summary>
    internal sealed class FieldOrderScreen : ScreenView
    {
        /// <summary>
        /// Passed to the count tally as its step size.
        /// </summary>
        private const int Step = 5;

        /// <summary>
        /// Only identifiers are kept, not the order itself, so each build reads the current
        /// settings; a null token or plant becomes an empty string.
        /// </summary>
        internal FieldOrderScreen(string token, ZDOID fallback, string plant)
        {
            _token = token ?? string.Empty;
            _fallback = fallback;
            _plant = plant ?? string.Empty;
        }

        internal override string Title
        {
            get { return "Crop"; }
        }

        private readonly string _token;
        private readonly ZDOID _fallback;
        private readonly string _plant;

        /// <summary>
        /// Only the colony is checked here; a vanished structure or order is handled inside Build
        /// with a gray notice rather than by closing the screen.
        /// </summary>
        internal override bool StillValid(ColonyScreen host)
        {
            return host.Colony != null;
        }

        internal override void Build(ColonyScreen host, Column column)
        {
            Colony colony = host.Colony;
            StructureRecord record = StructureDetailScreen.Find(colony, _token, _fallback);
            // A null record gives a null order, so both cases end in the notice below; only the
            // first order for this plant is used.
            FieldOrder order = record?.Settings.Sowing.Find(option => option.Plant == _plant);
            if (order == null)
            {
                Row missing;
                if (column.TryRow(out missing))
                    Widgets.Label(missing, "This field no longer grows that.", Color.gray);
                return;
            }

            // This may be null, and then only the Grows row is drawn, using the raw plant name.
            Plantable plantable = global::Jalnolor.Resources.Planting.Named(_plant);
            Row grows;
            if (column.TryRow(out grows))
            {
                Widgets.Caption(grows, "Grows", 300f);
                Widgets.Label(grows, plantable == null || string.IsNullOrEmpty(plantable.Label) ? _plant : plantable.Label);
            }

            if (plantable != null && column.TryRow(out Row costs))
            {
                Widgets.Caption(costs, "Costs", 300f);
                Widgets.Label(costs, string.IsNullOrEmpty(plantable.Seed) ? "nothing" : plantable.SeedCount + " x " + ItemCatalogue.Label(plantable.Seed));
            }

            if (plantable != null && column.TryRow(out Row gives))
            {
                Widgets.Caption(gives, "Gives", 300f);
                // An empty Yields list is read as a plant that grows into a tree; otherwise only
                // the first yield is named.
                Widgets.Label(gives, plantable.Yields.Count == 0 ? "a tree, in time" : ItemCatalogue.Label(plantable.Yields[0]));
            }

            if (plantable != null && column.TryRow(out Row room))
            {
                Widgets.Caption(room, "Room it needs", 300f);
                Widgets.Label(room, plantable.Spacing.ToString("0.##") + " m");
            }

            string[] modes = { "fill the field", "keep a number growing", "sow a number once" };
            // Fill maps to 0, Keep to 1 and Once to 2, matching the modes array; the cycle
            // callback below inverts the same mapping, so all three must stay in step.
            int modeNow = order.Mode == SowMode.Keep ? 1 : order.Mode == SowMode.Once ? 2 : 0;
            if (column.TryRow(out Row mode))
                Widgets.Cycle(mode, "How many", modes, modeNow, index => Edit(host, colony, record, option => option.Mode = index == 1 ? SowMode.Keep : index == 2 ? SowMode.Once : SowMode.Fill));

            // Fill needs no number, so the tally shows only for Keep and Once, ranging from 0 to
            // 999, and a zero count reads "none".
            if (order.Mode != SowMode.Fill && column.TryRow(out Row count))
                Widgets.Tally(count, "How many", order.Count, 0, 999, value => Edit(host, colony, record, option => option.Count = value), order.Count <= 0 ? "none" : string.Empty, Step);

            if (order.Mode == SowMode.Once && column.TryRow(out Row remaining))
            {
                Widgets.Caption(remaining, "Sown", 300f);
                // A one-off counts as done only when Sown reaches a positive Count: Count 10 and
                // Sown 10 reads "10 - it will not start again" in gray, while Count 0 always reads
                // "x of 0" in white.
                Widgets.Label(remaining, order.Sown >= order.Count && order.Count > 0 ? order.Sown + " - it will not start again" : order.Sown + " of " + order.Count, order.Count > 0 && order.Sown >= order.Count ? Color.gray : Color.white);
            }

            if (column.TryRow(out Row remove))
                Widgets.Button(remove, "Stop growing this", 260f, () =>
                {
                    // Removes every order for this plant, not just the first, then leaves because
                    // nothing remains to show.
                    ColonyOperations.EditSettings(colony, record.Id, settings => settings.Sowing.RemoveAll(option => option.Plant == _plant));
                    host.Pop();
                });
        }

        /// <summary>Edits the order, and forgets how much of a one-off was sown so it can be run again after being changed.</summary>
        private void Edit(ColonyScreen host, Colony colony, StructureRecord record, Action<FieldOrder> change)
        {
            ColonyOperations.EditSettings(colony, record.Id, settings =>
            {
                FieldOrder found = settings.Sowing.Find(order => order.Plant == _plant);
                // The order may have been removed since this screen was built, and then nothing is
                // changed.
                if (found == null) return;
                change(found);
                // Any edit, a mode switch included, resets the progress, so a finished one-off
                // counts from zero again.
                found.Sown = 0;
            });
            // Rebuilding makes rows that depend on the mode, such as the count tally, appear or
            // vanish.
            host.Refresh();
        }
    }
}
