using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Jobs.Herd;

/// <summary>What the game says about herdable animals - read once the world is loaded.</summary>
internal static class HerdKinds
{
    // Cleared before each read: a reload must not stack a second copy.
    private static readonly List<string> Kinds = new();
    /// <summary>
    /// A young prefab's name maps to the name of what it grows into; Grown follows these links.
    /// </summary>
    private static readonly Dictionary<string, string> GrowsInto = new();
    private static readonly Dictionary<string, List<string>> Eats = new();
    /// <summary>
    /// Remembers which ZNetScene was read, so each scene is read once and a new scene causes a
    /// fresh read.
    /// </summary>
    private static ZNetScene? _of;

    private static void Read()
    {
        // With no scene loaded, the lists from the last read, or empty ones, are returned.
        if (ZNetScene.instance == null || _of == ZNetScene.instance) return;
        _of = ZNetScene.instance;
        Kinds.Clear(); GrowsInto.Clear(); Eats.Clear();

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            // Tameable, Procreation and Character are all required; a young form that lacks them
            // is not a kind but can still be in GrowsInto.
            if (prefab.GetComponent<Tameable>() != null && prefab.GetComponent<Procreation>() != null
                && prefab.GetComponent<Character>() != null)
            {
                Kinds.Add(prefab.name);
                // Only what it really eats: the AI's own item list.
                var food = new List<string>();
                var ai = prefab.GetComponent<MonsterAI>();
                if (ai != null && ai.m_consumeItems != null)
                    foreach (var item in ai.m_consumeItems)
                        if (item != null && !food.Contains(item.gameObject.name)) food.Add(item.gameObject.name);
                Eats[prefab.name] = food;
            }
            var grown = prefab.GetComponent<Growup>();
            if (grown != null && grown.m_grownPrefab != null)
                GrowsInto[prefab.name] = grown.m_grownPrefab.name;
            var egg = prefab.GetComponent<EggGrow>();
            if (egg != null && egg.m_grownPrefab != null)
                GrowsInto[prefab.name] = egg.m_grownPrefab.name;
        }
        // Sorted so lists of kinds come out in the same order on every read.
        Kinds.Sort();
    }

    internal static List<string> All()
    {
        Read();
        // The shared list is returned, not a copy; changing it changes every later answer until
        // the next scene read.
        return Kinds;
    }

    internal static bool IsKind(string prefab) => !string.IsNullOrEmpty(prefab) && All().Contains(prefab);

    /// <summary>What a young one becomes, followed to the end - an egg grows into a hen.</summary>
    internal static string Grown(string prefab)
    {
        Read();
        string at = prefab;
        // At most four steps, so a loop in the growth links cannot hang; an egg goes to its young
        // and then to the grown animal.
        for (int step = 0; step < 4 && at != null && GrowsInto.TryGetValue(at, out var into); step++) at = into;
        return at;
    }

    /// <summary>What an animal can be put to eat, by name - empty for anything unknown.</summary>
    internal static List<string> Food(string kind)
    {
        Read();
        // An unknown kind gets a fresh empty list each call, so changing it touches nothing
        // shared.
        return kind != null && Eats.TryGetValue(kind, out var f) ? f : new List<string>();
    }

    /// <summary>An animal's trophy - its own drop table names it.</summary>
    internal static string Trophy(string kind)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
        var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
        if (drop?.m_drops == null) return string.Empty;
        foreach (var d in drop.m_drops)
            if (d?.m_prefab != null && d.m_prefab.name.StartsWith("Trophy")) return d.m_prefab.name;
        return string.Empty;
    }

    /// <summary>What an animal reads as: its own name, never its prefab name.</summary>
    internal static string Label(string kind)
    {
        var prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(kind) ? ZNetScene.instance.GetPrefab(kind) : null;
        var character = prefab != null ? prefab.GetComponent<Character>() : null;
        string name = character != null ? character.m_name : string.Empty;
        string shown = string.IsNullOrEmpty(name) ? string.Empty : Localization.instance != null ? Localization.instance.Localize(name) : name;
        // Names still in "$" or "[" form were not localised, so the prefab name made readable is
        // shown in their place.
        return string.IsNullOrWhiteSpace(shown) || shown.StartsWith("$") || shown.StartsWith("[") ? NameRules.Readable(kind) : shown;
    }

    /// <summary>An item the panel can show the animal by - its own trophy, else any drop, else its food.</summary>
    internal static string Icon(string kind)
    {
        string trophy = Trophy(kind);
        if (trophy.Length > 0) return trophy;
        var prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(kind) ? ZNetScene.instance.GetPrefab(kind) : null;
        var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
        if (drop?.m_drops != null)
            foreach (var d in drop.m_drops)
                if (d?.m_prefab != null && d.m_prefab.GetComponent<ItemDrop>() != null) return d.m_prefab.name;
        var food = Food(kind);
        return food.Count > 0 ? food[0] : string.Empty;
    }
}
