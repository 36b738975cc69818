/*
 * Structure-row visibility. Status shows only until the structure is ready, and the work-area part
 * shows when flags are enabled or the structure is work-area only.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class StructureRows
    {
        internal static bool Status(bool ready) => !ready;

        internal static bool WorkAreaAspect(bool flagsEnabled, bool workAreaOnly) => flagsEnabled | workAreaOnly;
    }
}
