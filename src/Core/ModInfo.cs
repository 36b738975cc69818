/*
 * Compile-time identity constants: a unique id, a display name and three version strings, which
 * are all equal here.
 */
namespace Jalnolor.Core
{
    internal static class ModInfo
    {
        internal const string Guid = "com.briteno.jalnolor";
        internal const string Name = "Jalnolor";
        internal const string FreeVersion = "0.8.3";
        internal const string PatreonVersion = "0.8.3";
        internal const string Version = "0.8.3";
    }
}
