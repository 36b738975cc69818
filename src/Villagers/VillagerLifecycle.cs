using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// How a villager comes into a colony, comes back to it and leaves it, and what happens to
    /// the bag they carry on the way.
    /// </summary>
    internal static class VillagerLifecycle
    {
        internal const string PrefabName = "Jalnolor_Villager";

        /// <summary>How far from the hearth a newcomer may be placed.</summary>
        private const float BesideMeters = 8f;

        /// <summary>The names a newcomer is given, one the colony has not used where it can.</summary>
        private static readonly string[] Names =
        {
            "Ada", "Alvar", "Asa", "Bera", "Bjorn", "Dagny", "Eir", "Egil", "Frida", "Gunnar",
            "Gyda", "Halla", "Hakon", "Ingrid", "Ivar", "Jora", "Knut", "Liv", "Leif", "Ragna",
            "Runa", "Sigrid", "Sten", "Sune", "Thora", "Tove", "Ulf", "Vidar", "Yrsa", "Orm",
        };

        /// <summary>
        /// A new villager for the colony, standing beside its hearth, named and at home there;
        /// null when the prefab is not there yet or the colony refuses them.
        /// </summary>
        internal static Villager Spawn(Colony colony)
        {
            if (colony == null || ZNetScene.instance == null) return null;
            GameObject prefab = Prefab();
            if (prefab == null)
            {
                Log.Warning("[villager] no " + PrefabName + " prefab - nobody was spawned");
                return null;
            }

            // With no free ground beside the hearth the newcomer stands in front of it.
            if (!StandBeside(colony, out Vector3 where)) where = colony.transform.position + colony.transform.forward * 3f;
            GameObject made = Object.Instantiate(prefab, where, Quaternion.identity);
            if (made == null) return null;
            // A villager the colony refuses is destroyed through ZNetScene, so its record goes too.
            if (!made.TryGetComponent(out ZNetView view) || !view.IsValid()
                || !colony.Register(ColonyMemberKind.Villager, view))
            {
                Log.Warning("[villager] " + colony.State.Name + " would not take a new villager; removing it");
                ZNetScene.instance.Destroy(made);
                return null;
            }

            VillagerState state = new VillagerState(view.GetZDO());
            state.SetName(FreeName(colony));
            state.SetHome(where);
            PersistentZdoReference.Ensure(view.GetZDO());
            Log.Info("[villager] " + state.Name + " joined " + colony.State.Name + $" at ({where.x:0}, {where.z:0})");
            return made.TryGetComponent(out Villager villager) ? villager : null;
        }

        /// <summary>The villager a death record describes, on their feet again at <paramref name="where"/>.</summary>
        internal static Villager Respawn(Colony colony, Vector3 where, DeathRecord record)
        {
            if (colony == null || record == null) return null;
            return VillagerSnapshot.Restore(colony, where, VillagerSnapshot.From(record));
        }

        /// <summary>
        /// A villager leaves the colony for good: drops the bag where they are, gives up their bed
        /// and is gone. False when the record cannot be taken for editing here.
        /// </summary>
        internal static bool Remove(Colony colony, ZDOID villager)
        {
            if (colony == null || villager.IsNone()) return false;
            ZDO zdo = Records.Zdo(villager);
            if (zdo != null && !Ownership.Edit(zdo)) return false;
            string name = VillagerRoster.Name(villager);

            GameObject body = Records.Instance(villager);
            if (body != null) DropLoadedBag(body);
            else if (zdo != null) DropStoredBag(zdo, zdo.GetPosition());

            colony.Unregister(ColonyMemberKind.Villager, villager);
            // A bed with its owner gone is nobody's.
            StructureRecord bed = SettlementIndex.BedOf(colony, villager);
            if (bed != null)
            {
                ColonyOperations.EditSettings(colony, bed.Id, settings =>
                {
                    settings.Sleeper = ZDOID.None;
                    settings.SleeperToken = string.Empty;
                });
            }
            JobMemory.ForgetAll(villager);

            if (body != null) ZNetScene.instance.Destroy(body);
            else if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
            Log.Info("[villager] " + name + " left " + colony.State.Name);
            return true;
        }

        /// <summary>A free spot on built ground beside the hearth, where a body fits.</summary>
        internal static bool StandBeside(Colony colony, out Vector3 where)
        {
            where = Vector3.zero;
            if (colony == null) return false;
            Vector3 hearth = colony.transform.position;
            return Journey.SafeSpotIn(new Circle(hearth, BesideMeters), hearth + colony.transform.forward * 3f,
                VillagerNav.Agent, Journey.Body.Standard, out where);
        }

        /// <summary>Everything in a loaded villager's bag, dropped at their feet; the bag is left empty.</summary>
        internal static void DropLoadedBag(GameObject villager)
        {
            if (villager == null) return;
            ZNetView view = Records.View(villager);
            Inventory bag = villager.TryGetComponent(out Container container) ? container.GetInventory() : null;
            // A body without a bag of its own still has the one on its record.
            if (bag == null)
            {
                if (view != null && view.IsValid()) DropStoredBag(view.GetZDO(), villager.transform.position);
                return;
            }

            Drop(bag.GetAllItems(), villager.transform.position);
            bag.RemoveAll();
            if (view != null && view.IsValid()) VillagerInventory.SetStored(view.GetZDO(), string.Empty);
        }

        /// <summary>Everything in an unloaded villager's stored bag, dropped at <paramref name="where"/>; the record is left empty.</summary>
        internal static void DropStoredBag(ZDO villager, Vector3 where)
        {
            if (villager == null) return;
            Drop(VillagerInventory.Stored(villager).GetAllItems(), where);
            VillagerInventory.SetStored(villager, string.Empty);
        }

        /// <summary>
        /// What the villager carries and wears, as stored text, taken off them: the body is left
        /// with an empty bag and an empty locker, so nothing is dropped or kept twice.
        /// </summary>
        internal static void TakeLoadedBag(GameObject villager, out string bag, out string gear)
        {
            bag = string.Empty;
            gear = string.Empty;
            ZNetView view = Records.View(villager);
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();

            if (villager.TryGetComponent(out Container container) && container.GetInventory() != null)
            {
                // The live bag is the one to read: the record may lag a change not yet saved.
                VillagerInventory.Persist(container, view);
                bag = VillagerInventory.Encoded(zdo);
                container.GetInventory().RemoveAll();
            }
            else
            {
                bag = VillagerInventory.Encoded(zdo);
            }
            gear = GearStore.Encoded(zdo);

            if (villager.TryGetComponent(out Villager body)) body.Gear()?.RemoveAll();
            VillagerInventory.SetStored(zdo, string.Empty);
            GearStore.ClearStored(zdo);
        }

        private static void Drop(List<ItemDrop.ItemData> items, Vector3 where)
        {
            // Copied first, so dropping never walks a list that changes under it.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(items))
            {
                if (item == null) continue;
                // A little up and scattered, so the pile does not land inside the ground or one spot.
                Vector3 scatter = new Vector3(Random.Range(-0.5f, 0.5f), 0.5f, Random.Range(-0.5f, 0.5f));
                ItemDrop.DropItem(item, 0, where + scatter, Quaternion.identity);
            }
        }

        private static GameObject Prefab()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            // Before the scene knows it, Jotunn's own registry may already hold it.
            return prefab != null ? prefab : global::Jotunn.Managers.PrefabManager.Instance?.GetPrefab(PrefabName);
        }

        private static string FreeName(Colony colony)
        {
            HashSet<string> taken = new HashSet<string>();
            foreach (ZDOID member in colony.State.GetMembers(ColonyMemberKind.Villager)) taken.Add(VillagerRoster.Name(member));
            List<string> free = new List<string>();
            foreach (string name in Names) if (!taken.Contains(name)) free.Add(name);
            // With every name used, names are shared.
            return free.Count > 0 ? free[Random.Range(0, free.Count)] : Names[Random.Range(0, Names.Length)];
        }
    }
}
