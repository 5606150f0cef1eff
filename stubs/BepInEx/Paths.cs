// Stand-in for BepInEx's BepInEx.Paths: the folders the loader reads plug-ins and settings from.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; } = AppContext.BaseDirectory;
    }
}
