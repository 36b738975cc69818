/*
 * Decides whether a game object is a station and wraps it in the matching protocol. Characters,
 * dropped items, objects without a valid network view and objects carrying a plan totem are
 * rejected first. The component checks then run in a fixed order, so an object holding several
 * matching components gets the first match: cooking, fermenter, smelter, beehive, sap collector,
 * fireplace.
 */
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies.Stations
{
    // One question answered one way everywhere: is this one of our stations,
    // and which protocol does it follow.
    internal static class StationProbe
    {
        internal static bool TryFind(GameObject candidate, out StationProtocol protocol)
        {
            protocol = null;
            if (candidate == null || candidate.GetComponent<Character>() != null || candidate.GetComponent<ItemDrop>() != null)
                return false;

            if (!candidate.TryGetComponent<ZNetView>(out ZNetView view) || !view.IsValid())
                return false;

            if (Jalnolor.Jobs.Build.PlanBuildBridge.Totem(candidate) != null)
                return false;

            if (Own(candidate, view, out CookingStation cooking))
            { protocol = new CookingStationProtocol(view, cooking); return true; }

            if (Own(candidate, view, out Fermenter fermenter))
            { protocol = new FermenterProtocol(view, fermenter); return true; }

            if (Own(candidate, view, out Smelter smelter))
            { protocol = new SmelterStation(view, smelter); return true; }

            // Beehives and sap collectors share HiveStation, with null passed for whichever
            // component is absent.
            if (Own(candidate, view, out Beehive hive))
            { protocol = new HiveStation(view, hive, null); return true; }

            if (Own(candidate, view, out SapCollector sap))
            { protocol = new HiveStation(view, null, sap); return true; }

            if (Own(candidate, view, out Fireplace fireplace))
            { protocol = new FireplaceProtocol(view, fireplace); return true; }

            return false;
        }


        internal static bool Is(GameObject candidate)
        {
            return TryFind(candidate, out _);
        }


        // Only a component whose owning view is the station's own counts, so a
        // child that belongs to another networked object is not claimed.
        private static bool Own<T>(GameObject candidate, ZNetView view, out T found) where T : Component
        {
            found = null;
            // Inactive children are included (the true argument), and the first child whose owning
            // view matches wins.
            foreach (T it in candidate.GetComponentsInChildren<T>(true))
            {
                if (it == null || Records.OwnerView(it) != view)
                    continue;

                found = it;
                return true;
            }

            return false;
        }
    }
}
