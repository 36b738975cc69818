// Plain stand-in for the PlanBuild plug-in (marcopogo.PlanBuild), written from the bridges' calls
// (PlanBuildBridge, PlanTotemBridge): a "<piece>_planned" prefab for each building piece, whose
// PlanPiece keeps in its ZDO what has been put in and becomes the real piece on Build; the plan's
// StandardInventory over a real Inventory; and the Plan Totem, a chest that feeds the plans in its
// reach. A host loads it as BepInEx loads another plug-in: its class on a GameObject.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PlanBuild
{
    [BepInPlugin("marcopogo.PlanBuild", "PlanBuild", "1.0.0")]
    public sealed class PlanBuildPlugin : BaseUnityPlugin
    {
        private static GameObject _holder;

        // Woken before the world, it waits for the game's prefabs; woken in a running world, it plans them at once.
        private void Awake()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += AddPlans;
            if (ZNetScene.instance != null) AddPlans();
        }

        private void OnDestroy() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= AddPlans;

        // The game's pieces are there: each building piece gets its plan, and the totem is added.
        private static void AddPlans()
        {
            if (_holder != null) Object.Destroy(_holder);
            _holder = new GameObject("_PlanBuildPrefabs");
            _holder.SetActive(false);
            foreach (var prefab in ZNetScene.instance.m_prefabs.ToList())
            {
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null || prefab.GetComponent<WearNTear>() == null || prefab.GetComponent<ZNetView>() == null) continue;
                var plan = Prefab(prefab.name + "_planned", piece.m_name);
                plan.AddComponent<WearNTear>();
                plan.AddComponent<Plans.PlanPiece>().originalPiece = piece;
            }
            var totem = Prefab(Plans.PlanTotem.PrefabName, "$piece_plan_totem").AddComponent<Plans.PlanTotem>();
            totem.m_name = "$piece_plan_totem";
            totem.m_width = 5;
            totem.m_height = 3;
        }

        private static GameObject Prefab(string name, string token)
        {
            var made = new GameObject(name);
            made.transform.SetParent(_holder.transform, false);
            made.AddComponent<ZNetView>();
            made.AddComponent<BoxCollider>();
            made.AddComponent<Piece>().m_name = token;
            ZNetScene.instance.AddPrefab(made);
            return made;
        }
    }
}

namespace PlanBuild.Plans
{
    /// <summary>A planned piece: it asks for its original's materials, keeps what it was given in its ZDO,
    /// and becomes the original when built.</summary>
    public class PlanPiece : MonoBehaviour
    {
        /// <summary>How near a built station of the right kind has to stand, as the game's build range.</summary>
        private const float StationRange = 20f;

        public Piece originalPiece;
        public float m_maxSupport;

        private ZNetView m_nview;

        private void Awake() => m_nview = GetComponent<ZNetView>();

        private static string Key(string shared) => "PlanBuild.resource_" + shared;

        private int Added(string shared) => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(Key(shared)) : 0;

        /// <summary>What the plan still wants, by the items' shared names.</summary>
        public Dictionary<string, int> GetRemaining()
        {
            var remaining = new Dictionary<string, int>();
            foreach (var requirement in originalPiece.m_resources)
            {
                if (requirement?.m_resItem == null) continue;
                string shared = requirement.m_resItem.m_itemData.m_shared.m_name;
                remaining[shared] = requirement.m_amount - Added(shared);
            }
            return remaining;
        }

        /// <summary>Takes from the inventory as much of each material as the plan still wants; true when anything went in.</summary>
        public bool AddAllMaterials(StandardInventory inventory)
        {
            if (m_nview == null || !m_nview.IsValid()) return false;
            bool added = false;
            foreach (var wanted in GetRemaining())
            {
                int taken = Mathf.Min(wanted.Value, inventory.m_inventory.CountItems(wanted.Key));
                if (taken <= 0) continue;
                inventory.m_inventory.RemoveItem(wanted.Key, taken);
                m_nview.GetZDO().Set(Key(wanted.Key), Added(wanted.Key) + taken);
                added = true;
            }
            return added;
        }

        public bool HasAllResources() => GetRemaining().Values.All(left => left <= 0);

        /// <summary>The stand-in world has no load model: a plan is held up by the ground under it or by a built piece beneath.</summary>
        public bool HasSupport()
        {
            Vector3 at = transform.position;
            bool held = ZoneSystem.instance != null && at.y - ZoneSystem.instance.GetGroundHeight(at) < 0.5f
                || Object.FindObjectsOfType<WearNTear>().Any(w => w.GetComponent<PlanPiece>() == null
                    && Utils.DistanceXZ(w.transform.position, at) < 1f && at.y - w.transform.position.y is > 0f and < 2f);
            m_maxSupport = held ? 100f : 0f;
            return held;
        }

        public bool HasRequiredCraftingStationInRange()
        {
            var station = originalPiece.m_craftingStation;
            return station == null || Object.FindObjectsOfType<CraftingStation>().Any(s => s.m_name == station.m_name
                && s.GetComponent<ZNetView>() != null && Vector3.Distance(s.transform.position, transform.position) <= StationRange);
        }

        /// <summary>The original piece stands where the plan stood, made by the creator, and the plan goes.</summary>
        public void Build(long creator)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            var built = Object.Instantiate(originalPiece.gameObject, transform.position, transform.rotation);
            built.GetComponent<Piece>().SetCreator(creator);
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>The plan's hold on a real inventory.</summary>
        public class StandardInventory
        {
            internal readonly Inventory m_inventory;

            public StandardInventory(Inventory inventory) => m_inventory = inventory;
        }
    }

    /// <summary>A chest that feeds the plans in its reach from what is put in it, and builds those that are whole.</summary>
    public class PlanTotem : Container
    {
        internal const string PrefabName = "piece_plan_totem";

        public float m_radius = 30f;

        /// <summary>What the plans in reach still want, by shared name.</summary>
        public Dictionary<string, int> m_remainingRequirements = new Dictionary<string, int>();

        private void Start() => InvokeRepeating(nameof(Work), 1f, 1f);

        public bool InRange(GameObject plan) => plan != null && Vector3.Distance(plan.transform.position, transform.position) <= m_radius;

        private void Work()
        {
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            m_remainingRequirements.Clear();
            foreach (var plan in Object.FindObjectsOfType<PlanPiece>().Where(p => InRange(p.gameObject)))
            {
                if (view.GetZDO().GetBool("enabled", true)) plan.AddAllMaterials(new PlanPiece.StandardInventory(GetInventory()));
                if (plan.HasAllResources() && plan.HasSupport() && plan.HasRequiredCraftingStationInRange())
                {
                    plan.Build(GetComponent<Piece>().GetCreator());
                    continue;
                }
                foreach (var left in plan.GetRemaining().Where(l => l.Value > 0))
                    m_remainingRequirements[left.Key] = m_remainingRequirements.TryGetValue(left.Key, out int sum) ? sum + left.Value : left.Value;
            }
        }
    }
}
