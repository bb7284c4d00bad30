using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace JALVATOR.EquipmentSlots;

// Local Craft From Storage Prime. Its DepositOperation.Eligible check decides whether an item may
// be stored in nearby containers. A postfix on it keeps the slot rows and locked cells out.
internal static class LocalCraftFromStorageHost
{
    internal const string Guid = "LuminairPrime.valheim.localcraftfromstorageprime";

    // The postfix can only make the verdict stricter.
    internal static void Setup(Harmony? harmony)
    {
        if (harmony == null || !Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            return;
        try
        {
            Type? deposit = info.Instance.GetType().Assembly.GetType("LocalCraftFromStoragePrime.DepositOperation");
            MethodInfo? eligible = deposit?.GetMethod("Eligible", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(ItemDrop.ItemData) }, null);
            // A null method also fails this check, so an absent method and a wrong signature both
            // give the warning.
            if (eligible?.ReturnType != typeof(bool))
            {
                Plugin.Log.LogWarning($"Local Craft From Storage Prime {info.Metadata.Version}: its deposit check was not " +
                                      "found, so \"Store Nearby\" may move items out of the slots.");
                return;
            }
            harmony.Patch(eligible, postfix: new HarmonyMethod(typeof(LocalCraftFromStorageHost), nameof(LeaveSlotsAlone)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not keep Local Craft From Storage Prime out of the slots: {e.Message}");
        }
    }

    private static void LeaveSlotsAlone(ItemDrop.ItemData? __0, ref bool __result)
    {
        // A postfix that only sets false cannot make items eligible that the mod rejected.
        if (__result && Plugin.Active && __0 is { } item)
        {
            Vector2i pos = item.m_gridPos;
            // Rows 20 to 31 belong to the slots; a locked cell keeps its item as well.
            if (pos.y is >= SlotLayout.FirstRow and <= SlotLayout.LastRow || Locks.IsLocked(pos))
                __result = false;
        }
    }
}
