/*
 * Keeps a per-world chart of sea depth and of obstacles met at sea, so that routing can ask about
 * a 4 m cell without calling the world generator's GetHeight again. Cells are grouped into 128 by
 * 128 tiles held in a locked map. A cell is sampled the first time it is asked for with sampling
 * on, and its bytes stay until the world resets. Ready loads the saved chart for the running world
 * on the main thread, and anything that goes through Ready gets no chart on a worker until then.
 * Obstacles live in a list and in 32 m buckets for nearest-edge queries, with ObstacleView as a
 * frozen copy of those buckets. SaveNow and Reset write tiles and obstacles to a cache file named
 * after the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Jalnolor.Party.Voyages
{
    // The shape of the world, kept - because GetHeight is not free.
    // A read may be racing a write: `_lastTile` is stamped with the
    // generation it was read under, so a reset tile is never read as current.
    internal static class WorldChart
    {
        // A tile is TileCells by TileCells cells, each with a byte for the
        // depth at its centre, one for the shallowest depth anywhere in it,
        // and one for its clearance from land.
        internal const int TileCells = 128;

        // The version the kept charts are stamped with.
        private const int FileFormat = 4;

        /// <summary>
        /// Tiles by the key SeaChart.Key makes from a tile's column and row; a tile is added when
        /// Find is asked to make it, or when the chart is loaded.
        /// </summary>
        private static readonly Dictionary<long, Tile> Tiles = new Dictionary<long, Tile>();

        // Workers write here beside the main thread, so every use of the map
        // takes the lock.
        private static readonly object Gate = new object();

        // Bumped whenever `Tiles` is reset; `_lastTile` is read without the
        // lock, so it is stamped with the generation it was read under, and a
        // reader rechecks this.
        private static int _generation;

        /// <summary>
        /// A one-entry cache per thread of the last tile found, so repeated reads in one tile skip
        /// the lock; it is used only while _lastKey and _lastGeneration still match.
        /// </summary>
        [ThreadStatic]
        private static Tile _lastTile;

        [ThreadStatic]
        private static long _lastKey;

        [ThreadStatic]
        private static int _lastGeneration;

        /// <summary>
        /// Every charted obstacle; Buckets holds the same objects sorted by 32 m square, and the
        /// rebuild in Forget keeps the two in step.
        /// </summary>
        private static readonly List<Obstacle> Obstacles = new List<Obstacle>();

        private static readonly Dictionary<long, List<Obstacle>> Buckets = new Dictionary<long, List<Obstacle>>();

        /// <summary>
        /// Side of a bucket square in metres. Obstacles added or grown by MarkObstacle have a
        /// radius of at most 6, so one whose centre lies outside the 3 by 3 squares searched is
        /// over 32 m away and its edge lies beyond the 24 m cap.
        /// </summary>
        private const float BucketMeters = 32f;

        /// <summary>
        /// Set once Ready has run Load for the current world, whatever Load found; Reset clears it
        /// so the next Ready loads again.
        /// </summary>
        private static volatile bool _loaded;

        /// <summary>
        /// Set by any change to tiles or obstacles; Save writes only while it is set.
        /// </summary>
        private static volatile bool _dirty;

        /// <summary>
        /// The uid of the world the chart was loaded for; Save compares it with the running world,
        /// so one world's chart is not written under another's file name.
        /// </summary>
        private static long _world;

        /// <summary>
        /// The Time.time before which SaveNow, unless forced, does not write.
        /// </summary>
        private static float _nextSave;

        /// <summary>
        /// NaN until Ready reads the game's sea level; Water falls back to other sources while it
        /// is NaN.
        /// </summary>
        private static float _water = float.NaN;

        /// <summary>
        /// Cells sampled since the last reset, counted with Interlocked because Cell may run on a
        /// worker thread.
        /// </summary>
        private static int _sampled;

        internal static int Sampled => _sampled;

        internal static int ObstacleCount => Obstacles.Count;

        // Everything here belongs to one world, and is emptied when the world
        // changes.
        static WorldChart()
        {
            // Reset runs whenever WorldScoped signals a reset, registered once, when the class is
            // first used.
            global::Jalnolor.Core.WorldScoped.OnReset(Reset);
        }

        private static void Reset()
        {
            // Saved first, while _loaded and _world still describe the outgoing world; once they
            // are cleared, Save would do nothing.
            Save();
            lock (Gate)
            {
                Tiles.Clear();
                // Bumping the generation means tiles cached per thread from before the reset no
                // longer match in Find.
                _generation++;
            }

            Obstacles.Clear();
            Buckets.Clear();
            // With _loaded false, the next Ready loads the chart of whatever world is running
            // then.
            _loaded = false;
            _dirty = false;
            _world = 0L;
            _water = float.NaN;
            _sampled = 0;
        }

        /// <summary>
        /// Find refuses tiles to a worker whose SeaWorker.JobGeneration differs from this value.
        /// </summary>
        internal static int Generation => _generation;

        // Whether the chart is loaded and usable.
        internal static bool Prepare()
        {
            // On the main thread this loads the chart the first time a world is present; on a
            // worker it is true only once the main thread has done so.
            return Ready();
        }

        private static Tile Find(long key, bool make)
        {
            // The fast path, without the lock: the thread's last tile, if it had the same key and
            // no reset has happened since it was cached.
            if (_lastTile != null && _lastKey == key && _lastGeneration == _generation)
            {
                return _lastTile;
            }

            Tile tile;
            int generation;
            lock (Gate)
            {
                // Read under the lock, so the generation cached with the tile is the one the map
                // had when the tile was taken from it.
                generation = _generation;
                // A worker started under an earlier generation gets no tile.
                if (SeaWorker.OnWorker && SeaWorker.JobGeneration != generation)
                {
                    return null;
                }

                if (!Tiles.TryGetValue(key, out tile) && make)
                {
                    // Only Cell passes make as true; Get only looks, so it returns null for a tile
                    // not yet made.
                    Tiles[key] = tile = new Tile();
                }
            }

            // Only a tile found or made is cached; a miss leaves the thread's previous entry as it
            // was.
            if (tile != null)
            {
                _lastTile = tile;
                _lastKey = key;
                _lastGeneration = generation;
            }

            return tile;
        }

        // `FloorToInt` agrees with `FloorDiv` on negatives, and is one call.
        internal static (int x, int z) CellOf(Vector3 at)
        {
            // Cells are 4 m square on the ground; for example x = -3 gives -0.75 and floors to
            // cell -1, while x = 5 gives cell 1.
            return (Mathf.FloorToInt(at.x / 4f), Mathf.FloorToInt(at.z / 4f));
        }

        // The centre of a cell, at sea level.
        internal static Vector3 CentreOf(int x, int z)
        {
            // For example, cell (-1, 2) has its centre at x = -2, z = 10.
            return new Vector3((x + 0.5f) * 4f, Water, (z + 0.5f) * 4f);
        }

        // The sea level read when the chart was made ready; before that, the
        // game's, or 30 where there is none to ask.
        internal static float Water
        {
            get
            {
                // Once Ready has run, the sea level it read is the one every thread uses.
                if (!float.IsNaN(_water))
                {
                    return _water;
                }

                // A worker never touches ZoneSystem, and gets 30 until Ready has read the real
                // level.
                if (SeaWorker.OnWorker)
                {
                    return 30f;
                }

                return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            }
        }

        // The depth at a cell's centre, sampled if not yet charted.
        internal static float Depth(int x, int z)
        {
            int index;
            // Cell samples the cell if its centre byte is still 255, then SeaDepth turns the
            // stored byte into metres.
            return SeaDepth.Decode(Cell(x, z, true, out index));
        }

        // The shallowest stretch anywhere in a cell, not its middle's.
        internal static float Shallowest(int x, int z)
        {
            int index;
            // Called for what it does: it samples the cell if needed, which writes Shallowest
            // before Centre, and yields the index into the tile.
            Cell(x, z, true, out index);
            Tile tile;
            // Returns 0 when no tile holds the cell, as when the chart is not ready.
            return Get(x, z, out tile) ? SeaDepth.Decode(tile.Shallowest[index]) : 0f;
        }

        // Whether a boat floats at a cell.
        private static bool Floats(int x, int z)
        {
            // Passed to SeaChart.LandClearance as its test for open water, so measuring clearance
            // can sample further cells through Depth.
            return Depth(x, z) >= SeaDepth.KeelLine(0.6f);
        }

        // How far a cell is from land, measured once and kept.
        internal static float LandClearance(int x, int z)
        {
            int index;
            byte sampled = Cell(x, z, true, out index);
            Tile tile;
            if (!Get(x, z, out tile))
            {
                return 0f;
            }

            byte stored = tile.Clear[index];
            // 255 marks a cell not yet measured; any other byte is tenths of a metre, so 37 reads
            // as 3.7 m.
            if (stored != 255)
            {
                return stored / 10f;
            }

            // A centre byte still 255 here means the cell has no depth charted; clearance is then
            // reported as 0, and is neither measured nor kept.
            float measured = sampled == 255 ? 0f
                                 : SeaChart.LandClearance(Floats, x, z, 4f, 24f);
            if (sampled == 255)
            {
                return measured;      // no chart yet: not kept
            }

            // Kept in tenths of a metre, below 255, which marks a cell not yet
            // measured.
            tile.Clear[index] = (byte)Mathf.Clamp(Mathf.RoundToInt(measured * 10f), 0, 254);
            // Example of the byte just written: 3.74 m rounds to 37 and reads back as 3.7 m, while
            // 30 m would round to 300 and is kept as 254, reading back as 25.4 m.
            _dirty = true;
            return measured;
        }

        // The distance from a point to the edge of the nearest charted
        // obstacle, up to 24 m.
        internal static float ObstacleEdge(float x, float z)
        {
            // With no obstacles, or no chart yet, the answer is the 24 m cap.
            if (Obstacles.Count == 0 || !Ready())
            {
                return 24f;
            }

            float edge = 24f;
            // The bucket square the point falls in; the 3 by 3 block around it is searched.
            int first = Mathf.FloorToInt(x / BucketMeters);
            int second = Mathf.FloorToInt(z / BucketMeters);
            for (int above = -1; above <= 1; above++)
            {
                for (int beside = -1; beside <= 1; beside++)
                {
                    List<Obstacle> here;
                    if (!Buckets.TryGetValue(SeaChart.Key(first + above, second + beside), out here))
                    {
                        continue;
                    }

                    foreach (Obstacle one in here)
                    {
                        float a = one.X - x;
                        float b = one.Z - z;
                        // The distance to the rim, negative when the point is inside the obstacle,
                        // which the final Max turns into 0. Example: a centre 10 m away with
                        // radius 3 gives 7.
                        float distance = Mathf.Sqrt(a * a + b * b) - one.Radius;
                        if (distance < edge)
                        {
                            edge = distance;
                        }
                    }
                }
            }

            return Mathf.Max(0f, edge);
        }

        internal static float ObstacleEdge(int x, int z)
        {
            Vector3 at = CentreOf(x, z);
            return ObstacleEdge(at.x, at.z);
        }

        /// <summary>
        /// Ready is called so that the copy reflects the loaded chart, even if nothing has asked
        /// for one yet.
        /// </summary>
        internal static ObstacleView Snapshot()
        {
            Ready();
            return new ObstacleView();
        }

        /// <summary>
        /// Counts obstacles whose disc overlaps the circle of the given radius around the point,
        /// scanning the whole list rather than the buckets; height is ignored.
        /// </summary>
        internal static int ObstaclesNear(Vector3 at, float radius)
        {
            int count = 0;
            foreach (Obstacle one in Obstacles)
            {
                if (Utils.DistanceXZ(new Vector3(one.X, 0f, one.Z), at) <= radius + one.Radius)
                {
                    count++;
                }
            }

            return count;
        }

        // Charts an obstacle, or grows and refreshes the one already charted
        // there.  True only when a new one was added.
        internal static bool MarkObstacle(Vector3 at, float radius = 1.5f)
        {
            if (!Ready())
            {
                return false;
            }

            double now = global::Jalnolor.Core.WorldClock.Now;
            // The first obstacle, in list order, whose disc touches the new mark's disc takes the
            // mark; its centre stays where it was.
            foreach (Obstacle one in Obstacles)
            {
                float distance = Utils.DistanceXZ(new Vector3(one.X, 0f, one.Z), at);
                if (distance > one.Radius + radius)
                {
                    continue;
                }

                one.Seen = now;
                one.Times++;
                // Grows to the radius of a circle just spanning both discs, never shrinks and
                // never passes 6 m. Example: radius 1.5 and a mark 2 m off with radius 1.5 give (2
                // + 1.5 + 1.5) / 2 = 2.5.
                one.Radius = Mathf.Min(6f, Mathf.Max(one.Radius, (distance + one.Radius + radius) * 0.5f));
                _dirty = true;
                return false;
            }

            // A new obstacle gets a radius between 0.5 and 6 m, whatever was asked for.
            Obstacle added = new Obstacle
            {
                X = at.x,
                Z = at.z,
                Radius = Mathf.Clamp(radius, 0.5f, 6f),
                Seen = now,
                Times = 1,
            };
            Add(added);
            _dirty = true;
            global::Jalnolor.Core.Log.Info(string.Format(
                "[voyage] charted an obstacle at ({0:0},{1:0}) r {2:0.0} - {3} known",
                at.x, at.z, added.Radius, Obstacles.Count));
            return true;
        }

        // Drops the obstacles not seen again for long enough.
        internal static void Forget()
        {
            if (Obstacles.Count == 0)
            {
                return;
            }

            double now = global::Jalnolor.Core.WorldClock.Now;
            int before = Obstacles.Count;
            // SeaChart.ObstacleKept decides from the time since the obstacle was last seen and how
            // often it was marked.
            Obstacles.RemoveAll(one => !SeaChart.ObstacleKept(now - one.Seen, one.Times));
            if (Obstacles.Count == before)
            {
                return;
            }

            // RemoveAll only changes the list, so the buckets are rebuilt from what is left rather
            // than pruned.
            Buckets.Clear();
            foreach (Obstacle one in Obstacles)
            {
                Bucket(one);
            }

            _dirty = true;
            global::Jalnolor.Core.Log.Info(string.Format(
                "[voyage] forgot {0} obstacle(s) not seen again - {1} known",
                before - Obstacles.Count, Obstacles.Count));
        }

        private static void Add(Obstacle one)
        {
            Obstacles.Add(one);
            // Add puts an obstacle in both the list and its bucket.
            Bucket(one);
        }

        private static void Bucket(Obstacle one)
        {
            // An obstacle is filed only under its centre's square, which the 3 by 3 search in
            // ObstacleEdge allows for.
            long key = SeaChart.Key(Mathf.FloorToInt(one.X / BucketMeters), Mathf.FloorToInt(one.Z / BucketMeters));
            List<Obstacle> here;
            if (!Buckets.TryGetValue(key, out here))
            {
                Buckets[key] = here = new List<Obstacle>();
            }

            here.Add(one);
        }

        // Saves what changed, at most once a minute unless forced.
        internal static void SaveNow(bool force = false)
        {
            if (!_dirty)
            {
                return;
            }

            // An unforced save waits until a minute has passed since the last one; a forced save
            // also restarts that minute.
            if (!force && Time.time < _nextSave)
            {
                return;
            }

            _nextSave = Time.time + 60f;
            Save();
        }

        private static bool Get(int x, int z, out Tile tile)
        {
            // Looks only: a tile not yet made gives false, and nothing is created.
            tile = Find(SeaChart.Key(FloorDiv(x, TileCells), FloorDiv(z, TileCells)), false);
            return tile != null;
        }

        // The stored depth at a cell's centre, 255 while unknown; sampled
        // here when asked to and not yet charted.
        private static byte Cell(int x, int z, bool sample, out int index)
        {
            index = 0;
            // Before the chart is ready, no tile is touched and the cell reads as unknown, 255.
            if (!Ready())
            {
                return 255;
            }

            int tileX = FloorDiv(x, TileCells);
            int tileZ = FloorDiv(z, TileCells);
            Tile tile = Find(SeaChart.Key(tileX, tileZ), true);
            if (tile == null)
            {
                // Null only for a worker whose job began under an earlier generation.
                return 255;
            }

            // The local column times 128 plus the local row. Example: x = -1 lies in tile -1 at
            // local column -1 + 128 = 127, so its cells start at 127 * 128 = 16256.
            index = (x - tileX * TileCells) * TileCells + (z - tileZ * TileCells);
            byte stored = tile.Centre[index];
            if (stored != 255 || !sample)
            {
                // Already charted, or the caller wanted only the stored byte.
                return stored;
            }

            byte centre;
            byte shallowest;
            Sample(x, z, out centre, out shallowest);
            tile.Shallowest[index] = shallowest;
            // The shallowest is written before the centre, so a reader that
            // finds the centre set finds it too.
            Thread.MemoryBarrier();
            tile.Centre[index] = centre;
            Interlocked.Increment(ref _sampled);
            _dirty = true;
            return centre;
        }

        // The depth at a cell's centre, and the shallowest of it and four
        // points around it.
        private static void Sample(int x, int z, out byte centre, out byte shallowest)
        {
            // The centre is probed at ((x + 0.5) * 4, (z + 0.5) * 4), and also at four points 1.5
            // m off on both axes, all inside the 4 m cell: for cell (0, 0) these are (2, 2) and
            // the four corners (0.5 or 3.5, 0.5 or 3.5).
            WorldGenerator generator = WorldGenerator.instance;
            float water = Water;
            float middleX = (x + 0.5f) * 4f;
            float middleZ = (z + 0.5f) * 4f;
            float offset = 1.5f;
            // Depth is sea level minus ground height, so it is positive over water and negative on
            // land.
            float depth = water - generator.GetHeight(middleX, middleZ);
            float least = depth;
            least = Mathf.Min(least, water - generator.GetHeight(middleX + offset, middleZ + offset));
            least = Mathf.Min(least, water - generator.GetHeight(middleX - offset, middleZ + offset));
            least = Mathf.Min(least, water - generator.GetHeight(middleX + offset, middleZ - offset));
            least = Mathf.Min(least, water - generator.GetHeight(middleX - offset, middleZ - offset));
            centre = SeaDepth.Encode(depth);
            shallowest = SeaDepth.Encode(least);
        }

        // Loads the kept chart the first time a world is there to chart.
        private static bool Ready()
        {
            if (_loaded)
            {
                return true;
            }

            // Only the main thread may load; a worker asking before then is told the chart is not
            // ready.
            if (SeaWorker.OnWorker)
            {
                return false;
            }

            // There is nothing to chart until the world generator, the world and the zone system
            // all exist.
            if (WorldGenerator.instance == null || ZNet.World == null || ZoneSystem.instance == null)
            {
                return false;
            }

            _water = ZoneSystem.instance.m_waterLevel;
            _world = ZNet.World.m_uid;
            Load();
            // Set after Load, whether or not a file was found or read, so a world is loaded at
            // most once per reset.
            _loaded = true;
            return true;
        }

        private static string SavePath()
        {
            World world = ZNet.World;
            // The world's uid, its generator version and the file format are all in the name, so a
            // chart made for other terrain or in another format is simply not found.
            string name = string.Format("jalnolor-seachart-{0}-g{1}-v{2}.bin", world.m_uid, world.m_worldGenVersion, FileFormat);
            return Path.Combine(BepInEx.Paths.CachePath, name);
        }

        private static void Load()
        {
            string path = SavePath();
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    // A file of another format is left unread, and charting starts from empty.
                    if (reader.ReadInt32() != FileFormat)
                    {
                        return;
                    }

                    int tiles = reader.ReadInt32();
                    // Each array is 128 * 128 = 16384 bytes, written without a length, so the
                    // reader relies on this fixed size.
                    int size = TileCells * TileCells;
                    for (int i = 0; i < tiles; i++)
                    {
                        long key = reader.ReadInt64();
                        Tile tile = new Tile();
                        byte[] centre = reader.ReadBytes(size);
                        byte[] shallowest = reader.ReadBytes(size);
                        byte[] clear = reader.ReadBytes(size);
                        // ReadBytes comes back short only at the end of the file; the read that
                        // follows then throws, and the catch below empties the chart.
                        if (centre.Length != size || shallowest.Length != size || clear.Length != size)
                        {
                            continue;
                        }

                        Buffer.BlockCopy(centre, 0, tile.Centre, 0, size);
                        Buffer.BlockCopy(shallowest, 0, tile.Shallowest, 0, size);
                        Buffer.BlockCopy(clear, 0, tile.Clear, 0, size);
                        lock (Gate)
                        {
                            // Taken under Gate, like every other use of the map.
                            Tiles[key] = tile;
                        }
                    }

                    int obstacles = reader.ReadInt32();
                    for (int i = 0; i < obstacles; i++)
                    {
                        Add(new Obstacle
                        {
                            X = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            Radius = reader.ReadSingle(),
                            Seen = reader.ReadDouble(),
                            Times = reader.ReadInt32(),
                        });
                    }
                }

                global::Jalnolor.Core.Log.Info(string.Format(
                    "[voyage] sea chart read: {0} tiles, {1} obstacles ({2})",
                    Tiles.Count, Obstacles.Count, path));
            }
            catch (Exception e)
            {
                global::Jalnolor.Core.Log.Warning("[voyage] the sea chart at " + path + " could not be read (" + e.Message + ") - charting afresh");
                // A failed read discards what was read so far, and the bumped generation drops any
                // tile a thread has cached from it.
                lock (Gate)
                {
                    Tiles.Clear();
                    _generation++;
                }

                Obstacles.Clear();
                Buckets.Clear();
            }
        }

        // Written beside the kept chart and then moved over it, so a save cut
        // short leaves the old chart whole.
        private static void Save()
        {
            // Nothing is written before a load, when nothing changed, or when the running world is
            // not the one this chart belongs to.
            if (!_loaded || !_dirty || ZNet.World == null || ZNet.World.m_uid != _world)
            {
                return;
            }

            string path = SavePath();
            List<KeyValuePair<long, Tile>> tiles;
            lock (Gate)
            {
                // Only the list of tiles is copied under the lock; their arrays are read while the
                // file is being written.
                tiles = new List<KeyValuePair<long, Tile>>(Tiles);
            }

            // Cleared before writing, so a change made during the write sets it again and is saved
            // next time; a failure sets it back.
            _dirty = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                using (BinaryWriter writer = new BinaryWriter(File.Create(temporary)))
                {
                    writer.Write(FileFormat);
                    writer.Write(tiles.Count);
                    foreach (KeyValuePair<long, Tile> tile in tiles)
                    {
                        writer.Write(tile.Key);
                        // Write(byte[]) puts down the raw bytes with no length prefix, matching
                        // Load's fixed-size reads.
                        writer.Write(tile.Value.Centre);
                        writer.Write(tile.Value.Shallowest);
                        writer.Write(tile.Value.Clear);
                    }

                    // Obstacles follow the tiles as X, Z, radius, last seen and times marked, the
                    // order Load reads them in.
                    writer.Write(Obstacles.Count);
                    foreach (Obstacle one in Obstacles)
                    {
                        writer.Write(one.X);
                        writer.Write(one.Z);
                        writer.Write(one.Radius);
                        writer.Write(one.Seen);
                        writer.Write(one.Times);
                    }
                }

                if (File.Exists(path))
                {
                    // The old file is deleted first because File.Move does not replace an existing
                    // file.
                    File.Delete(path);
                }

                File.Move(temporary, path);
            }
            catch (Exception e)
            {
                _dirty = true;
                global::Jalnolor.Core.Log.Warning("[voyage] the sea chart could not be saved to " + path + ": " + e.Message);
            }
        }

        private static int FloorDiv(int a, int b)
        {
            // Division that rounds toward minus infinity: -1, -128 and -129 over 128 give -1, -1
            // and -2, where plain / would give 0, -1 and -1.
            return a >= 0 ? a / b : -((-a + b - 1) / b);
        }

        private sealed class Tile
        {
            /// <summary>
            /// Every byte starts at 255, the mark for a cell not yet sampled or measured.
            /// </summary>
            private static byte[] Fresh()
            {
                byte[] cells = new byte[TileCells * TileCells];
                for (int i = 0; i < cells.Length; i++)
                {
                    cells[i] = 255;
                }

                return cells;
            }

            internal readonly byte[] Centre = Fresh();
            internal readonly byte[] Shallowest = Fresh();
            internal readonly byte[] Clear = Fresh();
        }

        // -- what is already charted ------------------------------------

        internal sealed class Obstacle
        {
            /// <summary>
            /// X and Z are world metres; Seen is WorldClock.Now at the last mark, and Times counts
            /// the marks, the two things ObstacleKept weighs.
            /// </summary>
            internal float X;
            internal float Z;
            internal float Radius;
            internal double Seen;
            internal int Times;
        }

        // A copy of the charted obstacles, taken at one moment.
        internal sealed class ObstacleView
        {
            /// <summary>
            /// Arrays of plain tuples per bucket key, copied from the live buckets, so later marks,
            /// growth and forgetting do not show through.
            /// </summary>
            private readonly Dictionary<long, (float x, float z, float r)[]> _buckets =
                new Dictionary<long, (float x, float z, float r)[]>();

            internal ObstacleView()
            {
                foreach (KeyValuePair<long, List<Obstacle>> bucket in Buckets)
                {
                    _buckets[bucket.Key] = bucket.Value.ConvertAll(one => (one.X, one.Z, one.Radius)).ToArray();
                }
            }

            /// <summary>
            /// The same 3 by 3 search as ObstacleEdge, run over the copy and without calling Ready.
            /// </summary>
            internal float Edge(float x, float z)
            {
                if (_buckets.Count == 0)
                {
                    return 24f;
                }

                float edge = 24f;
                int first = Mathf.FloorToInt(x / BucketMeters);
                int second = Mathf.FloorToInt(z / BucketMeters);
                for (int above = -1; above <= 1; above++)
                {
                    for (int beside = -1; beside <= 1; beside++)
                    {
                        (float x, float z, float r)[] here;
                        if (!_buckets.TryGetValue(SeaChart.Key(first + above, second + beside), out here))
                        {
                            continue;
                        }

                        foreach ((float x, float z, float r) one in here)
                        {
                            float a = one.x - x;
                            float b = one.z - z;
                            float distance = Mathf.Sqrt(a * a + b * b) - one.r;
                            if (distance < edge)
                            {
                                edge = distance;
                            }
                        }
                    }
                }

                return Mathf.Max(0f, edge);
            }

            internal float Edge(int x, int z)
            {
                // The cell's centre as in CentreOf, without reading the sea level.
                return Edge((x + 0.5f) * 4f, (z + 0.5f) * 4f);
            }
        }
    }
}
