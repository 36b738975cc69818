using Jalnolor.Party.Voyages;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>The known-world lanes, drawn on the chart whose colony they belong to.</summary>
    internal static class LaneMarks
    {
        private static readonly Color Tint = new Color(1.0f, 0.82f, 0.40f, 0.85f);

        internal static void Register() => MapOverlay.Add(Draw);

        private static void Draw(MapOverlay map)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Colonies.Settlement colony = KolonyPick.Best(player.transform.position);
            // No colony near the player means nothing is drawn, not lanes from every colony.
            if (!colony.IsValid) return;
            // Only the lanes of the colony whose chart this is: another colony's survey is not
            // this one's business, however legibly it is placed.
            foreach (Lane lane in Lanes.Of(colony.State))
            {
                for (int i = 0; i < lane.Points.Count; i++)
                {
                    Vector3 here = new Vector3(lane.Points[i].Item1, WorldChart.Water, lane.Points[i].Item2);
                    // Each segment joins the previous mark to this one, so n marks give n-1
                    // segments; a single mark is only a dot.
                    if (i > 0) map.Line(new Vector3(lane.Points[i - 1].Item1, WorldChart.Water,
                                                    lane.Points[i - 1].Item2), here, Tint, 2.0f);
                    // The ends are fixed marks; waypoints in between are small still.
                    map.Dot(here, Tint, i == 0 || i == lane.Points.Count - 1 ? 7.0f : 4.0f);
                }
            }
        }
    }
}
