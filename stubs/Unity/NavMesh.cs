// Plain stand-in for UnityEngine.AI (NavMesh, NavMeshBuilder, NavMeshData and the build and
// query structs), written from the plug-in's calls. The walkable surface is the flat ground at
// height 0, less the holes a tile's build left where its solid sources stand.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public partial struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
    }

    public partial struct NavMeshBuildSource
    {
        public Component component { get; set; }
    }

    public partial class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) => this.agentTypeID = agentTypeID;

        public int agentTypeID { get; }
        public Vector3 position { get; set; }

        /// <summary>What the last build left out of the walkable ground: the ground plan of each
        /// solid source taller than the agent climbs, widened by the agent's radius.</summary>
        internal readonly List<Rect> Holes = new List<Rect>();
    }

    public static partial class NavMeshBuilder
    {
        /// <summary>Builds at once: the ground is walkable but where a solid source stands; the
        /// operation is handed back finished. Pathfinding.BuildTile calls this once, and the
        /// plug-in's transpiler redirects that call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Holes.Clear();
            foreach (var source in sources)
            {
                if (!(source.component is Collider part) || part == null || part.isTrigger) continue;
                var b = part.bounds;
                if (b.size.y <= buildSettings.agentClimb) continue;
                float r = buildSettings.agentRadius;
                data.Holes.Add(new Rect(b.min.x - r, b.min.z - r, b.size.x + 2f * r, b.size.z + 2f * r));
            }
            NavMesh.Live.Add(data);
            return new AsyncOperation();
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point of the flat ground: the point itself at height 0, when that is
        /// within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            var ground = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            float distance = Mathf.Abs(sourcePosition.y);
            bool found = distance <= maxDistance;
            hit = new NavMeshHit
            {
                position = found ? ground : Vector3.zero,
                normal = found ? Vector3.up : Vector3.zero,
                distance = found ? distance : Mathf.Infinity,
                hit = found,
            };
            return found;
        }

        /// <summary>The built tiles, each agent's.</summary>
        internal static readonly HashSet<NavMeshData> Live = new HashSet<NavMeshData>();

        /// <summary>The holes in an agent's ground, less those either end stands in.</summary>
        internal static List<Rect> Holes(int agentTypeID, Vector3 a, Vector3 b)
        {
            var holes = new List<Rect>();
            foreach (var data in Live)
            {
                if (data.agentTypeID != agentTypeID) continue;
                foreach (var hole in data.Holes)
                    if (!hole.Contains(new Vector2(a.x, a.z)) && !hole.Contains(new Vector2(b.x, b.z))) holes.Add(hole);
            }
            return holes;
        }

        /// <summary>How far along from a to b the straight line first meets a hole (1 when it meets none).</summary>
        internal static float Meets(List<Rect> holes, Vector3 a, Vector3 b)
        {
            float first = 1f;
            foreach (var hole in holes)
            {
                float t0 = 0f, t1 = 1f;
                if (Slab(a.x, b.x - a.x, hole.xMin, hole.xMax, ref t0, ref t1)
                    && Slab(a.z, b.z - a.z, hole.yMin, hole.yMax, ref t0, ref t1) && t0 < first) first = t0;
            }
            return first;
        }

        private static bool Slab(float p, float d, float min, float max, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-6f) return p >= min && p <= max;
            float u = (min - p) / d, v = (max - p) / d;
            if (u > v) (u, v) = (v, u);
            t0 = Mathf.Max(t0, u);
            t1 = Mathf.Min(t1, v);
            return t0 <= t1;
        }

        /// <summary>A straight walk over the ground: true where it meets a hole, ending there.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            float t = Meets(Holes(filter.agentTypeID, sourcePosition, sourcePosition), sourcePosition, targetPosition);
            var end = Vector3.Lerp(sourcePosition, targetPosition, t);
            hit = new NavMeshHit
            {
                position = end,
                normal = Vector3.zero,
                distance = Vector3.Distance(sourcePosition, end),
                hit = t < 1f,
            };
            return t < 1f;
        }
    }
}
