// Plain stand-in for the game's resources in the world (Pickable, Plant, Destructible, TreeBase,
// TreeLog, MineRock, MineRock5, DropTable, DropOnDestroyed), written from the plug-in's calls.
// They keep their health and state in their ZDO, take damage from a HitData and drop what their
// DropTable says; a pick gives its items to the picker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public float m_dropChance = 1f;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>One stack for each entry, of a size between its least and most; nothing when the chance fails.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        if (UnityEngine.Random.value > m_dropChance) return items;
        foreach (var drop in m_drops)
        {
            var itemDrop = drop?.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) continue;
            var item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = UnityEngine.Random.Range(drop.m_stackMin, Math.Max(drop.m_stackMin, drop.m_stackMax) + 1);
            if (item.m_stack > 0) items.Add(item);
        }
        return items;
    }

    /// <summary>Puts what the table gives into the world around the point.</summary>
    internal void DropAt(Vector3 point)
    {
        foreach (var item in GetDropListItems())
        {
            var at = point + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f;
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
        }
    }

    public partial class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void OnDestroyed() => m_dropWhenDestroyed.DropAt(transform.position);
}

/// <summary>What the things that are struck share: health in the ZDO, and coming down when it is spent.</summary>
internal static class Struck
{
    internal static bool Mine(ZNetView view) => view != null && view.IsValid() && view.IsOwner();

    /// <summary>The blow that lands after the tool tier: false when it does not bite.</summary>
    internal static bool Blow(ZNetView view, float fullHealth, float damage, out float health)
    {
        health = view.GetZDO().GetFloat(ZDOVars.s_health, fullHealth);
        if (damage <= 0f) return false;
        health -= damage;
        view.GetZDO().Set(ZDOVars.s_health, health);
        return true;
    }

    /// <summary>The object goes, its ZDO with it; what it drops on destruction lies where it stood.</summary>
    internal static void Fall(Component what)
    {
        var drop = what.GetComponent<DropOnDestroyed>();
        if (drop != null) drop.OnDestroyed();
        ZNetScene.instance.Destroy(what.gameObject);
    }

    /// <summary>The damage of a type after the modifier: none when immune or ignored.</summary>
    internal static float Modified(float damage, HitData.DamageModifier modifier) =>
        modifier == HitData.DamageModifier.Immune || modifier == HitData.DamageModifier.Ignore ? 0f : damage;
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (!Struck.Mine(m_nview) || hit == null || hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage() - hit.m_damage.m_pickaxe + Struck.Modified(hit.m_damage.m_pickaxe, m_damages.m_pickaxe);
        if (!Struck.Blow(m_nview, m_health, damage, out float health) || health > 0f) return;
        Struck.Fall(this);
    }
}

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Chopping: at no health left the tree drops its table and goes.</summary>
    public void Damage(HitData hit)
    {
        if (!Struck.Mine(m_nview) || hit == null || hit.m_toolTier < m_minToolTier) return;
        if (!Struck.Blow(m_nview, m_health, hit.m_damage.m_chop, out float health) || health > 0f) return;
        m_dropWhenDestroyed.DropAt(transform.position);
        Struck.Fall(this);
    }
}

public partial class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (!Struck.Mine(m_nview) || hit == null || hit.m_toolTier < m_minToolTier) return;
        if (!Struck.Blow(m_nview, m_health, hit.m_damage.m_chop, out float health) || health > 0f) return;
        m_dropWhenDestroyed.DropAt(transform.position);
        Struck.Fall(this);
    }
}

public partial class MineRock : MonoBehaviour
{
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (!Struck.Mine(m_nview) || hit == null || hit.m_toolTier < m_minToolTier) return;
        if (!Struck.Blow(m_nview, m_health, hit.m_damage.m_pickaxe, out float health) || health > 0f) return;
        m_dropItems.DropAt(transform.position);
        Struck.Fall(this);
    }
}

/// <summary>
/// A rock of several parts, one for each collider beneath it. The health of every part sits in the
/// ZDO as one packed string: a count, then each part's health. A spent part drops the table and goes.
/// </summary>
public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;
    private Collider[] m_parts = new Collider[0];
    private float[] m_partHealth = new float[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_parts = GetComponentsInChildren<Collider>(true);
        m_partHealth = Enumerable.Repeat(m_health, m_parts.Length).ToArray();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!LoadHealth() && m_nview.IsOwner()) SaveHealth();
        UpdateSupport();
    }

    private bool LoadHealth()
    {
        string packed = m_nview.GetZDO().GetString(ZDOVars.s_health, string.Empty);
        if (string.IsNullOrEmpty(packed)) return false;
        var pkg = new ZPackage(Convert.FromBase64String(packed));
        int count = pkg.ReadInt();
        for (int i = 0; i < count && i < m_partHealth.Length; i++) m_partHealth[i] = pkg.ReadSingle();
        return true;
    }

    private void SaveHealth()
    {
        var pkg = new ZPackage();
        pkg.Write(m_partHealth.Length);
        foreach (float health in m_partHealth) pkg.Write(health);
        m_nview.GetZDO().Set(ZDOVars.s_health, pkg.GetBase64());
    }

    /// <summary>The struck part is the hit's collider, or the part nearest the hit's point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!Struck.Mine(m_nview) || hit == null || hit.m_toolTier < m_minToolTier || m_parts.Length == 0) return;
        LoadHealth();
        int part = Array.IndexOf(m_parts, hit.m_hitCollider);
        if (part < 0)
        {
            float best = float.MaxValue;
            for (int i = 0; i < m_parts.Length; i++)
            {
                if (m_partHealth[i] <= 0f || m_parts[i] == null) continue;
                float distance = Vector3.Distance(m_parts[i].ClosestPoint(hit.m_point), hit.m_point);
                if (distance < best)
                {
                    best = distance;
                    part = i;
                }
            }
        }
        if (part < 0 || m_partHealth[part] <= 0f || hit.m_damage.m_pickaxe <= 0f) return;
        m_partHealth[part] -= hit.m_damage.m_pickaxe;
        if (m_partHealth[part] <= 0f) m_dropItems.DropAt(m_parts[part].bounds.center);
        SaveHealth();
        UpdateSupport();
    }

    /// <summary>Spent parts leave the rock; with none left the rock goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        for (int i = 0; i < m_parts.Length; i++)
        {
            if (m_parts[i] == null || m_partHealth[i] > 0f) continue;
            if (m_parts[i].gameObject != gameObject) m_parts[i].gameObject.SetActive(false);
            else m_parts[i].enabled = false;
        }
        if (m_partHealth.All(h => h <= 0f) && Struck.Mine(m_nview)) ZNetScene.instance.Destroy(gameObject);
    }
}

public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public EffectList m_pickEffector = new EffectList();
    public bool m_pickEffectAtSpawnPoint;
    public float m_spawnOffset = 0.5f;
    public float m_aggravateRange;
    public float m_respawnTimeMinutes;

    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        Show(m_nview.GetZDO().GetBool(s_picked, false));
    }

    /// <summary>Follows the ZDO, and the owner lets a picked one grow back after its respawn time.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool picked = m_nview.GetZDO().GetBool(s_picked, false);
        if (picked != m_picked) Show(picked);
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview.IsOwner()) return;
        double pickedAt = m_nview.GetZDO().GetFloat(s_pickedTime, 0f);
        if (StationClock.Now() - pickedAt >= m_respawnTimeMinutes * 60f) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    private void Show(bool picked) => m_picked = picked;

    public Vector3 GetSpawnOffset() => Vector3.up * m_spawnOffset;

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_picked && m_itemPrefab != null;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The owner picks: the picker is the local player's character when the pick is this machine's
    /// own, else the sender's. The items go into the picker's inventory where they fit and fall
    /// at the spawn point where they do not.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked || !m_nview.IsOwner()) return;
        ZDOID picker = sender == ZNet.GetUID() ? Player.m_localPlayer.GetZDOID() : PeerCharacter(sender);
        var who = picker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(picker);
        var inventory = who != null && who.TryGetComponent(out Humanoid humanoid) ? humanoid.GetInventory() : null;

        Vector3 spawn = transform.position + GetSpawnOffset();
        Give(inventory, m_itemPrefab, m_amount + bonus, spawn);
        foreach (var item in m_extraDrops.GetDropListItems()) Give(inventory, item.m_dropPrefab, item.m_stack, spawn);

        m_pickEffector.Create(m_pickEffectAtSpawnPoint ? spawn : transform.position, Quaternion.identity);
        if (m_aggravateRange > 0f) BaseAI.AggravateAllInArea(transform.position, m_aggravateRange, BaseAI.AggravatedReason.Theif);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    private static ZDOID PeerCharacter(long sender)
    {
        var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        return peer != null ? peer.m_characterID : ZDOID.None;
    }

    private static void Give(Inventory inventory, GameObject prefab, int amount, Vector3 spawn)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return;
        if (inventory != null && inventory.CanAddItem(prefab, amount) && inventory.AddItem(prefab.name, amount, 1, 0, 0L, string.Empty) != null)
            return;
        StationClock.Drop(drop, amount, spawn);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        Show(picked);
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(s_picked, picked);
        if (picked) m_nview.GetZDO().Set(s_pickedTime, (float)StationClock.Now());
    }

    public string GetHoverName()
    {
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        string shown = drop != null ? drop.m_itemData.m_shared.m_name : Utils.GetPrefabName(gameObject);
        return Localization.instance != null ? Localization.instance.Localize(shown) : shown;
    }

    public string GetHoverText() => m_picked ? string.Empty : GetHoverName() + PieceNames.Use("Pick");
}

public partial class Plant : MonoBehaviour
{
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, Ticks());
        InvokeRepeating("UpdateGrowth", 1f, 10f);
    }

    /// <summary>ZNet time in the game's 100 ns ticks.</summary>
    private static long Ticks() => (long)(StationClock.Now() * TimeSpan.TicksPerSecond);

    /// <summary>How long this plant takes: between the least and the most, fixed for the plant by its ZDO.</summary>
    private float GrowTime()
    {
        var rng = new System.Random((int)m_nview.GetZDO().m_uid.ID);
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)rng.NextDouble());
    }

    /// <summary>Once grown the owner puts the grown prefab in its place.</summary>
    private void UpdateGrowth()
    {
        if (!StationClock.Mine(m_nview) || m_grownPrefabs.Length == 0) return;
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        if (planted == 0L || (Ticks() - planted) / (double)TimeSpan.TicksPerSecond < GrowTime()) return;
        var grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
