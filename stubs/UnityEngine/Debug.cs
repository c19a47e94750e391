// Stand-in for UnityEngine.Debug (host engine, not served by any registry): hands every message to
// EngineHost.Log (the host decides where it goes; the console by default).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => EngineHost.Log("Log", message?.ToString() ?? "Null");
        public static void LogWarning(object message) => EngineHost.Log("Warning", message?.ToString() ?? "Null");
        public static void LogError(object message) => EngineHost.Log("Error", message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => EngineHost.Log("Exception", exception?.ToString() ?? "Null");
    }
}
