// Stand-in for BepInEx.Logging (host loader, not served by any registry): a ManualLogSource writes
// "[Level:Source] message" lines to the shared log. Host-side addition: BepInEx's real log goes to
// its console and LogOutput.log; here Logger.LineLogged hands every line to whoever listens (the host
// example prints them, tests collect them).
using System;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Host-side: raised once per log line, with the whole formatted line.</summary>
        public static event Action<string> LineLogged;
        internal static void Write(string level, string source, object data)
            => LineLogged?.Invoke("[" + level + ":" + source + "] " + data);
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Logger.Write("Info", source, data);
        public void LogWarning(object data) => Logger.Write("Warning", source, data);
        public void LogError(object data) => Logger.Write("Error", source, data);
    }
}
