using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Works with BetterUI by reflection.
    ///
    /// The quick slots are added to BetterUI's list of HUD elements to leave alone, and any
    /// positions it saved for them are dropped, so its HUD editor does not move them.
    ///
    /// BetterUI's quality stars and durability colours are applied to this mod's own cells.
    /// </summary>
    internal static class BetterUiHost
    {
        internal const string Guid = "zenox.betterui";

        /// <summary>
        /// These must match the quick slots' object names. BetterUI stores their positions under
        /// "Custom:" plus the name.
        /// </summary>
        private static readonly string[] Names = { "JALVATOR_QuickSlot1", "JALVATOR_QuickSlot2", "JALVATOR_QuickSlot3" };

        /// <summary>Each quality text's own colour and size, as the cell built it, so it can be
        /// restored when the stars are not shown.</summary>
        private static readonly Dictionary<TMP_Text, (Color color, Vector2 sizeDelta)> QualityDefaults =
            new Dictionary<TMP_Text, (Color, Vector2)>();

        private static object s_plugin;
        private static FieldInfo s_offsets;
        private static ConfigEntry<bool> s_starsOn, s_durabilityOn;
        private static ConfigEntry<int> s_starSize;
        private static Func<int, string> s_starText;
        private static Color s_starColor;
        private static Action<GuiBar, float> s_durabilityColor;
        private static bool s_lookFailed;

        internal static void Setup()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                return;
            // This runs outside the try below, so stars and durability colours still work if the
            // exclusion setup fails.
            BindItemLook(info);
            try
            {
                Type type = info.Instance.GetType();
                HashSet<string> excluded = type
                    .GetField("AutoDetectExcludedNames", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(null) as HashSet<string>;
                // The early return leaves s_plugin null, so Rebase does nothing for the rest of
                // the session.
                if (excluded == null)
                {
                    Plugin.Log.LogWarning(
                        $"BetterUI {info.Metadata.Version}: its list of HUD elements to leave alone was not " +
                        "found, so its HUD editor may pin the quick slots onto the forsaken power.");
                    return;
                }
                // Adding to a set ignores names that are already there, so running Setup twice
                // does no harm.
                foreach (string name in Names) excluded.Add(name);

                // Drop any positions BetterUI has already saved for the quick slots.
                s_plugin = info.Instance;
                s_offsets = type.GetField("barOffsets", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // The dictionary is read from the plugin instance, the same way Rebase reads it
                // later.
                IDictionary offsets = type
                    .GetField("barOffsets", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(info.Instance) as IDictionary;
                if (offsets != null)
                    foreach (string name in Names)
                        offsets.Remove("Custom:" + name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not keep BetterUI's HUD editor off the quick slots: {e.Message}");
            }
        }

        /// <summary>
        /// BetterUI's quality stars and durability colours, read once as methods and settings rather
        /// than patched. Without them the panel shows vanilla's.
        /// </summary>
        private static void BindItemLook(PluginInfo info)
        {
            try
            {
                Type look = info.Instance.GetType();
                s_starsOn = look.GetField("ItemLevelStarsEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;
                s_starSize = look.GetField("InventoryStarFontSize", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<int>;
                MethodInfo stars = look.GetMethod("StarText", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
                // The star colour is taken only when the field holds a Color. Otherwise the field
                // keeps its default value.
                if (look.GetField("StarColor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) is Color star)
                    s_starColor = star;
                // Stars need the switch, the size and the text method together, so QualityText and
                // Paint can read all three whenever s_starText is set.
                if (s_starsOn != null && s_starSize != null && stars != null)
                    s_starText = (Func<int, string>)Delegate.CreateDelegate(typeof(Func<int, string>), stars);

                s_durabilityOn = look.GetField("DurabilityColorEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigEntry<bool>;
                MethodInfo paint = look.GetMethod("ApplyDurabilityColor", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GuiBar), typeof(float) }, null);
                // Durability colours need both the switch and the method.
                if (s_durabilityOn != null && paint != null)
                    s_durabilityColor = (Action<GuiBar, float>)Delegate.CreateDelegate(typeof(Action<GuiBar, float>), paint);

                if (s_starText == null && s_durabilityColor == null)
                    Plugin.Log.LogWarning(
                        $"BetterUI {info.Metadata.Version}: its quality stars and durability colours were not " +
                        "found, so the equipment panel shows vanilla's.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read BetterUI's quality stars: {e.Message}");
                // Both are cleared so a binding that half succeeded is never used.
                s_starText = null;
                s_durabilityColor = null;
            }
        }

        /// <summary>The quality star text for a worn item, or null when BetterUI's stars are not in use:
        /// not installed, disabled, or the item has a single quality. The size is in the tag.</summary>
        internal static string QualityText(ItemDrop.ItemData item)
        {
            // The text size comes from BetterUI's setting, so a size of 14 gives "<size=14>"
            // around the stars.
            if (s_starText == null || s_lookFailed || !s_starsOn.Value || item.m_shared.m_maxQuality <= 1)
                return null;
            return $"<size={s_starSize.Value}>{s_starText(item.m_quality)}</size>";
        }

        /// <summary>BetterUI's quality stars and durability colours on a cell's own elements.</summary>
        internal static void Cell(InventoryElement element, ItemDrop.ItemData item)
        {
            if (element != null) Paint(element.m_quality, element.m_durability, item);
        }

        internal static void Paint(TMP_Text quality, GuiBar durability, ItemDrop.ItemData item)
        {
            // One failure stops all later painting for the session.
            if (s_lookFailed || item == null || (s_starText == null && s_durabilityColor == null)) return;
            try
            {
                if (s_starText != null && quality != null)
                {
                    // The cell's own colour and size are recorded the first time it is seen,
                    // before any change, so restoring returns to what the cell built.
                    if (!QualityDefaults.ContainsKey(quality))
                        QualityDefaults[quality] = (quality.color, quality.rectTransform.sizeDelta);
                    if (s_starsOn.Value && quality.enabled && item.m_shared.m_maxQuality > 1)
                    {
                        quality.color = s_starColor;
                        quality.textWrappingMode = TextWrappingModes.NoWrap;
                        // With quality 3 and a star size of 20, the text is 3 × 17 = 51 wide and
                        // 20 high.
                        quality.rectTransform.sizeDelta =
                            new Vector2(item.m_quality * (s_starSize.Value * 0.85f), 20f);
                    }
                    else
                    {
                        (Color color, Vector2 sizeDelta) = QualityDefaults[quality];
                        quality.color = color;
                        quality.rectTransform.sizeDelta = sizeDelta;
                    }
                }
                // Only an active bar on an item that uses durability and has some left is
                // recoloured.
                if (s_durabilityColor != null && s_durabilityOn.Value && durability != null &&
                    durability.gameObject.activeSelf && item.m_shared.m_useDurability && item.m_durability > 0f)
                    s_durabilityColor(durability, item.GetDurabilityPercentage());
            }
            catch (Exception e)
            {
                // One failure switches both stars and durability colours off for the rest of the
                // session.
                s_lookFailed = true;
                Plugin.Log.LogWarning($"BetterUI's quality stars failed in the equipment panel, switched off for this session: {e.Message}");
            }
        }

        /// <summary>
        /// Tells BetterUI's HUD model a custom element's new base position, found by reflection
        /// through its name. An element BetterUI has not captured yet is left alone.
        /// </summary>
        internal static void Rebase(string name, Vector2 position)
        {
            // This is null when Setup returned early or an earlier rebase failed.
            if (s_plugin == null || s_offsets == null) return;
            try
            {
                IDictionary offsets = s_offsets.GetValue(s_plugin) as IDictionary;
                if (offsets == null || !offsets.Contains("Custom:" + name))
                    return;
                object model = offsets["Custom:" + name];
                FieldInfo captured = model.GetType().GetField("Captured");
                FieldInfo anchors = model.GetType().GetField("BaseAnchoredPositions");
                // An element not yet captured will read our anchor when BetterUI captures it, so
                // nothing is written now.
                if (captured == null || !(bool)captured.GetValue(model)) return;   // not captured yet: it will read our anchor
                if (anchors?.GetValue(model) is Vector2[] values && values.Length > 0)
                    values[0] = position;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not tell BetterUI the quick slots' new place: {e.Message}");
                // Clearing the plugin makes every later Rebase return at the first check.
                s_plugin = null;   // stop retrying a member that does not line up
            }
        }
    }
}
