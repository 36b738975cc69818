using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Colonies;

/// <summary>
/// Registration steps shared by the mod's pieces.
///
/// A piece is cloned from the first base candidate that exists. The base's PrivateArea is
/// stripped so no protection ward comes along, and its build-radius rings are removed.
/// </summary>
internal static class PieceRegistration
{
    /// <summary>PrefabManager prefabs need the vanilla prefab list, which is not ready during early plugin load.</summary>
    internal static void OnceVanillaReady(Action register)
    {
        // The handler removes itself, so register runs only once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable += Registered;

        void Registered()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Registered;
            register();
        }
    }

    internal static void Piece<T>(string prefabName, string[] candidates, PieceConfig config, string what, Action<GameObject> trim = null) where T : Component
    {
        var baseName = FindBase(candidates);
        if (baseName is null) { Log.Error($"No usable base piece found - {what} not registered."); return; }

        var piece = new CustomPiece(prefabName, baseName, config);
        if (!piece.IsValid()) { Log.Error($"'{prefabName}' failed Jotunn validation - {what} not registered."); return; }

        var prefab = piece.PiecePrefab;
        // Activated so components added below are set up on a live object.
        prefab.SetActive(true);
        // The ward is removed before trim and before the ring pass, so those steps never see a
        // PrivateArea.
        StripWard(prefab);
        trim?.Invoke(prefab);
        PieceTrim.RemoveRadiusRing(prefab, prefabName);
        prefab.AddComponent<T>();
        PieceManager.Instance.AddPiece(piece);
        Log.Info($"Registered piece '{prefabName}' (cloned from '{baseName}')");
    }

    /// <summary>
    /// Candidates are tried in order; null when none exists, and the caller then registers nothing.
    /// </summary>
    internal static string FindBase(string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (PrefabManager.Instance.GetPrefab(candidate) != null) return candidate;
            Log.Debug($"Base piece '{candidate}' not found, trying next");
        }
        return null;
    }

    internal static void StripWard(GameObject prefab)
    {
        // DestroyImmediate with true is required, because a prefab asset cannot be changed with
        // plain Destroy.
        if (prefab.TryGetComponent<PrivateArea>(out var ward)) UnityEngine.Object.DestroyImmediate(ward, true);
    }
}
