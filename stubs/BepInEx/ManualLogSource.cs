// Stand-in for BepInEx's log source (BepInEx is not available here): each line goes to stdout.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        // e.g. "[Info   :   GroupHUD] GroupHUD loaded."
        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(11) + "] " + data);
        }
    }
}
