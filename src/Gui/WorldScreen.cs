using Jalnolor.Colonies;
using Jalnolor.Npc;
using UnityEngine;

namespace Jalnolor.Gui;

/// <summary>
///     Other settlements beyond your own. Every NPC village shows up here, so a player
///     who never leaves the clearing can still know the area: where the villages are,
///     what each feels towards you, and what the world has been getting up to.
/// </summary>
internal sealed class WorldScreen : ScreenView
{
    internal override string Title => "The World";

    internal override string Subtitle
    {
        get
        {
            int count = 0;
            // Counts only NPC colonies and skips null entries. The list in Build can show fewer if
            // the column runs out of room.
            foreach (Colony village in Colony.Instances)
            {
                if (village != null && village.State.IsNpc) count++;
            }

            return string.Format("{0} village(s) known", count);
        }
    }

    internal override bool StillValid(ColonyScreen host)
    {
        return host.Colony != null;
    }

    internal override void Build(ColonyScreen host, Column column)
    {
        if (column.TryRow(out Row headline))
        {
            Widgets.Label(headline, "News", 200f, Color.gray);
            Widgets.Button(headline, "All news", 160f, () => host.Push(new NewsScreen()));
        }

        int shown = 0;
        foreach (string line in WorldNews.Recent)
        {
            // At most three lines appear here; the full list is behind "All news".
            if (shown >= 3) break;
            if (!column.TryRow(out Row news)) break;
            Widgets.Label(news, JobListScreen.Fit(line, 78), Color.gray);
            shown++;
        }

        if (shown == 0 && column.TryRow(out Row quiet))
            Widgets.Label(quiet, "The world is quiet, for now.", Color.gray);

        // Measured from the player when they are there - that is who they are here for.
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : host.Colony.transform.position;
        bool any = false;
        foreach (Colony village in Colony.Instances)
        {
            if (village == null || !village.State.IsNpc) continue;
            if (!column.TryRow(out Row row)) break;
            any = true;
            // Standing is read against the "player" key, the same one VillageScreen uses.
            RelationBand band = RelationRules.Band(Relations.StandingOf(village.State, "player"));
            Widgets.Caption(row, JobListScreen.Fit(village.State.Name, 18), 260f);
            Widgets.Caption(row, band.ToString(), 130f, BandColour(band));
            Widgets.Caption(row, Bearing(from, village.transform.position), 130f, Color.gray);
            Colony opening = village;
            // Opens by id, so the village screen finds the colony again on each draw.
            Widgets.Button(row, "Open", 110f, () => host.Push(new VillageScreen(opening.Id)));
        }

        // any is set only when a village row was actually drawn.
        if (!any && column.TryRow(out Row none))
            Widgets.Label(none, "No villages known yet - the world is still settling.", Color.gray);
    }

    /// <summary>Compass heading and distance - "220m SW" - so the list means something.</summary>
    internal static string Bearing(Vector3 from, Vector3 to)
    {
        // Distance is on the ground plane; height difference is ignored.
        float metres = global::Utils.DistanceXZ(from, to);
        Vector3 d = to - from;
        // Game forward is +z, right is +x, so the heading is atan2 of those.
        float degrees = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Brings the -180..180 range of Atan2 into 0..360.
        if (degrees < 0) degrees += 360f;
        string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // An offset of (x 100, z -100) gives 135 degrees, so index 3, "SE", shown as "141m SE".
        // 350 degrees rounds to 8 and wraps to 0, "N".
        string direction = points[(int)Mathf.Round(degrees / 45f) % 8];
        // At 1000m or more it switches to kilometres with one decimal: 1500m gives "1.5km SE".
        return metres >= 1000f ? string.Format("{0:0.0}km {1}", metres / 1000f, direction) : string.Format("{0:0}m {1}", metres, direction);
    }

    internal static Color BandColour(RelationBand band)
    {
        switch (band)
        {
            case RelationBand.Hostile: return new Color(0.9f, 0.35f, 0.3f);
            case RelationBand.Wary: return new Color(0.9f, 0.7f, 0.3f);
            case RelationBand.Friendly: return new Color(0.6f, 0.9f, 0.5f);
            case RelationBand.Ally: return new Color(0.35f, 0.9f, 0.4f);
            // Any band not listed draws white.
            default: return Color.white;
        }
    }
}
