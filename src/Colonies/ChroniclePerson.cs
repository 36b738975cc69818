using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    // One member's account of one day: counts per section and item, and the jobs done.
    internal sealed class ChroniclePerson
    {
        internal string Name = string.Empty;

        // section -> item -> how many.
        internal readonly Dictionary<ChronicleSection, Dictionary<string, int>> Tallies = new Dictionary<ChronicleSection, Dictionary<string, int>>();

        /// <summary>
        /// The jobs done that day, each with a count, kept apart from the item tallies.
        /// </summary>
        internal readonly Dictionary<string, int> Jobs = new Dictionary<string, int>();

    }
}
