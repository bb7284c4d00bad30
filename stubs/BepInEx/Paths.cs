// Stand-in for BepInEx 5's Paths, written for this project: the folders under a game root that the host sets with SetRoot.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            Assign(AppContext.BaseDirectory);
        }

        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }
        /// <summary>
        /// BepInEx 5 takes this from the running executable and does not let it be set. Here it has
        /// a fixed default and is settable.
        /// </summary>
        public static string ProcessName { get; set; } = "valheim.exe";

        public static void SetRoot(string gameRoot)
        {
            Assign(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(CachePath);
        }

        private static void Assign(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
