// Plain stand-in for the game's items (the rest of Inventory, ItemDrop, ItemDrop.ItemData,
// ObjectDB), written from the plug-in's calls: stacks sit on grid cells, stack by name, quality
// and world level, and are saved to and loaded from a ZPackage by their prefab's name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>The pieces a tool builds: the hammer's or the hoe's table.</summary>
public partial class PieceTable : MonoBehaviour
{
    public bool m_canRemovePieces = true;
}

public partial class Inventory
{
    private const int SaveVersion = 1;

    /// <summary>Stacks this inventory has put on a cell; the others get the first free cell when asked.</summary>
    private readonly HashSet<ItemDrop.ItemData> _placed = new HashSet<ItemDrop.ItemData>();

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public int NrOfItems() => _items.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public float GetTotalWeight() => _items.Sum(i => i.GetWeight());

    public void Changed(bool runAnimEffects, bool senderOnly) => Changed();

    /// <summary>Whether a stack of this prefab's item fits; a stack of -1 means the prefab's own.</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        if (stack > 0) item.m_stack = stack;
        return CanAddItem(item, item.m_stack);
    }

    /// <summary>The stack on this cell, or null.</summary>
    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        Place();
        return _items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    /// <summary>
    /// Adds a stack of the item whose prefab has this name: it tops up stacks of the same item,
    /// quality and world level first and takes free cells for the rest. The last stack it
    /// touched, or null when the name is unknown or nothing fits.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool silent = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0) return null;
        Place();
        ItemDrop.ItemData last = null;
        int left = stack;
        foreach (var same in _items.Where(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && i.m_quality == quality
                     && i.m_worldLevel == drop.m_itemData.m_worldLevel))
        {
            int moved = Math.Min(same.m_shared.m_maxStackSize - same.m_stack, left);
            if (moved <= 0) continue;
            same.m_stack += moved;
            left -= moved;
            last = same;
            if (left == 0) break;
        }
        while (left > 0 && FreeCell(out var cell))
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_pickedUp = pickedUp;
            item.m_durability = item.GetMaxDurability();
            item.m_gridPos = cell;
            left -= item.m_stack;
            _items.Add(item);
            _placed.Add(item);
            last = item;
        }
        if (last != null && !silent) Changed();
        return left == stack ? null : last;
    }

    /// <summary>Takes this many off the stack; the stack goes when it is spent.</summary>
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item) || amount <= 0) return;
        item.m_stack -= amount;
        if (item.m_stack <= 0) _items.Remove(item);
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!_items.Contains(item)) return false;
        RemoveItem(item, 1);
        return true;
    }

    /// <summary>How many of the item with this shared name the stacks hold; quality -1 counts every quality.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        _items.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Takes this many of the item with this shared name, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in _items.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) _items.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        _items.Clear();
        _placed.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        Place();
        pkg.Write(SaveVersion);
        var saved = _items.Where(i => i.m_dropPrefab != null).ToList();
        pkg.Write(saved.Count);
        foreach (var item in saved)
        {
            pkg.Write(Utils.GetPrefabName(item.m_dropPrefab));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? string.Empty);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>Replaces the stacks with the saved ones; items whose prefab ObjectDB does not know are left out.</summary>
    public void Load(ZPackage pkg)
    {
        _items.Clear();
        _placed.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var cell = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++) custom[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = cell;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            _items.Add(item);
            _placed.Add(item);
        }
        Changed();
    }

    /// <summary>Puts each stack this inventory has not placed yet, or that shares a cell, on the first free cell.</summary>
    private void Place()
    {
        _placed.RemoveWhere(i => !_items.Contains(i));
        var taken = new HashSet<Vector2i>();
        foreach (var item in _items)
        {
            bool inside = item.m_gridPos.x >= 0 && item.m_gridPos.x < _width && item.m_gridPos.y >= 0 && item.m_gridPos.y < _height;
            if (_placed.Contains(item) && inside && taken.Add(item.m_gridPos)) continue;
            _placed.Remove(item);
        }
        foreach (var item in _items)
        {
            if (_placed.Contains(item)) continue;
            if (FreeCell(taken, out var cell)) item.m_gridPos = cell;
            taken.Add(item.m_gridPos);
            _placed.Add(item);
        }
    }

    private bool FreeCell(out Vector2i cell) => FreeCell(new HashSet<Vector2i>(_items.Select(i => i.m_gridPos)), out cell);

    private bool FreeCell(HashSet<Vector2i> taken, out Vector2i cell)
    {
        for (int y = 0; y < _height; y++)
        {
            for (int x = 0; x < _width; x++)
            {
                cell = new Vector2i(x, y);
                if (!taken.Contains(cell)) return true;
            }
        }
        cell = default;
        return false;
    }
}

public partial class ItemDrop
{
    /// <summary>The drop whose copy of the item data this is: a copied object gets its own copy.</summary>
    private ItemDrop _dataOwner;

    private void OnEnable()
    {
        if (ReferenceEquals(_dataOwner, this)) return;
        m_itemData = m_itemData.Clone();
        _dataOwner = this;
        if (m_itemData.m_dropPrefab == null)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
            m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
        }
    }

    /// <summary>Puts a copy of the item in the world as its prefab; an amount above 0 sets the stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    /// <summary>Asks for the drop's object, so this machine may pick it up.</summary>
    public void RequestOwn()
    {
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
    }

    public partial class ItemData
    {
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Vector2i m_gridPos;
        public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy of the stack; the shared data stays shared, the custom data is copied.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetArmor() => m_shared.m_armor;
        public float GetBlockPower(float quality) => m_shared.m_blockPower;

        public enum ItemType
        {
            None = 0,
            Material = 1,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Legs = 11,
            TwoHandedWeapon = 14,
            Torch = 15,
            Shoulder = 17,
            Utility = 18,
            TwoHandedWeaponLeft = 22,
        }

        public partial class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public int m_maxQuality = 1;
            public int m_value;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_toolTier;
            public PieceTable m_buildPieces;
            public string m_ammoType = string.Empty;
            public GameObject m_spawnOnHitTerrain;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;

            public float m_armor;
            public float m_blockPower;
            public bool m_useDurability;
            public float m_maxDurability = 100f;

            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public int m_hitVariant;
            public bool m_blockable;
            public bool m_dodgeable;
            public float m_attackForce;
            public float m_backstabBonus = 1f;
            public float m_attackStatusEffectChance = 1f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public float m_aiAttackInterval = 2f;
        }
    }
}

public partial class ObjectDB
{
    private readonly Dictionary<int, GameObject> _byHash = new Dictionary<int, GameObject>();
    private int _hashedCount = -1;

    /// <summary>The item prefabs by the stable hash of their name, kept in step with m_items.</summary>
    public Dictionary<int, GameObject> m_itemByHash
    {
        get
        {
            if (_hashedCount != m_items.Count)
            {
                _byHash.Clear();
                foreach (var item in m_items)
                    if (item != null) _byHash[Utils.GetPrefabName(item).GetStableHashCode()] = item;
                _hashedCount = m_items.Count;
            }
            return _byHash;
        }
    }

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var prefab) && prefab != null ? prefab : null;
}
