namespace Jalnolor.Jobs
{
    /// <summary>A comma-separated list of prefab names, the first of which is what the cargo is about.</summary>
    internal static class CargoManifest
    {
        internal static string Subject(string manifest)
        {
            if (string.IsNullOrEmpty(manifest)) return string.Empty;
            int comma = manifest.IndexOf(',');
            // Everything before the first comma is the subject; with no comma the whole string is
            // the subject.
            return comma < 0 ? manifest : manifest.Substring(0, comma);
        }

        internal static bool Holds(string manifest, string prefab)
        {
            if (string.IsNullOrEmpty(manifest) || string.IsNullOrEmpty(prefab)) return false;
            foreach (string entry in manifest.Split(','))
            {
                // Entries are compared exactly, with no trimming, so a space after a comma makes
                // the name fail to match.
                if (entry == prefab) return true;
            }
            return false;
        }
    }
}
