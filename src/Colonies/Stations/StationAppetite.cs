using System;

namespace Jalnolor.Colonies.Stations
{
    // How much of a station's room one input is asked to fill, when several
    // inputs are at hand for it.
    internal static class StationAppetite
    {
        // The room is shared evenly among the inputs at hand, rounded up so no
        // input is asked for none. With room for 10 and three inputs at hand each
        // is asked for 4; with one input, or none counted, the whole room is asked.
        internal static int ShareOf(int amount, int routes)
        {
            if (routes <= 1 || amount <= 0) return amount;
            return Math.Max(1, (amount + routes - 1) / routes);
        }
    }
}
