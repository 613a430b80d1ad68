// A plain stand-in of BepInEx holding only the members this mod calls, so that its code runs; not the real BepInEx.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message to the console with its level and source, e.g. "[Warning:Valheim Airships] text".
    /// </summary>
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}
