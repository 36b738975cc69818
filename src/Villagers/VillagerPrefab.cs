using Jotunn.Managers;
using Jalnolor.Core;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// The villager's body: a humanoid the creature AI walks, dressed through its equipment, with
    /// the bag VillagerInventory keeps and the Villager that thinks its day. A fallen villager
    /// leaves a body, as a player does.
    /// </summary>
    internal static class VillagerPrefab
    {
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribed first so the prefab is built only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(VillagerLifecycle.PrefabName);
            // The body the walk plans for (Journey.Body.Standard).
            CapsuleCollider capsule = prefab.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = VillagerNav.Height;
            capsule.center = new Vector3(0f, VillagerNav.Height / 2f, 0f);

            Humanoid body = prefab.AddComponent<Humanoid>();
            body.m_faction = Character.Faction.Players;
            body.m_health = ModConfig.VillagerMaxHealth.Value;
            // Walk, jog and run; each villager's pace is scaled from these, and a carried walk goes at the run.
            body.m_walkSpeed = 1.6f;
            body.m_speed = 4f;
            body.m_runSpeed = 6f;

            prefab.AddComponent<MonsterAI>();
            prefab.AddComponent<VisEquipment>();
            prefab.AddComponent<ZSyncAnimation>();
            Container bag = prefab.AddComponent<Container>();
            bag.m_width = VillagerInventory.Width;
            bag.m_height = VillagerInventory.Height;
            prefab.AddComponent<VillagerAnimation>();
            prefab.AddComponent<Villager>();

            VillagerRagdoll.Give(body);
            PrefabManager.Instance.AddPrefab(prefab);
            Log.Info($"Registered prefab '{VillagerLifecycle.PrefabName}'");
        }
    }
}
