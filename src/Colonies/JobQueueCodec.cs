using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A villager's work list kept as one text, for records that outlive the villager: the dead,
    /// and those away on a venture. An empty list is an empty text.
    /// </summary>
    internal static class JobQueueCodec
    {
        private const int Format = 1;

        internal static string Encode(List<string> queue)
        {
            if (queue == null || queue.Count == 0) return string.Empty;
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(queue.Count);
            foreach (string job in queue) pkg.Write(job ?? string.Empty);
            return pkg.GetBase64();
        }

        /// <summary>
        /// An empty text, an unknown format, a count out of bounds or a read error give an empty
        /// list. Empty ids are dropped.
        /// </summary>
        internal static List<string> Decode(string encoded)
        {
            List<string> queue = new List<string>();
            if (string.IsNullOrEmpty(encoded)) return queue;
            try
            {
                ZPackage pkg = new ZPackage(encoded);
                int format = pkg.ReadInt();
                if (format < 1 || format > Format) return queue;
                int count = pkg.ReadInt();
                if (count < 0 || count > ColonyState.MostJobs) return queue;
                for (int i = 0; i < count; i++)
                {
                    string job = pkg.ReadString();
                    if (job.Length > 0) queue.Add(job);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[colony] unreadable work list: " + e.Message);
                queue.Clear();
            }
            return queue;
        }

        /// <summary>
        /// The same list with each job id that was given a new one under its new id. Nothing
        /// renamed gives back the very text it was handed.
        /// </summary>
        internal static string Renamed(string encoded, Dictionary<string, string> renamed)
        {
            if (string.IsNullOrEmpty(encoded) || renamed == null || renamed.Count == 0) return encoded ?? string.Empty;
            List<string> queue = Decode(encoded);
            bool changed = false;
            for (int i = 0; i < queue.Count; i++)
            {
                if (!renamed.TryGetValue(queue[i], out string now)) continue;
                queue[i] = now;
                changed = true;
            }
            return changed ? Encode(queue) : encoded;
        }
    }
}
