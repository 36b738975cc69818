using Jalnolor.Gui;
using HarmonyLib;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// While a map pick is running, a left-click is the pick and a right-click takes
    /// it back; the map itself never sees either, and a double-click does nothing.
    /// </summary>
    [HarmonyPatch]
    internal static class MapPickPatch
    {
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyPrefix]
        private static bool Click() => Guarded.Decide("MapPick.Click", Turn, true);

        private static bool Turn()
        {
            if (!MapPick.Active) return true;
            MapPick.Clicked();
            // False keeps the click from reaching the map.
            return false;
        }

        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        [HarmonyPrefix]
        private static bool DoubleClick() => !MapPick.Active;

        [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        [HarmonyPrefix]
        private static bool RightClick() => Guarded.Decide("MapPick.RightClick", Back, true);

        private static bool Back()
        {
            if (!MapPick.Active) return true;
            MapPick.TakeBack();
            return false;
        }

        // While the pick takes Enter, a held Enter counts as text input for the
        // map, so the map does not act on it as well.
        [HarmonyPatch(typeof(Minimap), "InTextInput")]
        [HarmonyPostfix]
        private static void TakingText(ref bool __result)
        {
            // Only ever turns a false result into true; an existing text input is left as it is.
            if (!__result && MapPick.TakesEnter && (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)))
            {
                __result = true;
            }
        }
    }
}
