/*
 * Hands Jotunn's localization manager one English table in a single call, mapping each jalnolor_
 * token to the text a player sees.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jalnolor.Core
{
    /// <summary>The words behind the plug-in's tokens, in English; all other text is written where it is shown.</summary>
    internal static class Translations
    {
        /// <summary>
        /// Called once, from the plug-in's Awake, after the pieces and the villager's body are
        /// registered; each name token has a matching _desc token with its longer description.
        /// </summary>
        internal static void Register() => LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
        {
            { "jalnolor_hearth", "Kolony Hearth" },
            { "jalnolor_hearth_desc", "Founds a Kolony where it stands; every hearth you place after that is another base of it." },
            { "jalnolor_field", "Kolony Field" },
            { "jalnolor_field_desc", "Staked in hoed ground: villagers sow, tend and reap the field around it." },
            { "jalnolor_flag", "Kolony Flag" },
            { "jalnolor_flag_desc", "Claims ground far from the hearth, and sends jobs to work there." },
            { "jalnolor_village_found", "A village" },
        });
    }
}
