// Stand-in for UnityEngine.Application, Debug, Time, Screen, DisplayInfo and Resources (Unity engine core).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>The running application.</summary>
    public static class Application
    {
        /// <summary>The game's data folder (set by the start).</summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>File the Debug messages are also appended to, if set (the player log; set by the start).</summary>
        public static string consoleLogPath { get; set; }

        /// <summary>Version of the app (set by the start).</summary>
        public static string version { get; set; } = "1.0.0";

        /// <summary>Always false: this is a player, not the editor.</summary>
        public static bool isEditor => false;

        /// <summary>True while the player loop is in use.</summary>
        public static bool isPlaying => true;

        /// <summary>Asks the player loop to end.</summary>
        public static void Quit() => PlayerLoop.QuitRequested = true;

        /// <summary>Prints the URL (no browser is opened).</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    /// <summary>Writes messages to the console.</summary>
    public static class Debug
    {
        private static readonly object gate = new object();

        public static void Log(object message) => Write("Log", message, null);
        public static void Log(object message, Object context) => Write("Log", message, null);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning", message, null);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, null);
        public static void LogException(Exception exception) => Write("Exception", exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);

        private static void Write(string type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            lock (gate)
            {
                Console.WriteLine(type == "Log" ? text : $"[{type}] {text}");
                if (stackTrace != null)
                {
                    Console.WriteLine(stackTrace);
                }
                if (Application.consoleLogPath != null)
                {
                    File.AppendAllText(Application.consoleLogPath, $"{DateTime.Now:HH:mm:ss.fff} [{type}] {text}{Environment.NewLine}" + (stackTrace != null ? stackTrace + Environment.NewLine : ""));
                }
            }
        }
    }

    /// <summary>Frame time of the player loop.</summary>
    public static class Time
    {
        /// <summary>Seconds at the start of this frame, unscaled.</summary>
        public static float unscaledTime => PlayerLoop.FrameTime;

        /// <summary>Real seconds since start.</summary>
        public static float realtimeSinceStartup => PlayerLoop.RealtimeSinceStartup;
    }

    /// <summary>A display attached to the machine.</summary>
    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public ulong handle;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;

        public bool Equals(DisplayInfo other) => handle == other.handle && width == other.width && height == other.height && name == other.name;
        public override bool Equals(object obj) => obj is DisplayInfo d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(handle, width, height, name);
    }

    /// <summary>Refresh rate of a display.</summary>
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
    }

    /// <summary>The screen: one 1920x1080 display.</summary>
    public static class Screen
    {
        private static readonly DisplayInfo display = new DisplayInfo
        {
            handle = 1,
            width = 1920,
            height = 1080,
            name = "Display 1",
            refreshRate = new RefreshRate { numerator = 60, denominator = 1 },
            workArea = new RectInt(0, 0, 1920, 1080)
        };

        /// <summary>Window width in pixels.</summary>
        public static int width { get; set; } = 1920;

        /// <summary>Window height in pixels.</summary>
        public static int height { get; set; } = 1080;

        /// <summary>The display that holds the window.</summary>
        public static DisplayInfo mainWindowDisplayInfo => display;

        /// <summary>Fills the list with the displays.</summary>
        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(display);
        }

        /// <summary>Moves the window; the operation completes at the next frame.</summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            var op = new AsyncOperation();
            PlayerLoop.Post(op.CompleteNow);
            return op;
        }
    }

    /// <summary>Loads text assets from the Resources folder (a folder on disk set by the start).</summary>
    public static class Resources
    {
        private static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };

        /// <summary>Folder that stands for Unity's Resources folders.</summary>
        public static string RootFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The asset at the path (without extension), or null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string full = Path.Combine(RootFolder, path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            return Directory.GetFiles(dir, Path.GetFileName(full) + ".*")
                .Select(LoadFile<T>).FirstOrDefault(a => a != null);
        }

        /// <summary>All assets of the type in the folder and its subfolders.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(RootFolder, path);
            if (!Directory.Exists(dir))
            {
                return Array.Empty<T>();
            }
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(LoadFile<T>).Where(a => a != null).ToArray();
        }

        private static T LoadFile<T>(string file) where T : Object
        {
            if (!textExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) || !typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                return null;
            }
            return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) } as T;
        }
    }
}
