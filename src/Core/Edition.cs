/*
 * Compile-time constants naming this build's edition; the flag is false, marking the free build.
 */
namespace Jalnolor.Core
{
    internal static class Edition
    {
        internal const bool Patreon = false;
        internal const string Name = "Free edition";
        internal const string Key = "free";
        internal const string Version = "0.8.3";
        internal const string PatreonUrl = "https://patreon.com/LandeniaTorbevan286";
    }
}
