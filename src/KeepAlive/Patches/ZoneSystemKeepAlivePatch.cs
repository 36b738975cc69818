using HarmonyLib;
using Jalnolor.KeepAlive;

namespace Jalnolor.KeepAlive.Patches
{
    internal static class ZoneSystemKeepAlivePatch
    {
        // Keeps every keep-alive zone loaded: a zone already there is poked on
        // each update, and a missing one is created only while this update has
        // created none yet.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocalZones))]
        private static class CreateLocalZones
        {
            private static void Postfix(ZoneSystem __instance, ref bool __result)
            {
                if (KeepAliveZones.IsEmpty)
                    return;

                // __result already tells whether the game created a zone this update; if it did,
                // no keep-alive zone is created.
                bool changed = __result;
                foreach (Vector2s zone in KeepAliveZones.All)
                {
                    bool poked = __instance.m_zones.ContainsKey(zone);
                    // A zone that is already loaded is poked every update, and the return value is
                    // not used.
                    if (poked)
                        __instance.PokeLocalZone(zone);
                    else if (!changed && __instance.PokeLocalZone(zone))
                    {
                        changed = true;
                        // Reporting true tells the caller a zone was created, and it stops further
                        // creations in this update.
                        __result = true;
                    }
                }
            }
        }
    }
}
