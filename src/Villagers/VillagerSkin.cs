using UnityEngine;

namespace Jalnolor.Villagers
{
    // A villager's skin on what they put on: a chest piece or a cape with bare arms in it
    // shows the wearer's own colour, not the colour the item was made with.
    internal static class VillagerSkin
    {
        private const string SkinProperty = "_SkinColor";

        /// <summary>
        /// Paints <paramref name="item"/> in <paramref name="skin"/>; with no colour given, in the
        /// colour of the villager it is attached to.
        /// </summary>
        internal static void Repaint(GameObject item, Vector3? skin)
        {
            if (item == null) return;
            Vector3 colour;
            if (skin.HasValue)
            {
                colour = skin.Value;
            }
            else
            {
                ZDO wearer = Core.Records.ZdoOf(item.GetComponentInParent<Villager>());
                // An item on no villager, or one whose record is gone, is left as it was made.
                if (wearer == null) return;
                colour = wearer.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            }

            Color paint = new Color(colour.x, colour.y, colour.z, 1f);
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                foreach (Material material in renderer.materials)
                {
                    if (material != null && material.HasProperty(SkinProperty)) material.SetColor(SkinProperty, paint);
                }
            }
        }
    }
}
