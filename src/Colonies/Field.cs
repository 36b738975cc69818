using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A marker for where a field is — an area reaching out some distance from the post it
    /// is set on, with its own name.
    /// </summary>
    internal sealed class Field : MarkerPiece
    {
        /// <summary>
        /// These are handed to the base's radius reading as its bounds and fallback. RadiusOf
        /// passes the same three.
        /// </summary>
        internal const float MinRadius = 4f;
        internal const float MaxRadius = 32f;
        internal const float DefaultRadius = 12f;
        internal const string UnnamedToken = "$jalnolor_field";

        /// <summary>
        /// Hashed from the text. Changing either string loses the radius or name of fields already
        /// placed.
        /// </summary>
        private static readonly int FieldRadiusKey = "jalnolor.field.radius.v1".GetStableHashCode();
        private static readonly int FieldNameKey = "jalnolor.field.name.v1".GetStableHashCode();

        /// <summary>The field's name when it has not been given one.</summary>
        internal static string UnnamedLabel => Localised(UnnamedToken, "Kolony Field");

        protected override int RadiusKey => FieldRadiusKey;

        protected override int NameKey => FieldNameKey;

        protected override string Token => UnnamedToken;

        protected override string Unnamed => UnnamedLabel;

        protected override float FallbackRadius => DefaultRadius;

        protected override float LeastRadius => MinRadius;

        protected override float MostRadius => MaxRadius;

        // Shown while the field belongs to no colony.
        protected override string NobodysLine => "not part of a Kolony yet";

        /// <summary>
        /// Rounded to whole metres: a radius of 12.4 shows "12 m across".
        /// </summary>
        protected override string ReachLine(float radius) => $"{radius:0} m across";

        protected override string PromptVerb => "open";

        // Opens the colony window on what is looked at.
        protected override void Open() => Gui.KolonyApp.OpenWhatIsLookedAt();

        /// <summary>
        /// These read a field's ZDO without a Field component, using the same keys and bounds as
        /// the overrides above.
        /// </summary>
        internal static float RadiusOf(ZDO zdo) => RadiusOf(zdo, FieldRadiusKey, DefaultRadius, MinRadius, MaxRadius);

        internal static string GivenNameOf(ZDO zdo) => GivenNameOf(zdo, FieldNameKey);

        internal static string NameOf(ZDO zdo) => NameOf(zdo, FieldNameKey, UnnamedLabel);

        internal static void WriteName(ZDOID id, string name) => WriteName(id, FieldNameKey, UnnamedLabel, name);
    }
}
