using System;
using Jotunn.Entities;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies;

/// <summary>
/// Removes the build-radius rings a registered piece carries.
///
/// A cloned base can arrive with CircleProjector components, and vanilla draws their ring
/// when the piece is examined. Every projector found on the piece or its children is removed.
/// </summary>
internal static class PieceTrim
{
    internal static void RemoveRadiusRing(GameObject piece, string named)
    {
        if (piece == null) return;

        var removed = 0;
        // Passing true includes inactive children, so rings on hidden objects are removed as well.
        foreach (var projector in piece.GetComponentsInChildren<CircleProjector>(true))
        {
            if (projector == null) continue;

            // A projector on the piece itself loses only the component; one on a child
            // takes its child object with it.
            if (projector.gameObject == piece) UnityEngine.Object.DestroyImmediate(projector, true);
            else UnityEngine.Object.DestroyImmediate(projector.gameObject, true);
            removed++;
        }
        if (removed > 0) Log.Info($"[piece] {named}: removed {removed} radius ring(s)");
    }
}
