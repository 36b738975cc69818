/*
 * Every half second, while the local player holds a tool whose build-piece table name contains
 * "Hoe" or "Cultivator" (case ignored), draws a ring on the ground for each field of the
 * settlement at the player's position whose edge lies within 40 m. The LineRenderers are pooled in
 * _rings and reused by index on each pass. Any left over after a pass are disabled, and all of
 * them share one material made the first time it is needed.
 */
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using UnityEngine;
using Jalnolor.Jobs;

namespace Jalnolor.Gui
{
    // The fields near a player holding a hoe or cultivator, each drawn as a
    // ring on the ground.
    sealed class FieldRings : MonoBehaviour
    {
        private const float Near = 40f;
        private const int Segments = 48;
        private const float RefreshSeconds = 0.5f;
        private readonly List<LineRenderer> _rings = new List<LineRenderer>();
        private Material _material;
        private float _next;

        internal static void Register(GameObject host) => host.AddComponent<FieldRings>();

        void Update()
        {
            // Throttle: the work below runs at most once per RefreshSeconds, and between runs the
            // rings keep their last positions.
            if (Time.time < _next) return;
            _next = Time.time + RefreshSeconds;
            int used = 0;
            Player player = Player.m_localPlayer;
            if (player != null && Holding(player))
            {
                Vector3 position = player.transform.position;
                Settlement colony = KolonyPick.At(position);
                if (colony.IsValid)
                {
                    foreach (WorkAreaRecord field in WorkAreas.Fields(colony.State))
                    {
                        Vector3 centre = WorkAreas.CentreOf(field);
                        // The distance is measured to the centre, so adding the radius tests the
                        // nearest edge. A 10 m field centred 48 m away still shows, because 48 is
                        // not more than 40 + 10.
                        if (Utils.DistanceXZ(centre, position) > Near + field.Radius) continue;
                        // Drawn green when the field is in service and set to sow or reap, and
                        // grey otherwise.
                        Draw(Ring(used++), centre, field.Radius, field.InService && (field.Sow || field.Reap));
                    }
                }
            }
            // Hides every pooled ring not reused this pass. That is all of them when the player is
            // not holding the tool or no settlement is found.
            for (int i = used; i < _rings.Count; i++) _rings[i].enabled = false;
        }

        private static bool Holding(Player player)
        {
            ItemDrop.ItemData held = player.GetRightItem();
            // With no item or no build pieces the name is empty, neither test matches, and no
            // rings are drawn.
            string name = held?.m_shared?.m_buildPieces != null ? held.m_shared.m_buildPieces.name : string.Empty;
            return name.IndexOf("Hoe", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Cultivator", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private LineRenderer Ring(int index)
        {
            // The pool only grows up to the requested index, so renderers made on earlier passes
            // are reused rather than created again.
            while (_rings.Count <= index)
            {
                GameObject host = new GameObject("JalnolorFieldRing");
                host.transform.SetParent(transform, false);
                LineRenderer line = host.AddComponent<LineRenderer>();
                if (_material == null) _material = new Material(Shader.Find("Sprites/Default"));
                line.material = _material;
                line.loop = true;
                line.useWorldSpace = true;
                line.positionCount = Segments;
                line.widthMultiplier = 0.08f;
                line.enabled = false;
                _rings.Add(line);
            }
            return _rings[index];
        }

        private static void Draw(LineRenderer line, Vector3 centre, float radius, bool worked)
        {
            Color colour = worked ? new Color(0.55f, 0.90f, 0.35f, 0.85f) : new Color(0.80f, 0.80f, 0.80f, 0.50f);
            line.startColor = line.endColor = colour;
            for (int i = 0; i < Segments; i++)
            {
                // With 48 segments each step is 7.5 degrees, and loop = true joins the last point
                // back to the first.
                float angle = i * Mathf.PI * 2f / Segments;
                Vector3 point = new Vector3(centre.x + Mathf.Cos(angle) * radius,
                    centre.y, centre.z + Mathf.Sin(angle) * radius);
                // Each point sits 0.15 m above the ground height where the zone system reports
                // one, and at the field centre's height otherwise.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground))
                {
                    point.y = ground + 0.15f;
                }
                line.SetPosition(i, point);
            }
            line.enabled = true;
        }
    }
}
