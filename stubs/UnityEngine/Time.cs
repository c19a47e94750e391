// Stand-in for UnityEngine.Time (host engine, not served by any registry): every clock here is
// driven by EngineHost.RunFrame, which advances them by the frame's seconds (no wall clock).
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
        internal static void Reset() { frameCount = 0; time = deltaTime = unscaledTime = realtimeSinceStartup = 0; }
    }
}
