/*
 * Builds a warning label under the game's hotbar that lists unreadable keys and keys bound to the
 * same input as something else. Tick is the per-frame entry point: it waits until the HUD, local
 * player and input system exist, refills the shared Lines list from Check at most every two
 * seconds, then shows, hides, rewrites and moves the label. Check fills Lines through
 * AddUnreadable and, for each key, collects clashes with the other slots, the panel key, game
 * actions and other plugins' config entries. Recheck makes the next Tick check at once, and
 * Destroy drops the label so a later Tick builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots;

/// <summary>
/// Lists, under the hotbar, the quick slot and panel keys that clash with another slot, the panel key,
/// a game action or another plugin's key setting, and the keys that cannot be read. Rechecked every
/// couple of seconds while the HUD is up.
/// </summary>
internal static class KeyConflicts
{
    /// <summary>
    /// Filled by Check and joined into the label text by Tick; an empty list hides the label.
    /// </summary>
    private static readonly List<string> Lines = new List<string>();

    /// <summary>Game buttons that are raw mouse buttons; they are not reported as conflicting actions.</summary>
    private static readonly HashSet<string> RawMouseButtons = new HashSet<string> { "MouseLeft", "MouseRight", "MouseMiddle", "MouseForward", "MouseBack" };

    /// <summary>
    /// Unscaled time when the next check may run; Recheck sets it to 0 to force one on the next
    /// Tick.
    /// </summary>
    private static float s_nextCheck;

    /// <summary>Last text shown; only a change rewrites the label.</summary>
    private static string s_shown;

    private static TextMeshProUGUI s_text;

    internal static void Recheck() => s_nextCheck = 0f;

    internal static void Destroy()
    {
        if (s_text != null) { UnityEngine.Object.Destroy(s_text.gameObject); }
        s_text = null;
        // Clearing the cached text with the label makes a newly created label get its text written
        // even when the lines are unchanged.
        s_shown = null;
    }

    internal static void Tick()
    {
        var hud = Hud.instance;
        var player = Player.m_localPlayer;
        if (hud == null || player == null || ZInput.instance == null) { return; }

        if (Time.unscaledTime >= s_nextCheck)
        {
            // Unscaled time keeps the interval running while the game is paused or slowed.
            s_nextCheck = Time.unscaledTime + 2f;
            try
            {
                Lines.Clear();
                // With the option off, Lines stays empty and the label is hidden below.
                if (ModConfig.ShowKeyConflicts.Value) { Check(); }
            }
            catch (Exception ex)
            {
                // A failure leaves no lines, so a partial list is never shown; the next try waits
                // out the interval.
                Plugin.Log.LogWarning($"Quick slot key check failed: {ex.Message}");
                Lines.Clear();
            }
        }

        // The label shows only when there is something to report, the inventory screen is closed
        // and the player is alive.
        var wanted = Lines.Count > 0 && !InventoryGui.IsVisible() && !player.IsDead();
        if (!wanted)
        {
            if (s_text != null && s_text.gameObject.activeSelf) { s_text.gameObject.SetActive(false); }
            return;
        }
        // Create fails without the hotbar or HUD font; creation is then retried on the next frame.
        if (s_text == null && !Create(hud)) { return; }
        if (!s_text.gameObject.activeSelf) { s_text.gameObject.SetActive(true); }

        var text = string.Join("\n", Lines.ToArray());
        // Comparing with the last string avoids reassigning the label text every frame.
        if (text != s_shown)
        {
            s_shown = text;
            s_text.text = text;
        }
        Place(hud);
    }

    private static void Check()
    {
        // The panel key takes part only when the panel opens on a key and that key is set.
        var panelOnKey = ModConfig.ShowOnKey.Value && ModConfig.PanelKey.Value.MainKey != KeyCode.None;
        var keys = new KeyboardShortcut[SlotLayout.QuickCount];
        for (var i = 0; i < keys.Length; i++) { keys[i] = ModConfig.SlotKey(i); }

        // Unreadable keys are reported first, so those lines come before any conflict lines.
        for (var i = 0; i < keys.Length; i++) { AddUnreadable(keys[i], Localize("$jalvator_es_keyconflict_slot", (i + 1).ToString())); }
        if (panelOnKey) { AddUnreadable(ModConfig.PanelKey.Value, Localize("$jalvator_es_keyconflict_panelname")); }
        AddUnreadable(ModConfig.AltModifier.Value, "AltModifier");

        for (var slot = 0; slot < keys.Length; slot++)
        {
            var key = keys[slot];
            // Unset and unreadable slot keys are skipped; unreadable ones already have their own
            // line.
            if (key.MainKey == KeyCode.None || QuickSlots.Unreadable(key) != null) { continue; }
            var with = new List<string>();
            // Example: if slots 2 and 5 share key and modifiers, slot 2's line names slot 5 and
            // slot 5's line names slot 2, so each pair shows twice.
            for (var other = 0; other < keys.Length; other++) { if (other != slot && Same(key, keys[other])) { with.Add(Localize("$jalvator_es_keyconflict_slot", (other + 1).ToString())); } }
            if (panelOnKey && Same(key, ModConfig.PanelKey.Value)) { with.Add(Localize("$jalvator_es_keyconflict_panelname")); }
            // Game actions are matched only for keys without modifiers, and not at all while
            // KeysWinOverVanilla is on.
            if (IsEmpty(key.Modifiers) && !ModConfig.KeysWinOverVanilla.Value) { AddGameActions(key, with); }
            AddOtherPlugins(key, with);
            if (with.Count > 0) { Lines.Add(Localize("$jalvator_es_keyconflict", (slot + 1).ToString(), QuickSlots.Label(slot), string.Join(", ", with.ToArray()))); }
        }

        // The panel key gets its own line, repeating any clash with a slot; its game actions are
        // checked whatever KeysWinOverVanilla says.
        if (panelOnKey)
        {
            var panel = ModConfig.PanelKey.Value;
            var with = new List<string>();
            for (var other = 0; other < keys.Length; other++) { if (Same(panel, keys[other])) { with.Add(Localize("$jalvator_es_keyconflict_slot", (other + 1).ToString())); } }
            if (IsEmpty(panel.Modifiers)) { AddGameActions(panel, with); }
            AddOtherPlugins(panel, with);
            if (with.Count > 0) { Lines.Add(Localize("$jalvator_es_keyconflict_panel", QuickSlots.Label(panel), string.Join(", ", with.ToArray()))); }
        }
    }

    private static void AddUnreadable(KeyboardShortcut key, string setting)
    {
        var raw = QuickSlots.Unreadable(key);
        if (raw != null) { Lines.Add(Localize("$jalvator_es_keyunreadable", setting, raw)); }
    }

    private static void AddGameActions(KeyboardShortcut key, List<string> with)
    {
        foreach (var pair in ZInput.instance.m_buttons)
        {
            // Names starting with Joy and the raw mouse buttons are skipped.
            if (pair.Key.StartsWith("Joy", StringComparison.Ordinal) || RawMouseButtons.Contains(pair.Key)) { continue; }
            if (QuickSlots.ActionUses(pair.Value?.ButtonAction, key.MainKey)) { with.Add(pair.Key); }
        }
    }

    private static void AddOtherPlugins(KeyboardShortcut key, List<string> with)
    {
        foreach (var plugin in Chainloader.PluginInfos.Values)
        {
            // Plugins with no loaded instance and this plugin itself are skipped, so its own
            // settings are not matched against themselves.
            if (plugin?.Instance == null || plugin.Metadata.GUID == "jalvator.equipmentslots") { continue; }
            var file = plugin.Instance.Config;
            foreach (var definition in file.Keys)
            {
                var entry = file[definition];
                var value = entry.BoxedValue;
                // A KeyboardShortcut entry must match key and modifiers; a plain KeyCode entry
                // matches on the main key alone, ignoring the slot's modifiers, and KeyCode.None
                // never matches.
                var same = value is KeyboardShortcut b
                    ? Same(key, b)
                    : value is KeyCode code && code != KeyCode.None && code == key.MainKey;
                if (same) { with.Add($"{plugin.Metadata.Name} [{definition.Section}] {definition.Key}"); }
            }
        }
    }

    private static bool Same(KeyboardShortcut a, KeyboardShortcut b)
    {
        // An unset key equals nothing, not even another unset key; modifiers compare as sets, so
        // order and repeats do not matter.
        return a.MainKey != KeyCode.None && a.MainKey == b.MainKey && new HashSet<KeyCode>(a.Modifiers).SetEquals(b.Modifiers);
    }

    private static bool IsEmpty(IEnumerable<KeyCode> keys)
    {
        foreach (var key in keys) { return false; }
        return true;
    }

    private static string Localize(string key, params string[] words)
    {
        var text = new StringBuilder(Localization.instance != null ? Localization.instance.Localize(key) : key);
        // Placeholders are replaced from the highest index down: replacing $1 first would turn $10
        // into the second word followed by 0. Without a Localization instance the raw key is the
        // template.
        for (var a = words.Length - 1; a >= 0; a--) { text.Replace("$" + a, words[a]); }
        return text.ToString();
    }

    /// <summary>
    /// Creates the warning text beside the hotbar, using the HUD's own font and material.
    /// </summary>
    private static bool Create(Hud hud)
    {
        var bar = hud.GetComponentInChildren<HotkeyBar>(true);
        var font = hud.m_gpName;
        // False tells Tick to skip this frame and retry later.
        if (bar == null || font == null) { return false; }

        var go = new GameObject("JALVATOR_QuickSlotKeyConflicts", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(bar.transform.parent, false);
        // Anchored and pivoted at the parent's top-left corner, which Place's offsets are measured
        // from.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(520f, 200f);
        // Keeps any layout group on the parent from moving or resizing the label.
        go.AddComponent<LayoutElement>().ignoreLayout = true;

        s_text = go.AddComponent<TextMeshProUGUI>();
        s_text.font = font.font;
        s_text.fontSharedMaterial = font.fontSharedMaterial;
        s_text.fontSize = 15f;
        s_text.color = new Color(1f, 0.62f, 0.3f, 1f);
        s_text.alignment = TextAlignmentOptions.TopLeft;
        s_text.textWrappingMode = TextWrappingModes.Normal;
        s_text.overflowMode = TextOverflowModes.Overflow;
        // The label does not catch pointer clicks.
        s_text.raycastTarget = false;
        s_text.outlineWidth = 0.25f;
        s_text.outlineColor = new Color32(0, 0, 0, 220);
        return true;
    }

    /// <summary>Places the text just below the lowest, leftmost corner of the hotbar's visible parts.</summary>
    private static void Place(Hud hud)
    {
        var bar = hud.GetComponentInChildren<HotkeyBar>(true);
        var rect = (RectTransform)s_text.transform;
        if (bar == null || !(rect.parent is RectTransform area)) { return; }
        var corners = new Vector3[4];
        var left = float.MaxValue;
        var bottom = float.MaxValue;
        // Only active rects count, including the bar's own transform.
        foreach (var icon in bar.GetComponentsInChildren<RectTransform>(false))
        {
            icon.GetWorldCorners(corners);
            // corners[0] is the bottom-left world corner, so the minima give the leftmost and
            // lowest point.
            left = Mathf.Min(left, corners[0].x);
            bottom = Mathf.Min(bottom, corners[0].y);
        }
        // No active rect was found, so the label keeps its last position.
        if (bottom == float.MaxValue) { return; }
        var local = area.InverseTransformPoint(new Vector3(left, bottom, 0f));
        var rectInParent = area.rect;
        // Example: that point at local (-300, -40) in a parent spanning from x -400 up to y 100
        // gives (100, -146), placing the label 6 units below the bar.
        rect.anchoredPosition = new Vector2(local.x - rectInParent.xMin, local.y - rectInParent.yMax - 6f);
    }
}
