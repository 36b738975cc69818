using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party.Voyages;
using UnityEngine;

namespace Jalnolor.Gui
{
/// <summary>
/// The moorings of the colony nearest the player, drawn on the big map: each one's circle, a line for
/// the way it faces, and a dot where it is.
/// </summary>
internal static class MooringMarks
{
    static readonly Color Tint = new Color(0.45f, 0.8f, 1f, 0.85f);

    internal static void Register() => MapOverlay.Add(Draw);

    static void Draw(MapOverlay map)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // Only the colony nearest the player, never all of them at once.
        var near = KolonyPick.Best(player.transform.position);
        if (!near.IsValid) return;

        foreach (var mooring in Moorings.Of(near.State))
        {
            var at = mooring.Point;
            // The radius is at least about 10 pixels on screen, so the heading line can still be
            // seen when zoomed far out. The circle itself keeps its true radius.
            var radius = Mathf.Max(mooring.Radius, 10f / Mathf.Max(0.0001f, map.PixelsPerMetre));

            // The mooring's circle, a line the way it faces, and a dot where it is.
            var nose = at + Quaternion.Euler(0f, mooring.Heading, 0f) * Vector3.forward * radius;
            map.Circle(at, mooring.Radius, Tint, false, 2f);
            map.Line(at, nose, Tint, 3f);
            map.Dot(at, Tint, 8f);
        }
    }
}
}
