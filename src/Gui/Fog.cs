using System.Reflection;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Gui
{
    // Clears the game's own map fog for an area by calling Minimap.Explore,
    // found by reflection.
    internal static class Fog
    {
        private delegate void Reveal(Minimap map, Vector3 point, float radius);
        private static Reveal _reveal;
        /// <summary>
        /// Set once the lookup has been tried, so a missing method is not searched for again on
        /// every call.
        /// </summary>
        private static bool _looked;

        internal static void Clear(Vector3 point, float radius = 0f)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            Reveal reveal = Find();
            if (reveal == null) return;
            // A radius of zero or less falls back to the map's own explore radius; if that is also
            // not positive nothing is cleared.
            float size = radius > 0f ? radius : map.m_exploreRadius;
            if (size <= 0f) return;
            // A game version that has moved this - or refuses the call - leaves
            // the map uncleared rather than failing the caller.
            try { reveal(map, point, size); }
            catch (System.Exception e)
            {
                // Dropping the delegate after a failure stops further calls, since _looked stays
                // set and Find returns null.
                _reveal = null;
                Log.Warning("[venture] the map would not clear: " + e.Message);
            }
        }

        // Whether this game version offers the call at all.
        internal static bool Works => Minimap.instance != null && Find() != null;

        private static Reveal Find()
        {
            if (_reveal != null || _looked) return _reveal;
            _looked = true;
            MethodInfo method = HarmonyLib.AccessTools.Method(typeof(Minimap), "Explore",
                new[] { typeof(Vector3), typeof(float) });
            if (method == null) { Log.Warning("[venture] Minimap.Explore is not where it was; maps will not clear"); return null; }
            // An open delegate: the map instance is passed as the first argument on each call.
            _reveal = (Reveal)System.Delegate.CreateDelegate(typeof(Reveal), method);
            return _reveal;
        }
    }
}
