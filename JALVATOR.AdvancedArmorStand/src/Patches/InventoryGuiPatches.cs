using HarmonyLib;

namespace JALVATOR.AdvancedArmorStand.Patches;

/// <summary>
/// The panel's "Stack all" does nothing on a stand session, and its "Take all" uses the stand's
/// own take-all.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
internal static class InventoryGuiStackAllPatch
{
    /// <summary>
    /// With no container open, or with a container outside the session, vanilla stack-all runs.
    /// </summary>
    private static bool Prefix(InventoryGui __instance) =>
        __instance.m_currentContainer == null || !StandSession.Containers.Contains(__instance.m_currentContainer);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
internal static class InventoryGuiTakeAllPatch
{
    private static bool Prefix(InventoryGui __instance)
    {
        if (__instance.m_currentContainer == null || !StandSession.Containers.Contains(__instance.m_currentContainer))
            return true;
        // Vanilla take-all is skipped so the items are not moved a second time.
        StandButtons.TakeAllCurrent();
        return false;
    }
}
