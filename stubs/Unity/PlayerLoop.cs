// Plain stand-in for Unity's player loop, written for the plug-in's behaviours: one call to
// Frame runs a frame: Start once, then FixedUpdate, Update, coroutines, Invoke and LateUpdate on
// every live enabled behaviour (private methods, found by name), then what was destroyed goes.
// Time advances with the frames; Input answers from the keys held down for the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        /// <summary>The length of one frame, in game seconds.</summary>
        public const float FrameSeconds = 0.02f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour owner, string method, float at, float every)> Invokes =
            new List<(MonoBehaviour, string, float, float)>();
        private static readonly List<(Object what, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            // FixedUpdate runs exactly once per frame here, and on its first frame a behaviour
            // gets it before Start. Unity runs FixedUpdate zero or more times per frame, paced by
            // fixedDeltaTime, and calls Start before a behaviour's first FixedUpdate.
            foreach (var b in Behaviours()) Send(b, "FixedUpdate");
            foreach (var b in Behaviours())
            {
                if (Started.Add(b)) Send(b, "Start");
            }
            foreach (var b in Behaviours()) Send(b, "Update");
            RunInvokes();
            RunCoroutines();
            foreach (var b in Behaviours()) Send(b, "LateUpdate");
            Input.EndFrame();
            foreach (var (what, at) in Doomed.ToList())
            {
                if (at > Time.time) continue;
                Doomed.Remove((what, at));
                DestroyNow(what);
            }
        }

        /// <summary>Runs frames for this many game seconds.</summary>
        public static void Seconds(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) Frame();
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive) =>
            Objects.ToList().Where(o => !o.Destroyed && (includeInactive || o.activeInHierarchy))
                .SelectMany(o => o.Components).Where(c => !c.Destroyed && (includeInactive || !(c is Behaviour b) || b.enabled))
                .OfType<T>();

        private static List<MonoBehaviour> Behaviours() =>
            Objects.ToList().Where(o => !o.Destroyed && o.activeInHierarchy)
                .SelectMany(o => o.Components.ToList()).OfType<MonoBehaviour>()
                .Where(b => b.isActiveAndEnabled && Awoken.Contains(b)).ToList();

        internal static void Added(Component c)
        {
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            if (Awoken.Add(c)) Send(b, "Awake");
            if (b.isActiveAndEnabled) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (!(c is MonoBehaviour b) || !c.gameObject.activeInHierarchy == active) continue;
                if (active) Wake(c);
                else if (b.enabled && Awoken.Contains(c)) Send(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour m)) return;
            if (enabled) Wake(b);
            else if (Awoken.Contains(b)) Send(m, "OnDisable");
        }

        internal static void DestroyLater(Object obj, float delay) => Doomed.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.Components.Skip(1).ToList()) DestroyNow(c);
                go.transform.parent?.Children.Remove(go.transform);
                Objects.Remove(go);
                go.transform.Destroyed = true;
                go.Destroyed = true;
                return;
            }
            // Destroying a Transform here destroys its whole game object. Unity refuses to destroy
            // a Transform component: it logs an error and leaves the object alone.
            if (obj is Transform t && !t.gameObject.Destroyed)
            {
                DestroyNow(t.gameObject);
                return;
            }
            if (obj is MonoBehaviour b && Awoken.Contains(b))
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
                StopAll(b);
                CancelInvoke(b, null);
            }
            obj.Destroyed = true;
            if (obj is Component component) component.gameObject?.Components.Remove(component);
            Awoken.Remove(obj as Component);
            Started.Remove(obj as Component);
        }

        private static void Send(MonoBehaviour b, string message)
        {
            var method = Find(b.GetType(), message);
            if (method == null) return;
            var result = method.Invoke(b, null);
            if (result is IEnumerator routine) Start(b, routine);
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var method)) return method;
            for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, message)] = method;
        }

        // ------------------------------------------------------------------ coroutines

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            Routines.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Routines.Where(r => r.Owner == (object)owner).ToList()) Stop(c);
        }

        private static void RunCoroutines()
        {
            foreach (var c in Routines.ToList())
            {
                if (c.Done) continue;
                if (c.Owner is null || c.Owner.Destroyed || !c.Owner.gameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }
                if (!Ready(c.Waiting)) continue;
                Step(c);
                // As in Unity, routines resume in the order they last yielded.
                if (Routines.Remove(c)) Routines.Add(c);
            }
        }

        private static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case null: return true;
                case float until: return Time.time >= until;
                case Coroutine other: return other.Done;
                default: return true;
            }
        }

        private static void Step(Coroutine c)
        {
            c.Waiting = null;
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                if (!top.MoveNext())
                {
                    c.Stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        c.Waiting = Time.time + wait.Seconds;
                        return;
                    case Coroutine other:
                        c.Waiting = other;
                        return;
                    case IEnumerator nested:
                        c.Stack.Push(nested);
                        continue;
                    // Any other yielded value resumes at the next frame's coroutine pass. In
                    // Unity, some yield instructions, such as WaitForEndOfFrame, resume at other
                    // points of the frame instead.
                    default:
                        return;
                }
            }
            c.Done = true;
            Routines.Remove(c);
        }

        // ------------------------------------------------------------------ Invoke

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float every) =>
            Invokes.Add((owner, method, Time.time + delay, every));

        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            Invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            Invokes.Any(i => i.owner == (object)owner && i.method == method);

        private static void RunInvokes()
        {
            foreach (var call in Invokes.ToList())
            {
                if (call.at > Time.time || !Invokes.Contains(call)) continue;
                Invokes.Remove(call);
                if (call.owner.Destroyed) continue;
                if (call.every >= 0f) Invokes.Add((call.owner, call.method, call.at + Math.Max(call.every, FrameSeconds), call.every));
                if (call.owner.isActiveAndEnabled) Find(call.owner.GetType(), call.method)?.Invoke(call.owner, null);
            }
        }
    }
}
