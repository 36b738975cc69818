namespace Jalnolor.Npc
{
    /// <summary>
    /// Where a hostile settlement's power stops. Pure, so the part that decides
    /// who counts as a threat is covered without a ZNetView in the room.
    /// </summary>
    internal static class HostileRules
    {
        /// <summary>How far past its radius a settlement keeps a fight it has already begun.</summary>
        internal const float LeashMargin = 6f;

        /// <summary>A hostile settlement picks a fight only with an intruder inside it.</summary>
        internal static bool Engages(bool hostileEnabled, bool isNpcHostile, bool intruderInside)
            => hostileEnabled && isNpcHostile && intruderInside;

        /// <summary>
        /// A settlement already fighting holds on a little past its radius;
        /// one that is not only reacts inside it.
        /// </summary>
        internal static bool StaysEngaged(float intruderDistance, float radius, bool alreadyFighting)
        {
            // With LeashMargin 6 and a radius of 16, a fight that has already begun lasts out to
            // 22m while a new one needs 16m or less.
            float limit = radius + LeashMargin;
            // The wider limit applies only while already fighting, so an intruder between radius
            // and limit can keep a fight going but cannot start one.
            return alreadyFighting ? intruderDistance <= limit : intruderDistance <= radius;
        }

        /// <summary>Damage to a settler only passes when the settlement is hostile.</summary>
        internal static bool DamagePasses(bool isNpcHostile) => isNpcHostile;

        /// <summary>A friendly settlement's folk are tamed.</summary>
        internal static bool ShouldTame(bool isNpcHostile)
        {
            // Taming is the exact inverse of hostility, so a settlement's folk are either tamed or
            // take damage, never both.
            return !isNpcHostile;
        }
    }
}
