/*
 * Shows the gear stored on one villager and moves single items between the local player's
 * inventory and that villager's locker. Build reads the stored list from the villager's ZDO, so it
 * works even when the villager is not loaded. Give and Take go through TryLiveLocker instead,
 * which needs the loaded entity and calls Ownership.Edit on it before touching the inventory.
 * After each move the host is refreshed, so the list is rebuilt from the ZDO.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui;

/// <summary>
///     What a villager is wearing and carries, and the way to put more of yours on them or
///     take it back.
/// </summary>
internal sealed class GearScreen : ScreenView
{
    /// <summary>
    /// Identifies the villager by network id rather than by object reference, so the screen still
    /// works after the villager unloads.
    /// </summary>
    private readonly ZDOID _villager;

    internal GearScreen(ZDOID villager)
    {
        _villager = villager;
    }

    internal override string Title => "Gear";

    internal override string Subtitle
    {
        get
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(_villager);
            // A missing ZDO gives a null subtitle instead of a count.
            if (zdo == null) return null;
            System.Collections.Generic.List<ItemDrop.ItemData> items = GearStore.Stored(zdo).GetAllItems();
            // The count is how many item entries the stored inventory holds, not the sum of their
            // stacks.
            return VillagerRoster.Name(_villager) + " - " + string.Format("{0}/{1} pieces", items.Count, 18);
        }
    }

    internal override bool StillValid(ColonyScreen host)
    {
        return host.Colony != null;
    }

    internal override void Build(ColonyScreen host, Column column)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(_villager);
        if (zdo == null)
        {
            // This happens when no ZDO exists for the id, for example after the villager is
            // removed.
            if (column.TryRow(out Row notFound)) Widgets.Label(notFound, "This villager is no longer here.", Color.gray);
            return;
        }

        if (column.TryRow(out Row give))
        {
            // Passing an empty filter lists every qualifying item, so the button only appears if
            // at least one option exists. The same method is handed to the picker, which calls it
            // again with its own filter.
            if (GearFromPlayer(string.Empty).Count > 0)
                Widgets.Button(give, "Give gear", 220f, () => host.Push(new PickerScreen("What to give", GearFromPlayer, null, false,
                    chosen => Give(host, chosen))));
            else
                Widgets.Label(give, "Nothing of yours is gear - cargo goes on Carrying.", Color.gray);
        }

        System.Collections.Generic.List<ItemDrop.ItemData> stored = GearStore.Stored(zdo).GetAllItems();
        if (stored.Count == 0)
        {
            if (column.TryRow(out Row empty)) Widgets.Label(empty, "Nothing yet - they shop from your chests, or give them some.", Color.gray);
            return;
        }

        // Rows are ordered by the numeric order of GearCategory, so for example every Head piece
        // comes before every Weapon.
        stored.Sort((a, b) => GearReader.Classify(a).CompareTo(GearReader.Classify(b)));
        foreach (ItemDrop.ItemData item in stored)
        {
            // TryRow failing means the column has no room left, so the remaining items are not
            // shown.
            if (!column.TryRow(out Row row)) break;
            if (item?.m_dropPrefab == null) continue;
            string prefab = global::Utils.GetPrefabName(item.m_dropPrefab);
            Widgets.Caption(row, RackLabel(GearReader.Classify(item)), 130f, Color.gray);
            Widgets.Caption(row, item.m_shared?.m_name is { Length: > 0 } name ? Localization.instance.Localize(name) : "?", 320f);
            // prefab is a fresh local for each row, so each button's closure takes its own row's
            // item.
            Widgets.Button(row, "Take", 110f, () => Take(host, prefab));
        }
    }

    private static string RackLabel(GearCategory category)
    {
        switch (category)
        {
            case GearCategory.Head: return "Head";
            case GearCategory.Chest: return "Chest";
            case GearCategory.Legs: return "Legs";
            case GearCategory.Cape: return "Cape";
            case GearCategory.Belt: return "Belt";
            case GearCategory.Weapon: return "Weapon";
            case GearCategory.Shield: return "Shield";
            case GearCategory.Torch: return "Torch";
            case GearCategory.Tool: return "Tool";
            // Any category not listed here, including new ones, shows as "?".
            default: return "?";
        }
    }

    private static System.Collections.Generic.List<PickerScreen.Option> GearFromPlayer(string filter)
    {
        System.Collections.Generic.List<PickerScreen.Option> result = new();
        Player player = Player.m_localPlayer;
        if (player == null) return result;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            // Items are judged by GearRules on the facts GearReader reads. Anything not usable
            // under the current combat gate is treated as cargo and left out.
            GearCategory category = GearRules.Classify(GearReader.FactsOf(item, 0f));
            if (!GearRules.Usable(category, FeatureGates.Combat)) continue;
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // This is a case-insensitive substring match on the localized name, so "bro" matches
            // "Bronze Axe".
            if (filter.Length > 0 && name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            // The option's key is the prefab name, which Give later matches against. Its label is
            // the localized name.
            result.Add(new PickerScreen.Option(global::Utils.GetPrefabName(item.m_dropPrefab), name));
        }

        return result;
    }

    private void Give(ColonyScreen host, System.Collections.Generic.List<string> chosen)
    {
        // Only chosen[0] is used, so one item moves per pick.
        if (chosen == null || chosen.Count == 0) return;
        if (!TryLiveLocker(out _, out ZNetView villagerView, out Inventory locker)) return;
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData onPerson = null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // The first inventory item whose prefab name matches is the one moved, even if several
            // stacks share that prefab.
            if (item?.m_dropPrefab != null && global::Utils.GetPrefabName(item.m_dropPrefab) == chosen[0]) { onPerson = item; break; }
        }

        if (onPerson == null) return;
        // A full locker refuses cleanly: the item stays with the player.
        if (!locker.CanAddItem(onPerson))
        {
            Report.Say("Their locker is full.");
            return;
        }

        // The item is removed from the player only after the locker accepts it, so a failed add
        // leaves it with the player.
        if (locker.AddItem(onPerson))
        {
            player.GetInventory().RemoveItem(onPerson);
            Report.Say(VillagerRoster.Name(_villager) + " took " + Localization.instance.Localize(onPerson.m_shared.m_name) + ".");
        }

        // The screen is refreshed even when nothing moved, so it shows the current state again.
        host.Refresh();
    }

    private void Take(ColonyScreen host, string prefab)
    {
        if (!TryLiveLocker(out _, out ZNetView villagerView, out Inventory locker)) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        ItemDrop.ItemData item = null;
        foreach (ItemDrop.ItemData held in locker.GetAllItems())
        {
            // Matching is by prefab name, so with duplicates the first match in the locker is
            // taken, not necessarily the row that was clicked.
            if (held?.m_dropPrefab != null && global::Utils.GetPrefabName(held.m_dropPrefab) == prefab) { item = held; break; }
        }

        if (item == null) return;
        if (!player.GetInventory().CanAddItem(item))
        {
            Report.Say("Your inventory is full.");
            return;
        }

        // As in Give, the item leaves the locker only once the player's inventory has accepted it.
        if (player.GetInventory().AddItem(item))
        {
            locker.RemoveItem(item);
            Report.Say("Took " + Localization.instance.Localize(item.m_shared.m_name) + " from " + VillagerRoster.Name(_villager) + ".");
        }

        host.Refresh();
    }

    /// <summary>The villager's gear edits live on their entity, so it has to be here.</summary>
    private bool TryLiveLocker(out Villager villager, out ZNetView view, out Inventory locker)
    {
        // The outputs are cleared first, so callers see nulls whenever this returns false.
        villager = null;
        view = null;
        locker = null;
        GameObject instance = ZNetScene.instance?.FindInstance(_villager);
        // All three checks must pass: a spawned instance, a valid ZNetView, and a Villager
        // component.
        if (instance == null || !instance.TryGetComponent(out view) || !view.IsValid() || !instance.TryGetComponent(out villager))
        {
            Report.Say("That villager is not loaded here, so their gear cannot be moved.");
            return false;
        }

        // This is called before the locker is handed out, so every change Give and Take make comes
        // after it.
        Ownership.Edit(view);
        locker = villager.Gear();
        return true;
    }
}
