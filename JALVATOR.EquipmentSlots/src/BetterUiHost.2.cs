/*
 * Adds the three quick-slot names to BetterUI's auto-detect exclusion set and drops any offsets it
 * recorded for them, all through reflection once at startup. When the exclusion set is found,
 * Setup also keeps the plugin instance and its offsets field, so Rebase can later write a new base
 * position into an entry BetterUI has captured. Rebase does nothing until Setup has got that far,
 * and its first failure turns it off for the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace JALVATOR.EquipmentSlots;

// BetterUI. Its HUD editor picks up objects placed on the HUD. The quick slots are added to its
// auto-detect exclusion list, so the editor leaves them alone. Any custom offsets it recorded for
// them earlier are removed.
internal static class BetterUiHost
{
    internal const string Guid = "zenox.betterui";

    /// <summary>
    /// Each name is used twice: as an entry in the exclusion set, and with a "Custom:" prefix as a
    /// key in BetterUI's offset dictionary.
    /// </summary>
    private static readonly string[] Names = { "JALVATOR_QuickSlot1", "JALVATOR_QuickSlot2", "JALVATOR_QuickSlot3" };

    private static object s_plugin = null!;
    private static FieldInfo s_offsets = null!;

    internal static void Setup()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
            return;
        try
        {
            Type t = info.Instance.GetType();
            // The value is read with a null target, so the set is found only when the field is
            // static; a missing field or another type gives null and the warning below.
            var exclude = t.GetField("AutoDetectExcludedNames", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as HashSet<string>;
            if (exclude == null)
            {
                Plugin.Log.LogWarning($"BetterUI {info.Metadata.Version}: its list of HUD elements to leave alone was not " +
                                      "found, so its HUD editor may pin the quick slots onto the forsaken power.");
                return;
            }
            foreach (string n in Names) exclude.Add(n);
            // Stored only after the exclusion set was found, so an early return leaves Rebase
            // inert.
            s_plugin = info.Instance;
            s_offsets = t.GetField("barOffsets", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
            // Offsets recorded for the quick slots ("Custom:<name>") are dropped.
            var offsets = t.GetField("barOffsets", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(info.Instance) as IDictionary;
            if (offsets != null)
                foreach (string n in Names) offsets.Remove("Custom:" + n);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not keep BetterUI's HUD editor off the quick slots: {e.Message}");
        }
    }

    // Tells BetterUI the new base position of a quick slot it has captured.
    internal static void Rebase(string name, Vector2 position)
    {
        if (s_plugin == null || s_offsets == null)
            return;
        try
        {
            // Only a key already recorded as "Custom:" plus the name is touched, so a quick slot
            // BetterUI has not seen is left for it to capture.
            if (s_offsets.GetValue(s_plugin) is not IDictionary offsets || !offsets.Contains("Custom:" + name))
                return;
            object target = offsets["Custom:" + name];
            FieldInfo? captured = target.GetType().GetField("Captured");
            FieldInfo? basePos = target.GetType().GetField("BaseAnchoredPositions");
            // Only a captured entry is rebased, by overwriting the first of its base positions in
            // BetterUI's own array. For example, Rebase("JALVATOR_QuickSlot2", (120, -40)) sets
            // positions[0] of the entry "Custom:JALVATOR_QuickSlot2".
            if (captured != null && (bool)captured.GetValue(target))
            {
                var positions = basePos?.GetValue(target) as Vector2[];
                if (positions is { Length: > 0 })
                    positions[0] = position;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not tell BetterUI the quick slots' new place: {e.Message}");
            // With the plugin cleared, every later call returns at the first check.
            s_plugin = null!;
        }
    }
}
