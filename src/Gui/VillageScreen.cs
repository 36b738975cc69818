using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Npc;
using UnityEngine;

namespace Jalnolor.Gui;

/// <summary>
///     One settlement the player knows of but does not run: its size, what it is known for
///     having, and how it feels towards them. Reached from the list the world screen draws.
/// </summary>
internal sealed class VillageScreen : ScreenView
{
    /// <summary>
    /// Only the id is kept; Find looks the colony up on each draw, so a village that is gone shows
    /// a message.
    /// </summary>
    private readonly ZDOID _village;

    internal VillageScreen(ZDOID village)
    {
        _village = village;
    }

    internal override string Title => "Village";

    internal override string Subtitle
    {
        get
        {
            Colony village = Find();
            return village != null ? village.State.Name : null;
        }
    }

    internal override bool StillValid(ColonyScreen host)
    {
        return host.Colony != null;
    }

    internal override void Build(ColonyScreen host, Column column)
    {
        Colony village = Find();
        if (village == null)
        {
            if (column.TryRow(out Row gone)) Widgets.Label(gone, "This village is gone from the world.", Color.gray);
            return;
        }

        int standing = Relations.StandingOf(village.State, "player");
        RelationBand band = RelationRules.Band(standing);
        if (column.TryRow(out Row feeling))
        {
            Widgets.Caption(feeling, "Toward you", 220f);
            // The sign is forced: 5 shows as "(+5)", -3 as "(-3)", and 0 as "(0)".
            Widgets.Caption(feeling, string.Format("{0} ({1:+0;-0;0})", band, standing), 240f, WorldScreen.BandColour(band));
            Widgets.Button(feeling, "Mark on map", 200f, () =>
            {
                // The map may not exist; the click then does nothing.
                if (Minimap.instance == null) return;
                // Each click adds a new pin at the village's position.
                Minimap.instance.AddPin(village.transform.position, Minimap.PinType.Icon3, village.State.Name, true, false);
                Report.Say(village.State.Name + " marked on the map.");
            });
        }

        if (column.TryRow(out Row size))
        {
            Widgets.Caption(size, "People", 220f);
            // Counts villager members only.
            Widgets.Label(size, village.State.CountMembers(ColonyMemberKind.Villager).ToString(), 200f);
        }

        foreach (Colony other in Colony.Instances)
        {
            // One row per other NPC village, showing how this village feels toward it. The village
            // itself and player colonies are left out.
            if (other == null || other == village || !other.State.IsNpc) continue;
            if (!column.TryRow(out Row row)) break;
            int towards = Relations.StandingOf(village.State, Relations.IdOf(other));
            RelationBand towardsBand = RelationRules.Band(towards);
            Widgets.Caption(row, JobListScreen.Fit("-> " + other.State.Name, 22), 300f, Color.gray);
            Widgets.Caption(row, towardsBand.ToString(), 160f, WorldScreen.BandColour(towardsBand));
        }

        // What it is known for having too much of - the trade case the whole
        // system exists to drive, surfaced where the player can act on it.
        string surplus = Surplus(village);
        if (column.TryRow(out Row for_))
        {
            Widgets.Caption(for_, "Rich in", 220f);
            Widgets.Label(for_, surplus.Length > 0 ? surplus : "nothing to spare", 340f, surplus.Length > 0 ? Color.white : Color.gray);
        }

        // ...and what the world has been getting up to here.
        int shown = 0;
        foreach (string line in WorldNews.Recent)
        {
            if (shown >= 3) break;
            // Any line that contains the village's name counts, up to three.
            if (!line.Contains(village.State.Name)) continue;
            if (!column.TryRow(out Row news)) break;
            Widgets.Label(news, JobListScreen.Fit(line, 78), Color.gray);
            shown++;
        }
    }

    /// <summary>
    ///     Staples the village's buildings are full of: goods past a stack that the
    ///     people themselves cannot plausibly be consuming. Only what its own
    ///     structures physically hold counts - goods people carry are invisible to
    ///     anyone who has not been there.
    /// </summary>
    private static string Surplus(Colony village)
    {
        List<string> names = new();
        foreach (StructureRecord structure in village.State.GetStructures())
        {
            // Counts only structures flagged for storage that are loaded here. Unloaded storage
            // adds nothing.
            if (names.Count >= 3) break;
            if ((structure.Capabilities & StructureCapability.Storage) == 0) continue;
            GameObject go = ZNetScene.instance?.FindInstance(structure.Id)?.gameObject;
            Container container = go != null ? go.GetComponentInChildren<Container>(true) : null;
            if (container == null) continue;
            foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
            {
                // Each stack is judged alone: a stack of 30 or more counts, but two stacks of 20
                // do not.
                if (item == null || item.m_stack < 30) continue;
                string name = Localization.instance.Localize(item.m_shared.m_name);
                // Names are de-duplicated after localization, so the same good held in several
                // containers is listed once.
                if (!names.Contains(name)) names.Add(name);
            }
        }

        return string.Join(", ", names);
    }

    private Colony Find()
    {
        foreach (Colony village in Colony.Instances)
        {
            if (village != null && village.Id == _village) return village;
        }

        return null;
    }
}
