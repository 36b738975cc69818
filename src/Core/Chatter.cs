using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // A log that keeps quiet: each key speaks at most once a minute, so a check that fails every
    // frame leaves one line in the log, not thousands.
    internal static class Chatter
    {
        // How long a key stays quiet after it has spoken.
        private const float QuietSeconds = 60f;

        // When each key last spoke, in game time.
        private static readonly Dictionary<string, float> Spoke = new Dictionary<string, float>();

        static Chatter()
        {
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Spoke.Clear();
        }

        // True when the key has not spoken within the quiet spell; asking does not count as
        // speaking, so a caller can skip building a line that would not be written.
        internal static bool Due(string key)
        {
            return !Spoke.TryGetValue(key, out float at) || Time.time - at >= QuietSeconds;
        }

        internal static void Say(string key, string message)
        {
            if (!Due(key)) return;
            Spoke[key] = Time.time;
            Log.Info(message);
        }

        internal static void Warn(string key, string message)
        {
            if (!Due(key)) return;
            Spoke[key] = Time.time;
            Log.Warning(message);
        }

        // The key may speak again at once.
        internal static void Forget(string key)
        {
            Spoke.Remove(key);
        }

        // One key per object, so each object is held quiet on its own.
        internal static string Key(string what, ZDOID id)
        {
            return what + " " + id;
        }
    }
}
