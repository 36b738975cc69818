using System;
using System.Collections.Generic;

namespace Jalnolor.Core
{
    // What has to be forgotten when a world is left: each registers how once.
    internal static class WorldScoped
    {
        private static readonly List<Action> Resets = new List<Action>();

        internal static void OnReset(Action reset)
        {
            // An equal delegate is ignored, so registering the same Clear twice still runs it once
            // per reset.
            if (reset == null || Resets.Contains(reset)) return;
            Resets.Add(reset);
        }

        internal static void ResetAll()
        {
            foreach (var reset in Resets) reset();
        }

        internal static int Count => Resets.Count;
    }
}
