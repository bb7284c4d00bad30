// Stand-in for Unity's Debug, Application, Screen, Cursor and GarbageCollector: logging to the console, a fixed
// 1920x1080 screen, and application state that the host sets.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static string version { get; set; } = "0.221.4";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valheim-standin");
        public static event Action quitting;
        public static event Action<string, string, LogType> logMessageReceived;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }


    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }
        public static Mode GCMode { get; set; } = Mode.Enabled;
        public static bool isIncremental => true;
        public static bool CollectIncremental(ulong nanoseconds) { System.GC.Collect(0); return false; }
    }
}
