/*
 * Lists a colony's death records, newest first, one row each, with name, killer, position relative
 * to the colony's transform, and either "awake" or a red wake countdown. Build reads the records
 * from DeathLedger, asks the column for a row per record, and formats position and remaining time
 * with the two static helpers. StillValid keeps the screen open only while the host has a colony,
 * which Build dereferences.
 */
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The colony's dead, with where they fell and when they wake again.
    /// </summary>
    internal sealed class DeathsScreen : ScreenView
    {
        internal override string Title { get { return "Fallen"; } }

        internal override bool StillValid(ColonyScreen host) { return host.Colony != null; }

        internal override void Build(ColonyScreen host, Column column)
        {
            List<DeathRecord> records = DeathLedger.Read(host.Colony);
            // An empty ledger shows a single gray label instead of any rows.
            if (records.Count == 0)
            {
                Row empty;
                if (column.TryRow(out empty))
                    Widgets.Label(empty, "Nobody has fallen.", Color.gray);
                return;
            }

            // Most recent first.
            records.Sort(delegate(DeathRecord a, DeathRecord b) { return b.DiedAt.CompareTo(a.DiedAt); });

            // Without a ZNet instance the clock reads 0, so each countdown shows WakeAt itself.
            double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;
            Vector3 hearth = host.Colony.transform.position;

            for (int i = 0; i < records.Count; i++)
            {
                Row row;
                // A record that gets no row is skipped, but later records still ask for one.
                if (!column.TryRow(out row))
                    continue;

                DeathRecord r = records[i];
                Widgets.Caption(row, JobListScreen.Fit(r.Name, 15), 150f);
                Widgets.Caption(row, JobListScreen.Fit("to " + r.Killer, 17), 170f, Color.gray);
                Widgets.Caption(row, Where(r.Where, hearth), 170f, Color.gray);
                Widgets.Caption(row, r.Woken ? "awake" : Countdown(r.WakeAt - now),
                    240f, r.Woken ? Color.gray : Color.red);
            }
        }

        /// <summary>Where the record fell, relative to the hearth.</summary>
        private static string Where(Vector3 fell, Vector3 hearth)
        {
            float d = Utils.DistanceXZ(fell, hearth);
            if (d < 8f)
                return "at home";

            Vector3 to = fell - hearth;
            // Atan2(x, z) measures clockwise from +z toward +x, so an offset of (1, 0, 1) gives
            // 45, which is NE.
            float bearing = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            if (bearing < 0f)
                bearing += 360f;

            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Rounding sends bearings near 360 to index 8, which the modulo folds back to N; for
            // example 350 / 45 ≈ 7.78 rounds to 8, giving 0.
            string compass = points[(int)Mathf.Round(bearing / 45f) % 8];
            return string.Format(CultureInfo.InvariantCulture, "{0:0} m {1} of home", d, compass);
        }

        private static string Countdown(double seconds)
        {
            if (seconds <= 0d)
                return "waking";
            // Under 90 seconds the count stays in seconds, so 89 gives "up in 89s" while 120 gives
            // "up in 2 min".
            if (seconds < 90d)
                return string.Format(CultureInfo.InvariantCulture, "up in {0:0}s", seconds);
            return string.Format(CultureInfo.InvariantCulture, "up in {0:0} min", seconds / 60d);
        }
    }
}
