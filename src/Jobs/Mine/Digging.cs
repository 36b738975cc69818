using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs.Mine
{
    // The pick against a vein that is not in the open. The vein's part top must be
    // buried under the ground, the vein must be away from built pieces, and it must not
    // be indoors. When all of that holds, one hit spawns the pick's terrain-hit object at
    // ground level above the part, the same way a player's dig does.

    internal static class Digging
    {
        // How many spots have been dug per vein, cleared when the world resets.
        static readonly Dictionary<ZDOID, int> Dug = new Dictionary<ZDOID, int>();

        // Reused buffer for the overlap query.
        static readonly Collider[] Near = new Collider[64];

        static Digging()
        {
            // Counts are per world, so vein ids from an earlier world do not carry over.
            WorldScoped.OnReset(Dug.Clear);
        }

        // True when the hit was spent digging toward this vein rather than mining its
        // part. The caller must consider that hit done.
        internal static bool Try(
            ZDOID vein,
            Vector3 part,
            Collider partCollider,
            ItemDrop.ItemData pick,
            out string activity)
        {
            activity = null;

            if (ZoneSystem.instance == null || vein.IsNone()) return false;

            GameObject spawn = pick?.m_shared?.m_spawnOnHitTerrain;
            // A pick with no terrain-hit object cannot dig. The hit falls through to normal
            // mining.
            if (spawn == null) return false;

            float groundY = ZoneSystem.instance.GetGroundHeight(part);
            Vector3 at = new Vector3(part.x, groundY, part.z);
            // Uses the collider's top when there is one, otherwise the part's position.
            float top = partCollider != null ? partCollider.bounds.max.y : part.y;

            // A vein never dug reads as 0.
            Dug.TryGetValue(vein, out int already);
            if (!DigRules.Digs(DigRules.Buried(top, groundY), already, NearBuilt(at), Floors.Indoors(part.y)))
                return false;

            Object.Instantiate(spawn, at, Quaternion.identity);
            // Clearing drops every vein's count, so each one starts again from zero.
            if (Dug.Count > 512) Dug.Clear();
            Dug[vein] = already + 1;

            Log.Info($"[mine] dug toward a buried vein at {at:F0} ({already + 1} of {DigRules.MostDigs})");
            activity = "the vein is buried - digging to it";
            return true;
        }

        // True when a built piece is within clearance of the spot.
        static bool NearBuilt(Vector3 at)
        {
            // Mask -1 covers every layer, and triggers count. Only the first 64 colliders are
            // looked at.
            int hit = Physics.OverlapSphereNonAlloc(at, DigRules.PieceClearance, Near, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hit; i++)
                if (Near[i] != null && Near[i].GetComponentInParent<Piece>() != null) return true;
            return false;
        }
    }
}
