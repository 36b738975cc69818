using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    // What a colony did in one day, in total and per member.
    internal sealed class ChronicleDay
    {
        internal int Day;

        // section -> item -> how many, for the whole colony.
        internal readonly Dictionary<ChronicleSection, Dictionary<string, int>> Tallies = new Dictionary<ChronicleSection, Dictionary<string, int>>();

        /// <summary>
        /// One account per member, kept alongside the whole colony's totals rather than inside
        /// them.
        /// </summary>
        internal readonly Dictionary<string, ChroniclePerson> People = new Dictionary<string, ChroniclePerson>();

        // What happened that day, in the words shown to the players.
        internal readonly List<string> Events = new List<string>();

    }
}
