/*
 * Keeps a memory of a world on a half-metre grid and plans paths over it with A*. The memory holds
 * three things: obstacle scores where walkers got stuck, counts of trodden ground, and climbs a
 * player walked, kept as Links. Each cell splits into height levels, so floors stacked in one
 * building keep separate records. Track feeds the memory from walker movement, MarkBlocked,
 * MarkFree and the Forget methods adjust it, and FindPath and FindLinkRoute read it. Many entry
 * points call EnsureWorld first, which saves the old world's data and loads the file for the
 * running world; Save, Update and Unbind handle persistence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// All members are static, so every walker and every caller shares one memory and one set of A*
    /// scratch collections.
    /// </summary>
    internal static class NavMemory
    {
        /// <summary>
        /// Edge length of a grid cell in metres; coordinates are divided by it and floored, so 1.3
        /// maps to cell 2 and -0.2 to cell -1.
        /// </summary>
        public const float Cell = 0.5f;
        /// <summary>
        /// Height difference within which two records count as the same level of a cell; a record
        /// 1.0 m above the feet matches, one 1.5 m above does not.
        /// </summary>
        const float LevelTolerance = 1.2f;

        /// <summary>
        /// Obstacle score at or above which a cell is impassable; two default MarkBlocked hits
        /// (2.0) block a cell, one (1.0) does not. It is also reused below as a raycast length and
        /// a height tolerance.
        /// </summary>
        const float BlockedAt = 1.5f;
        /// <summary>
        /// Upper bound on a level's score, so any cell can be cleared by a bounded number of
        /// MarkFree calls: from 4, four walker visits at 1 each, or 27 default steps of 0.15.
        /// </summary>
        const float MaxScore = 4f;

        // Room for the path to curve around walls.
        const int SearchMargin = 40;

        const int MaxSpan = 300; // cells each way: 150 metres.

        /// <summary>
        /// Cap on A* expansions per FindPath call; when it runs out before the goal, the call fails
        /// instead of searching the whole box.
        /// </summary>
        const int MaxNodes = 4000;

        /// <summary>
        /// Packs two signed cell indices into one key: x fills the high 32 bits and z, widened as
        /// unsigned, the low 32. Decoding takes key &gt;&gt; 32 for x and (int)(uint)key for z; x =
        /// 3, z = -2 gives 0x00000003_FFFFFFFE, which decodes back to 3 and -2.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static int CellOf(float v) => Mathf.FloorToInt(v / Cell);

        /// <summary>
        /// Cell 2 spans 1.0 to 1.5 m, so its centre is at 1.25.
        /// </summary>
        static Vector3 Center(int x, int z, float y) => new Vector3((x + 0.5f) * Cell, y, (z + 0.5f) * Cell);

        /// <summary>
        /// Obstacle records per cell, one entry per height level; a cell whose last level is
        /// cleared leaves the dictionary.
        /// </summary>
        static readonly Dictionary<long, List<Obstacle>> s_cells = new Dictionary<long, List<Obstacle>>();
        /// <summary>
        /// A* scratch: best known cost per cell, the predecessor each cell was reached from, and
        /// the open set kept as a binary heap by Push and Pop. All three are cleared at the start
        /// of each FindPath.
        /// </summary>
        static readonly Dictionary<long, float> s_g = new Dictionary<long, float>();
        static readonly Dictionary<long, long> s_from = new Dictionary<long, long>();
        static readonly List<Node> s_open = new List<Node>();
        /// <summary>
        /// Cells of the last found path, collected from goal to start and then reversed, before
        /// smoothing.
        /// </summary>
        static readonly List<(int x, int z)> s_cellsPath = new List<(int x, int z)>();
        /// <summary>
        /// Remembered climbs, oldest first; AddLink drops index 0 when the list passes MaxLinks.
        /// </summary>
        static readonly List<Link> s_links = new List<Link>();
        /// <summary>
        /// Per-walker trails keyed by Unity instance ID; they are not saved and only Unbind clears
        /// them.
        /// </summary>
        static readonly Dictionary<int, Trail> s_trails = new Dictionary<int, Trail>();
        /// <summary>
        /// Trodden counts per cell, split into height levels like s_cells and saved with them.
        /// </summary>
        static readonly Dictionary<long, List<Tread>> s_trodden = new Dictionary<long, List<Tread>>();
        /// <summary>
        /// Frame of the most recent FindPath that got past its span check; read by PlanBusy.
        /// </summary>
        static int s_planFrame = -1;
        /// <summary>
        /// Terrain layer index, looked up on first use by MostlyOnTerrain.
        /// </summary>
        static int s_terrainLayer = -1;
        /// <summary>
        /// Every layer except the character, ragdoll, hitbox and item layers, so a ray cast down
        /// from a walker's feet reports what it stands on rather than a body.
        /// </summary>
        static readonly int s_notPeople = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "character_trigger", "ragdoll", "hitbox", "item");

        /// <summary>
        /// One height level of a cell: the feet height it was recorded at and how blocked it is.
        /// </summary>
        sealed class Obstacle
        {
            public float Y;
            public float Score;
        }

        /// <summary>
        /// First and Last index the list directly; every stored link has at least two points,
        /// because both AddLink and Load pass it through IsStairs.
        /// </summary>
        internal sealed class Link
        {
            public Vector3 First => Points[0];
            public Vector3 Last => Points[Points.Count - 1];
            public readonly List<Vector3> Points = new List<Vector3>();
        }

        // One walker's history: where it has been, and how high it was when it was there.
        sealed class Trail
        {
            /// <summary>
            /// Time before which Track ignores this walker, giving one sample per TrailStep.
            /// </summary>
            public float NextSample;
            /// <summary>
            /// Time the walker left the ground, or 0 while it is grounded.
            /// </summary>
            public float AirSince;
            /// <summary>
            /// Grounded positions, oldest first, each at least 0.5 m from the one before, at most
            /// TrailLength of them.
            /// </summary>
            public readonly List<Vector3> Points = new List<Vector3>();
        }

        /// <summary>
        /// One height level of a trodden cell; Count grows with each visit up to MaxTread.
        /// </summary>
        sealed class Tread
        {
            public float Y;
            public float Count;
        }

        /// <summary>
        /// A* open-set entry: the cell, cost so far G, and F, which is G plus the heuristic and
        /// orders the heap.
        /// </summary>
        struct Node
        {
            public int X;
            public int Z;
            public float G;
            public float F;
        }

        /// <summary>
        /// Counts only cells with obstacle records, not links or trodden cells.
        /// </summary>
        public static int Count => s_cells.Count;

        /// <summary>
        /// Empties only the obstacle cells; links, trodden ground and the dirty flag stay as they
        /// are, and nothing is saved.
        /// </summary>
        public static void Clear()
        {
            s_cells.Clear();
        }

        // Everything above depends on which world is running. Settle the notebook
        // against the world it was opened over before that world changes, then pick
        // up the new world's own notebook.
        static void EnsureWorld()
        {
            // Returns at once while the same generator stays bound or no world is loaded, so
            // calling this before every query costs little.
            WorldGenerator world = WorldGenerator.instance;
            if (world == s_boundWorld || world == null || world.m_world == null)
            {
                return;
            }
            // Runs before s_worldFile changes, so pending changes go to the previous world's file;
            // on the first bind the file is null and Save returns at once.
            Save();

            s_boundWorld = world;
            // The file name joins world name and seed, so two same-named worlds with different
            // seeds keep separate memories; characters not allowed in file names become
            // underscores.
            string name = string.IsNullOrEmpty(world.m_world.m_name) ? "world" : world.m_world.m_name;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            s_worldFile = Path.Combine(Paths.ConfigPath, "ValheimNpc",
                string.Format("navmemory_{0}_{1}.bin", name, world.m_world.m_seed));
            // Cleared before loading so nothing from the previous world survives, even when the
            // new world has no file yet.
            s_cells.Clear();
            s_links.Clear();
            s_trodden.Clear();
            Load();
        }

        /// <summary>
        /// File layout: version; obstacle cells (key, byte level count, Y and score pairs); links
        /// (int point count, then x, y, z per point); and from version 3, trodden cells laid out
        /// like obstacle cells.
        /// </summary>
        const int FileVersion = 3;
        const float SaveSeconds = 300f;
        /// <summary>
        /// The generator whose memory is loaded; EnsureWorld compares it by reference to detect a
        /// world change.
        /// </summary>
        static WorldGenerator s_boundWorld;
        static string s_worldFile;
        /// <summary>
        /// Set by changes that should reach disk, and cleared only after a complete write succeeds.
        /// </summary>
        static bool s_dirty;
        /// <summary>
        /// Starts at 0, so the first Update after a change saves at once.
        /// </summary>
        static float s_nextSave;

        static void Load()
        {
            if (s_worldFile == null || !File.Exists(s_worldFile))
            {
                return;
            }
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(s_worldFile)))
                {
                    int version = reader.ReadInt32();
                    // Version 2 files are read and simply lack the trodden section. Any other
                    // version leaves the memory empty without setting the dirty flag, so that file
                    // stays on disk until something new is learned.
                    if (version < 2 || version > FileVersion)
                    {
                        return;    // written by a build whose answers we would not trust.
                    }
                    int cells = reader.ReadInt32();
                    for (int i = 0; i < cells; i++)
                    {
                        long key = reader.ReadInt64();
                        // Level counts are one byte, matching Save's cap of 255 levels per cell.
                        int n = reader.ReadByte();
                        List<Obstacle> levels = new List<Obstacle>(n);
                        for (int j = 0; j < n; j++)
                        {
                            levels.Add(new Obstacle { Y = reader.ReadSingle(), Score = reader.ReadSingle() });
                        }
                        s_cells[key] = levels;
                    }
                    int links = reader.ReadInt32();
                    for (int i = 0; i < links; i++)
                    {
                        int n = reader.ReadInt32();
                        Link link = new Link();
                        for (int j = 0; j < n; j++)
                        {
                            link.Points.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                        }
                        // Saved links are re-judged against the current rule; one that no
                        // longer passes is dropped and the notebook is rewritten on the next save.
                        if (IsStairs(link.Points))
                        {
                            s_links.Add(link);
                        }
                        else
                        {
                            s_dirty = true;
                        }
                    }
                    if (version >= 3)
                    {
                        int treads = reader.ReadInt32();
                        for (int i = 0; i < treads; i++)
                        {
                            long key = reader.ReadInt64();
                            int n = reader.ReadByte();
                            List<Tread> levels = new List<Tread>(n);
                            for (int j = 0; j < n; j++)
                            {
                                levels.Add(new Tread { Y = reader.ReadSingle(), Count = reader.ReadSingle() });
                            }
                            s_trodden[key] = levels;
                        }
                    }
                }
                Plugin.Log.LogInfo($"Карта-память викингов загружена: {s_cells.Count} клеток, лестниц: {s_links.Count}, клеток тропы: {s_trodden.Count}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Карта-память не прочиталась, начнём заново: " + e.Message);
                // Any read failure, a truncated file included, throws away everything read so far
                // instead of keeping a partial memory.
                s_cells.Clear();
                s_links.Clear();
                s_trodden.Clear();
            }
        }

        public static void Save()
        {
            // While smart navigation is disabled nothing is written, even with changes pending.
            if (!SmartNavigation.Enabled)
            {
                return;
            }
            if (!s_dirty || s_worldFile == null)
            {
                return;
            }
            try
            {
                // Writes a temporary file first and replaces the real one only after that, so a
                // failure mid-write leaves the previous file in place.
                Directory.CreateDirectory(Path.GetDirectoryName(s_worldFile));
                string tmp = s_worldFile + ".tmp";
                using (BinaryWriter writer = new BinaryWriter(File.Create(tmp)))
                {
                    writer.Write(FileVersion);
                    writer.Write(s_cells.Count);
                    foreach (KeyValuePair<long, List<Obstacle>> cell in s_cells)
                    {
                        // Levels past 255 are not written, since the count is stored as a byte.
                        int n = Mathf.Min(cell.Value.Count, 255);
                        writer.Write(cell.Key);
                        writer.Write((byte)n);
                        for (int i = 0; i < n; i++)
                        {
                            writer.Write(cell.Value[i].Y);
                            writer.Write(cell.Value[i].Score);
                        }
                    }
                    writer.Write(s_links.Count);
                    foreach (Link link in s_links)
                    {
                        writer.Write(link.Points.Count);
                        foreach (Vector3 point in link.Points)
                        {
                            writer.Write(point.x);
                            writer.Write(point.y);
                            writer.Write(point.z);
                        }
                    }
                    writer.Write(s_trodden.Count);
                    foreach (KeyValuePair<long, List<Tread>> cell in s_trodden)
                    {
                        int n = Mathf.Min(cell.Value.Count, 255);
                        writer.Write(cell.Key);
                        writer.Write((byte)n);
                        for (int i = 0; i < n; i++)
                        {
                            writer.Write(cell.Value[i].Y);
                            writer.Write(cell.Value[i].Count);
                        }
                    }
                }
                // The old file is deleted first because File.Move throws when the destination
                // exists.
                if (File.Exists(s_worldFile))
                {
                    File.Delete(s_worldFile);
                }
                File.Move(tmp, s_worldFile);
                // Reached only when every step succeeded; after an exception the flag stays set,
                // and Update tries again after SaveSeconds.
                s_dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Карта-память не сохранилась: " + e.Message);
            }
        }

        public static void Update()
        {
            // Limits disk writes to one per SaveSeconds while changes are pending. The next time
            // is set before saving, so a failing save is not retried every frame.
            if (s_dirty && Time.time >= s_nextSave)
            {
                s_nextSave = Time.time + SaveSeconds;
                Save();
            }
        }

        public static void Unbind()
        {
            // Saves to the current file before dropping it; the next EnsureWorld call then binds
            // afresh, even to the same generator.
            Save();
            s_boundWorld = null;
            s_worldFile = null;
            s_cells.Clear();
            s_links.Clear();
            s_trodden.Clear();
            s_trails.Clear();
        }

        public static int LinkCount => s_links.Count;

        // Everything the notebook knows about how to get up somewhere, for a map of it.
        public static IReadOnlyList<Link> Links => s_links;

        // Forgets the links in the same spot, so a stair that was only ever half a
        // stair does not keep pulling walkers onto a route. The next climb learns a new one.
        public static int ForgetLinksNear(Vector3 center, float radius)
        {
            EnsureWorld();
            // A link goes when any one of its points lies within the radius, not only its ends.
            int removed = s_links.RemoveAll(link => link.Points.Exists(point => Vector3.Distance(point, center) < radius));
            s_dirty |= removed > 0;
            return removed;
        }

        // The places where a thing that used to stand there is gone: a tree that was
        // cut down, a building that was torn out. The obstacle score, the way up and
        // the trodden ground all describe what stood there, so all of it goes.
        public static void ForgetAllNear(Vector3 center, float radius)
        {
            // Forget returns early when smart navigation is off, but the link and trodden removal
            // below still run.
            Forget(center, radius);
            ForgetLinksNear(center, radius);
            // Clears a square of cells, not a circle: radius 2.5 gives reach 5, an 11 by 11 block
            // centred on the cell holding center.
            int reach = Mathf.CeilToInt(radius / Cell);
            int cx = CellOf(center.x);
            int cz = CellOf(center.z);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    // Every height level of each cell goes, whatever its height.
                    s_trodden.Remove(Key(cx + dx, cz + dz));
                }
            }
        }

        public static void ForgetEverything()
        {
            EnsureWorld();
            s_cells.Clear();
            s_links.Clear();
            s_trodden.Clear();
            // Set before saving so the empty memory overwrites the world's file.
            s_dirty = true;
            Save();
        }

        /// <summary>
        /// Exposes the blocking threshold so callers can compare it with scores from
        /// CollectObstacles.
        /// </summary>
        public static float BlockedScore => BlockedAt;

        // ===== The trodden path =====================================================
        // Ground walked over is preferred, not forced, when a path is planned.
        const float TrailStep = 0.05f;
        const float TrailSpacing = 0.5f;
        /// <summary>
        /// Trail points kept per walker; with at least 0.5 m between points, a full trail covers
        /// roughly 30 m of walking.
        /// </summary>
        const int TrailLength = 60;

        /// <summary>
        /// Adds amount to the trodden level within LevelTolerance of the point's height, or starts
        /// a new level; counts never exceed MaxTread. Unlike MarkBlocked it does not call
        /// EnsureWorld, so it records into whichever world is bound.
        /// </summary>
        public static void MarkTrodden(Vector3 point, float amount)
        {
            long key = Key(CellOf(point.x), CellOf(point.z));
            if (!s_trodden.TryGetValue(key, out List<Tread> levels))
            {
                levels = new List<Tread>(1);
                s_trodden[key] = levels;
            }
            s_dirty = true;
            foreach (Tread tread in levels)
            {
                if (Mathf.Abs(tread.Y - point.y) < LevelTolerance)
                {
                    tread.Count = Mathf.Min(MaxTread, tread.Count + amount);
                    return;
                }
            }
            levels.Add(new Tread { Y = point.y, Count = Mathf.Min(MaxTread, amount) });
        }

        /// <summary>
        /// Returns the count of the first level within LevelTolerance, whereas Score takes the
        /// highest matching level.
        /// </summary>
        static float Trodden(int x, int z, float feetY)
        {
            if (!s_trodden.TryGetValue(Key(x, z), out List<Tread> levels))
            {
                return 0f;
            }
            foreach (Tread tread in levels)
            {
                if (Mathf.Abs(tread.Y - feetY) < LevelTolerance)
                {
                    return tread.Count;
                }
            }
            return 0f;
        }

        // What a walked cell is worth: cheaper the more it has been walked, up to ten.
        static float TreadFactor(int x, int z, float feetY)
        {
            // A count of 10 or more gives 1 / 2.5 = 0.4, so a well-walked cell costs 40% of an
            // unwalked one; a count of 4 gives 0.625.
            return 1f / (1f + Mathf.Min(Trodden(x, z, feetY), 10f) * 0.15f);
        }

        /// <summary>
        /// Each result point takes the cell centre's x and z and the level's own height. A level is
        /// kept when its cell centre lies within radius horizontally and its height is within
        /// heightRange of center.y. Every trodden cell is scanned, so the cost grows with the whole
        /// memory, not with the radius.
        /// </summary>
        public static void CollectTrodden(Vector3 center, float radius, float heightRange, List<(Vector3 point, float count)> result)
        {
            result.Clear();
            foreach (KeyValuePair<long, List<Tread>> cell in s_trodden)
            {
                // Decodes the key back into x and z, as described at Key.
                Vector3 point = Center((int)(cell.Key >> 32), (int)(uint)cell.Key, 0);
                if (Utils.DistanceXZ(point, center) > radius)
                {
                    continue;
                }
                foreach (Tread tread in cell.Value)
                {
                    if (Mathf.Abs(tread.Y - center.y) >= heightRange)
                    {
                        continue;
                    }
                    result.Add((new Vector3(point.x, tread.Y, point.z), tread.Count));
                }
            }
        }

        /// <summary>
        /// True during the frame in which FindPath last started a search.
        /// </summary>
        public static bool PlanBusy => s_planFrame == Time.frameCount;

        /// <summary>
        /// Returns the walker's own trail list, not a copy, or null for a null or untracked walker.
        /// </summary>
        public static List<Vector3> TrailOf(Character walker)
        {
            return walker != null && s_trails.TryGetValue(walker.GetInstanceID(), out Trail trail)
                ? trail.Points
                : null;
        }

        /// <summary>
        /// Same scan as CollectTrodden, over obstacle levels, but binds the world first.
        /// </summary>
        public static void CollectObstacles(Vector3 center, float radius, float heightRange, List<(Vector3 point, float score)> result)
        {
            EnsureWorld();
            result.Clear();
            foreach (KeyValuePair<long, List<Obstacle>> cell in s_cells)
            {
                Vector3 point = Center((int)(cell.Key >> 32), (int)(uint)cell.Key, 0);
                if (Utils.DistanceXZ(point, center) > radius)
                {
                    continue;
                }
                foreach (Obstacle level in cell.Value)
                {
                    if (Mathf.Abs(level.Y - center.y) >= heightRange)
                    {
                        continue;
                    }
                    result.Add((new Vector3(point.x, level.Y, point.z), level.Score));
                }
            }
        }

        /// <summary>
        /// Samples a walker every TrailStep seconds. Each grounded point at least 0.5 m from the
        /// last one clears obstacle score at that spot, marks it trodden and extends the trail. For
        /// players, the trail is then scanned backwards for a recent climb to keep as a link.
        /// </summary>
        public static void Track(Character walker)
        {
            if (walker == null)
            {
                return;
            }
            int id = walker.GetInstanceID();
            if (!s_trails.TryGetValue(id, out Trail trail))
            {
                trail = new Trail();
                s_trails[id] = trail;
            }
            if (Time.time < trail.NextSample)
            {
                return;
            }
            trail.NextSample = Time.time + TrailStep;

            Vector3 point = walker.transform.position;
            if (!walker.IsOnGround())
            {
                // A short hop off a step is not a fall; only a longer time in the air
                // breaks the trail.
                if (trail.AirSince == 0f)
                {
                    trail.AirSince = Time.time;
                }
                // After this first clear, AirSince keeps its value, so each later airborne sample
                // clears the trail again until the walker lands.
                if (Time.time - trail.AirSince > 0.4f)
                {
                    trail.Points.Clear();
                }
                return;
            }
            // Landing resets the air timer; 0 marks the walker as grounded.
            trail.AirSince = 0f;
            if (walker.IsSwimming() || walker.IsTeleporting() || walker.IsAttachedToShip() || (walker is Player rider && rider.IsRiding()) ||
                (trail.Points.Count > 0 && Vector3.Distance(trail.Points[trail.Points.Count - 1], point) > 3f))
            {
                // In the water, on a ship, riding or after a jump in position the walk
                // before it is not a walk up anything.
                trail.Points.Clear();
                return;
            }
            // A point closer than 0.5 m to the last one is skipped, so standing still adds nothing
            // and points stay spread along the path.
            if (trail.Points.Count > 0 && Vector3.Distance(trail.Points[trail.Points.Count - 1], point) < 0.5f)
            {
                return;
            }
            EnsureWorld();
            // A walker standing here shows the spot is passable, so a full point of obstacle score
            // is removed at its feet height.
            MarkFree(point, point.y, 1f);
            // Player footsteps leave a stronger mark than NPC ones.
            MarkTrodden(point, walker is Player ? 1f : 0.25f);
            trail.Points.Add(point);
            if (trail.Points.Count > TrailLength)
            {
                // Drops the oldest point, so the trail is a sliding window.
                trail.Points.RemoveAt(0);
            }
            if (!(walker is Player))
            {
                // Only a player's climbs are learned as ways up.
                return;
            }

            // Walks back from the newest point, adding up horizontal path length. It stops at the
            // first step rising more than MaxStepRise or at a point more than MaxLinkSpan from
            // where the walker stands. Example: points at heights 0.0, 0.5, 1.0, 1.5, 1.8, 0.6 m
            // apart, give a rise of 1.8 over 2.4 m. That is within 0.96 to 3.0, so those five
            // points become a link.
            float pathLength = 0f;
            for (int i = trail.Points.Count - 2; i >= 0; i--)
            {
                if (Mathf.Abs(trail.Points[i].y - trail.Points[i + 1].y) > MaxStepRise ||
                    Utils.DistanceXZ(trail.Points[i], point) > MaxLinkSpan)
                {
                    break;
                }
                pathLength += Utils.DistanceXZ(trail.Points[i], trail.Points[i + 1]);
                float rise = Mathf.Abs(trail.Points[i].y - point.y);
                if (rise >= FloorRise && rise >= pathLength * MinStairSlope && rise <= pathLength * MaxStairSlope)
                {
                    // The shortest qualifying stretch ending here is handed on; AddLink still
                    // rejects it when it lies mostly on terrain or matches a known link.
                    AddLink(trail.Points.GetRange(i, trail.Points.Count - i));
                    // Keeps only the newest point, so the same climb is not found again on the
                    // next sample and the next climb starts where this one ended.
                    trail.Points.RemoveRange(0, trail.Points.Count - 1);
                    return;
                }
            }
        }

        // ===== Ways up and down =====================================================
        // A climb a player walked is remembered as a link between two floors.
        const float FloorRise = 1.6f;
        /// <summary>
        /// Farthest horizontal distance a climb's earlier points may lie from the walker's current
        /// position.
        /// </summary>
        const float MaxLinkSpan = 7f;
        /// <summary>
        /// Cap on remembered links; the oldest is dropped first.
        /// </summary>
        const int MaxLinks = 400;

        // The gradient a climb must have: steeper than a gentle slope, not as steep
        // as a wall.
        const float MinStairSlope = 0.4f;
        const float MaxStairSlope = 1.25f;
        /// <summary>
        /// Largest height change allowed between two consecutive points of a climb; a bigger single
        /// step disqualifies it.
        /// </summary>
        const float MaxStepRise = 0.8f;

        /// <summary>
        /// Ceiling on a trodden count; TreadFactor reads at most 10 of it.
        /// </summary>
        const float MaxTread = 20f;

        /// <summary>
        /// A list passes when no step changes height by more than MaxStepRise and the total rise is
        /// at least 1.6 m and between 0.4 and 1.25 times the horizontal run. A 2 m rise over 3 m
        /// passes. A 1.6 m rise over 5 m is too gentle, since it needs 2.0. A 2 m rise over 1.5 m
        /// is too steep, since at most 1.875 is allowed.
        /// </summary>
        static bool IsStairs(List<Vector3> points)
        {
            if (points.Count < 2)
            {
                return false;
            }
            float run = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                float segment = Utils.DistanceXZ(points[i - 1], points[i]);
                if (Mathf.Abs(points[i].y - points[i - 1].y) > MaxStepRise)
                {
                    return false;
                }
                run += segment;
            }
            // Absolute, so a list recorded going down passes just as one going up.
            float rise = Mathf.Abs(points[points.Count - 1].y - points[0].y);
            return rise >= 1.6f && rise >= run * MinStairSlope && rise <= run * MaxStairSlope;
        }

        static void AddLink(List<Vector3> points)
        {
            if (!IsStairs(points))
            {
                return;
            }
            // A climb up a hillside is not a stairway.
            if (MostlyOnTerrain(points))
            {
                return;
            }
            Vector3 first = points[0];
            Vector3 last = points[points.Count - 1];
            foreach (Link known in s_links)
            {
                // Two links count as the same climb when both ends lie within 2 m of each other in
                // either direction, so walking a stair down after walking it up adds no second
                // copy.
                bool same = Vector3.Distance(known.First, first) < 2f && Vector3.Distance(known.Last, last) < 2f;
                bool reversed = Vector3.Distance(known.First, last) < 2f && Vector3.Distance(known.Last, first) < 2f;
                if (same || reversed)
                {
                    return;
                }
            }
            Link link = new Link();
            link.Points.AddRange(points);
            s_links.Add(link);
            if (s_links.Count > MaxLinks)
            {
                s_links.RemoveAt(0);
            }
            s_dirty = true;
            Plugin.Log.LogInfo(string.Format("Карта-память: новая лестница {0:F1} → {1:F1}", first, last));
        }

        /// <summary>
        /// Casts a ray down from half a metre above each point, BlockedAt long, ignoring characters
        /// and triggers, and counts hits on the terrain layer. At least 70% on terrain counts as a
        /// hillside: 7 of 10 points is enough, 6 is not. A point with nothing below it within reach
        /// counts as not on terrain.
        /// </summary>
        static bool MostlyOnTerrain(List<Vector3> points)
        {
            if (s_terrainLayer < 0)
            {
                s_terrainLayer = LayerMask.NameToLayer("terrain");
            }
            int onTerrain = 0;
            foreach (Vector3 point in points)
            {
                if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, BlockedAt, s_notPeople, QueryTriggerInteraction.Ignore) &&
                    hit.collider.gameObject.layer == s_terrainLayer)
                {
                    onTerrain++;
                }
            }
            return onTerrain * 10 >= points.Count * 7;
        }

        /// <summary>
        /// Tries every link in both directions. An entry must be on the walker's level and within
        /// 60 m, and the exit must be within BlockedAt of the goal's height. Cost is the horizontal
        /// distance to the entry plus from the exit to the goal, and the cheapest wins. Its points
        /// are copied into route, reversed when walked from Last to First. Returns false with an
        /// empty route when none fits.
        /// </summary>
        public static bool FindLinkRoute(Vector3 from, Vector3 goal, List<Vector3> route)
        {
            EnsureWorld();
            route.Clear();
            Link best = null;
            bool reversed = false;
            float bestCost = float.MaxValue;
            foreach (Link link in s_links)
            {
                for (int end = 0; end < 2; end++)
                {
                    Vector3 entry = end == 0 ? link.First : link.Last;
                    Vector3 exit = end == 0 ? link.Last : link.First;
                    if (Mathf.Abs(entry.y - from.y) > LevelTolerance || Utils.DistanceXZ(entry, from) > 60f ||
                        !(Mathf.Abs(exit.y - goal.y) < BlockedAt))
                    {
                        continue;
                    }
                    float cost = Utils.DistanceXZ(from, entry) + Utils.DistanceXZ(exit, goal);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = link;
                        reversed = end == 1;
                    }
                }
            }
            if (best == null)
            {
                return false;
            }
            route.AddRange(best.Points);
            if (reversed)
            {
                route.Reverse();
            }
            return true;
        }

        // ===== Obstacles ============================================================
        public static void MarkBlocked(Vector3 point, float feetY, float amount = 1f)
        {
            // Raises the score of the level within LevelTolerance of feetY, or adds a level,
            // stopping at MaxScore; one default call gives 1.0, below BlockedAt, and a second
            // blocks the cell at that height.
            EnsureWorld();
            s_dirty = true;
            long key = Key(CellOf(point.x), CellOf(point.z));
            if (!s_cells.TryGetValue(key, out List<Obstacle> levels))
            {
                levels = new List<Obstacle>(1);
                s_cells[key] = levels;
            }
            foreach (Obstacle level in levels)
            {
                if (Mathf.Abs(level.Y - feetY) < LevelTolerance)
                {
                    level.Score = Mathf.Min(MaxScore, level.Score + amount);
                    return;
                }
            }
            levels.Add(new Obstacle { Y = feetY, Score = Mathf.Min(MaxScore, amount) });
        }

        /// <summary>
        /// Lowers each level within LevelTolerance of feetY by amount, drops levels that reach
        /// zero, and removes the cell once it has none. A cell never marked blocked is left alone,
        /// so free ground takes no memory.
        /// </summary>
        public static void MarkFree(Vector3 point, float feetY, float amount = 0.15f)
        {
            EnsureWorld();
            long key = Key(CellOf(point.x), CellOf(point.z));
            if (!s_cells.TryGetValue(key, out List<Obstacle> levels))
            {
                return;
            }
            for (int i = levels.Count - 1; i >= 0; i--)
            {
                if (Mathf.Abs(levels[i].Y - feetY) < LevelTolerance)
                {
                    Obstacle level = levels[i];
                    level.Score -= amount;
                    if (level.Score <= 0f)
                    {
                        levels.RemoveAt(i);
                    }
                }
                s_dirty = true;
            }
            if (levels.Count == 0)
            {
                s_cells.Remove(key);
            }
        }

        /// <summary>
        /// Highest score among levels near feetY; a record for a floor above or below does not
        /// count.
        /// </summary>
        static float Score(int x, int z, float feetY)
        {
            if (!s_cells.TryGetValue(Key(x, z), out List<Obstacle> levels))
            {
                return 0f;
            }
            float worst = 0f;
            foreach (Obstacle level in levels)
            {
                if (Mathf.Abs(level.Y - feetY) < LevelTolerance && level.Score > worst)
                {
                    worst = level.Score;
                }
            }
            return worst;
        }

        static bool Blocked(int x, int z, float feetY)
        {
            return Score(x, z, feetY) >= BlockedAt;
        }

        /// <summary>
        /// Removes every level of each cell in the same square as ForgetAllNear, and does nothing
        /// while smart navigation is disabled. When links is true, links with any point within
        /// BlockedAt of center also go, a distance that does not depend on radius.
        /// </summary>
        public static void Forget(Vector3 center, float radius, bool links = true)
        {
            if (!SmartNavigation.Enabled)
            {
                return;
            }
            EnsureWorld();
            s_dirty = true;
            int reach = Mathf.CeilToInt(radius / Cell);
            int cx = CellOf(center.x);
            int cz = CellOf(center.z);
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int dz = -reach; dz <= reach; dz++)
                {
                    s_cells.Remove(Key(cx + dx, cz + dz));
                }
            }
            if (links)
            {
                s_links.RemoveAll(link => link.Points.Exists(point => Vector3.Distance(point, center) < BlockedAt));
            }
        }

        // ===== A* =====
        public static bool FindPath(Vector3 from, Vector3 to, float feetY, List<Vector3> path)
        {
            // Plans an 8-connected A* path over cells at one feet height, inside a box around both
            // ends widened by SearchMargin. Blocked cells and corner cuts are refused, cells
            // beside a wall cost three times as much, and trodden cells cost less. The cell path
            // is then thinned into waypoints. Returns false when the ends are more than MaxSpan
            // cells apart, when MaxNodes expansions do not reach the goal, or when start and goal
            // share a cell.
            EnsureWorld();
            path.Clear();
            int startX = CellOf(from.x);
            int startZ = CellOf(from.z);
            int goalX = CellOf(to.x);
            int goalZ = CellOf(to.z);
            // 300 cells is 150 m; beyond that nothing is searched and PlanBusy is not set.
            if (Mathf.Abs(startX - goalX) > MaxSpan || Mathf.Abs(startZ - goalZ) > MaxSpan)
            {
                return false;
            }
            s_planFrame = Time.frameCount;
            // The box reaches 40 cells (20 m) past the rectangle spanned by the two ends, so a
            // detour can stray at most that far.
            int minX = Mathf.Min(startX, goalX) - SearchMargin;
            int maxX = Mathf.Max(startX, goalX) + SearchMargin;
            int minZ = Mathf.Min(startZ, goalZ) - SearchMargin;
            int maxZ = Mathf.Max(startZ, goalZ) + SearchMargin;
            s_g.Clear();
            s_from.Clear();
            s_open.Clear();
            long start = Key(startX, startZ);
            long goal = Key(goalX, goalZ);
            s_g[start] = 0f;
            Push(new Node { X = startX, Z = startZ, G = 0f, F = Heuristic(startX, startZ, goalX, goalZ) });
            int expanded = 0;
            bool found = false;
            // At most MaxNodes nodes are popped; the counter only advances once the open set is
            // known to be non-empty.
            while (s_open.Count > 0 && expanded++ < MaxNodes)
            {
                Node node = Pop();
                long key = Key(node.X, node.Z);
                // A cell can sit in the heap several times after its cost improved; entries
                // costlier than the best recorded G are stale and skipped, not removed.
                if (node.G > s_g[key] + 0.001f)
                {
                    continue;
                }
                if (key == goal)
                {
                    found = true;
                    break;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        int nx = node.X + dx;
                        int nz = node.Z + dz;
                        if (nx < minX || nx > maxX || nz < minZ || nz > maxZ)
                        {
                            continue;
                        }
                        long next = Key(nx, nz);
                        bool isGoal = next == goal;
                        // The goal cell is entered even when marked blocked, so a target standing
                        // inside a marked cell can still be reached.
                        if (!isGoal && Blocked(nx, nz, feetY))
                        {
                            continue;
                        }
                        // No cutting a corner between two blocked cells.
                        if (dx != 0 && dz != 0 && (Blocked(node.X + dx, node.Z, feetY) || Blocked(node.X, node.Z + dz, feetY)))
                        {
                            continue;
                        }
                        // Step cost is 1 straight or 1.414 diagonal, times 3 when an orthogonal
                        // neighbour of the target cell is blocked (never for the goal), times
                        // TreadFactor. A diagonal step beside a wall onto a well-walked cell costs
                        // 1.414 × 3 × 0.4 ≈ 1.70.
                        float step = (dx != 0 && dz != 0 ? 1.414f : 1f) * (1f + (isGoal ? 0f : NearWall(nx, nz, feetY))) * TreadFactor(nx, nz, feetY);
                        float g = node.G + step;
                        // Only a strictly cheaper route replaces a known one.
                        if (s_g.TryGetValue(next, out float known) && known <= g)
                        {
                            continue;
                        }
                        s_g[next] = g;
                        s_from[next] = key;
                        Push(new Node { X = nx, Z = nz, G = g, F = g + Heuristic(nx, nz, goalX, goalZ) });
                    }
                }
            }
            if (!found)
            {
                return false;
            }
            s_cellsPath.Clear();
            // Follows predecessors back from the goal; every reached cell was given one, and the
            // start has none, so the walk ends there.
            long at = goal;
            while (true)
            {
                s_cellsPath.Add(((int)(at >> 32), (int)(uint)at));
                if (at == start)
                {
                    break;
                }
                at = s_from[at];
            }
            s_cellsPath.Reverse();
            // Skip ahead as far as a straight line stays free, up to six cells.
            int i = 0;
            while (i < s_cellsPath.Count - 1)
            {
                // Looks at most six cells ahead and backs off until the straight line is clear;
                // the adjacent cell is accepted untested. If the lines to cells 6 and 5 cross a
                // blocked cell but the line to 4 does not, the next waypoint is cell 4.
                int j = Mathf.Min(s_cellsPath.Count - 1, i + 6);
                while (j > i + 1 && !LineFree(s_cellsPath[i].x, s_cellsPath[i].z, s_cellsPath[j].x, s_cellsPath[j].z, feetY))
                {
                    j--;
                }
                // Waypoints are cell centres at feetY, except the last, which is the exact
                // destination.
                path.Add(j == s_cellsPath.Count - 1 ? to : Center(s_cellsPath[j].x, s_cellsPath[j].z, feetY));
                i = j;
            }
            return path.Count > 0;
        }

        /// <summary>
        /// Returns 2 when any of the four orthogonal neighbours is blocked, otherwise 0; diagonal
        /// neighbours are not checked.
        /// </summary>
        static float NearWall(int x, int z, float feetY)
        {
            if (!Blocked(x + 1, z, feetY) && !Blocked(x - 1, z, feetY) && !Blocked(x, z + 1, feetY) && !Blocked(x, z - 1, feetY))
            {
                return 0f;
            }
            return 2f;
        }

        /// <summary>
        /// Steps along a Bresenham line and reports whether any cell strictly between the two ends
        /// is blocked; neither end is tested. From (0,0) to (4,2) it tests (1,0), (2,1) and (3,1).
        /// </summary>
        static bool LineFree(int x0, int z0, int x1, int z1, float feetY)
        {
            int dx = Mathf.Abs(x1 - x0);
            int dz = Mathf.Abs(z1 - z0);
            int sx = x0 < x1 ? 1 : -1;
            int sz = z0 < z1 ? 1 : -1;
            int err = dx - dz;
            int x = x0;
            int z = z0;
            while (x != x1 || z != z1)
            {
                int e = err * 2;
                if (e > -dz)
                {
                    err -= dz;
                    x += sx;
                }
                if (e < dx)
                {
                    err += dx;
                    z += sz;
                }
                if ((x != x1 || z != z1) && Blocked(x, z, feetY))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Octile distance: the longer axis plus 0.414 for each diagonal step, matching the base
        /// step costs; dx 5 and dz 2 give 5.828.
        /// </summary>
        static float Heuristic(int x, int z, int gx, int gz)
        {
            int dx = Mathf.Abs(gx - x);
            int dz = Mathf.Abs(gz - z);
            return Mathf.Max(dx, dz) + 0.414f * Mathf.Min(dx, dz);
        }

        /// <summary>
        /// Appends to the binary min-heap on F and swaps the new node upward while its parent's F
        /// is larger.
        /// </summary>
        static void Push(Node node)
        {
            s_open.Add(node);
            int i = s_open.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (s_open[parent].F <= s_open[i].F)
                {
                    break;
                }
                Node tmp = s_open[i];
                s_open[i] = s_open[parent];
                s_open[parent] = tmp;
                i = parent;
            }
        }

        /// <summary>
        /// Takes the lowest-F node, moves the last node to the root and sifts it down toward the
        /// smaller child. The heap must be non-empty, which FindPath's loop checks first.
        /// </summary>
        static Node Pop()
        {
            Node top = s_open[0];
            int last = s_open.Count - 1;
            s_open[0] = s_open[last];
            s_open.RemoveAt(last);
            int i = 0;
            while (true)
            {
                int left = i * 2 + 1;
                int right = left + 1;
                int smallest = i;
                if (left < s_open.Count && s_open[left].F < s_open[smallest].F)
                {
                    smallest = left;
                }
                if (right < s_open.Count && s_open[right].F < s_open[smallest].F)
                {
                    smallest = right;
                }
                if (smallest == i)
                {
                    break;
                }
                Node tmp = s_open[i];
                s_open[i] = s_open[smallest];
                s_open[smallest] = tmp;
                i = smallest;
            }
            return top;
        }
    }
}
