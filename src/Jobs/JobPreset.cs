using System;
using System.Collections.Generic;
using System.IO;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// A named queue of jobs, for putting onto a colony in one move instead of assembling it slot by slot.
    ///
    /// Ids rather than kinds, for the same reason a queue is: a preset can ask for a job this install does not
    /// offer.
    /// </summary>
    internal sealed class JobPreset
    {
        internal string Id = string.Empty;
        internal string Name = string.Empty;
        internal List<string> Jobs = new List<string>();

        private const int MaxJobs = 64;

        /// <summary>
        /// Field order here must match Read: id, name, count, then each job.
        /// </summary>
        internal void Write(ZPackage package)
        {
            package.Write(Id ?? string.Empty);
            package.Write(Name ?? string.Empty);
            package.Write(Jobs.Count);
            // Null jobs are written as empty strings, so Read never gives back a null.
            foreach (string job in Jobs) package.Write(job ?? string.Empty);
        }

        internal static JobPreset Read(ZPackage package)
        {
            var preset = new JobPreset { Id = package.ReadString(), Name = package.ReadString() };
            int count = package.ReadInt();
            // A negative count or one over 64 is rejected before the loop, so bad data cannot make
            // it allocate or read without limit.
            if (count < 0 || count > MaxJobs)
            {
                throw new InvalidDataException(
                    $"preset '{preset.Name}' claims {count} jobs");
            }
            for (int i = 0; i < count; i++) preset.Jobs.Add(package.ReadString());
            return preset;
        }
    }
}
