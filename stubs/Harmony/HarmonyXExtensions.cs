// Stand-in for the one member of BepInEx's Harmony fork (HarmonyX) that the plugin calls and
// Lib.Harmony, the real package used here, lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
