// Stand-in for the one HarmonyX member (BepInEx's Harmony fork) that the plugin calls and that
// Lib.Harmony 2.4.3, the served package, names differently: UnpatchSelf removes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
