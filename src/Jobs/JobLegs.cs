using System;
using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    internal static class JobLegs  // crossing into a leg restarts it. One rule, every kind.
    {
        /// <summary>
        /// True only when the two differ. An equal value means the leg is already under way and
        /// must not be restarted.
        /// </summary>
        internal static bool Entering<TState>(TState recorded, TState leg) where TState : struct, Enum
        {
            return !EqualityComparer<TState>.Default.Equals(recorded, leg);
        }
    }
}
