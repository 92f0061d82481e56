// Stand-in for the Unity engine: logging, application, time, maths, colours, images, animator,
// input, GUI, JSON and scene management, as far as the scripts in src/ call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>A release player.</summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message?.ToString(), "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString(), "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString(), "");
        public static void LogException(Exception exception) =>
            Write(LogType.Exception, $"{exception.GetType().FullName}: {exception.Message}", exception.StackTrace ?? "");

        /// <summary>Prints "[Log] ...", "[Warning] ...", "[Error] ..." or "[Exception] ..." with its stack trace;
        /// raises Application.logMessageReceived for messages of the main thread, as Unity does.</summary>
        private static void Write(LogType type, string message, string stackTrace)
        {
            Console.Out.Write($"[{type}] {message}\n" + (type == LogType.Exception ? stackTrace + "\n" : ""));
            if (Environment.CurrentManagedThreadId == Player.mainThread) Application.Raise(message, stackTrace, type);
        }
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Set by the host.</summary>
        public static string version { get; set; } = "";

        /// <summary>A folder under HOME, as Unity makes it on Linux.</summary>
        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".config", "unity3d", "DefaultCompany", "Launcher")).FullName;

        public static NetworkReachability internetReachability =>
            NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        /// <summary>Ends the player after this frame, with OnApplicationQuit.</summary>
        public static void Quit() => Player.quitting = true;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string deviceModel => Environment.MachineName;
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This stub always reports "Null Device" and, below, 0 MB of graphics memory, whereas
        /// Unity reports the machine's graphics device and its memory.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1000000);
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        /// <summary>
        /// Setting the mode only stores it here, whereas in Unity it changes the window's display
        /// mode.
        /// </summary>
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public enum KeyCode { None, Escape, Return, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        /// <summary>True during the frame after the `key` command.</summary>
        public static bool GetKeyDown(KeyCode key) => Player.keysDown.Contains(key);
    }

    public static class GUILayout
    {
        public static void Label(string text) => Player.guiLabels.Add(text);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also reads and writes public properties, dictionaries and top-level arrays,
        /// which Unity's JsonUtility leaves out or rejects.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new(1, 1, 1);

        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 size => new(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1, 1, 1);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// Formats through Player.Hex, unlike Unity, whose Color.ToString gives "RGBA(r, g, b, a)"
        /// with the four floats.
        /// </summary>
        public override string ToString() => Player.Hex(this);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new(Color.white, 0), new(Color.white, 1) };

        public Color Evaluate(float time)
        {
            var keys = colorKeys.OrderBy(k => k.time).ToArray();
            if (time <= keys[0].time) return keys[0].color;
            for (var i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Color.Lerp(keys[i - 1].color, keys[i].color, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[^1].color;
        }
    }

    public class AnimationCurve
    {
        private float startTime, startValue, endTime, endValue;

        /// <summary>Flat tangents at both ends: a smoothstep between the two keys.</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new() { startTime = timeStart, startValue = valueStart, endTime = timeEnd, endValue = valueEnd };

        public float Evaluate(float time)
        {
            var t = Mathf.Clamp01((time - startTime) / (endTime - startTime));
            return startValue + (endValue - startValue) * t * t * (3 - 2 * t);
        }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Reads the size from the PNG header; there is no renderer for the pixels.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only a PNG header is accepted, so JPG data gives false, unlike Unity, which also
            // decodes JPG; no pixels are kept.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// The texture and pivot are ignored, unlike Unity, whose sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { rect = rect, name = "" };
    }

    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() => Player.Layout();
    }

    /// <summary>Keeps its parameters; the host attaches what a clip does to a trigger or bool, run by the
    /// animator's update once the clip's length has passed after it is set.</summary>
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> names = new();
        private Dictionary<int, (bool value, bool trigger)> parameters = new();
        private Dictionary<int, (Action<bool> clip, float length)> clips = new();
        private List<(float time, Action action)> pending = new();

        public static int StringToHash(string name)
        {
            var hash = 17;
            foreach (var c in name) hash = unchecked(hash * 31 + c);
            lock (names) names[hash] = name;
            return hash;
        }

        /// <summary>What the clip started by this parameter does, for the host.</summary>
        public void Attach(string parameter, Action<bool> clip, float length = 0) => clips[StringToHash(parameter)] = (clip, length);

        public void SetBool(int id, bool value) => Set(id, value, false);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(int id) => Set(id, true, true);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        private void Set(int id, bool value, bool trigger)
        {
            parameters[id] = (value, trigger);
            if (!clips.TryGetValue(id, out var clip)) return;
            pending.Add((Time.time + clip.length, () =>
            {
                if (trigger) parameters.Remove(id);
                clip.clip(value);
            }));
        }

        private void Update()
        {
            var due = pending.Where(p => p.time <= Time.time).ToList();
            pending.RemoveAll(due.Contains);
            foreach (var (_, action) in due) action();
        }

        internal override string Describe() =>
            "animator" + string.Concat(parameters.Select(p => " " + names[p.Key] + (p.Value.trigger ? "" : "=" + p.Value.value)));
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height = 8) { }
    }

    public class HideInInspector : Attribute
    {
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>At the end of the frame, destroys what DontDestroyOnLoad does not keep and builds the scene.</summary>
        public static void LoadScene(string sceneName) => Player.LoadAtEndOfFrame(sceneName);

        public static Scene GetActiveScene() => new() { name = Player.activeScene };
    }
}
