namespace Jalnolor.Villagers;

using Jalnolor.Core;
using UnityEngine;

/// <summary>
/// The marker over a villager's head that shows contentment.
///
/// The marker is borrowed from the tamed creatures: <c>Procreation</c> shows its love effect over a
/// creature that has been fed and is ready to breed.
/// </summary>
internal static class Moods
{
    /// <summary>
    /// The tamed breeds whose love effect may be borrowed, tried in this order.
    /// </summary>
    private static readonly string[] Breeders = { "Boar", "Wolf", "Lox", "Hen" };

    /// <summary>
    /// Null together with _looked means the search was done and nothing was found; it is not
    /// retried until the world is reset.
    /// </summary>
    private static EffectList _hearts;
    private static bool _looked;

    /// <summary>Above the head, where a creature's marker goes.</summary>
    private static readonly Vector3 AboveHead = new Vector3(0f, 1.6f, 0f);

    static Moods()
    {
        WorldScoped.OnReset(Clear);
    }

    /// <summary>New world: search again.</summary>
    internal static void Clear()
    {
        _hearts = null;
        _looked = false;
    }

    /// <summary>
    /// A villager that has just eaten: a heart, where this world has one to give.
    ///
    /// The search is done once per world and reset with it.
    /// </summary>
    internal static void Content(Villager villager)
    {
        if (villager == null) return;
        EffectList hearts = Hearts();
        // An empty effect list is skipped, so nothing is spawned.
        if (hearts == null || hearts.m_effectPrefabs == null || hearts.m_effectPrefabs.Length == 0)
        {
            return;
        }
        // Spawned 1.6 metres above the villager's feet, unparented, so it does not follow a
        // villager that moves.
        hearts.Create(villager.transform.position + AboveHead, Quaternion.identity, null, 1f);
    }

    /// <summary>
    /// Any tamed creature's breeding marker here, or none.
    /// </summary>
    private static EffectList Hearts()
    {
        if (_looked) return _hearts;
        // Before the scene exists, _looked stays false, so the search is tried again on a later
        // call.
        if (ZNetScene.instance == null) return null;
        _looked = true;
        foreach (string breeder in Breeders)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(breeder);
            // Inactive children are searched too, since prefabs are looked at without being
            // instanced.
            Procreation procreation = prefab != null
                ? prefab.GetComponentInChildren<Procreation>(true)
                : null;
            if (procreation?.m_loveEffects?.m_effectPrefabs == null
                || procreation.m_loveEffects.m_effectPrefabs.Length == 0)
            {
                continue;
            }
            _hearts = procreation.m_loveEffects;
            Log.Info("[villager] borrowed the contented marker from " + breeder);
            return _hearts;
        }
        Log.Info("[villager] no creature in this world breeds; villagers will eat unmarked");
        return null;
    }
}
