using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Lines;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.KeepAlive
{
    // Which prefabs a kept zone loads. Everything else is left alone.
    internal static class LoadAllowlist
    {
        // What the jobs that exist ask to be kept: gathering loads what it forages, the farm loads
        // what it plants AND what it forages.
        internal struct Wants
        {
            internal bool Forage;
            internal bool Crops;

            // The wide allowlist, used when no colony has been looked at yet.
            internal static Wants Everything
            {
                get { return new Wants { Forage = true, Crops = true }; }
            }

            /// <summary>
            /// Packs the wants into bits, Forage as 1 and Crops as 2. Forage alone gives 1, a farm
            /// gives 3 and no wants gives 0, so each lineup has its own number.
            /// </summary>
            internal int Signature
            {
                get { return (Forage ? 1 : 0) | (Crops ? 2 : 0); }
            }
        }

        // A prefab NOT in the set does not load in a kept zone.
        private static readonly HashSet<int> Allowed = new HashSet<int>();

        // Is it a BEING. Different from the allowlist: that one is what a kept zone may load at
        // all, this is what counts as a creature.
        private static readonly HashSet<int> Living = new HashSet<int>();
        /// <summary>
        /// Solid and Ground are filled only by BuildLiving.
        /// </summary>
        private static readonly HashSet<int> Solid = new HashSet<int>();
        private static readonly HashSet<int> Ground = new HashSet<int>();

        // What the set was last assembled for, so that a change in the jobs shows it is stale.
        private static int _builtFor = -1;

        // The villagers' own body.
        private static readonly int VillagerPrefabHash = StringExtensionMethods.GetStableHashCode("Jalnolor_Villager");

        internal static int Count { get { return Allowed.Count; } }
        /// <summary>
        /// An empty set means either nothing was built or the last build found no scene. Both count
        /// as not ready.
        /// </summary>
        internal static bool IsReady { get { return Allowed.Count > 0; } }

        // True when the set was built for a different job lineup. The keep reads this before it
        // believes the set, because the jobs may change after the set was built.
        internal static bool Stale
        {
            // Stale is false while the set is empty, whatever the jobs. Each read calls Asked(),
            // which walks every colony and its jobs again.
            get { return IsReady && Asked().Signature != _builtFor; }
        }

        // Scans every prefab once.
        internal static void Rebuild()
        {
            // Cleared before the scene check, so a rebuild without a scene leaves IsReady false
            // instead of a set built for older wants.
            Allowed.Clear();

            if (ZNetScene.instance == null)
            {
                return;
            }

            // BuildLiving fills Living, Solid and Ground afresh, so IsCreature, IsSolid and
            // ShapesGround need not build them again.
            Clear();
            BuildLiving();

            Wants wants = Asked();
            // Recorded before the scan, for the exact wants the set is built from. Stale compares
            // this with a fresh Asked().
            _builtFor = wants.Signature;

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                if (Matters(prefab, wants))
                {
                    Allowed.Add(prefab.name.GetStableHashCode());
                }
            }

            List<string> included = new List<string>();

            if (wants.Forage)
            {
                included.Add("forage");
            }

            if (wants.Crops)
            {
                included.Add("crops");
            }

            Log.Info("[KeepAlive] allowlist covers " + Allowed.Count + " prefab(s); "
                + (included.Count == 0
                    ? "no growing things are kept"
                    : "kept zones hold " + string.Join(", ", included.ToArray()))
                + "; trees and rock load one at a time, while a villager works them");

            Audit(wants);
        }

        // Checks the set against the prefabs the jobs work. A missing hash means that work never
        // loads in a kept zone and the villager silently does nothing there.
        private static void Audit(Wants wants)
        {
            List<string> offending = new List<string>();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                if (Allowed.Contains(prefab.name.GetStableHashCode()))
                {
                    continue;
                }

                // Only prefabs some job works are worth warning about.
                string worker = WorkedBy(prefab, wants);

                if (worker.Length == 0)
                {
                    continue;
                }

                // Lists at most eight names. The ninth offender adds "..." and stops the scan, so
                // the list never holds more than nine entries.
                if (offending.Count < 8)
                {
                    offending.Add(prefab.name + " (" + worker + ")");
                }
                else
                {
                    offending.Add("...");
                    break;
                }
            }

            if (offending.Count == 0)
            {
                Log.Info("[KeepAlive] every prefab a job can work is one a kept zone loads");
                return;
            }

            Log.Warning("[KeepAlive] these are work to some job and would NOT load in a kept zone, "
                + "so that job will do nothing off-screen: " + string.Join(", ", offending.ToArray()));
        }

        /// <summary>
        /// The first matching test names the job, so a prefab that is both forage and a container
        /// reports Forage. Forage and crops count only when the wants ask for them. An empty string
        /// means no job works the prefab.
        /// </summary>
        private static string WorkedBy(GameObject prefab, Wants wants)
        {
            if (wants.Forage && Forageable.Classify(prefab) != ForageKind.None)
            {
                return "Forage";
            }

            if (wants.Crops && Planting.IsPlantable(prefab))
            {
                return "Farm";
            }

            if (prefab.GetComponent<Container>() != null)
            {
                return "Haul";
            }

            if (prefab.GetComponent<ItemDrop>() != null)
            {
                return "Haul";
            }

            if (prefab.GetComponent<CraftingStation>() != null)
            {
                return "Craft";
            }

            if (prefab.GetComponent<CookingStation>() != null)
            {
                return "Make";
            }

            if (prefab.GetComponent<Smelter>() != null || prefab.GetComponent<Fermenter>() != null
                || prefab.GetComponent<Fireplace>() != null)
            {
                return "Tend";
            }

            return string.Empty;
        }

        // Whether a live object's prefab is one a kept zone loads.
        internal static bool Contains(int prefabHash)
        {
            return Allowed.Contains(prefabHash);
        }

        // Whether an object of the named prefab would load in a kept zone for the given wants.
        internal static bool WouldLoad(string prefabName, Wants wants)
        {
            // An empty name or a missing scene gives false. The prefab is tested against the given
            // wants, not the built set, so the answer can differ from Contains when these wants
            // differ from the ones the set was built for.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            return prefab != null && Matters(prefab, wants);
        }

        // Whether a prefab is a being. Built lazily, on first ask.
        internal static bool IsCreature(int prefabHash)
        {
            // An empty Living set triggers a build. Without a scene it stays empty, and every
            // later call tries again.
            if (Living.Count == 0)
            {
                BuildLiving();
            }

            return Living.Contains(prefabHash);
        }

        // Whether a prefab IS the villagers' own body.
        internal static bool IsVillager(int prefabHash)
        {
            return prefabHash == VillagerPrefabHash;
        }

        private static void BuildLiving()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                int hash = prefab.name.GetStableHashCode();

                // The continue keeps a being out of Ground and Solid.
                if (prefab.GetComponent<Character>() != null)
                {
                    Living.Add(hash);
                    continue;
                }

                // Things that shape the ground: terrain modifiers and location proxies.
                if (prefab.GetComponent<TerrainComp>() != null || prefab.GetComponent<LocationProxy>() != null)
                {
                    Ground.Add(hash);
                }

                // Solid needs no Piece, Pickable or ItemDrop, one of the rock, tree, destructible
                // or static-physics components, and a collider on the prefab or a child. The true
                // argument counts inactive children too.
                if (prefab.GetComponent<Piece>() == null && prefab.GetComponent<Pickable>() == null && prefab.GetComponent<ItemDrop>() == null
                    && (prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null
                        || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<TreeBase>() != null
                        || prefab.GetComponent<TreeLog>() != null || prefab.GetComponent<StaticPhysics>() != null)
                    && prefab.GetComponentInChildren<Collider>(true) != null)
                {
                    Solid.Add(hash);
                }
            }
        }

        // A prefab with a physical body that is not a piece, pickable or drop.
        internal static bool IsSolid(int prefabHash)
        {
            if (Living.Count == 0)
            {
                BuildLiving();
            }

            return Solid.Contains(prefabHash);
        }

        // A prefab that shapes the ground: terrain a villager cuts, or a location proxy it stands atop.
        internal static bool ShapesGround(int prefabHash)
        {
            if (Living.Count == 0)
            {
                BuildLiving();
            }

            return Ground.Contains(prefabHash);
        }

        // The sets are read from this world's prefabs and jobs.
        static LoadAllowlist() => WorldScoped.OnReset(Clear);

        internal static void Clear()
        {
            // _builtFor is left as it was. With Allowed empty, Stale stays false until the next
            // Rebuild.
            Allowed.Clear();
            Living.Clear();
            Solid.Clear();
            Ground.Clear();
        }

        // What the jobs of every valid colony ask to be kept.
        internal static Wants Asked()
        {
            Wants wants = new Wants();
            // any turns true only for a valid colony. Valid colonies with no relevant jobs give
            // signature 0, while no valid colony at all gives Everything, signature 3.
            bool any = false;

            foreach (Colony colony in Colony.Instances)
            {
                if (colony == null || !colony.State.IsValid)
                {
                    continue;
                }

                any = true;

                foreach (JobDefinition job in JobsIndex.Current(colony))
                {
                    if (job == null)
                    {
                        continue;
                    }

                    switch (job.Kind)
                    {
                        case JobKind.Forage:
                            wants.Forage = true;
                            break;

                        case JobKind.Haul:
                            if (job.HaulForage)
                            {
                                wants.Forage = true;
                            }

                            break;

                        case JobKind.Gather:
                            // Gathering wants forage when it gathers from open ground, or when any
                            // of its lines is an item that the forage order gives.
                            if ((job.GatherFrom & GatherSource.OpenGround) != 0
                                || job.Lines.Exists(delegate(JobLine line) { return OrderPlan.Gives(line.Item, OrderJob.Forage); }))
                            {
                                wants.Forage = true;
                            }

                            break;

                        // A farm forages as well as plants, so it sets both.
                        case JobKind.Farm:
                            wants.Crops = true;
                            wants.Forage = true;
                            break;
                    }
                }
            }

            // With no colony to ask, the wide set is used.
            return any ? wants : Wants.Everything;
        }

        /// <summary>
        /// Structures, stations, terrain, camps, drops, villagers, colonies and work flags always
        /// load. Forage and crops load only when the wants ask for them.
        /// </summary>
        private static bool Matters(GameObject prefab, Wants wants)
        {
            // Pieces: buildings, workbenches, furnaces, chests, doors.
            if (prefab.GetComponent<Piece>() != null)
            {
                return true;
            }

            // Station, chest, kiln, and fire.
            if (prefab.GetComponent<Container>() != null || prefab.GetComponent<CraftingStation>() != null
                || prefab.GetComponent<Smelter>() != null || prefab.GetComponent<CookingStation>() != null
                || prefab.GetComponent<Fermenter>() != null || prefab.GetComponent<Fireplace>() != null)
            {
                return true;
            }

            // Where a colony builds must be terrain, not only the pieces left standing on it.
            if (prefab.GetComponent<TerrainComp>() != null)
            {
                return true;
            }

            // A camp is a location proxy, not a Piece.
            if (prefab.GetComponent<LocationProxy>() != null)
            {
                return true;
            }

            // Dropped items load whatever the wants.
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                return true;
            }

            if (wants.Forage && Forageable.Classify(prefab) != ForageKind.None)
            {
                return true;
            }

            // The crops the farm plants.
            if (wants.Crops && Planting.IsPlantable(prefab))
            {
                return true;
            }

            if (prefab.GetComponent<Villagers.Villager>() != null)
            {
                return true;
            }

            // The colony's place.
            if (prefab.GetComponent<Colony>() != null)
            {
                return true;
            }

            // The work-site marker.
            if (prefab.GetComponent<WorkFlag>() != null)
            {
                return true;
            }

            return false;
        }
    }
}
