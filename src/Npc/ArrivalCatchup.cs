using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// The first look at a hamlet after time has passed without you.
    ///
    /// Nothing was simulated while you were away, so some of the loss is given back now, against
    /// what the ledger says elapsed, and only as much as is obviously owed.
    ///
    /// What it credits, and nothing more:
    ///
    /// - Fire. A hearth you walk into comes back lit, at a fraction of its tank.
    /// - Food. A pantry you walk into comes back stocked toward a target.
    ///
    /// Structures and stations are not brought back: none of them decay while unloaded, so there
    /// is nothing of theirs to credit.
    ///
    /// The work is done muted (Core/Mute) so the changes it makes are not read back as the
    /// player's own.
    /// </summary>
    internal static class ArrivalCatchup
    {
        /// <summary>
        /// Credits what the absence is worth.
        /// </summary>
        internal static void Apply(Colony colony, double now)
        {
            if (colony == null) return;
            // A setting that is not bound counts as on; only an explicit false turns catch-up off.
            if (ModConfig.NpcArrivalCatchup != null && !ModConfig.NpcArrivalCatchup.Value) return;

            ColonyState state = colony.State;
            float capDays = ModConfig.NpcCatchupCapDays != null ? ModConfig.NpcCatchupCapDays.Value : 7f;
            float credited = AbsenceLedger.CreditedSeconds(now, state.LastVisit, capDays);
            // Absences shorter than ten minutes, or credited as nothing, are left alone.
            if (!AbsenceLedger.WorthDressing(credited)) return;

            // Exit sits in finally, so a throw during the catch-up cannot leave the mute held.
            Mute.Enter();
            try
            {
                LightFires(colony, credited, capDays);
                GrowPantry(state, credited, capDays);
                Log.Info($"[npc] '{state.Name}' caught up on {credited / 3600f:0.#}h of absence");
            }
            finally
            {
                Mute.Exit();
            }
        }

        // ---------------------------------------------------------------------

        /// <summary>
        /// Tops up every fireplace within the colony's radius, once per network view.
        /// </summary>
        private static void LightFires(Colony colony, float credited, float capDays)
        {
            Collider[] hits = Physics.OverlapSphere(
                colony.transform.position, colony.EffectiveRadius);

            // Several colliders can belong to one fireplace; the set makes sure each view is
            // topped up once.
            var seen = new HashSet<int>();
            foreach (Collider hit in hits)
            {
                var fire = hit.GetComponentInParent<Fireplace>();
                if (fire == null) continue;
                if (!fire.TryGetComponent(out ZNetView zView) || !zView.IsValid()) continue;
                if (!seen.Add(zView.GetInstanceID())) continue;

                // Ownership is taken before the ZDO is written, so the fuel value is written by
                // the side that owns it.
                Ownership.Edit(zView);
                float was = zView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                float add = AbsenceLedger.FuelToAdd(was, fire.m_maxFuel, credited, capDays);
                if (add > 0f) zView.GetZDO().Set(ZDOVars.s_fuel, was + add);
            }
        }

        /// <summary>
        /// Stocks the first storage chest villagers may take from. The three staples are counted
        /// together against one target, and what is owed is added as one staple.
        /// </summary>
        private static void GrowPantry(ColonyState state, float credited, float capDays)
        {
            if (ObjectDB.instance == null) return;
            int target = ModConfig.NpcPantryTarget != null ? ModConfig.NpcPantryTarget.Value : 30;

            foreach (StructureRecord structure in state.GetStructures())
            {
                if ((structure.Capabilities & StructureCapability.Storage) == 0) continue;
                // Only a chest villagers may take from counts as the pantry.
                if (!structure.Settings.MayTakeFrom) continue;

                Inventory inventory = StructureInventory.Live(structure.Id);
                if (inventory == null) continue;

                // All three staples count against a single target, whichever one the chest ends up
                // receiving.
                int have = Count(inventory, "Mushroom") + Count(inventory, "Raspberry") + Count(inventory, "Blueberries");
                int add = AbsenceLedger.FoodToAdd(have, target, credited, capDays);
                if (add > 0) Add(inventory, PickStaple(structure.Id), add);
                // The return sits inside the loop, so later storage is ignored even when this
                // chest took nothing.
                return; // only the first pantry chest is stocked
            }
        }

        /// <summary>
        /// The staple a chest is stocked with, picked from the chest's identity so that chests
        /// are not all stocked with the same food. Deterministic in the chest: the same one
        /// refills with the same food on every visit, and no index is persisted at all.
        /// </summary>
        private static string PickStaple(ZDOID chest)
        {
            string[] staples = { "Mushroom", "Raspberry", "Blueberries" };
            // Mixes the chest's id and user id into one number; the same chest always gives the
            // same index into the three staples.
            uint roll = (uint)((long)chest.ID ^ ((long)chest.UserID << 1));
            return staples[roll % (uint)staples.Length];
        }

        private static int Count(Inventory inventory, string prefabName)
        {
            // Counts by the shared display name, which is what inventory stacks hold, not by
            // prefab name.
            return inventory.CountItems(ItemName(prefabName), -1, true);
        }

        private static string ItemName(string prefabName)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            // Falls back to the prefab name when no such prefab or ItemDrop exists.
            return prefab != null && prefab.TryGetComponent(out ItemDrop drop) ? drop.m_itemData.m_shared.m_name : prefabName;
        }

        private static void Add(Inventory inventory, string prefabName, int count)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) return;

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            // Set so the added stack can drop back into the world as the right prefab.
            data.m_dropPrefab = prefab;
            data.m_stack = count;
            // Only when the whole stack fits.
            if (inventory.CanAddItem(data, -1)) inventory.AddItem(data);
        }
    }
}
