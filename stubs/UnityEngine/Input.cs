// Stand-in for the Unity engine (not a rebuild): Input (fed by the host for the next frame), Screen, Time, Application, SystemInfo, Profiler
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Input
    {
        static bool[] s_Next = new bool[3], s_Now = new bool[3], s_Prev = new bool[3];
        static HashSet<string> s_Keys = new HashSet<string>(), s_KeysNow = new HashSet<string>();
        static HashSet<string> s_Buttons = new HashSet<string>(), s_ButtonsNow = new HashSet<string>();
        static Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static Touch[] s_Touches = new Touch[0];
        static string s_Typed = "";
        internal static string s_TypedNow = "";

        public static Vector3 mousePosition { get; private set; }
        public static int touchCount { get { return s_Touches.Length; } }
        public static Touch[] touches { get { return (Touch[])s_Touches.Clone(); } }

        public static void SetMousePosition(Vector3 position) { mousePosition = position; }
        public static void SetMouseButton(int button, bool held) { s_Next[button] = held; }
        public static void PressKey(string name) { s_Keys.Add(name.ToLowerInvariant()); }
        public static void PressKey(KeyCode key) { PressKey(KeyName(key)); }
        public static void SetButtonDown(string name) { s_Buttons.Add(name); }
        public static void SetAxis(string name, float value) { s_Axes[name] = value; }
        public static void SetTouches(Touch[] touches) { s_Touches = touches ?? new Touch[0]; }
        public static void TypeText(string text) { s_Typed += text; }

        public static bool GetMouseButton(int button) { return s_Now[button]; }
        public static bool GetMouseButtonDown(int button) { return s_Now[button] && !s_Prev[button]; }
        public static bool GetMouseButtonUp(int button) { return !s_Now[button] && s_Prev[button]; }
        public static bool GetKeyDown(string name) { return s_KeysNow.Contains(name.ToLowerInvariant()); }
        public static bool GetKeyDown(KeyCode key) { return GetKeyDown(KeyName(key)); }
        public static bool GetButtonDown(string name) { return s_ButtonsNow.Contains(name); }
        /// <summary>
        /// An axis that was never set gives 0 here, unlike Unity, which throws an ArgumentException
        /// for an axis missing from the input settings. GetButtonDown likewise gives false for any
        /// unknown name.
        /// </summary>
        public static float GetAxis(string name) { float v; return s_Axes.TryGetValue(name, out v) ? v : 0f; }

        static string KeyName(KeyCode key)
        {
            string n = key.ToString();
            if (n.StartsWith("Alpha")) n = n.Substring(5);
            return n.Replace("Arrow", "").ToLowerInvariant();
        }

        internal static void NextFrame()
        {
            s_Prev = s_Now; s_Now = (bool[])s_Next.Clone();
            s_KeysNow = s_Keys; s_Keys = new HashSet<string>();
            s_ButtonsNow = s_Buttons; s_Buttons = new HashSet<string>();
            s_TypedNow = s_Typed; s_Typed = "";
        }

        internal static void Clear()
        {
            s_Next = new bool[3]; s_Now = new bool[3]; s_Prev = new bool[3];
            s_Keys.Clear(); s_KeysNow.Clear(); s_Buttons.Clear(); s_ButtonsNow.Clear(); s_Axes.Clear();
            s_Touches = new Touch[0]; s_Typed = s_TypedNow = "";
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        public static int width = 1280, height = 720;
        /// <summary>
        /// A fixed 96 here, unlike Unity, which reports the display's own dpi.
        /// </summary>
        public static float dpi = 96f;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        static string s_DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".turnbasedracing");
        public static readonly List<string> OpenedURLs = new List<string>();
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage = SystemLanguage.English;
        public static string persistentDataPath { get { Directory.CreateDirectory(s_DataPath); return s_DataPath; } set { s_DataPath = value; } }
        // The folder that holds the Resources folder loaded from, as Unity's Assets folder holds Assets/Resources.
        public static string dataPath { get { return Path.GetDirectoryName(Resources.Root); } }
        /// <summary>
        /// The URL is only recorded, for the host to print, unlike Unity, which opens it in the
        /// system browser.
        /// </summary>
        public static void OpenURL(string url) { OpenedURLs.Add(url); }
        public static void Quit()
        {
            if (PlayerLoop.QuitRequested) return; // a Quit from OnDisable while quitting does nothing, as in Unity
            PlayerLoop.QuitRequested = true;
            if (!PlayerLoop.s_InFrame) PlayerLoop.Send("OnDisable");
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
        public static string graphicsDeviceName { get { return "None (headless)"; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
        /// <summary>
        /// Always 0 here, unlike Unity, which reports the graphics card's memory in megabytes.
        /// </summary>
        public static int graphicsMemorySize { get { return 0; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
    }

    public static class Profiler
    {
        public static uint usedHeapSize { get { return (uint)GC.GetTotalMemory(false); } }
    }
}
