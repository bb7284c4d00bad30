using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand.Patches;

/// <summary>
/// Container engine guards for stand sessions: the session's containers skip the engine's
/// awake, load/save, change checks, destruction, dropping and stacking, keep their in-use state
/// on the field only, and route "Take all" to the stand's own take-all.
/// </summary>
[HarmonyPatch(typeof(Container))]
internal static class ContainerPatches
{
    /// <summary>
    /// Every guard below depends on membership in this set; any other container runs vanilla.
    /// </summary>
    private static bool IsSession(Container container) => StandSession.Containers.Contains(container);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.Awake))]
    private static bool AwakePrefix(Container __instance) => !IsSession(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.Load))]
    private static bool LoadPrefix(Container __instance, ref bool __result)
    {
        if (!IsSession(__instance))
            return true;
        // Reports that nothing was loaded, and the session's inventory is left as it is.
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.Save))]
    private static bool SavePrefix(Container __instance) => !IsSession(__instance);

    /// <summary>
    /// The session's inventory is never written back through the container's change check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.CheckForChanges))]
    private static bool CheckForChangesPrefix(Container __instance) => !IsSession(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.OnDestroyed))]
    private static bool OnDestroyedPrefix(Container __instance) => !IsSession(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.DropAllItems), typeof(GameObject))]
    private static bool DropAllItemsPrefix(Container __instance) => !IsSession(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.DropAllItems), new System.Type[] { })]
    private static bool DropAllItemsNoArgsPrefix(Container __instance) => !IsSession(__instance);

    /// <summary>Session containers only mirror the open/close state on the field.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.SetInUse))]
    private static bool SetInUsePrefix(Container __instance, bool inUse)
    {
        if (!IsSession(__instance))
            return true;
        // Only the field changes; the rest of vanilla SetInUse is skipped.
        __instance.m_inUse = inUse;
        return false;
    }

    /// <summary>"Stack all" is not run on session containers.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.StackAll))]
    private static bool StackAllPrefix(Container __instance) => !IsSession(__instance);

    /// <summary>"Take all" on a session container uses the stand's own take-all.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(Container.TakeAll))]
    private static bool TakeAllPrefix(Container __instance, ref bool __result)
    {
        if (!IsSession(__instance))
            return true;
        // Items are moved by the stand's own take-all instead of vanilla's container transfer.
        StandButtons.TakeAllCurrent();
        __result = true;
        return false;
    }
}
