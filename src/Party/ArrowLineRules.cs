using System;

namespace Jalnolor.Party
{
    /// <summary>The one obstruction test a villager's arrow stops on.</summary>
    internal static class ArrowLineRules
    {
        /// <summary>The layers a villager's shot stops on.</summary>
        internal static readonly string[] Stopping =
        {
            "terrain",
            "static_solid",
            "piece",
        };

        /// <summary>Is the named layer one that stops a shot? A blank name answers no.</summary>
        internal static bool Stops(string layer)
        {
            if (string.IsNullOrEmpty(layer)) return false;
            // Exact, case-sensitive match against the layers that stop a shot.
            return Array.IndexOf(Stopping, layer) >= 0;
        }
    }
}
