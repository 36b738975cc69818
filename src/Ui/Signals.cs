using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui
{
    /// <summary>
    /// Values the screens are drawn from, watched through cheap reads such as a count or a save
    /// stamp, so a surface can tell whether anything it draws from has moved. The probes are
    /// cleared when the world resets.
    /// </summary>
    internal static class Signals
    {
        private static readonly List<Probe> Probes = new List<Probe>();

        static Signals()
        {
            // Probes belong to one world. A reset drops them, so reads are never made against a
            // world that is gone.
            WorldScoped.OnReset(Clear);
        }

        /// <summary>Registers a read whose value is compared each time the signals are sampled.</summary>
        internal static void Watch(Signal signal, Func<long> read)
        {
            // A null read is ignored rather than kept as a probe that would throw on every sample.
            if (read == null) return;
            Probes.Add(new Probe { Signal = signal, Read = read });
        }

        internal static void Clear() => Probes.Clear();

        /// <summary>The signals that moved since the last look, by comparing what they read now
        /// against what they read the last time, so a move is seen once however many times the
        /// strip is polled. A read that throws says nothing moved.</summary>
        internal static Signal Sample()
        {
            Signal moved = Signal.None;
            foreach (Probe probe in Probes)
            {
                long now;
                try { now = probe.Read(); }
                catch { continue; }
                // The first read only primes a probe, so a newly watched value does not count as
                // moved.
                if (probe.Primed && now != probe.Last) moved |= probe.Signal;
                // Last is updated after every successful read, so each move is reported once.
                probe.Last = now;
                probe.Primed = true;
            }
            return moved;
        }

        private sealed class Probe
        {
            internal Signal Signal;
            internal Func<long> Read;
            internal long Last;
            internal bool Primed;
        }
    }
}
