// Plain stand-in for UnityEngine.AI (NavMesh, NavMeshBuilder, NavMeshData and the build and
// query structs), written from the plug-in's calls. There is no mesh: the walkable surface is the
// flat ground at height 0, with nothing on it that a straight walk could run into.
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
    }

    public static partial class NavMeshBuilder
    {
        /// <summary>Nothing is built: the operation is handed back finished. Pathfinding.BuildTile
        /// calls this once, and the plug-in's transpiler redirects that call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds) => new AsyncOperation();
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

        /// <summary>A straight walk over the flat ground meets no edge: false, ending at the target.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit
            {
                position = targetPosition,
                normal = Vector3.zero,
                distance = Vector3.Distance(sourcePosition, targetPosition),
                hit = false,
            };
            return false;
        }
    }
}
