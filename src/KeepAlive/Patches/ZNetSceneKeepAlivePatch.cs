/*
 * Lets kept zones count as active when the engine asks about the area centred on this instance's
 * own zone, by turning a false InActiveArea answer true for points inside a kept zone.
 */
using HarmonyLib;
using UnityEngine;
using Jalnolor.Core;
using Jalnolor.KeepAlive;

namespace Jalnolor.KeepAlive.Patches
{
    internal static class ZNetSceneKeepAlivePatch
    {
        /// <summary>
        /// While this is set, InActiveArea answers are left as the engine gave them.
        /// </summary>
        internal static bool AskingForAPlayer;

        /// <summary>
        /// True only when the asked centre zone is the zone holding this instance's reference
        /// position.
        /// </summary>
        private static bool IsOurArea(Vector2s centreZone)
        {
            if (ZNet.instance == null) return false;
            return ZoneSystem.GetZone(ZNet.instance.GetReferencePosition())
                == centreZone;
        }

        /// <summary>
        /// Answers the kept zones as active when the area asked about is
        /// centred on our own zone.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "InActiveArea",
            new[] { typeof(Vector3), typeof(Vector2s) })]
        private static class InActiveArea
        {
            private static void Postfix(Vector3 point, Vector2s centerZone,
                ref bool __result)
            {
                if (__result || ZNetSceneKeepAlivePatch.AskingForAPlayer
                    || !ZNetSceneKeepAlivePatch.IsOurArea(centerZone))
                {
                    return;
                }
                if (KeepAliveZones.Contains(ZoneSystem.GetZone(point)))
                {
                    __result = true;
                }
            }
        }
    }
}
