using HarmonyLib;

namespace Jalnolor.Patches
{
    /// <summary>
    /// ZLog stays quiet while a MineRock5 updates its support or takes damage. The
    /// prefixes raise the flag and the finalizers put it down, so the flag is cleared
    /// even when either method throws.
    /// </summary>
    [HarmonyPatch]
    internal static class MineRockChatterPatch
    {
        /// <summary>
        /// A single flag with no depth count: a nested call that ends clears it for the outer one
        /// as well.
        /// </summary>
        private static bool _inside;

        [HarmonyPatch(typeof(ZLog), "Log")]
        [HarmonyPrefix]
        private static bool Quiet() => !_inside;

        [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
        private static class Support
        {
            private static void Prefix() => _inside = true;

            private static void Finalizer() => _inside = false;
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class Damage
        {
            private static void Prefix() => _inside = true;

            private static void Finalizer() => _inside = false;
        }
    }
}
