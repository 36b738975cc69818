using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A field's ground changes when it is sown, so a field still standing is still ground. It
    /// goes when its ground is all grass again - hoed at some point, then let go to turf.
    /// </summary>
    internal static class FieldUpkeep
    {
        // One look a minute apart per settlement.
        private const float EverySeconds = 60f;

        /// <summary>
        /// With a 2 m step a circle of radius r is sampled on a grid; radius 10 gives an 11 by 11
        /// grid, of which about 80 points fall inside the circle.
        /// </summary>
        private const float Step = 2f;   // fine enough that a single hoed tile counts
        private const int LooksToGo = 2; // two bare looks in a row before a field goes

        /// <summary>
        /// Keyed by settlement, so each settlement keeps its own minute between looks.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LookedAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Counts bare looks per field id; a hoed look removes the count, so the looks must come in
        /// a row.
        /// </summary>
        private static readonly Dictionary<string, int> Bare = new Dictionary<string, int>();

        static FieldUpkeep() { WorldScoped.OnReset(() => { LookedAt.Clear(); Bare.Clear(); }); }

        internal static void Sweep(Colony colony)
        {
            if (colony == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!ModConfig.FieldGoesWhenRegrassed.Value) return;
            ColonyState state = colony.State;
            ZDOID id = state.KolonyId;
            if (id.IsNone()) return;
            float then;
            // A settlement not looked at before has no entry and is looked at straight away.
            if (LookedAt.TryGetValue(id, out then) && Time.time - then < EverySeconds) return;
            LookedAt[id] = Time.time;

            foreach (WorkAreaRecord a in WorkAreas.Fields(state))
            {
                Vector3 centre = WorkAreas.CentreOf(a);
                // A field whose ground is not loaded is skipped and its count is left as it is, so
                // an unloaded field is never taken as bare.
                if (Heightmap.FindHeightmap(centre) == null) continue;
                if (AnyHoed(centre, a.Radius)) { Bare.Remove(a.Id); continue; }
                int bare;
                Bare.TryGetValue(a.Id, out bare);
                Bare[a.Id] = ++bare;
                // With LooksToGo at 2, the first bare look only counts; the second removes the
                // field, at least a minute after the first.
                if (bare < LooksToGo) continue;
                Bare.Remove(a.Id);
                string why;
                WorkAreas.Remove(state, a.Id, out why);
                Log.Info($"[areas] {a.Name} at ({centre.x:0}, {centre.z:0}) is all grass again - removed");
            }
        }

        /// <summary>Any ground in the circle that is hoed - a plot the sowing could work.</summary>
        private static bool AnyHoed(Vector3 centre, float radius)
        {
            for (float dx = -radius; dx <= radius; dx += Step)
                for (float dz = -radius; dz <= radius; dz += Step)
                {
                    // Only the points inside the circle count; the corners of the square are
                    // skipped.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    if (FieldPrefab.GroundOk(new Vector3(centre.x + dx, centre.y, centre.z + dz))) return true;
                }
            return false;
        }
    }
}
