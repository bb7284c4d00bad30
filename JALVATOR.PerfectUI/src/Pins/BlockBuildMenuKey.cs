using HarmonyLib;

namespace JALVATOR.PerfectUI.Pins
{
    /// <summary>
    /// While the cursor sits over one of our cards, the build-menu key is
    /// swallowed so the build screen doesn't toggle underneath. Runs last,
    /// after Jotunn's own handling of the key.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    internal static class BlockBuildMenuKey
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.jotunn.jotunn")]
        private static void Postfix(string name, ref bool __result)
        {
            // Only a press already reported as down is cleared, and only for the build-menu
            // button; every other button and every press made off the cards passes through
            // unchanged.
            if (__result && PinHost.OverCard && (name == "BuildMenu"))
                __result = false;
        }
    }
}
