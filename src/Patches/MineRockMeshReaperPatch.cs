using HarmonyLib;
using UnityEngine;

namespace Jalnolor.Patches
{
    /// <summary>
    /// After MineRock5.Awake the rock's shared mesh belongs to that instance, so it
    /// is destroyed along with the instance.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "Awake")]
    internal static class MineRockMeshReaperPatch
    {
        private static void Postfix(MineRock5 __instance)
        {
            if (__instance == null) return;
            MeshFilter filter = __instance.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;
            // Only the mesh seen right after Awake is tracked; a mesh swapped in later is not.
            __instance.gameObject.AddComponent<OwnMeshReaper>().Mesh = filter.sharedMesh;
        }
    }

    internal sealed class OwnMeshReaper : MonoBehaviour
    {
        internal Mesh Mesh;

        private void OnDestroy()
        {
            // Runs when the rock is destroyed, so the mesh is freed along with it.
            if (Mesh != null) Object.Destroy(Mesh);
            Mesh = null;
        }
    }
}
