using System;
using System.Collections.Generic;

using Jalnolor.Jobs.Lines;

namespace Jalnolor.Party
{
    /// <summary>
    /// The gathering order's own rules, stated on plain values and apart from the world they are asked of.
    /// </summary>
    internal static class OrderRules
    {
        /// <summary>What counts as plenty of one good at a place, in <see cref="SiteScore"/>.</summary>
        internal const int Plenty = 8;

        /// <summary>The one way a good is gathered: chop, then a regrowing forage, then a wild mine, then any forage, then a hunt, then any mine.</summary>
        internal static OrderJob JobFor(bool mine, bool chop, bool forage, bool hunt) =>
            JobFor(mine, chop, forage, hunt, false, true);

        /// <summary>
        /// Regrowing forage comes before mining and a one-off forage, so renewable sources are used
        /// up last; mining a good not found in the wild is kept as the very last way.
        /// </summary>
        internal static OrderJob JobFor(bool mine, bool chop, bool forage, bool hunt, bool forageRegrows, bool mineWild = true) =>
            chop ? OrderJob.Chop : forage && forageRegrows ? OrderJob.Forage :
            mine && mineWild ? OrderJob.Mine :
            forage ? OrderJob.Forage :
            hunt ? OrderJob.Hunt :
            mine ? OrderJob.Mine :
            OrderJob.None;

        /// <summary>All of <see cref="JobFor(bool, bool, bool, bool, bool, bool)"/>'s ways, in the same preference, into one list.</summary>
        internal static void Ways(bool mine, bool chop, bool forage, bool hunt, bool forageRegrows, bool mineWild,
            List<OrderJob> into)
        {
            // The list is cleared first so an item with no way leaves it empty; the order must
            // match JobFor, whose pick is the first entry here.
            into.Clear();
            if (chop) into.Add(OrderJob.Chop);
            if (forage && forageRegrows) into.Add(OrderJob.Forage);
            if (mine && mineWild) into.Add(OrderJob.Mine);
            if (forage && !forageRegrows) into.Add(OrderJob.Forage);
            if (hunt) into.Add(OrderJob.Hunt);
            if (mine && !mineWild) into.Add(OrderJob.Mine);
        }

        /// <summary>Whether <paramref name="open"/> has a line that <paramref name="can"/>'s villager could work on. <paramref name="can"/> is indexed by line; a short list means "no" for lines it never reached, and a null one is "yes for all".</summary>
        internal static bool Enlists(IReadOnlyList<bool> open, IReadOnlyList<bool> can)
        {
            for (int l = open != null ? open.Count : 0, i = 0; i < l; i++)
            {
                if (!open[i]) continue;
                // A short can list reads as no for lines it never reached; a null one reads as
                // yes.
                if (can == null || i < can.Count && can[i]) return true;
            }
            return false;
        }

        /// <summary>Whether there is an open line and every open line is blocked.</summary>
        internal static bool NoneWorkable(IReadOnlyList<bool> open, IReadOnlyList<bool> blocked)
        {
            bool any = false;
            for (int l = open != null ? open.Count : 0, i = 0; i < l; i++)
            {
                if (!open[i]) continue;
                any = true;
                // A line past the end of blocked counts as workable, so a short list ends the
                // answer as false.
                if (blocked == null || i >= blocked.Count || !blocked[i]) return false;
            }
            // With no open line the answer is false, not "all blocked".
            return any;
        }

        /// <summary>
        /// The open lines some villager can work, indexed by line; <paramref name="blocked"/> gets the open lines none can. <paramref name="can"/> is indexed by villager and line, and a null one is "yes for all".
        /// </summary>
        internal static bool[] Workable(IReadOnlyList<bool> open, bool[,] can, out bool[] blocked)
        {
            int lines = open != null ? open.Count : 0;
            var good = new bool[lines];
            blocked = new bool[lines];
            int villagers = can != null ? can.GetLength(0) : 0;
            for (int line = 0; line < lines; line++)
            {
                if (!open[line]) continue;
                // A null can table makes every open line workable and none blocked.
                bool any = can == null;
                // Lines past the table's second dimension count as no villager able.
                for (int villager = 0; villager < villagers && !any; villager++) any = line < can.GetLength(1) && can[villager, line];
                good[line] = any;
                blocked[line] = !any;
            }
            return good;
        }

        /// <summary>
        /// Whether a dry reading is cleared: the villager moved farther than the work radius (at least a metre), or enough time has passed.
        /// </summary>
        internal static bool DryClears(float movedMeters, float workRadius, float seconds, float mostSeconds) =>
            movedMeters > Math.Max(1f, workRadius)
                        || seconds >= mostSeconds;

        /// <summary>Whether a trip is over, for any of its reasons.</summary>
        internal static bool TripDone(
            bool recalled,
            bool outOfDays,
            bool bagsFull,
            bool searchedOut) => recalled || outOfDays || bagsFull || searchedOut;

        /// <summary>Whether another trip follows: only a repeating one that was not recalled, still has days, and found something.</summary>
        internal static bool GoesAgain(bool repeat, bool recalled, bool outOfDays, bool foundNothing) => repeat && !recalled && !outOfDays && !foundNothing;

        /// <summary>The next stop of <paramref name="points"/>, wrapping; none where there is no route at all.</summary>
        internal static int NextStop(int stop, int points) => points <= 0 ? 0 : (Math.Max(0, stop) + 1) % points;

        /// <summary>Whether the stop just made is the last of the lap.</summary>
        internal static bool RouteDone(int stop, int points) => points > 0 && stop >= points - 1;

        /// <summary>Whether as many stops in a row read dry as the route has.</summary>
        internal static bool RouteWorkedOut(int dryStops, int points) => points > 0 && dryStops >= points;

        /// <summary>What a place is worth: one part per good it gives, each count clamped to <see cref="Plenty"/> and taken as a share of it, damped by the distance in kilometres. Negative counts and distances are clamped to zero.</summary>
        internal static float SiteScore(IReadOnlyList<int> counts, float metres)
        {
            if (counts == null) return 0f;
            float spare = 0f;
            // Counts are clamped to 0..Plenty, so 3 of one good and 20 of another give 3/8 + 1 =
            // 1.375.
            for (int i = 0; i < counts.Count; i++) { spare += Math.Min(Math.Max(0, counts[i]), Plenty) / (float)Plenty; }
            // The distance only damps the score: at 1000 m the score is halved, at 500 m it drops
            // to two thirds.
            return spare <= 0f ? 0f : spare / (1f + Math.Max(0f, metres) / 1000f);
        }

        /// <summary>The distance from one ring of the search to the next.</summary>
        internal static float SearchStepMeters(float radius) { return radius * 1.5f; }

        /// <summary>How many search points the whole rings within <paramref name="reach"/> hold.</summary>
        internal static int SearchSteps(float reach, float radius)
        {
            float step = SearchStepMeters(radius);
            if (step <= 0f || reach <= 0f) return 0;
            // Only whole rings count; with radius 10 the step is 15, so reach 40 holds 2 rings of
            // 6 and 8 points, 14 in all.
            int rings = (int)Math.Floor(reach / step);
            int steps = 0;
            for (int ring = 1; ring <= rings; ring++) steps += RingPoints(ring);
            return steps;
        }

        /// <summary><paramref name="step"/>'s own spot, as an offset from the chest - step 0 is the chest itself, and ring r's <c>4 + 2*r</c> points are spaced evenly around it at r steps of <see cref="SearchStepMeters"/>.</summary>
        internal static void SearchOffset(int step, float radius, out float x, out float z)
        {
            x = z = 0f;
            if (step <= 0) return;
            float spacing = SearchStepMeters(radius);
            int ring = 1, index = step - 1;
            // Steps count out ring by ring: steps 1 to 6 fill ring 1 and step 7 opens ring 2.
            while (index >= RingPoints(ring)) { index -= RingPoints(ring); ring++; }
            // The angle starts from +z, so index 0 of every ring lies straight along z.
            double angle = 2.0 * Math.PI * index / RingPoints(ring);
            x = (float)(Math.Sin(angle) * ring * spacing);
            z = (float)(Math.Cos(angle) * ring * spacing);
        }

        /// <summary>
        /// Each ring holds two more points than the last, so spacing stays even as the rings grow.
        /// </summary>
        private static int RingPoints(int ring) { return 4 + 2 * ring; }

    }

    /// <summary>What one trip on an order keeps per order line.</summary>
    internal sealed class OrderTrip
    {
        /// <summary>How many of each line's good are carried.</summary>
        internal int[] Carried;

        /// <summary>Which lines have read dry this trip.</summary>
        internal bool[] Dry;

        /// <summary>Which lines are blocked this trip.</summary>
        internal bool[] Blocked;

        /// <summary>How many goods are carried in all.</summary>
        internal int TotalCarried
        {
            // Carried must be set before this is read; a null array throws.
            get { int n = 0; foreach (int c in Carried) n += c; return n; }
        }

        /// <summary>Which lines are still open: those not dry.</summary>
        internal bool[] Open()
        {
            // Dry must be set; the open array has one entry per line.
            var open = new bool[Dry.Length];
            for (int l = 0; l < open.Length; l++) open[l] = !Dry[l];
            return open;
        }
    }
}
