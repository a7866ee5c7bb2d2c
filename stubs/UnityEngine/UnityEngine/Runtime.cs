// Stand-in for Unity (UnityEngine): Time, Application, Debug, Screen and Cursor, driven by the host (no wall clock).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Each host frame counts as exactly 1/60 s, whatever targetFrameRate or the real elapsed
        /// time, and realtimeSinceStartup and unscaledDeltaTime follow it. Unity measures frame
        /// time with the real clock.
        /// </summary>
        internal const double FrameSeconds = 1.0 / 60.0;
        static double s_Time, s_UnscaledTime, s_Realtime, s_FixedTime, s_LevelLoadTime;
        static float s_DeltaTime, s_UnscaledDeltaTime;
        static float s_TimeScale = 1f, s_FixedDeltaTime = 0.02f;
        static int s_FrameCount;
        static bool s_InFixedStep;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = Mathf.Max(0.0001f, value); }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale
        {
            get => s_TimeScale;
            set { if (value < 0f) throw new ArgumentException("Time.timeScale is out of range. The value cannot be negative."); s_TimeScale = value; }
        }
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_Realtime = s_FixedTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f; s_FixedDeltaTime = 0.02f; maximumDeltaTime = 0.3333333f;
            s_FrameCount = 0; s_InFixedStep = false;
        }

        /// <summary>The start of a host frame: 1/60 s of real time, scaled by timeScale for game time.</summary>
        internal static void Advance()
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = (float)FrameSeconds;
            s_UnscaledTime += FrameSeconds;
            s_Realtime += FrameSeconds;
            double dt = Math.Min(FrameSeconds * s_TimeScale, maximumDeltaTime);
            s_DeltaTime = (float)dt;
            s_Time += dt;
        }

        /// <summary>True (and inside the step) while a fixed step of fixedDeltaTime is due.</summary>
        internal static bool BeginFixedStep()
        {
            if (s_FixedTime + s_FixedDeltaTime > s_Time + 1e-7) return false;
            s_FixedTime += s_FixedDeltaTime;
            s_InFixedStep = true;
            return true;
        }
        internal static void EndFixedStep() { s_InFixedStep = false; }
        internal static void LevelLoaded() { s_LevelLoadTime = s_Time; }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>
        /// This stub fixes isPlaying at true and platform at LinuxPlayer. In Unity, both reflect
        /// the editor or player that is running.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused { get; internal set; } = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.BuildIndexOf(levelName) >= 0;
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            Host.QuitRequested = true;
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        /// <summary>
        /// This stub only logs the URL, while Unity opens it in the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

        internal static void SetFocus(bool focus)
        {
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }
        internal static void Reset()
        {
            quitting = null; wantsToQuit = null; focusChanged = null;
            targetFrameRate = -1; isFocused = true; runInBackground = true;
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        internal static void Write(LogType type, string text)
        {
            string line = type switch
            {
                LogType.Error => "Error: " + text,
                LogType.Assert => "Error: " + text,
                LogType.Warning => "Warning: " + text,
                LogType.Exception => "Exception: " + text,
                _ => text,
            };
            Host.AddLog(line);
        }

        public static void Log(object message) => Write(LogType.Log, ToText(message));
        public static void Log(object message, Object context) => Write(LogType.Log, ToText(message));
        public static void LogWarning(object message) => Write(LogType.Warning, ToText(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, ToText(message));
        public static void LogError(object message) => Write(LogType.Error, ToText(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, ToText(message));
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            string where = "";
            var st = exception.StackTrace;
            if (!string.IsNullOrEmpty(st))
            {
                var first = st.Split('\n')[0].Trim();
                if (first.StartsWith("at ")) where = " (" + first.Substring(3) + ")";
            }
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message + where);
        }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, ToText(message)); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, ToText(message)); }
        public static void Assert(bool condition, Object context) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        /// <summary>
        /// The draw calls and Break do nothing here. In Unity, the lines show in the editor's Scene
        /// view and Break pauses the editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }

        static string ToText(object message) => message == null ? "Null" : message.ToString();
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        /// <summary>
        /// Width and height stay at 1920 by 1080, and the full-screen settings are only stored. In
        /// Unity, these follow the real window, and setting them changes the display.
        /// </summary>
        const int DefaultWidth = 1920, DefaultHeight = 1080;
        static int s_Width = DefaultWidth, s_Height = DefaultHeight;
        public static int width => s_Width;
        public static int height => s_Height;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        internal static void Reset() { s_Width = DefaultWidth; s_Height = DefaultHeight; fullScreen = true; fullScreenMode = FullScreenMode.FullScreenWindow; }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        /// <summary>
        /// These are only stored here, so the cursor is never locked or hidden as in Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
        internal static void Reset() { lockState = CursorLockMode.None; visible = true; }
    }
}
