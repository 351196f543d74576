// A stand-in for the game server, not the game: the engine types the mod uses, written from its calls.
using System;
using System.Collections.Generic;
using RustServer;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void DontDestroyOnLoad(Object target) { }

        /// Marks the object destroyed; a GameObject takes its components with it. No Update runs after this.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go) foreach (Component c in go.components) c.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name) { this.name = name; }

        /// Constructs the component, calls its Awake() now (on the calling thread), and lets the frame loop call its Update().
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            ServerHost.AddLive(c);
            ServerHost.CallMessage(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        Transform own;
        public Transform transform => gameObject != null ? gameObject.transform : (own ??= new Transform());
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform
    {
        public Vector3 position;
        public Vector3 eulerAngles;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        public override string ToString() => "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")";
    }

    /// Holds only the Euler angles: the stand-in never composes rotations.
    public struct Quaternion { public Vector3 eulerAngles; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32 { public byte r, g, b, a; }

    /// Linear interpolation between keys (times ascending).
    public sealed class AnimationCurve
    {
        readonly float[] times, values;
        public AnimationCurve(float[] times, float[] values) { this.times = times; this.values = values; }
        public float Evaluate(float t)
        {
            if (times.Length == 0) return 0f;
            if (t <= times[0]) return values[0];
            for (int i = 1; i < times.Length; i++)
                if (t <= times[i]) return values[i - 1] + (values[i] - values[i - 1]) * (t - times[i - 1]) / (times[i] - times[i - 1]);
            return values[values.Length - 1];
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// Default <cwd>/server/RustDedicated_Data; ServerHost.SetRoot or --root moves it.
        public static string dataPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "server", "RustDedicated_Data");
        public static event LogCallback logMessageReceivedThreaded;
        static readonly Dictionary<LogType, StackTraceLogType> traces = new Dictionary<LogType, StackTraceLogType>();

        public static StackTraceLogType GetStackTraceLogType(LogType type)
        {
            lock (traces) return traces.TryGetValue(type, out var t) ? t : StackTraceLogType.ScriptOnly;
        }

        public static void SetStackTraceLogType(LogType type, StackTraceLogType value)
        {
            lock (traces) traces[type] = value;
        }

        internal static void Raise(string message, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceivedThreaded;
            if (handler != null) handler(message, stackTrace, type);
        }
    }

    /// Prints to standard output and raises Application.logMessageReceivedThreaded on the calling thread.
    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception e)
        {
            System.Console.WriteLine(e.GetType().Name + ": " + e.Message);
            Application.Raise(e.GetType().Name + ": " + e.Message, e.StackTrace ?? string.Empty, LogType.Exception);
        }

        static void Write(object message, LogType type)
        {
            string text = message == null ? "Null" : message.ToString();
            System.Console.WriteLine(type == LogType.Log ? text : (type == LogType.Warning ? "[warning] " : "[error] ") + text);
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? string.Empty : new System.Diagnostics.StackTrace(2, false).ToString();
            Application.Raise(text, trace, type);
        }
    }

    public static class Time
    {
        /// Seconds since the server started (monotonic; ServerHost.AdvanceTime can move it forward).
        public static float realtimeSinceStartup => ServerHost.Now;
        public static int frameCount => ServerHost.FrameCount;
    }

    public static class SystemInfo
    {
        public static int systemMemorySize = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }
}

namespace UnityEngine.UI
{
    /// The client's input field, for its line types only: an AddUI "lineType" is parsed as one of these.
    public class InputField
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    }
}

namespace Rust
{
    public static class Application
    {
        /// Set by the host once the mods are loaded and a first frame ran.
        public static bool isServerStarted;
    }
}

namespace Steamworks
{
    public static class SteamServer
    {
        public static string GameTags { get; set; } = "standin,vanilla";
    }
}

public interface IHarmonyModHooks
{
    void OnLoaded(OnHarmonyModLoadedArgs args);
    void OnUnloaded(OnHarmonyModUnloadedArgs args);
}

public class OnHarmonyModLoadedArgs { }

public class OnHarmonyModUnloadedArgs { }
