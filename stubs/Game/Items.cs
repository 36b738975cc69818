// Plain stand-in for the game's item bookkeeping (Inventory, ObjectDB), written from the
// plug-in's calls: an inventory is a grid of slots holding stacks; items stack up to their
// shared stack size.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly string _name;
    private readonly int _width;
    private readonly int _height;

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        _name = name;
        _width = w;
        _height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public int GetEmptySlots() => _width * _height - _items.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    /// <summary>Adds a stack: it tops up stacks of the same item first, and takes a free slot for the rest.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var same in _items.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int room = same.m_shared.m_maxStackSize - same.m_stack;
            int moved = Math.Min(room, left);
            same.m_stack += moved;
            left -= moved;
            if (left == 0) break;
        }
        if (left > 0)
        {
            item.m_stack = left;
            _items.Add(item);
        }
        Changed();
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = _items.Where(i => i.m_shared.m_name == item.m_shared.m_name)
            .Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (_items.Remove(item)) Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public partial class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    /// <summary>Adds a word for a token ("name" for "$name").</summary>
    public void AddWord(string key, string value) => _words[key] = value;

    /// <summary>Each "$token" with a word is replaced by it; the rest stays as written.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([\w.]+)",
            m => _words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
    }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}
