using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Ui;
using UnityEngine;

namespace Jalnolor.Gui
{
    // The ground the player is pointed at, and the hoed field there: registered
    // with the settlement that holds it, or opened if it already is one.
    internal static class FieldLook
    {
        // The ground's own colliders are on the "terrain" layer.
        private static int _terrain = -1;

        /// <summary>
        /// Horizontal reach allowed from the player to the hit point; the ray itself is cast to 50
        /// m, so hits between 40 and 50 m away are refused.
        /// </summary>
        private const float Reach = 40f;

        // Where the player is pointed, if that is near enough to be theirs.
        internal static bool Ground(out Vector3 point)
        {
            point = default(Vector3);
            Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (camera == null) return false;
            // The mask is looked up once and kept; -1 marks it as not yet fetched.
            if (_terrain < 0) _terrain = LayerMask.GetMask("terrain");
            if (!Physics.Raycast(camera.transform.position, camera.transform.forward,
                out RaycastHit hit, 50f, _terrain)) return false;
            // With no local player the distance check is skipped and any terrain hit counts.
            if (Player.m_localPlayer != null
                && Utils.DistanceXZ(hit.point, Player.m_localPlayer.transform.position) > Reach) return false;
            point = hit.point;
            return true;
        }

        // Register the hoed ground around the point, attaching it to the
        // settlement that holds it. Says why nothing happened otherwise.
        internal static bool Register()
        {
            // Returns false only when nothing under the pointer could be a field, so the caller
            // can fall through to other handling; every later path returns true after saying why.
            if (!Ground(out Vector3 point) || !Colonies.FieldPrefab.GroundOk(point)) return false;
            if (!KolonyPick.KolonyFor(point, out Settlement colony, false))
            {
                Report.Say("Hoed ground outside the Kolony's reach - register it from inside the hearth's circle or a work area.");
                return true;
            }
            WorkAreaRecord already = WorkAreas.FieldAt(colony.State, point);
            if (already != null)
            {
                // Ground already taken by a field: open it.
                KolonyApp.Open(colony, "structures", WorkAreaViews.KeyOf(already), null, "Fields");
                return true;
            }
            // Grows outward from the pointed spot over hoed ground, testing at the pointer's
            // height.
            List<(float, float)> found = FieldShape.Fill(
                (point.x, point.z),
                (x, z) => Colonies.FieldPrefab.GroundOk(new Vector3(x, point.y, z)));
            // An empty or unfittable fill means there was no hoed ground to make a field from.
            if (!FieldShape.Fit(found, out float cx, out float cz, out float radius))
            {
                Report.Say("No hoed ground there.");
                return true;
            }
            WorkAreaOrders.AddField(colony, new Vector3(cx, point.y, cz), radius, out string name);
            Report.Say(name);
            Log.Info($"[areas] field asked at ({cx:0}, {cz:0}): {found.Count} hoed m2, {radius:0} m");
            return true;
        }

        // The field under the pointer opens.
        internal static bool Open()
        {
            if (!Ground(out Vector3 point)) return false;
            Settlement colony = KolonyPick.At(point);
            // Without a settlement at the point there is no field list to search.
            if (!colony.IsValid) return false;
            WorkAreaRecord record = WorkAreas.FieldAt(colony.State, point);
            if (record == null) return false;
            KolonyApp.Open(colony, "structures", WorkAreaViews.KeyOf(record), null, "Fields");
            return true;
        }
    }
}
