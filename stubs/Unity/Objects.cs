// Plain stand-in for UnityEngine's object model (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour), written from the plug-in's calls. Components live in a list on
// their GameObject; the player loop (PlayerLoop.cs) sends them their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        private string _name = string.Empty;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.Destroyed) return;
            PlayerLoop.DestroyLater(obj, t);
        }

        /// <summary>
        /// The allowDestroyingAssets argument is ignored here. Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => PlayerLoop.DestroyNow(obj);

        /// <summary>
        /// This does nothing in this stub. Unity marks the object so it survives a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, (position, rotation));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, (position, rotation));

        // The copy is placed before it wakes, as in Unity.
        private static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? at)
        {
            if (original is GameObject go) return GameObject.Copy(go, parent, at);
            if (original is Component c)
            {
                var copy = GameObject.Copy(c.gameObject, parent, at);
                return copy.GetComponent(c.GetType());
            }
            // Only GameObjects and components can be copied here. Unity also instantiates other
            // Object types, such as ScriptableObjects.
            throw new ArgumentException("cannot instantiate " + original?.GetType().Name);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => PlayerLoop.Live<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => PlayerLoop.Live<T>(includeInactive).ToArray();
        /// <summary>
        /// The sortMode argument is ignored here. Unity orders the result by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => PlayerLoop.Live<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => PlayerLoop.Live<T>(false).FirstOrDefault();
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Components.Add(new Transform { Holder = this });
            PlayerLoop.Objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag is set that is not defined
        /// in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string other) => tag == other;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (activeInHierarchy != was) PlayerLoop.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type.IsSubclassOf(typeof(Transform)))
            {
                if (type != typeof(Transform) && !(transform.GetType() == type))
                {
                    // A RectTransform takes the place of the plain transform, keeping its place.
                    var old = transform;
                    var rect = (Transform)Activator.CreateInstance(type, true);
                    rect.Holder = this;
                    rect.TakeOver(old);
                    Components[0] = rect;
                    old.Destroyed = true;
                    return rect;
                }
                return transform;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.Holder = this;
            Components.Add(component);
            PlayerLoop.Added(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in Components)
                if (!c.Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// The name is matched whole against every live, active object. Unity also accepts a
        /// slash-separated path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            PlayerLoop.Objects.FirstOrDefault(o => !o.Destroyed && o.activeInHierarchy && o.name == name);

        /// <summary>
        /// A copy of a GameObject with its children and components. Fields that point into the
        /// copied tree are pointed at the copies, as Unity does.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent, (Vector3 position, Quaternion rotation)? at)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (at.HasValue) copy.transform.SetPositionAndRotation(at.Value.position, at.Value.rotation);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) PlayerLoop.Added(c);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag, _active = original._active };
            map[original] = copy;
            var t = copy.transform;
            if (original.transform.GetType() != typeof(Transform)) t = (Transform)copy.AddComponent(original.transform.GetType());
            t.CopyPlacement(original.transform);
            map[original.transform] = t;
            foreach (var c in original.Components.Skip(1))
            {
                if (c.Destroyed) continue;
                var clone = c.Shallow();
                clone.Holder = copy;
                clone.Destroyed = false;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in original.transform.Children.ToList())
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(t, false);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(Object).IsAssignableFrom(field.FieldType)) continue;
                    var value = field.GetValue(c);
                    if (value != null && map.TryGetValue(value, out var mapped)) field.SetValue(c, mapped);
                }
            }
        }
    }

    public partial class Component : Object
    {
        internal GameObject Holder;

        public GameObject gameObject => Holder;
        public Transform transform => Holder?.transform;

        public override string name
        {
            get => Holder?.name ?? string.Empty;
            set { if (Holder != null) Holder.name = value; }
        }

        public string tag
        {
            get => Holder.tag;
            set => Holder.tag = value;
        }

        public bool CompareTag(string other) => Holder.CompareTag(other);
        public T GetComponent<T>() => Holder.GetComponent<T>();
        public Component GetComponent(Type type) => Holder.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => Holder.TryGetComponent(out component);
        public T[] GetComponents<T>() => Holder.GetComponents<T>();
        public T GetComponentInChildren<T>() => Holder.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Holder.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Holder.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Holder.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Holder.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => Holder.GetComponentsInParent<T>();

        /// <summary>A copy of the fields. A readonly field is never serialized, so the copy gets
        /// its own as a new component makes it, not the original's.</summary>
        internal Component Shallow()
        {
            // MemberwiseClone copies every field, private unserialized ones included. Unity copies
            // only serialized fields, so the others start from their initializers.
            var copy = (Component)MemberwiseClone();
            var fresh = Activator.CreateInstance(GetType(), true);
            for (var type = GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsInitOnly) field.SetValue(copy, field.GetValue(fresh));
            return copy;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 local) => rotation * local;

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var local = Quaternion.Inverse(rotation) * (world - position);
            var s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : local.x / s.x, s.y == 0f ? 0f : local.y / s.y, s.z == 0f ? 0f : local.z / s.z);
        }

        public Vector3 InverseTransformDirection(Vector3 world) => Quaternion.Inverse(rotation) * world;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public void Rotate(float x, float y, float z) => rotation = rotation * Quaternion.Euler(x, y, z);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            var wasActive = gameObject.activeInHierarchy;
            var worldPos = position;
            var worldRot = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
            if (gameObject.activeInHierarchy != wasActive) PlayerLoop.ActiveChanged(gameObject, !wasActive);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found here. Unity also accepts a
        /// slash-separated path through deeper children.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (var child in Children)
                if (child.name == n) return child;
            return null;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal void CopyPlacement(Transform other)
        {
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            localScale = other.localScale;
        }

        internal virtual void TakeOver(Transform old)
        {
            CopyPlacement(old);
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var child in Children) child._parent = this;
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) PlayerLoop.EnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => PlayerLoop.Stop(routine);
        public void StopAllCoroutines() => PlayerLoop.StopAll(this);
        public void Invoke(string methodName, float time) => PlayerLoop.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => PlayerLoop.IsInvoking(this, methodName);
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done;
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }
}
