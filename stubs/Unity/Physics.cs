// Plain stand-in for UnityEngine's physics queries (Physics, colliders, Rigidbody, Ray, RaycastHit,
// LayerMask, Bounds, Collision), written from the plug-in's calls. There is no physics engine: the
// queries answer from the colliders on live, active GameObjects, each seen as the shape its own
// fields give (a box, or a capsule of which a sphere is the short case). The ground is not a
// collider. A Rigidbody keeps the values it is given and moves nothing by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each Physics query filters the live colliders by enabled state, layer mask and trigger rule,
    /// then tests each one against its ColliderShape, and returns hits sorted nearest first.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>Layers by name: Unity's five built-in names, and every other name takes the next
    /// free layer the first time it is asked for, so a host and the plug-in asking for "piece"
    /// agree on its number.</summary>
    public partial struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        private static readonly string[] Table = Names.Concat(new string[26]).ToArray();

        private int _mask;

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Array.IndexOf(Table, layerName);
            if (i >= 0) return i;
            for (i = 6; i < Table.Length; i++)
            {
                if (Table[i] != null) continue;
                Table[i] = layerName;
                return i;
            }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Table.Length ? Table[layer] ?? string.Empty : string.Empty;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var name in layerNames ?? Array.Empty<string>())
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public partial struct Bounds : IEquatable<Bounds>
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public Vector3 extents
        {
            get => _extents;
            set => _extents = value;
        }

        public Vector3 size
        {
            get => _extents * 2f;
            set => _extents = value * 0.5f;
        }

        public Vector3 min
        {
            get => _center - _extents;
            set => SetMinMax(value, max);
        }

        public Vector3 max
        {
            get => _center + _extents;
            set => SetMinMax(min, value);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>Grows the size (not the extents) by the amount; a negative amount shrinks it.</summary>
        public void Expand(float amount) => _extents += new Vector3(amount, amount, amount) * 0.5f;

        public void Expand(Vector3 amount) => _extents += amount * 0.5f;

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }

        public bool Intersects(Bounds bounds)
        {
            Vector3 lo = min, hi = max, olo = bounds.min, ohi = bounds.max;
            return lo.x <= ohi.x && hi.x >= olo.x && lo.y <= ohi.y && hi.y >= olo.y && lo.z <= ohi.z && hi.z >= olo.z;
        }

        /// <summary>The point itself when inside, else the nearest point of the box.</summary>
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);

        public bool Equals(Bounds other) => _center.Equals(other._center) && _extents.Equals(other._extents);
        public override bool Equals(object obj) => obj is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_center, _extents);
        public override string ToString() => "Center: " + _center + ", Extents: " + _extents;
    }

    public partial struct Ray
    {
        private Vector3 _origin;
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            _origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => _origin;
            set => _origin = value;
        }

        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => _origin + _direction * distance;
        public override string ToString() => "Origin: " + _origin + ", Dir: " + _direction;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>What a collision event carries: the collider that was hit.</summary>
    public partial class Collision
    {
        public Collision(Collider collider) => this.collider = collider;

        public Collider collider { get; }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112,
        FreezeAll = 126,
    }

    /// <summary>A body's values, kept as given: nothing integrates them. Its position and rotation
    /// are its transform's; MovePosition and MoveRotation place it at once.</summary>
    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        /// <summary>In radians a second, as Unity keeps it.</summary>
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float sleepThreshold { get; set; } = 0.005f;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>The mass sits at the body's position: no shape is weighed.</summary>
        public Vector3 worldCenterOfMass => position;

        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>The velocity of a point of the body: its own, plus the turn about its centre of mass.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>Asleep when its energy for its mass is below the sleep threshold.</summary>
        public bool IsSleeping() => 0.5f * (linearVelocity.sqrMagnitude + angularVelocity.sqrMagnitude) < sleepThreshold;
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody => gameObject != null ? GetComponentInParent<Rigidbody>() : null;

        /// <summary>The world-space box around the collider's shape.</summary>
        public Bounds bounds => Shape().Bounds();

        /// <summary>The nearest point of the collider to the position; the position itself inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);

        /// <summary>A ray against this collider alone, enabled or not in a live object or not.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Shape().Ray(ray.origin, ray.direction, maxDistance, out float distance, out Vector3 normal)) return false;
            hitInfo = new RaycastHit { collider = this, distance = distance, point = ray.GetPoint(distance), normal = normal };
            return true;
        }

        internal virtual ColliderShape Shape() => ColliderShape.Box(transform.position, Vector3.zero, Quaternion.identity);

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override ColliderShape Shape() =>
            ColliderShape.Box(transform.TransformPoint(center), Vector3.Scale(Abs(size), Abs(transform.lossyScale)) * 0.5f, transform.rotation);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override ColliderShape Shape()
        {
            var s = Abs(transform.lossyScale);
            var c = transform.TransformPoint(center);
            return ColliderShape.Capsule(c, c, Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z)));
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override ColliderShape Shape()
        {
            var s = Abs(transform.lossyScale);
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z);
            float r = Math.Abs(radius) * across;
            float half = Math.Max(Math.Abs(height) * along * 0.5f - r, 0f);
            var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            var c = transform.TransformPoint(center);
            var d = transform.rotation * axis * half;
            return ColliderShape.Capsule(c - d, c + d, r);
        }
    }

    /// <summary>Seen as the box of its mesh's bounds; without a mesh it is nothing.</summary>
    public partial class MeshCollider : Collider
    {
        /// <summary>
        /// This flag is kept as set but never read, so a convex mesh and a non-convex mesh are the
        /// same box here. In Unity, a convex MeshCollider takes the shape of the mesh's hull, and a
        /// non-convex one uses the mesh's triangles.
        /// </summary>
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        internal override ColliderShape Shape() => sharedMesh == null
            ? ColliderShape.None
            : ColliderShape.WorldBox(transform, sharedMesh.bounds);
    }

    /// <summary>Seen as the box of its terrain: from the transform's position over the data's size.</summary>
    public partial class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        internal override ColliderShape Shape() => terrainData == null
            ? ColliderShape.None
            : ColliderShape.WorldBox(transform, new Bounds(terrainData.size * 0.5f, terrainData.size));
    }

    public partial class TerrainData : Object
    {
        public Vector3 size { get; set; }
    }

    /// <summary>A collider's world shape: an oriented box, or a capsule (a segment and a radius,
    /// a sphere when the segment is a point). All of them are convex.</summary>
    internal readonly struct ColliderShape
    {
        public readonly bool IsBox;
        public readonly bool IsNone;
        public readonly Vector3 Center;
        public readonly Vector3 Half;
        public readonly Quaternion Rotation;
        public readonly Vector3 A;
        public readonly Vector3 B;
        public readonly float Radius;

        private ColliderShape(bool isBox, bool isNone, Vector3 center, Vector3 half, Quaternion rotation, Vector3 a, Vector3 b, float radius)
        {
            IsBox = isBox;
            IsNone = isNone;
            Center = center;
            Half = half;
            Rotation = rotation;
            A = a;
            B = b;
            Radius = radius;
        }

        public static ColliderShape None => new ColliderShape(true, true, Vector3.zero, Vector3.zero, Quaternion.identity, Vector3.zero, Vector3.zero, 0f);

        public static ColliderShape Box(Vector3 center, Vector3 half, Quaternion rotation) =>
            new ColliderShape(true, false, center, half, rotation, center, center, 0f);

        public static ColliderShape Capsule(Vector3 a, Vector3 b, float radius) =>
            new ColliderShape(false, false, (a + b) * 0.5f, Vector3.zero, Quaternion.identity, a, b, radius);

        /// <summary>The axis-aligned world box around a local box of a transform.</summary>
        public static ColliderShape WorldBox(Transform t, Bounds local)
        {
            var world = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var e = local.extents;
                world.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            }
            return Box(world.center, world.extents, Quaternion.identity);
        }

        public ColliderShape Moved(Vector3 by) => IsBox ? Box(Center + by, Half, Rotation) : Capsule(A + by, B + by, Radius);

        public Bounds Bounds()
        {
            if (!IsBox)
            {
                var b = new Bounds(A, Vector3.zero);
                b.Encapsulate(B);
                b.Expand(Radius * 2f);
                return b;
            }
            var x = Collider.Abs(Rotation * new Vector3(Half.x, 0f, 0f));
            var y = Collider.Abs(Rotation * new Vector3(0f, Half.y, 0f));
            var z = Collider.Abs(Rotation * new Vector3(0f, 0f, Half.z));
            return new Bounds(Center, (x + y + z) * 2f);
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float sq = ab.sqrMagnitude;
            if (sq < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / sq);
        }

        public Vector3 Closest(Vector3 p)
        {
            if (IsBox)
            {
                var local = Quaternion.Inverse(Rotation) * (p - Center);
                var clamped = new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
                return Center + Rotation * clamped;
            }
            var q = OnSegment(A, B, p);
            var d = p - q;
            float m = d.magnitude;
            return m <= Radius ? p : q + d / m * Radius;
        }

        /// <summary>How far the point is from the shape; 0 inside.</summary>
        public float Distance(Vector3 p) => IsNone ? float.PositiveInfinity : (p - Closest(p)).magnitude;

        /// <summary>The outward normal at a point on the surface.</summary>
        public Vector3 Normal(Vector3 p, Vector3 fallback)
        {
            if (!IsBox)
            {
                var n = (p - OnSegment(A, B, p)).normalized;
                return n == Vector3.zero ? fallback : n;
            }
            var local = Quaternion.Inverse(Rotation) * (p - Center);
            float rx = Half.x > 0f ? Math.Abs(local.x) / Half.x : 0f;
            float ry = Half.y > 0f ? Math.Abs(local.y) / Half.y : 0f;
            float rz = Half.z > 0f ? Math.Abs(local.z) / Half.z : 0f;
            Vector3 axis = rx >= ry && rx >= rz ? new Vector3(Math.Sign(local.x), 0f, 0f)
                : ry >= rz ? new Vector3(0f, Math.Sign(local.y), 0f)
                : new Vector3(0f, 0f, Math.Sign(local.z));
            return axis == Vector3.zero ? fallback : Rotation * axis;
        }

        /// <summary>The first point along a ray that starts outside the shape; a ray from inside sees nothing.</summary>
        public bool Ray(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            dir = dir.normalized;
            if (IsNone || dir == Vector3.zero || Distance(origin) <= 0f) return false;
            if (IsBox)
            {
                var inv = Quaternion.Inverse(Rotation);
                var o = inv * (origin - Center);
                var d = inv * dir;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int face = -1;
                for (int i = 0; i < 3; i++)
                {
                    float h = Half[i];
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (o[i] < -h || o[i] > h) return false;
                        continue;
                    }
                    float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near)
                    {
                        near = t1;
                        face = i;
                    }
                    far = Math.Min(far, t2);
                }
                if (near > far || near < 0f || near > max || face < 0) return false;
                var n = Vector3.zero;
                n[face] = d[face] > 0f ? -1f : 1f;
                distance = near;
                normal = Rotation * n;
                return true;
            }
            // A capsule: marched by its own distance, which never steps past the surface.
            float t = 0f;
            for (int step = 0; step < 256 && t <= max; step++)
            {
                var p = origin + dir * t;
                float gap = Distance(p);
                if (gap < 1e-4f)
                {
                    distance = t;
                    normal = Normal(p, -dir);
                    return true;
                }
                t += gap;
            }
            return false;
        }

        /// <summary>The least of a convex function over [0, 1].</summary>
        private static float Least(Func<float, float> f, out float at)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 32; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) <= f(m2)) hi = m2;
                else lo = m1;
            }
            at = (lo + hi) * 0.5f;
            float best = f(at), f0 = f(0f), f1 = f(1f);
            if (f0 < best) { best = f0; at = 0f; }
            if (f1 < best) { best = f1; at = 1f; }
            return best;
        }

        /// <summary>The gap between two shapes, 0 when they touch; NaN for two boxes, which only
        /// <see cref="Overlaps"/> can tell.</summary>
        public float Gap(ColliderShape other)
        {
            if (IsNone || other.IsNone) return float.PositiveInfinity;
            if (!IsBox)
            {
                var o = other;
                Vector3 a = A, b = B;
                return Math.Max(0f, Least(t => o.Distance(Vector3.Lerp(a, b, t)), out _) - Radius);
            }
            if (!other.IsBox) return other.Gap(this);
            return float.NaN;
        }

        public bool Overlaps(ColliderShape other)
        {
            if (IsNone || other.IsNone) return false;
            if (IsBox && other.IsBox) return BoxesOverlap(this, other);
            return Gap(other) <= 1e-5f;
        }

        /// <summary>Two oriented boxes by the separating axes.</summary>
        private static bool BoxesOverlap(ColliderShape a, ColliderShape b)
        {
            var axes = new List<Vector3>(15);
            Vector3[] ua = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] ub = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            axes.AddRange(ua);
            axes.AddRange(ub);
            foreach (var x in ua)
            foreach (var y in ub)
            {
                var c = Vector3.Cross(x, y);
                if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
            }
            var between = b.Center - a.Center;
            foreach (var axis in axes)
            {
                float ra = a.Half.x * Math.Abs(Vector3.Dot(ua[0], axis)) + a.Half.y * Math.Abs(Vector3.Dot(ua[1], axis)) + a.Half.z * Math.Abs(Vector3.Dot(ua[2], axis));
                float rb = b.Half.x * Math.Abs(Vector3.Dot(ub[0], axis)) + b.Half.y * Math.Abs(Vector3.Dot(ub[1], axis)) + b.Half.z * Math.Abs(Vector3.Dot(ub[2], axis));
                if (Math.Abs(Vector3.Dot(between, axis)) > ra + rb) return false;
            }
            return true;
        }

        /// <summary>Where this shape, moved along dir, first touches the other: by its gap where a
        /// gap can be measured, else in short steps narrowed by halving.</summary>
        public bool Sweep(ColliderShape other, Vector3 dir, float max, out float distance)
        {
            distance = 0f;
            if (IsNone || other.IsNone) return false;
            // Past this the two can no longer first meet.
            Bounds mine = Bounds(), theirs = other.Bounds();
            max = Math.Min(max, (theirs.center - mine.center).magnitude + mine.extents.magnitude + theirs.extents.magnitude);
            if (!(IsBox && other.IsBox))
            {
                float t = 0f;
                for (int i = 0; i < 256 && t <= max; i++)
                {
                    float gap = Moved(dir * t).Gap(other);
                    if (gap <= 1e-4f)
                    {
                        distance = t;
                        return true;
                    }
                    t += gap;
                }
                return false;
            }
            const float Step = 0.05f;
            float free = 0f;
            for (float t = Step; ; t += Step)
            {
                float at = Math.Min(t, max);
                if (Moved(dir * at).Overlaps(other))
                {
                    float lo = free, hi = at;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Moved(dir * mid).Overlaps(other)) hi = mid;
                        else lo = mid;
                    }
                    distance = hi;
                    return true;
                }
                free = at;
                if (at >= max) return false;
            }
        }

        /// <summary>A point where this shape touches the other, on the other's surface.</summary>
        public Vector3 Contact(ColliderShape other)
        {
            if (!IsBox)
            {
                var o = other;
                Vector3 a = A, b = B;
                Least(t => o.Distance(Vector3.Lerp(a, b, t)), out float at);
                return other.Closest(Vector3.Lerp(A, B, at));
            }
            if (!other.IsBox)
            {
                var me = this;
                Vector3 a = other.A, b = other.B;
                Least(t => me.Distance(Vector3.Lerp(a, b, t)), out float at);
                return Closest(Vector3.Lerp(other.A, other.B, at));
            }
            return other.Closest(Center);
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>Whether queries asked with UseGlobal see triggers.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        /// <summary>Kept for the pair; the queries are not changed by it, as in Unity.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            var key = Pair(collider1, collider2);
            if (ignore) Ignored.Add(key);
            else Ignored.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            !(collider1 is null) && !(collider2 is null) && Ignored.Contains(Pair(collider1, collider2));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>The enabled colliders of live active objects that the mask and trigger rule let through.</summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in PlayerLoop.Live<Collider>(false))
            {
                if (!c.enabled || (c.isTrigger && !withTriggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }

        // ------------------------------------------------------------------ rays

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Candidates(layerMask, triggers))
            {
                if (!c.Shape().Ray(origin, dir, maxDistance, out float distance, out Vector3 normal)) continue;
                hits.Add(new RaycastHit { collider = c, distance = distance, point = origin + dir * distance, normal = normal });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// Hits are copied nearest first, so a results array that is too short keeps the nearest
        /// ones. Unity makes no promise about the order of these results.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ------------------------------------------------------------------ overlaps

        private static Collider[] Overlapping(ColliderShape shape, int layerMask, QueryTriggerInteraction triggers)
        {
            var reach = shape.Bounds();
            return Candidates(layerMask, triggers).Where(c =>
            {
                var other = c.Shape();
                return reach.Intersects(other.Bounds()) && shape.Overlaps(other);
            }).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(ColliderShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(ColliderShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(ColliderShape.Box(center, Collider.Abs(halfExtents), orientation), layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        // ------------------------------------------------------------------ sweeps

        /// <summary>The colliders the shape meets moving along the direction, nearest first. Those it
        /// already overlaps are left out of a single cast and come first, at distance 0, in the
        /// all-hits casts, as in Unity.</summary>
        private static List<RaycastHit> SweepHits(ColliderShape shape, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, bool withStarting)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            // The box the shape sweeps through, to pass over what lies far off at once.
            var reach = shape.Bounds();
            if (!float.IsInfinity(maxDistance)) reach.Encapsulate(shape.Moved(dir * maxDistance).Bounds());
            foreach (var c in Candidates(layerMask, triggers))
            {
                var other = c.Shape();
                if (!float.IsInfinity(maxDistance) && !reach.Intersects(other.Bounds())) continue;
                if (shape.Overlaps(other))
                {
                    if (withStarting) hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                if (!shape.Sweep(other, dir, maxDistance, out float distance)) continue;
                var point = shape.Moved(dir * distance).Contact(other);
                hits.Add(new RaycastHit { collider = c, distance = distance, point = point, normal = other.Normal(point, -dir) });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SweepHits(ColliderShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SweepHits(ColliderShape.Box(center, Collider.Abs(halfExtents), orientation), direction, maxDistance, layerMask,
                queryTriggerInteraction, true), results);

        private static int Fill<T>(IList<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
