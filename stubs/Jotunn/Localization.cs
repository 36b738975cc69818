// Plain stand-in for Jotunn's localisation (LocalizationManager, CustomLocalization), written from the
// plug-in's calls: the game speaks English here, so English words go straight to the game's Localization.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>A mod's words for its tokens ("name" for "$name"), by language.</summary>
    public partial class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (language != "English" || tokenValue == null) return;
            foreach (var pair in tokenValue) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public partial class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly Jotunn.Entities.CustomLocalization _localization = new Jotunn.Entities.CustomLocalization();

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>The calling mod's words.</summary>
        public Jotunn.Entities.CustomLocalization GetLocalization() => _localization;
    }
}
