// Stand-in for BepInEx's BepInEx.Logging (ManualLogSource, Logger): each log line goes to the console.

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Unlike BepInEx, which adds the new source to Logger.Sources, this stub registers
        /// nothing.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
