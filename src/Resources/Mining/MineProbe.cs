/*
 * Picks the mining protocol for an object, or reports none: null objects, creatures, dropped items
 * and anything without a valid network view are refused, then the deposit kinds are tried in turn
 * and the first that matches wins.
 */
using UnityEngine;

namespace Jalnolor.Resources.Mining
{
    /// <summary>
    /// Finds which mining protocol the object in front of us answers to.
    /// Creatures and dropped items are never deposits.
    /// </summary>
    internal static class MineProbe
    {
        internal static bool TryFind(GameObject candidate, out MineProtocol protocol)
        {
            protocol = null;
            if (candidate == null) return false;
            if (candidate.GetComponent<Character>() != null) return false;
            if (candidate.GetComponent<ItemDrop>() != null) return false;

            if (!candidate.TryGetComponent(out ZNetView view) || !view.IsValid()) return false;

            // Checked before the single-rock case, so an object carrying both components is mined
            // piece by piece.
            if (candidate.TryGetComponent(out MineRock5 grid))
            {
                protocol = new DepositOfParts(view, grid);
                return true;
            }
            if (candidate.TryGetComponent(out MineRock rock))
            {
                protocol = new DepositOfRock(view, rock);
                return true;
            }
            // A pickaxe modifier of Immune or Ignore means a pickaxe cannot harm it, so it is not
            // a deposit.
            if (candidate.TryGetComponent(out Destructible loose)
                && loose.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                && loose.m_damages.m_pickaxe != HitData.DamageModifier.Ignore)
            {
                protocol = new LooseRock(view, loose);
                return true;
            }
            return false;
        }
    }
}
