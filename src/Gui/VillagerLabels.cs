using HarmonyLib;
using UnityEngine;

namespace Jalnolor.Gui
{
    // One switch for every floating name, shared with RegisteredMarks.Showing.
    // A villager's own nameplates yield while the names are not shown.
    internal static class VillagerLabels
    {
        internal static bool Shown => RegisteredMarks.Showing;
        /// <summary>
        /// Non-villagers and null are never hidden; villagers hide only while names are off.
        /// </summary>
        internal static bool Hides(Character c) => !Shown && c != null && c.GetComponent<Villagers.Villager>() != null;
    }
}
