/*
 * Runs only on the server: at a configured interval in minutes it visits each colony and moves any
 * movable overflow into storage, logging colonies where something moved. A setting of zero or less
 * disarms the timer, and a later positive setting re-arms it.
 */
using Jalnolor.Core;
using Jalnolor.Jobs;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>Moves stranded overflow into storage on a timer, server-side.</summary>
    internal sealed class OverflowDriver : MonoBehaviour
    {
        internal static void Register(GameObject host) => host.AddComponent<OverflowDriver>();

        private Cadence _pass;
        private bool _armed;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            float minutes = ModConfig.OverflowAutoMoveMinutes.Value;
            if (minutes <= 0f) { _armed = false; return; }
            // The first armed frame only starts the countdown, so enabling the setting never
            // triggers an immediate pass.
            if (!_armed) { _armed = true; _pass.Rearm(minutes * 60f); return; }
            if (!_pass.Due) return;
            _pass.Rearm(minutes * 60f);

            foreach (Colony col in Kolony.EachOnce())
            {
                ColonyState s = col.State;
                if (OverflowStore.Of(s, out bool canMove).Empty || !canMove) continue;   // the common case; keep it cheap
                long moved = OverflowStore.MoveToStorage(s, string.Empty, out string report);
                // Passes that move nothing stay silent.
                if (moved > 0L) Log.Info("[overflow] " + s.Name + ": " + report);
            }
        }
    }
}
