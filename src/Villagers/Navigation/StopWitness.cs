using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>Quem parou a andada: anota, logo depois de um quadro que andou, os métodos
    /// da stack viva, para que <see cref="Of"/> conte depois quem foi.</summary>
    internal static class StopWitness
    {
        // Por ai: o quadro e quem parou.
        private static readonly Dictionary<int, (float frame, string stopped)> Last
            = new Dictionary<int, (float, string)>();

        /// <summary>Anota os métodos que chamaram a parada de <paramref name="ai"/>, se ele
        /// acabou de andar.</summary>
        internal static void Saw(BaseAI ai)
        {
            // Only stops right after a frame that moved are recorded; other stops leave the
            // previous entry in place.
            if (ai == null) return;
            var walk = VillagerWalk.Of(ai);
            if (walk == null || !walk.MovedJustNow) return;
            // Skipping two frames leaves out this method and its direct caller, so the names start
            // further up the stack; at most three are kept, joined with " < ".
            var trace = new StackTrace(2, false);
            var names = new StringBuilder();
            for (int i = 0; i < trace.FrameCount && i < 3; i++)
            {
                var method = trace.GetFrame(i).GetMethod();
                // Frames without a method are skipped without taking a slot of their own, so fewer
                // than three names can appear.
                if (method == null) continue;
                if (names.Length > 0) names.Append(" < ");
                names.Append(method.DeclaringType != null ? method.DeclaringType.Name : "?")
                     .Append('.').Append(method.Name);
            }
            // Entries are keyed by instance id and never removed one by one, so the whole table is
            // dropped once it holds more than 256.
            if (Last.Count > 256) Last.Clear();
            Last[ai.GetInstanceID()] = (Time.time, names.ToString());
        }

        /// <summary>Lembrança da última parada do ai depois de andar.</summary>
        internal static string Of(BaseAI ai)
        {
            return ai != null && Last.TryGetValue(ai.GetInstanceID(), out var w)
                ? string.Format("last stopped after a move by {0} {1:0.0} s ago", w.stopped, Time.time - w.frame)
                : "never stopped after a move";
        }
    }
}
