using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using Jalnolor.Core;

namespace Jalnolor.Party.Voyages
{
    // Which cells of the board are open water for this world depends on the world alone, and the answer
    // never changes once the world is given. So it is asked of the worker and kept - in memory for the
    // session and in BepInEx's cache folder for the next, one file per world and generation version.
    internal static class SeaReachChart
    {
        private const int FileFormat = 1;
        /// <summary>
        /// Cells run from -158 to 157 on each axis; at 64 metres a cell that is about 10,100 metres
        /// either side of the origin, just past the world's edge.
        /// </summary>
        private const int Min = -158;   // cell origin
        private const int Size = 316;
        private const float WorldEdge = 10000f;

        private static volatile SeaReach _current;
        private static bool _asked;

        static SeaReachChart() => WorldScoped.OnReset(() => { _current = null; _asked = false; });

        internal static SeaReach Current => _current;

        // Called whenever there is a chart to route over; asked once a world.
        internal static void Request()
        {
            // _asked stays set even when the worker is off or the read fails, so a world is
            // charted at most once a session.
            if (_asked || _current != null) return;

            WorldGenerator world = WorldGenerator.instance;
            if (world == null || ZNet.World == null || ZoneSystem.instance == null) return;
            // Set only once the world is there; an early call with no world returns without
            // spending the one ask.
            _asked = true;

            string path = PathFor(ZNet.World);
            SeaReach read = Read(path);
            if (read != null)
            {
                _current = read;
                Log.Info("[voyage] bodies of water read: " + read.Bodies + " (" + path + ")");
                return;
            }

            if (!SeaWorker.Enabled) return;

            // Read on the main thread, before the worker starts.
            float water = ZoneSystem.instance.m_waterLevel;
            // The generation is captured here so the job can tell whether the world it was queued
            // for is still the one loaded.
            int generation = WorldChart.Generation;
            SeaWorker.Queue(() =>
            {
                Stopwatch overall = Stopwatch.StartNew();
                SeaReach chart = Build(world, water, () => WorldChart.Generation != generation);
                // Null only when the generation moved on mid-build; nothing is written or kept
                // then.
                if (chart == null) return;     // the world went while it worked
                // Written even if the generation has moved by now, since the file is named by this
                // world and stays valid for it.
                Write(path, chart);
                // The chart goes live only while its world is still current; after a reset it
                // would belong to the wrong world.
                if (WorldChart.Generation == generation) _current = chart;
                double seconds = overall.Elapsed.TotalSeconds;
                SeaWorker.Say("[voyage] bodies of water charted on the worker: " + chart.Bodies + " in " + seconds.ToString("0.0") + "s");
            }, generation);
        }

        // A cell is open water when any of its sixteen samples lies deep enough for the keel and outside
        // the Ashlands. Samples are 4 metres apart, a cell is 16 samples wide.
        private static SeaReach Build(WorldGenerator world, float water, Func<bool> gone)
        {
            float keelLine = SeaDepth.KeelLine(0f);
            int step = 16;
            bool[] open = new bool[Size * Size];

            for (int j = 0; j < Size; j++)
            {
                if (gone()) return null;
                int cj = j + Min;
                for (int i = 0; i < Size; i++)
                {
                    int ci = i + Min;

                    // Cell centre in metres: a cell is 16 samples of 4 metres, 64 metres wide, so
                    // cell 0 is centred at 32.
                    float cx = (ci + 0.5f) * step * 4f;
                    float cz = (cj + 0.5f) * step * 4f;
                    // One cell's width beyond the edge, so a cell straddling the rim is still
                    // sampled.
                    float reach = WorldEdge + step * 4f;
                    if (cx * cx + cz * cz > reach * reach) continue;    // past the world's edge

                    bool sea = false;
                    for (int di = 0; di < 4 && !sea; di++)
                        for (int dj = 0; dj < 4 && !sea; dj++)
                        {
                            // Samples 2, 6, 10 and 14 across the cell, a 4 by 4 grid of sixteen;
                            // cell 0 samples x = 10, 26, 42, 58.
                            float x = (ci * step + 2 + 4 * di + 0.5f) * 4f;
                            float z = (cj * step + 2 + 4 * dj + 0.5f) * 4f;
                            if (x * x + z * z > WorldEdge * WorldEdge) continue;
                            if (water - world.GetHeight(x, z) < keelLine) continue;    // too shallow
                            // A deep sample in the Ashlands does not end the search; a later
                            // sample may still make the cell open.
                            sea = !WorldGenerator.IsAshlands(x, z);
                        }
                    open[j * Size + i] = sea;
                }
            }
            return new SeaReach(Min, Size, open);
        }

        // Named by the world and its generation version, so a world reopened under another generation
        // does not answer from the wrong cache.
        private static string PathFor(World world) => Path.Combine(
            Paths.CachePath,
            "jalnolor-seareach-" + world.m_uid + "-g" + world.m_worldGenVersion + "-v" + FileFormat + ".bin");

        private static SeaReach Read(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    // A header of another format, origin or size means a different layout, and the
                    // chart is rebuilt rather than misread.
                    if (r.ReadInt32() != FileFormat || r.ReadInt32() != Min || r.ReadInt32() != Size) return null;
                    int bodies = r.ReadInt32();
                    int[] labels = new int[Size * Size];
                    // A short file throws here and is handled as unreadable.
                    for (int k = 0; k < labels.Length; k++) labels[k] = r.ReadInt32();
                    return new SeaReach(Min, Size, labels, bodies);
                }
            }
            catch (Exception e)
            {
                Log.Warning("[voyage] the bodies of water at " + path + " could not be read (" + e.Message + ") - charting them afresh");
                return null;
            }
        }

        // Written to a temporary file first, so a session dying in the middle of writing leaves no
        // half-written cache behind.
        private static void Write(string path, SeaReach reach)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(FileFormat);
                    w.Write(Min);
                    w.Write(Size);
                    w.Write(reach.Bodies);
                    foreach (int label in reach.Labels) w.Write(label);
                }
                // File.Move does not overwrite on .NET Framework, so the old file is removed
                // first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                SeaWorker.Say("[voyage] the bodies of water could not be saved to " + path + ": " + e.Message);
            }
        }
    }
}
