// Stand-in for the one HarmonyX member the plug-ins call that Lib.Harmony lacks: BepInEx ships HarmonyX, whose
// Harmony.UnpatchSelf removes every patch made under the instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
