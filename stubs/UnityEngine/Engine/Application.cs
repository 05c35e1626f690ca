// Stand-in for Unity's Application, Screen, Time, Debug, Cursor, GUIUtility, Caching, QualitySettings,
// SleepTimeout and Gizmos (the engine is not available here). Debug lines go to standard output.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        // A new scene (PlayerLoop.Reset) starts with no log listeners, as a new player does.
        internal static void ResetLogListeners()
        {
            logMessageReceived = null;
            logMessageReceivedThreaded = null;
        }

        static string persistent, version_;

        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    // The path comes from an environment variable, or else a folder under the user
                    // profile, and is created on first read; Unity instead derives it from the
                    // company and product names.
                    persistent = Environment.GetEnvironmentVariable("SURVEYVIEWER_DATA");
                    if (string.IsNullOrEmpty(persistent))
                        persistent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "SurveyViewer");
                    Directory.CreateDirectory(persistent);
                }
                return persistent;
            }
        }
        public static string dataPath
        {
            get
            {
                // As a player's: the "<executable>_Data" folder beside the executable.
                var entry = Assembly.GetEntryAssembly();
                var dir = entry != null ? Path.GetDirectoryName(entry.Location) : AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(dir, (entry != null ? entry.GetName().Name : "Player") + "_Data");
            }
        }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        // The entry assembly's version in four parts; settable for tests.
        public static string version
        {
            get => version_ ?? (version_ = (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0)).ToString());
            set => version_ = value;
        }
        public static string unityVersion => "2020.3.20f1";
        /// <summary>
        /// Fixed whatever the host system is, whereas Unity reports the platform that is actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit() => PlayerLoop.Quit();
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes regardless of any window, unlike Unity, which gives the current window's
        /// pixel size; SetResolution below changes nothing.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// A fixed 1/60 s frame scaled by timeScale, not the measured frame time that Unity gives;
        /// with timeScale 0 it is 0, so time stops advancing.
        /// </summary>
        public static float deltaTime => timeScale / 60f;
        public static float unscaledDeltaTime => 1f / 60f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            time = unscaledTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ";
            lock (gate)
                Console.Out.WriteLine(prefix + text);
            Application.Log(text, stackTrace, type);
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
        /// <summary>
        /// Does nothing, whereas Unity logs an assertion message when the condition is false.
        /// </summary>
        public static void Assert(bool condition, object message = null) { }
    }

    public enum CursorMode { Auto, ForceSoftware }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Caching
    {
        public static bool ClearCache() => true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
