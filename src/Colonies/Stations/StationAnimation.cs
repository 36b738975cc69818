using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies.Stations
{
    // The animation a settler plays at a crafting station: the station's own,
    // or a working one where the station names none.
    internal static class StationAnimation
    {
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal const int Working = 1;

        internal static int For(CraftingStation station)
        {
            if (station == null) return 0;

            int own = station.m_useAnimation;
            string prefab = Utils.GetPrefabName(station.gameObject);
            // Each prefab is logged once for the life of the process, since Said is static.
            if (Said.Add(prefab))
                Log.Info($"[craft-anim] {prefab} ({station.m_name}) carries animation {own}"
                         + (own == 0 ? $" - played as {Working}" : string.Empty));
            return Choose(own);
        }


        /// <summary>
        /// A station naming 0 or a negative value gets Working, 1.
        /// </summary>
        internal static int Choose(int own) { return own > 0 ? own : Working; }
    }
}
