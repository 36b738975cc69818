using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Tend
{
    /// <summary>The decidable middle of the tending verdict: which state wins is plain logic.</summary>
    internal static class TendRules
    {
        /// <summary>The ceiling for a line with no limit written.</summary>
        internal const int DefaultLimit = 50;

        /// <summary>
        /// In the order a working day meets them. The limit comes before the station it
        /// cooks on, so one at its own limit is Enough rather than reading as a kitchen fault.
        /// </summary>
        internal static LineVerdict Verdict(ProductFacts facts, string station, string raw, string fuel)
        {
            // A product with no way to be made is Nowhere, whatever the limit or station say; a
            // dish is told apart so the line can say it belongs to the cook.
            if (!facts.Made)
            {
                return facts.MadeInCook
                    ? new LineVerdict(LineState.Nowhere, LineWhy.MadeInCook, null)
                    : new LineVerdict(LineState.Nowhere, LineWhy.NoRecipe, null);
            }
            // Checked before the station, so a product at its limit reads Enough even where no
            // station stands.
            if (!facts.UnderLimit)
            {
                return new LineVerdict(LineState.Enough, LineWhy.None, null);
            }
            // Station, then raw, then fuel: only the first missing one is named, and the name
            // passed for it becomes the verdict's subject.
            if (!facts.Station)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoStation, station);
            }
            if (!facts.Raw)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoRaw, raw);
            }
            if (!facts.Fuel)
            {
                return new LineVerdict(LineState.Blocked, LineWhy.NoFuel, fuel);
            }
            return LineVerdict.Go;
        }

        /// <summary>Whether a fire is wanting wood right now.</summary>
        internal static bool FiresWanted(FireMode mode, bool night) =>
            mode == FireMode.Always || (mode == FireMode.AfterDark && night);

        /// <summary>
        /// What a whole line's fires say they want, from how many have fuel set and how
        /// many of those are only wanted at night. With none fuelled, no fire is kept.
        /// </summary>
        internal static FireMode FiresFrom(int fuelled, int onlyAtNight)
        {
            if (fuelled <= 0)
            {
                return FireMode.Off;
            }
            // Night-only wins on a tie or better: 1 of 2 fuelled fires gives AfterDark, 1 of 3
            // gives Always, 0 fuelled gives Off.
            return onlyAtNight * 2 >= fuelled ? FireMode.AfterDark : FireMode.Always;
        }
    }
}
