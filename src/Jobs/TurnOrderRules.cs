using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The order actors are dealt work in: by need band first, then whoever was served
    /// longest ago, then the nearer one. Ties keep the caller's order.
    /// </summary>
    internal static class TurnOrderRules
    {
        /// <summary>The width of one need band, in seconds of how little remains.</summary>
        internal const double NeedBandSeconds = 60d;

        /// <summary>The band shared by every need with time to spare.</summary>
        internal const int ComfortBand = 5;

        /// <summary>
        /// Indices into the caller's lists, ordered by who comes first, without need bands.
        /// </summary>
        internal static int[] Order(IList<float> servedAt, IList<float> distance)
            => Order(null, servedAt, distance);

        /// <summary>
        /// Need band first, then the earliest served, then the shortest distance, then
        /// the caller's own order.
        /// </summary>
        internal static int[] Order(IList<int> needBand, IList<float> servedAt, IList<float> distance)
        {
            // The served times set the count; with none, the order is empty.
            int count = servedAt == null ? 0 : servedAt.Count;
            int[] order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;

            System.Array.Sort(order, delegate (int a, int b)
            {
                // An index past the band list counts as band 0.
                int bandA = needBand != null && a < needBand.Count ? needBand[a] : 0;
                int bandB = needBand != null && b < needBand.Count ? needBand[b] : 0;
                int band = bandA.CompareTo(bandB);
                if (band != 0) return band;
                // The earlier served time comes first, so whoever has waited longest goes ahead.
                int hungrier = servedAt[a].CompareTo(servedAt[b]);
                if (hungrier != 0) return hungrier;
                // A missing distance counts as 0 and sorts ahead of any measured one.
                float da = distance != null && a < distance.Count ? distance[a] : 0f;
                float db = distance != null && b < distance.Count ? distance[b] : 0f;
                int near = da.CompareTo(db);
                // The index tie-break keeps the caller's order, since Array.Sort alone does not.
                return near != 0 ? near : a.CompareTo(b);
            });
            return order;
        }

        /// <summary>
        /// The band a need falls into from how long it has to run out: one band per
        /// minute, 0 once it has run out, and the comfort band at five minutes or more
        /// (or no reading).
        /// </summary>
        internal static int NeedBand(double secondsLeft)
        {
            // NaN is tested first: every comparison with NaN is false, so it would otherwise reach
            // Floor.
            if (double.IsNaN(secondsLeft) || secondsLeft >= 300d) return ComfortBand;
            if (secondsLeft <= 0d) return 0;
            // 150 seconds left gives band 2, 59 gives band 0 as if run out, 299 gives band 4.
            return (int)System.Math.Floor(secondsLeft / NeedBandSeconds);
        }

        /// <summary>
        /// The index after the option just served on a rota - wrapping to the start, and
        /// skipping anything the caller says cannot serve now. An option not on the rota
        /// starts from the beginning. -1 when nothing on the rota serves now.
        /// </summary>
        internal static int Next(IList<string> options, string last, System.Func<string, bool> usable)
        {
            if (options == null || options.Count == 0) return -1;
            // A last option not on the rota gives -1, so stepping starts at index 0.
            int from = string.IsNullOrEmpty(last) ? -1 : options.IndexOf(last);
            for (int step = 1; step <= options.Count; step++)
            {
                // With three options and the last at index 2, step 1 wraps to 0; the last one
                // itself comes round at the final step.
                int at = ((from < 0 ? -1 : from) + step) % options.Count;
                if (at < 0) at += options.Count;
                if (usable == null || usable(options[at])) return at;
            }
            return -1;
        }
    }
}
