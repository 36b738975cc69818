// Plain stand-in for UnityEngine's Time, Input and Debug, written from the plug-in's calls.
// Time moves only when the player loop runs a frame; Input answers from the keys that the host
// (the example or a test) holds down for the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        private static double _time;

        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float unscaledTime => (float)_time;
        public static double unscaledTimeAsDouble => _time;
        public static float realtimeSinceStartup => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = PlayerLoop.FrameSeconds;
        /// <summary>
        /// Kept but never read: time and unscaledTime are the same clock here. In Unity, timeScale
        /// scales time and deltaTime.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            _time += seconds;
            frameCount++;
        }
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>The host holds a key down for the next frame.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
            {
                if (Held.Add(key)) Down.Add(key);
            }
        }

        internal static void EndFrame()
        {
            Held.Clear();
            Down.Clear();
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Key releases, axes and the mouse position are not modelled: these always answer false, 0
        /// and zero. Unity reports the real input.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool anyKeyDown => Down.Count > 0;
        public static bool anyKey => Held.Count > 0;
        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => 0f;
        public static Vector3 mousePosition => Vector3.zero;
    }

    public static partial class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Slash = 47, LeftBracket = 91, RightBracket = 93,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
