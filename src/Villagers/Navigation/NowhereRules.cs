namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// The world's origin is where an unset position lands: no errand really leads there, so a
    /// walk sent there is a mistake to refuse.
    /// </summary>
    internal static class NowhereRules
    {
        /// <summary>Within this of the origin across, a target counts as the origin.</summary>
        internal const float OriginMeters = 0.5f;

        internal static bool IsNowhere(float x, float z)
            => x > -OriginMeters && x < OriginMeters && z > -OriginMeters && z < OriginMeters;
    }
}
