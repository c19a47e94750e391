// Stand-in for the one member that BepInEx's bundled Harmony fork adds to Harmony and that src/ calls
// (the fork is not served by any registry; the real Lib.Harmony is used for everything else).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
