using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Ui;

namespace Jalnolor.Patches
{
    /// <summary>
    /// One append for a chest, a fireplace, a cooking station, a fermenter, a beehive,
    /// a workbench and a bed - <see cref="HoverHints"/> has the rule. The smelter's
    /// three hover methods are postfixed as well. The line is read from the ZDO
    /// behind the object.
    /// </summary>
    [HarmonyPatch]
    internal static class StructureHoverPatch
    {
        private static readonly (System.Type, string)[] Targets =
        {
            (typeof(Container), "GetHoverText"),
            (typeof(Fireplace), "GetHoverText"),
            (typeof(CookingStation), "GetHoverText"),
            (typeof(Fermenter), "GetHoverText"),
            (typeof(Beehive), "GetHoverText"),
            (typeof(CraftingStation), "GetHoverText"),
            (typeof(Bed), "GetHoverText"),
            (typeof(Smelter), "OnHoverAddOre"),
            (typeof(Smelter), "OnHoverAddFuel"),
            (typeof(Smelter), "OnHoverEmptyOre"),
        };

        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, method) in Targets)
            {
                var found = AccessTools.Method(type, method);
                // Methods that are missing or do not return string are skipped with a warning, and
                // the rest stay patched.
                if (found != null && found.ReturnType == typeof(string)) yield return found;
                else Log.Warning("[hover] " + type.Name + "." + method + " not found - its hover goes without the Kolony's lines");
            }
        }

        private static void Postfix(UnityEngine.Component __instance, ref string __result)
        {
            if (__instance == null) return;
            // Looks up the parent chain, since the view may sit above the component.
            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            // Without a valid view there is no zdo to read the line from.
            if (view == null || !view.IsValid()) return;
            string line = HoverHints.For(view.GetZDO(), view.gameObject, "");
            // Nothing is appended when the line is empty.
            if (line.Length > 0) __result = __result + line;
        }
    }
}
