/*
 * Row visibility for the home screen. Bands follows the party switch, the Kolony switcher needs at
 * least two manageable colonies, and the gallery follows the dev flag.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class HomeRows
    {
        /// <summary>
        /// A pure pass-through, kept so every row rule lives in this class.
        /// </summary>
        internal static bool Bands(bool partyEnabled) => partyEnabled;

        /// <summary>
        /// One manageable colony gives false, since there is nothing to switch to.
        /// </summary>
        internal static bool SwitchKolony(int manageableColonies) => manageableColonies > 1;

        internal static bool Gallery(bool devGallery) => devGallery;
    }
}
