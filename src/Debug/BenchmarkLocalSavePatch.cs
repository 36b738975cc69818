/*
 * Harmony prefix on the FileHelpers cloud-storage getter that reports false while benchmark mode
 * is on and the loaded world's file source is not cloud; otherwise the game's getter runs.
 */
using HarmonyLib;

namespace Jalnolor.Debug
{
    [HarmonyPatch(typeof(FileHelpers), "get_CloudStorageSupported")]
    internal static class BenchmarkLocalSavePatch
    {
        private static bool Prefix(ref bool __result)
        {
            // Any missing piece (mode off, no network instance, no world) returns true so the
            // original getter decides.
            if (!ModConfig.BenchmarkMode.Value || ZNet.instance == null || ZNet.instance.GetWorld() == null
                || !FileSourceHelper.IsNotCloud(ZNet.instance.GetWorld().m_fileSource))
                return true;
            __result = false;
            return false;
        }
    }
}
