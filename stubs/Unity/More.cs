// Plain stand-in for UnityEngine members the plug-in calls beyond the rest of the stand-in
// (Vector3.RotateTowards, material colours, nav-mesh links), written from its calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector3
    {
        /// <summary>Turns a direction towards another by at most the given angle (radians); the length moves by at most the given delta.</summary>
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float angle = Angle(current, target) * Mathf.Deg2Rad;
            float length = Mathf.MoveTowards(current.magnitude, target.magnitude, maxMagnitudeDelta);
            if (angle <= maxRadiansDelta || angle < 1e-6f) return target.normalized * length;
            var axis = Cross(current, target);
            if (axis.sqrMagnitude < 1e-12f) axis = Vector3.up;
            return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * current.normalized * length;
        }
    }

    public partial class Material
    {
        private readonly Dictionary<string, Color> _colours = new Dictionary<string, Color>();

        /// <summary>
        /// Any property name counts as present once a shader is set. Unity answers whether that
        /// shader defines the named property.
        /// </summary>
        public bool HasProperty(string name) => shader != null;
        public void SetColor(string name, Color value) => _colours[name] = value;
        public Color GetColor(string name) => _colours.TryGetValue(name, out var c) ? c : Color.white;
    }

    public partial class Renderer
    {
        public Material[] materials
        {
            // This gives back the shared material itself. Unity's materials getter hands out
            // per-renderer copies instead.
            get => sharedMaterial != null ? new[] { sharedMaterial } : new Material[0];
            set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshLinkData
    {
        public Vector3 startPosition;
        public Vector3 endPosition;
        public float width;
        public bool bidirectional;
        public int agentTypeID;
        public int area;
    }

    public struct NavMeshLinkInstance
    {
        internal int Id;
        public bool valid => Id != 0 && NavMesh.Links.ContainsKey(Id);
    }

    public static partial class NavMesh
    {
        internal static readonly Dictionary<int, NavMeshLinkData> Links = new Dictionary<int, NavMeshLinkData>();
        private static int _nextLink;

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = ++_nextLink;
            Links[id] = link;
            return new NavMeshLinkInstance { Id = id };
        }

        public static void RemoveLink(NavMeshLinkInstance handle) => Links.Remove(handle.Id);
    }
}
