using HarmonyLib;
using Jalnolor.Gui;

namespace Jalnolor.Patches
{
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetBiome))]
    internal static class EnvManBiomePatch
    {
        private static UnityEngine.Camera _moved;
        private static UnityEngine.Vector3 _wasAt;

        private static void Prefix()
        {
            // Cleared on every call, so Postfix restores only a camera that this call moved.
            _moved = null;
            // Either mod camera may stand far from the player, and GetBiome
            // asks where the camera is. Ask where the player is instead.
            if (!WatchCamera.Watching && !ChartCamera.Flying) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            UnityEngine.Camera camera = Utils.GetMainCamera();
            if (camera == null) return;
            _moved = camera;
            _wasAt = camera.transform.position;
            // The camera stands at the player only for the duration of GetBiome.
            camera.transform.position = player.transform.position;
        }

        private static void Postfix()
        {
            if (_moved == null) return;
            // Puts the camera back where the mod camera had it.
            _moved.transform.position = _wasAt;
            _moved = null;
        }
    }
}
