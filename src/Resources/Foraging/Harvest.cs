using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Resources.Foraging
{
    /// <summary>Picking through the game: finding the Pickable on what stands in the world, and asking its holder to
    /// pick it when this machine may not take the yield itself. The holder drops what the pick gives where it
    /// grew.</summary>
    internal static class Harvest
    {
        /// <summary>The Pickable an instance carries, on its root where a pick finds it.</summary>
        internal static bool TryFind(GameObject instance, out Pickable pickable)
        {
            pickable = null;
            return instance != null && instance.TryGetComponent(out pickable);
        }

        /// <summary>The view a pickable is networked through, found on it or above it; null when there is none.</summary>
        internal static ZNetView ViewOf(Pickable pickable) => Records.OwnerView(pickable);

        /// <summary>Asks the holder of a pickable to pick it, with the bonus the picker earned. What the pick gives is
        /// the holder's to drop, not put into any bag here.</summary>
        internal static void Take(Pickable pickable, out PickResult result, int bonus)
        {
            ZNetView view = ViewOf(pickable);
            if (view == null || !view.IsValid())
            {
                result = PickResult.Unworkable;
                return;
            }
            if (!pickable.CanBePicked())
            {
                result = PickResult.Bare;
                return;
            }
            view.InvokeRPC("RPC_Pick", bonus);
            result = PickResult.Picked;
        }

        /// <summary>Whether a record stands for something ripe to pick: a pickable not marked picked. Read off the
        /// record alone, so ground not loaded here answers too.</summary>
        internal static bool RecordSaysRipe(ZDO record)
        {
            if (record == null || !record.IsValid()) return false;
            if (!Forageable.IsReady) Forageable.Rebuild();
            // A grown form that is not picked - a tree - is never ripe, whatever its record holds.
            if (Forageable.Of(record.GetPrefab()) == ForageKind.None) return false;
            return !record.GetBool(ZDOVars.s_picked, false);
        }
    }
}
