// Stand-in for Unity's Time, Input (keyboard), KeyCode, Random, Debug and Application's log event
// (engine stand-in; see README). Time and keys change only through EngineHost.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static float s_deltaTime;
        internal static int s_frameCount;

        /// <summary>Game time in seconds; inside FixedUpdate the time of the fixed step.</summary>
        public static float time => (float)s_time;

        /// <summary>The frame's duration; inside FixedUpdate the fixed step.</summary>
        public static float deltaTime => s_deltaTime;

        public static float fixedDeltaTime { get; } = 0.02f;

        public static int frameCount => s_frameCount;
    }

    /// <summary>The keyboard the host presses and releases (EngineHost.PressKey/ReleaseKey).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        /// <summary>True only during the frame in which the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void Press(KeyCode key)
        {
            if (s_held.Add(key))
            {
                s_down.Add(key);
            }
        }

        internal static void Release(KeyCode key)
        {
            s_held.Remove(key);
        }

        internal static void ReleaseAll()
        {
            foreach (KeyCode key in new List<KeyCode>(s_held))
            {
                Release(key);
            }
        }

        internal static void EndFrame()
        {
            s_down.Clear();
        }
    }

    /// <summary>Key codes with Unity's names and values.</summary>
    public enum KeyCode
    {
        None = 0,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306
    }

    /// <summary>A seedable random generator (Random.InitState).</summary>
    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (float)(s_random.Next(0, 16777217) / 16777216.0);

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }

            return s_random.Next(minInclusive, maxExclusive);
        }
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Every Debug.Log* message, as Unity raises it.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    /// <summary>Prints to the console as "[Level:Unity] message" and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message?.ToString() ?? "Null", string.Empty, LogType.Log);

        public static void LogWarning(object message) => Write("Warning", message?.ToString() ?? "Null", string.Empty, LogType.Warning);

        public static void LogError(object message) => Write("Error", message?.ToString() ?? "Null", string.Empty, LogType.Error);

        internal static void LogException(Exception exception) => Write("Error", $"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? string.Empty, LogType.Exception);

        private static void Write(string level, string message, string stackTrace, LogType type)
        {
            Console.WriteLine($"[{level}:Unity] {message}");
            if (stackTrace.Length > 0)
            {
                Console.WriteLine(stackTrace);
            }

            Application.Raise(message, stackTrace, type);
        }
    }
}
