using UnityEngine;

namespace Jalnolor.Core
{
    // What the player's crosshair rests on, as the game itself finds it.
    internal static class PlayerLook
    {
        // The game hands back the collider it hit, which on many pieces is a child; the object
        // that carries the record is returned instead when there is one, so the callers'
        // Records.ZdoOf finds it.
        internal static GameObject Target(Player player)
        {
            GameObject hover = player.GetHoverObject();
            if (hover == null) return null;
            ZNetView view = Records.OwnerView(hover.transform);
            return view != null ? view.gameObject : hover;
        }
    }
}
