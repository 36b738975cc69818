/*
 * Compares Time.time with a stored moment: Due once it passes, Rearm pushes it seconds ahead,
 * Reset makes it due at once.
 */
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>A repeating timer on game time.</summary>
    internal struct Cadence
    {
        private float _next;

        internal bool Due => Time.time >= _next;

        internal void Rearm(float seconds) => _next = Time.time + seconds;

        internal bool Overdue(float by) => Time.time - _next >= by;

        internal void Reset() => _next = 0f;
    }
}
