namespace Jalnolor.Npc
{
    /// <summary>
    /// The NPC hamlet's shared geometry and prefab names.
    /// </summary>
    internal static class NpcVillageLayout
    {
        /// <summary>Max radius of any piece from the founding node.</summary>
        internal const float Radius = 16f;

        /// <summary>The core house's hearth prefab.</summary>
        internal const string HearthPrefab = "Jalnolor_NpcHearth";

        /// <summary>A plot's field prefab.</summary>
        internal const string FieldPrefab = "Jalnolor_Field";
    }
}
