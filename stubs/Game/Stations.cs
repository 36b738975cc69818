// Plain stand-in for the game's stations (Container, Fireplace, CookingStation, Fermenter, Smelter,
// Beehive, SapCollector), written from the plug-in's calls. Each keeps its state in its ZDO the
// way the plug-in reads it: a chest's items as bytes, fuel and on/off under the game's keys; the
// owner of the object advances it frame by frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What the stations share: their view, the time and handing out what they made.</summary>
internal static class StationClock
{
    internal static bool Mine(ZNetView view) => view != null && view.IsValid() && view.IsOwner();

    internal static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>Puts a stack of the prefab's item into the world at the point, in stacks no larger than its own.</summary>
    internal static void Drop(ItemDrop prefab, int amount, Vector3 at)
    {
        if (prefab == null) return;
        var item = prefab.m_itemData.Clone();
        item.m_dropPrefab = prefab.gameObject;
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            ItemDrop.DropItem(item, stack, at, Quaternion.identity);
            amount -= stack;
        }
    }

    /// <summary>Takes one of the item from the user's inventory; false when they have none.</summary>
    internal static bool TakeOne(Humanoid user, ItemDrop prefab)
    {
        var inventory = user != null && prefab != null ? user.GetInventory() : null;
        var item = inventory?.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == prefab.m_itemData.m_shared.m_name);
        return item != null && inventory.RemoveOneItem(item);
    }

    internal static string PrefabOf(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : string.Empty;
}

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private byte[] m_shownData;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        Load();
    }

    /// <summary>Takes up what another hand wrote into the ZDO.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!ReferenceEquals(m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null), m_shownData)) Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void Load()
    {
        m_loading = true;
        try
        {
            m_shownData = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
            if (m_shownData != null && m_shownData.Length > 0) m_inventory.Load(new ZPackage(m_shownData));
            else m_inventory.RemoveAll();
        }
        finally
        {
            m_loading = false;
        }
    }

    /// <summary>The owner writes the items into the ZDO whenever they change.</summary>
    private void Save()
    {
        if (m_loading || !StationClock.Mine(m_nview)) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_shownData = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
    }

    private bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        var piece = GetComponentInParent<Piece>();
        return piece == null || piece.GetCreator() == playerID;
    }

    /// <summary>The holder of the chest hands it to the asking machine when the player may open it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!StationClock.Mine(m_nview) || !CheckAccess(playerID)) return;
        // In the game, the holder of the chest also refuses a chest that is in use and sends the
        // asker a reply saying whether it may open. This stub does neither: it only hands the
        // ZDO's ownership to the asker and sends nothing back.
        m_nview.GetZDO().SetOwner(uid);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var player = user as Player;
        if (hold || player == null || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestOpen", player.GetPlayerID());
        return CheckAccess(player.GetPlayerID());
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        GetHoverName() + (m_inventory.NrOfItems() == 0 ? " (empty)" : string.Empty) + PieceNames.Use("Open");
}

public partial class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    private EffectArea[] m_burningAreas = new EffectArea[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_burningAreas = GetComponentsInChildren<EffectArea>(true).Where(a => (a.m_type & EffectArea.Type.Burning) != 0).ToArray();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    /// <summary>The owner burns the fuel down; the fire's burning areas are live while it burns.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel && IsBurning())
        {
            // The game's fire burns fuel by the network time that has passed since its last
            // recorded update, so it catches up after being unloaded. This stub burns fuel only by
            // frame time, and only while the owner has the fire loaded.
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) - Time.deltaTime / Mathf.Max(0.01f, m_secPerFuel);
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel));
        }
        bool burning = IsBurning();
        foreach (var area in m_burningAreas)
            if (area != null) area.enabled = burning;
    }

    private bool IsOn() => !m_canTurnOff || m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;

    public bool IsBurning()
    {
        if (m_nview == null || !m_nview.IsValid() || !IsOn()) return false;
        return m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    }

    private void RPC_AddFuel(long sender)
    {
        if (!StationClock.Mine(m_nview)) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
    }

    private void RPC_ToggleOn(long sender)
    {
        if (!StationClock.Mine(m_nview)) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (alt && m_canTurnOff)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (m_infiniteFuel || !m_canRefill || !StationClock.TakeOne(user, m_fuelItem)) return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, false);
    }

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        string state = m_infiniteFuel ? string.Empty : " ( " + Mathf.CeilToInt(fuel) + "/" + Mathf.RoundToInt(m_maxFuel) + " )";
        return GetHoverName() + state + (m_canRefill && !m_infiniteFuel ? PieceNames.Use("Add fuel") : string.Empty);
    }
}

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// The game's cooking station also has a burnt state, reached when a done item is left on too
    /// long. This stub has no such state, so a done item stays done until it is taken.
    /// </summary>
    public enum Status { NotDone, Done }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public bool m_requireFire;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public EffectList m_doneEffect = new EffectList();

    private ZNetView m_nview;
    private string[] m_slotVisuals = new string[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_slotVisuals = new string[m_slots.Length];
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    /// <summary>The owner cooks what lies on the slots while the station has its fire and fuel.</summary>
    private void Update()
    {
        if (!StationClock.Mine(m_nview) || !CanCook()) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cookedTime, out Status status, out bool doneEffectShown);
            if (string.IsNullOrEmpty(item) || status != Status.NotDone) continue;
            var conversion = m_conversion.FirstOrDefault(c => c?.m_from != null && c.m_from.gameObject.name == item);
            if (conversion == null || conversion.m_to == null) continue;
            cooking = true;
            // Cooking time grows here by frame time only. The game instead counts the network time
            // that has passed since the station's last update.
            cookedTime += Time.deltaTime;
            if (cookedTime < conversion.m_cookTime)
            {
                SetSlot(i, item, cookedTime, Status.NotDone, false);
                continue;
            }
            SetSlot(i, conversion.m_to.gameObject.name, cookedTime, Status.Done, true);
            m_doneEffect.Create(m_slots[i] != null ? m_slots[i].position : transform.position, Quaternion.identity);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, conversion.m_to.gameObject.name);
        }
        if (cooking && m_useFuel)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / Mathf.Max(0.01f, m_secPerFuel)));
    }

    private bool CanCook()
    {
        if (m_useFuel && GetFuel() <= 0f) return false;
        if (!m_requireFire) return true;
        var points = m_fireCheckPoints.Where(p => p != null).ToList();
        if (points.Count == 0) return EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius) != null;
        return points.All(p => EffectArea.IsPointInsideArea(p.position, EffectArea.Type.Burning, m_fireCheckRadius) != null);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    /// <summary>What lies on a slot, kept in the ZDO: the item's prefab name, how long it has cooked, whether it is done
    /// and whether its done effect was played.</summary>
    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool doneEffectShown)
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        itemName = zdo != null ? zdo.GetString("slot" + slot, string.Empty) : string.Empty;
        cookedTime = zdo != null ? zdo.GetFloat("slot" + slot + "_time", 0f) : 0f;
        status = zdo != null ? (Status)zdo.GetInt("slot" + slot + "_status", 0) : Status.NotDone;
        doneEffectShown = zdo != null && zdo.GetBool("slot" + slot + "_shown", false);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool doneEffectShown)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName ?? string.Empty);
        zdo.Set("slot" + slot + "_time", cookedTime);
        zdo.Set("slot" + slot + "_status", (int)status);
        zdo.Set("slot" + slot + "_shown", doneEffectShown);
    }

    /// <summary>Whether the item is one the station makes.</summary>
    public bool IsItemDone(string itemName) =>
        !string.IsNullOrEmpty(itemName) && m_conversion.Any(c => c?.m_to != null && c.m_to.gameObject.name == itemName);

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!StationClock.Mine(m_nview) || !m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == itemName)) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string held, out _, out _, out _);
            if (!string.IsNullOrEmpty(held)) continue;
            SetSlot(i, itemName, 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, itemName);
            return;
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (!StationClock.Mine(m_nview) || GetFuel() + 1f > m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    /// <summary>What a slot shows; the stand-in draws nothing and keeps the name.</summary>
    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        if (slot >= 0 && slot < m_slotVisuals.Length) m_slotVisuals[slot] = item;
    }

    /// <summary>Taking the first done item into the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !StationClock.Mine(m_nview) || user == null) return false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string held, out _, out Status status, out _);
            // Here the taker must own the station, and the item goes straight into their
            // inventory. In the game, the request goes to the owner by RPC, and the owner spawns
            // the done item into the world.
            if (status != Status.Done || user.GetInventory().AddItem(held, 1, 1, 0, 0L, string.Empty) == null) continue;
            SetSlot(i, string.Empty, 0f, Status.NotDone, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, string.Empty);
            return true;
        }
        return false;
    }

    /// <summary>Putting a raw item on a free slot, or fuel in.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || item == null) return false;
        string prefab = StationClock.PrefabOf(item);
        if (m_useFuel && m_fuelItem != null && prefab == m_fuelItem.gameObject.name)
        {
            if (GetFuel() + 1f > m_maxFuel || !user.GetInventory().RemoveOneItem(item)) return false;
            m_nview.InvokeRPC("RPC_AddFuel");
            return true;
        }
        if (!m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == prefab)) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("RPC_AddItem", prefab);
        return true;
    }

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        int busy = 0;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string held, out _, out _, out _);
            if (!string.IsNullOrEmpty(held)) busy++;
        }
        return GetHoverName() + " ( " + busy + "/" + m_slots.Length + " )" + PieceNames.Use("Take");
    }

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Ready }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 60f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private static readonly int s_content = "Content".GetStableHashCode();
    private static readonly int s_startTime = "StartTime".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private string GetContent() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_content, string.Empty) : string.Empty;

    public Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        // The game stores the start time as date ticks and holds fermentation while the fermenter
        // lacks cover. This stub stores seconds as a float and ignores cover, so a fermenter
        // placed anywhere ferments.
        double started = m_nview.GetZDO().GetFloat(s_startTime, 0f);
        return StationClock.Now() - started >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!StationClock.Mine(m_nview) || GetStatus() != Status.Empty) return;
        if (!m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == name)) return;
        m_nview.GetZDO().Set(s_content, name);
        m_nview.GetZDO().Set(s_startTime, (float)StationClock.Now());
    }

    /// <summary>The owner pours what is ready out at the tap.</summary>
    private void RPC_Tap(long sender)
    {
        if (!StationClock.Mine(m_nview) || GetStatus() != Status.Ready) return;
        var conversion = m_conversion.FirstOrDefault(c => c?.m_from != null && c.m_from.gameObject.name == GetContent());
        m_nview.GetZDO().Set(s_content, string.Empty);
        if (conversion == null) return;
        StationClock.Drop(conversion.m_to, conversion.m_producedItems, transform.position + Vector3.up * 0.5f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || GetStatus() != Status.Ready) return false;
        m_nview.InvokeRPC("RPC_Tap");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        string prefab = StationClock.PrefabOf(item);
        if (m_nview == null || !m_nview.IsValid() || GetStatus() != Status.Empty) return false;
        if (!m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == prefab)) return false;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        m_nview.InvokeRPC("RPC_AddItem", prefab);
        return true;
    }

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName() + " ( " + GetStatus().ToString().ToLowerInvariant() + " )";

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }
}

public partial class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public float m_maxFuel = 10f;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;

    private static readonly int s_queued = "queued".GetStableHashCode();
    private static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    private static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    private static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    /// <summary>The owner bakes the first ore of the queue while there is fuel for it.</summary>
    private void Update()
    {
        if (!StationClock.Mine(m_nview) || GetQueueSize() == 0) return;
        if (m_fuelItem != null && GetFuel() < m_fuelPerProduct) return;
        var zdo = m_nview.GetZDO();
        // Baking time grows by frame time only. The game's smelter instead adds the network time
        // that has passed since its last update, so it also progresses for time it was unloaded.
        float timer = zdo.GetFloat(s_bakeTimer, 0f) + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            zdo.Set(s_bakeTimer, timer);
            return;
        }
        zdo.Set(s_bakeTimer, 0f);
        string ore = TakeOre();
        if (m_fuelItem != null) zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        var conversion = m_conversion.FirstOrDefault(c => c?.m_from != null && c.m_from.gameObject.name == ore);
        if (conversion?.m_to == null) return;
        string made = conversion.m_to.gameObject.name;
        if (zdo.GetString(s_spawnOre, string.Empty) != made && GetProcessedQueueSize() > 0) RPC_EmptyProcessed(0L);
        zdo.Set(s_spawnOre, made);
        zdo.Set(s_spawnAmount, GetProcessedQueueSize() + 1);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public int GetQueueSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_queued, 0) : 0;
    public int GetProcessedQueueSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_spawnAmount, 0) : 0;

    private string TakeOre()
    {
        var zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        string first = zdo.GetString("item0", string.Empty);
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i, string.Empty));
        zdo.Set("item" + (queued - 1), string.Empty);
        zdo.Set(s_queued, queued - 1);
        return first;
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!StationClock.Mine(m_nview) || GetQueueSize() >= m_maxOre) return;
        if (!m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == name)) return;
        int queued = GetQueueSize();
        m_nview.GetZDO().Set("item" + queued, name);
        m_nview.GetZDO().Set(s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!StationClock.Mine(m_nview) || m_fuelItem == null || GetFuel() + 1f > m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    /// <summary>The owner puts what was made out at the output.</summary>
    private void RPC_EmptyProcessed(long sender)
    {
        if (!StationClock.Mine(m_nview) || GetProcessedQueueSize() == 0) return;
        var zdo = m_nview.GetZDO();
        string made = zdo.GetString(s_spawnOre, string.Empty);
        var prefab = m_conversion.Select(c => c?.m_to).FirstOrDefault(to => to != null && to.gameObject.name == made);
        StationClock.Drop(prefab, GetProcessedQueueSize(), transform.position + Vector3.up * 0.5f);
        zdo.Set(s_spawnAmount, 0);
        zdo.Set(s_spawnOre, string.Empty);
    }

    private string Name => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => Name + " ( " + GetQueueSize() + "/" + m_maxOre + " )" + PieceNames.Use("Add ore");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() =>
        Name + " ( " + Mathf.FloorToInt(GetFuel()) + "/" + Mathf.RoundToInt(m_maxFuel) + " )" + PieceNames.Use("Add fuel");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverEmptyOre() => Name + " ( " + GetProcessedQueueSize() + " ready )" + PieceNames.Use("Empty");

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

/// <summary>What a beehive and a sap collector share: a level that grows with time up to a most, taken out at once.</summary>
internal static class Gathering
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();

    internal static int Level(ZNetView view) => view != null && view.IsValid() ? view.GetZDO().GetInt(s_level, 0) : 0;

    internal static void Grow(ZNetView view, float secPerUnit, int most)
    {
        if (!StationClock.Mine(view)) return;
        var zdo = view.GetZDO();
        int level = zdo.GetInt(s_level, 0);
        if (level >= most) return;
        // The game's beehive fills only in a fitting biome with enough free space around it, and
        // its sap collector fills only while attached to the root it needs; both count network
        // time. In this stub, either fills wherever it is placed, by frame time.
        float product = zdo.GetFloat(s_product, 0f) + Time.deltaTime;
        if (product >= secPerUnit)
        {
            product -= secPerUnit;
            zdo.Set(s_level, level + 1);
        }
        zdo.Set(s_product, product);
    }

    internal static void Extract(ZNetView view, ItemDrop item, Vector3 at)
    {
        if (!StationClock.Mine(view)) return;
        int level = Level(view);
        if (level <= 0) return;
        view.GetZDO().Set(s_level, 0);
        StationClock.Drop(item, level, at);
    }
}

public partial class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 60f;
    public ItemDrop m_honeyItem;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private void Update() => Gathering.Grow(m_nview, m_secPerUnit, m_maxHoney);

    public int GetHoneyLevel() => Gathering.Level(m_nview);

    private void RPC_Extract(long caller) =>
        Gathering.Extract(m_nview, m_honeyItem, transform.position + Vector3.up * 0.5f);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetHoneyLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => PieceNames.Of(this, m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName() + " ( " + GetHoneyLevel() + "/" + m_maxHoney + " )" + PieceNames.Use("Extract");
}

public partial class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sap collector";
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public ItemDrop m_spawnItem;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private void Update() => Gathering.Grow(m_nview, m_secPerUnit, m_maxLevel);

    public int GetLevel() => Gathering.Level(m_nview);

    private void RPC_Extract(long caller) =>
        Gathering.Extract(m_nview, m_spawnItem, transform.position + Vector3.up * 0.5f);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => PieceNames.Of(this, m_name);

    public string GetHoverText() => GetHoverName() + " ( " + GetLevel() + "/" + m_maxLevel + " )" + PieceNames.Use("Extract");
}
