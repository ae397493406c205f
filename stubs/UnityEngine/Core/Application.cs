// Stand-in for the Unity engine (module Core): Application; data folders live under UNITY_STANDIN_DATA or the system temp dir.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, XboxOne = 27, Switch = 32 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, string trace, LogType type) { logMessageReceived?.Invoke(text, trace, type); }

        static string Dir(string name)
        {
            string root = Environment.GetEnvironmentVariable("UNITY_STANDIN_DATA");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "unity-standin", productName);
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(dir);
            return dir;
        }
        public static string persistentDataPath => Dir("persistent");
        public static string streamingAssetsPath => Dir("StreamingAssets");
        public static string dataPath => Dir("Data");
        const string productName = "BrisaTec";
        public static string identifier => "com.brisatec." + productName.ToLowerInvariant();
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; internal set; } = true;
        static bool isQuitting;
        internal static string lastOpenedURL;
        public static event Action quitting;
        /// <summary>
        /// Only records the URL, whereas Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => lastOpenedURL = url;
        public static void Quit() => Quit(0);
        /// <summary>
        /// Does not end the process or use the exit code, unlike a Unity player; it only sends
        /// OnApplicationQuit and raises quitting, once.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            isQuitting = true;
            foreach (MonoBehaviour b in EngineLoop.s_Objects.ToArray().OfType<MonoBehaviour>()) if (!b.m_Destroyed) EngineLoop.Send(b, "OnApplicationQuit");
            quitting?.Invoke();
        }
        internal static void ResetQuit() => isQuitting = false;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }
}
