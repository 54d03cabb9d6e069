// Stand-in for HarmonyX's UnpatchSelf, the one HarmonyX member the plugin calls beyond Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
