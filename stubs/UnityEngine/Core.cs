// Stand-in for Unity's Time, Debug and Application: simulated time advanced by StandIn.Engine.Frame,
// log lines written to stdout in the BepInEx console format.
using System;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// Each frame here lasts fixedDeltaTime scaled by timeScale, unlike Unity, where deltaTime
        /// is the measured frame time.
        /// </summary>
        public static float deltaTime => fixedDeltaTime * timeScale;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        public static float smoothDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time;
        /// <summary>
        /// This is simulated time here, not the wall-clock time Unity gives.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static int frameCount => Engine.frameCount;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static bool inFixedTimeStep => false;
        internal static void Advance() { time += deltaTime; unscaledTime += fixedDeltaTime; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        static void Line(string level, object m)
        {
            Console.Out.WriteLine($"[{level,-7}: Unity Log] {m}");
            Console.Out.Flush();
        }
        public static void Log(object m) => Line("Info", m);
        public static void Log(object m, Object context) => Line("Info", m);
        public static void LogFormat(string f, params object[] a) => Line("Info", string.Format(f, a));
        public static void LogWarning(object m) => Line("Warning", m);
        public static void LogWarning(object m, Object context) => Line("Warning", m);
        public static void LogWarningFormat(string f, params object[] a) => Line("Warning", string.Format(f, a));
        public static void LogError(object m) => Line("Error", m);
        public static void LogError(object m, Object context) => Line("Error", m);
        public static void LogErrorFormat(string f, params object[] a) => Line("Error", string.Format(f, a));
        public static void LogException(Exception e) => Line("Error", e);
        public static void LogException(Exception e, Object context) => Line("Error", e);
        public static void Assert(bool c) { if (!c) Line("Error", "Assertion failed"); }
        public static void Assert(bool c, object m) { if (!c) Line("Error", m); }
        public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float d = 0, bool depthTest = true) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c = default, float d = 0, bool depthTest = true) { }
        public static void Break() { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string unityVersion => "2021.3.33f1";
        public static string productName => "StandIn";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => AppContext.BaseDirectory;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>
        /// This stub never raises this event, because Debug writes straight to the console; in
        /// Unity every log message fires it.
        /// </summary>
        public static event LogCallback logMessageReceived;
        public static void Quit() => Engine.quitRequested = true;
        /// <summary>
        /// The exit code is ignored here, while Unity passes it on as the process exit code.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
