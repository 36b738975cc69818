using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;

namespace Jalnolor.Resources.Farming
{
    /// <summary>Putting a plant in the ground the way a player's cultivator does: the ground read and broken through the
    /// game's own terrain, the seed taken from the bag, the plant set down where it has room and a climate to grow
    /// in.</summary>
    internal static class Sowing
    {
        /// <summary>The piece the cultivator lays to break ground; setting it down is what hoeing is.</summary>
        private const string BreakGroundPiece = "cultivate_v2";

        /// <summary>
        /// How far around a point the tilled share is read, and how many points on that ring.
        /// </summary>
        private const float TilledReach = 0.5f;
        private const int TilledPoints = 8;

        /// <summary>Whether the ground at a point takes this plant as it is: broken, where the plant needs it.</summary>
        internal static bool GroundIsReady(Plantable plant, Vector3 at)
        {
            if (plant == null) return false;
            return !plant.NeedsCultivated || FieldPrefab.GroundOk(at);
        }

        /// <summary>How much of the ground at a point is broken, from 0 to 1: the point itself and a ring around it,
        /// each counting alike. 0 where no ground is loaded.</summary>
        internal static float Cultivation(Vector3 at)
        {
            // The field stake's own reading of hoed earth, so a field and its sowing never disagree.
            int tilled = FieldPrefab.GroundOk(at) ? 1 : 0;
            for (int i = 0; i < TilledPoints; i++)
            {
                float angle = i * Mathf.PI * 2f / TilledPoints;
                Vector3 point = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * TilledReach;
                if (FieldPrefab.GroundOk(point)) tilled++;
            }
            return tilled / (float)(TilledPoints + 1);
        }

        /// <summary>Who holds the ground's changes at a point - the machine a broken patch is written by - in words,
        /// for the farm's log.</summary>
        internal static string GroundOwner(Vector3 at)
        {
            TerrainComp ground = TerrainComp.FindTerrainCompiler(at);
            ZNetView view = ground != null ? Records.View(ground) : null;
            // Ground nobody has changed yet has no record of its changes; the first change makes one.
            if (view == null) return "nobody yet";
            long owner = view.GetZDO().GetOwner();
            if (owner == 0L) return "nobody";
            return owner == ZDOMan.GetSessionID() ? "this machine" : "peer " + owner;
        }

        /// <summary>Breaks the ground at a point with the cultivator's own piece. True when it was laid; whether the
        /// ground took it shows on the next look.</summary>
        internal static bool Cultivate(Vector3 at)
        {
            GameObject hoe = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BreakGroundPiece) : null;
            if (hoe == null) return false;
            Quaternion facing = Quaternion.identity;
            Object.Instantiate(hoe, at, facing);
            PlaceEffects.Show(hoe.name, at, facing);
            return true;
        }

        /// <summary>Whether the plant has room and a climate at a point: nothing that stands within its spacing, and a
        /// biome it grows in. The ground's state is not asked; breaking it comes later.</summary>
        internal static bool Fits(Plantable plant, Vector3 at, out string why)
        {
            why = string.Empty;
            if (plant?.Prefab == null)
            {
                why = "nothing to plant";
                return false;
            }
            Heightmap ground = Heightmap.FindHeightmap(at);
            // Unloaded ground cannot be asked its biome; the field's own climate check has passed it already.
            if (ground != null && plant.Biomes != Heightmap.Biome.None)
            {
                Heightmap.Biome biome = ground.GetBiome(at, 0.02f, false);
                if ((plant.Biomes & biome) == 0)
                {
                    why = plant.Label + " does not grow in the " + biome;
                    return false;
                }
            }
            foreach (Collider near in Physics.OverlapSphere(at, plant.Spacing))
            {
                if (near == null) continue;
                // Anything grown or built takes the ground; grass, stones and the terrain itself do not.
                if (near.GetComponentInParent<Plant>() == null && near.GetComponentInParent<Pickable>() == null
                    && near.GetComponentInParent<Piece>() == null && near.GetComponentInParent<TreeBase>() == null) continue;
                why = "something stands within " + plant.Spacing.ToString("0.#") + " m";
                return false;
            }
            return true;
        }

        /// <summary>Sows one plant from the bag at a point: the seed is taken, and the plant is set down facing a
        /// random way. Nothing is taken when it cannot be sown.</summary>
        internal static SowResult Place(Plantable plant, Vector3 at, Inventory bag, out string said)
        {
            said = string.Empty;
            if (plant?.Prefab == null || bag == null)
            {
                said = "nothing to plant";
                return SowResult.Unworkable;
            }
            bool seeded = !string.IsNullOrEmpty(plant.Seed);
            if (seeded && Spending.Held(bag, plant.Seed) < plant.SeedCount)
            {
                said = "no " + plant.Seed + " in the bag";
                return SowResult.NoSeed;
            }
            if (!GroundIsReady(plant, at))
            {
                said = "the ground is not broken";
                return SowResult.Refused;
            }
            if (!Fits(plant, at, out string why))
            {
                said = why;
                return SowResult.Refused;
            }
            // The seed goes before the plant is set down, so a plant never stands for a seed not spent.
            if (seeded && !Spending.Spend(bag, plant.Seed, plant.SeedCount, out string lost))
            {
                said = lost;
                return SowResult.NoSeed;
            }
            Quaternion facing = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Object.Instantiate(plant.Prefab, at, facing);
            PlaceEffects.Show(plant.Prefab.name, at, facing);
            said = "sowed " + plant.Label;
            return SowResult.Sown;
        }
    }
}
