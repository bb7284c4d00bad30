using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.EquipmentSlots;

// Equip Multiple Utility Items. When it is installed, the panel gets one belt cell for each extra
// utility item it allows, up to four.
internal static class MultiUtilityHost
{
    internal const string Guid = "aedenthorn.EquipMultipleUtilityItems";

    private static ConfigEntry<bool>? s_enabled;
    private static ConfigEntry<int>? s_max;

    internal static void Setup()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            return;
        try
        {
            Type t = info.Instance.GetType();
            s_enabled = t.GetField("modEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;
            s_max = t.GetField("maxEquippedItems", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<int>;
            if (s_max == null)
            {
                Plugin.Log.LogWarning($"Equip Multiple Utility Items {info.Metadata.Version}: its MaxEquippedItems setting was not " +
                                      "found, so the panel has one belt cell and extra utility items stay worn in the inventory.");
                return;
            }
            // A change to the setting rebuilds the panel so that the number of belt cells follows
            // it.
            s_max.SettingChanged += (_, _) => SlotPanel.Invalidate();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not read Equip Multiple Utility Items' settings: {e.Message}");
            // Cleared so that a failure after reading leaves ExtraCells at zero.
            s_max = null;
        }
    }

    // Its MaxEquippedItems minus one, since the game's own cell is the first one. The value is zero
    // when that mod is off and at most four.
    internal static int ExtraCells => s_max == null || s_enabled != null && !s_enabled.Value
        ? 0
        : Mathf.Clamp(s_max.Value - 1, 0, 4);

    internal static bool Active => ExtraCells > 0;
}
