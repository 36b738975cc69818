/*
 * Distances and tests for mooring zones, berthing and headings, in metres and degrees on the flat
 * XZ plane.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jalnolor.Party.Voyages;

internal static class MooringRules
{
    internal const float Radius = 12f;
    internal const float SnapReach = 60f;
    internal const float Protection = 15f;
    /// <summary>
    /// Hull 10 at heading 0 gives a point 15 m toward -Z, and hulls under 4 m still stand off 6 m.
    /// </summary>
    internal static void Approach(float x, float z, float headingDeg, float hullLength,
        out float ax, out float az)
    {
        // A stand-off point behind the berth, along its heading.
        double heading = headingDeg * Math.PI / 180.0;
        float standOff = 1.5f * Math.Max(4f, hullLength);
        ax = x - (float)Math.Sin(heading) * standOff;
        az = z - (float)Math.Cos(heading) * standOff;
    }
    // Fifteen degrees each way.
    internal static bool Berthed(float distance, float speed, float headingErrorDeg)
        => distance <= 3f && Math.Abs(speed) < 0.3f && Math.Abs(headingErrorDeg) <= Protection;
    internal static bool Snaps(float distance) => distance <= SnapReach;
    internal static bool Protects(float distance, float radius) => distance <= radius + Protection;
    // Least turn between two headings, signed.
    internal static float Turn(float fromDeg, float toDeg)
    {
        float d = (toDeg - fromDeg) % 360f;
        if (d > 180f) d -= 360f;
        if (d < -180f) d += 360f;
        return d;
    }
}
