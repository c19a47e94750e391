// Stand-in for UnityEngine.Screen (host engine, not served by any registry): the window size in pixels,
// 1920x1080 by default. The setters are host-only (the engine takes the size from its window).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
