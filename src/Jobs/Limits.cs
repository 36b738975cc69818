using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>The one answer to "would this pass bring more than <see cref="KolonyStock"/> allows",
    /// asked of a settlement's store and of a station's input list alike. Crafting and smelting go
    /// through <see cref="StationWants"/>/<see cref="StationDone"/>, the forage made a tree go
    /// through <see cref="YieldWanted(Settlement, IList{string})"/>, and a walker through
    /// <see cref="Settle"/>.</summary>
    internal static class Limits
    {
        /// <summary>Is a station producing <paramref name="product"/> allowed to run (the
        /// settlement still wants it)? No settlement or no product passes - there is
        /// no rule about it.</summary>
        internal static bool StationWants(Settlement colony, string product)
            => !colony.IsValid || string.IsNullOrEmpty(product) || KolonyStock.Wanted(colony, product);

        /// <summary>Has this station already brought in everything allowed?
        /// True only when it HAS inputs and EVERY one of the products they make is over the
        /// settlement's limit. <paramref name="read"/> overrides the station's own settings - the
        /// pass being run - so the check matches the run it guided; with none, the stored
        /// settings.</summary>
        internal static bool StationDone(Settlement colony, StructureRecord record,
                                         StructureSettings read = null)
        {
            // An explicit pass overrides the stored settings even when it has no inputs, so the
            // check follows the run that was actually guided.
            StructureSettings settings = read ?? record?.Settings;
            // No inputs, no settlement or no limits at all means "not done": a station with
            // nothing to bring in is never reported as finished.
            if (!colony.IsValid || settings?.Input == null || settings.Input.Count == 0
                || !KolonyStock.Any(colony))
                return false;
            // All() on a non-empty list: one input whose product is still wanted keeps the station
            // running.
            return settings.Input.All(item
                => !StationWants(colony, ProcessingOptions.ProductOf(record.Prefab, item)));
        }

        /// <summary>Remember one settled piece as worked on (see <see cref="KolonyStock.Settle"/>).</summary>
        internal static void Settle(Colony colony, string item) => KolonyStock.Settle(colony, item);

        /// <summary>Is any of these yields still wanted? A hand-in job always runs. A job with an
        /// order runs for the first ordered yield among <paramref name="yields"/> unless that yield
        /// is limited and full; with no ordered yield among them it does not run. Any other job
        /// obeys its settlement's limits.</summary>
        /// <remarks>A villager's order stamp is authoritative, and it rules BEFORE the colony read. No
        /// colony does not bar the order - there are no limits to obey.</remarks>
        internal static bool YieldWanted(JobContext context, IList<string> yields)
        {
            // A hand-in outranks every limit, even with no colony, so it is checked before the
            // order stamp.
            if (context.Job != null && context.Job.ForOrder) return true; // a hand-in: the run brings what it came for
            if (context.Job != null && context.Job.OrderFor.Count > 0 && context.Colony != null
                && context.Colony.State.IsValid)
            {
                // Only the first ordered yield present in this pass decides; later orders are
                // never looked at once one matches.
                foreach (string want in context.Job.OrderFor)
                {
                    if (yields == null || !yields.Contains(want))
                        continue;
                    // Limited AND full -> skip. Everything else -> proceed.
                    if (!KolonyStock.Limited(context.Colony, want)
                        || KolonyStock.Wanted(context.Colony, want))
                        return true;
                    // Recorded before returning so the skip is reported against the ordered item,
                    // not whichever item the settlement rules would have named.
                    JobStock.Skipped(want);
                    return false; // limited + full -> skip
                }
                // An order whose items are all absent from these yields bars the job rather than
                // falling back to the settlement's limits.
                return false;
            }
            // No order, or no valid colony, falls through to the settlement's own limits.
            return YieldWanted(context.Colony, yields);
        }

        internal static bool YieldWanted(Settlement colony, IList<string> yields)
        {
            // With no limits set anywhere, every yield is wanted.
            if (!colony.IsValid || !KolonyStock.Any(colony)) return true;
            string limited = null;
            bool wanted = LimitRules.YieldWanted(yields,
                item => KolonyStock.Limited(colony, item),
                item =>
                {
                    // The lambda runs for limited items; returning true marks the item as full.
                    // The first full item is captured as the one to report.
                    if (KolonyStock.Wanted(colony, item)) return false;
                    if (limited == null) limited = item;
                    return true;
                });
            // Only a refusal caused by a full limit is recorded; a refusal with no full item
            // leaves no skip behind.
            if (!wanted && limited != null) JobStock.Skipped(limited);
            return wanted;
        }
    }
}
