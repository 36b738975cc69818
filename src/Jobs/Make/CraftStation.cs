using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// A bench in the world, as a crafting villager sees it: where it stands, its level, whether
    /// it can be worked at now, and how it looks in use. The default is no bench.
    /// </summary>
    internal readonly struct CraftStation
    {
        private readonly CraftingStation _station;

        internal CraftStation(CraftingStation station)
        {
            _station = station;
        }

        /// <summary>False once the bench is gone from the world.</summary>
        internal bool IsValid => _station != null;

        internal Vector3 Position => _station != null ? _station.transform.position : Vector3.zero;

        /// <summary>The bench's level with its extensions; -1 when it is gone.</summary>
        internal int Level => _station != null ? _station.GetLevel() : -1;

        /// <summary>The working clip a villager plays at it.</summary>
        internal int UseAnimation => _station != null ? _station.m_useAnimation : 0;

        /// <summary>
        /// Whether anything can be made at it now: a bench that asks for a roof has one, and one
        /// that asks for a fire has one burning beside it. <paramref name="why"/> says what it lacks.
        /// </summary>
        internal bool Usable(out string why)
        {
            why = string.Empty;
            if (_station == null)
            {
                why = "the bench is gone";
                return false;
            }
            if (_station.m_craftRequireRoof)
            {
                Cover.GetCoverForPoint(Position, out float _, out bool underRoof);
                if (!underRoof)
                {
                    why = "it needs a roof";
                    return false;
                }
            }
            if (_station.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(Position))
            {
                why = "it needs a fire beside it";
                return false;
            }
            return true;
        }

        /// <summary>Shows the bench in use, as it does while a player works at it.</summary>
        internal void PokeInUse()
        {
            if (_station != null) _station.PokeInUse();
        }
    }
}
