using HarmonyLib;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Registers a minimap location icon for villages.
    ///
    /// The minimap only draws a location pin whose name has an entry in `m_locationIcons`, so
    /// without this the village pin would simply never appear. There is no sprite of its own for
    /// a village, so one of the map's existing icons is borrowed.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Awake")]
    internal static class MinimapIconPatch
    {
        /// <summary>
        /// The name the village's location pin is drawn under; it has to match the name that pin
        /// carries, or the entry added here is never looked up.
        /// </summary>
        private const string VillageType = "Jalnolor_Village";

        private static void Postfix(Minimap __instance)
        {
            // Nothing to register into, so the pin stays undrawn rather than throwing during
            // Awake.
            if (__instance == null || __instance.m_locationIcons == null) return;

            // Already registered - adding it again would put two entries on the same name.
            foreach (Minimap.LocationSpriteData data in __instance.m_locationIcons)
            {
                if (data.m_name == VillageType) return;
            }

            Sprite borrowed = BorrowSprite(__instance);
            // An entry with a null sprite would be a pin with nothing to draw, so no entry is
            // added at all.
            if (borrowed == null)
            {
                Log.Warning("[npc] no minimap sprite to borrow - the village pin will not draw");
                return;
            }

            __instance.m_locationIcons.Add(new Minimap.LocationSpriteData
            {
                m_name = VillageType,
                m_icon = borrowed,
            });
        }

        /// <summary>The map's first pin icon if it has one, else the first icon with a real sprite.</summary>
        private static Sprite BorrowSprite(Minimap map)
        {
            if (map.m_icons == null) return null;
            Sprite first = null;
            foreach (Minimap.SpriteData icon in map.m_icons)
            {
                if (icon.m_icon == null) continue;
                if (first == null) first = icon.m_icon;
                // Icon0 wins over whatever came earlier; the first real sprite is kept only as a
                // fallback.
                if (icon.m_name == Minimap.PinType.Icon0) return icon.m_icon;
            }
            // Null when no icon had a sprite, including an empty list.
            return first;
        }
    }
}
