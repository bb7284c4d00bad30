/*
 * Finds quick slot and panel keys that share a binding with each other, with the game's own
 * keyboard actions, or with key entries in other loaded plugins' configs, and shows them as an
 * orange note under the hotkey bar. Tick rebuilds the shared Lines list at most once per two
 * seconds of unscaled time through Check, which adds the unreadable keys first and then one line
 * per clashing key. Tick then hides or shows the label, creating it lazily with Create and moving
 * it with Place on every call where it shows. Recheck makes the next Tick rebuild at once, and
 * Destroy drops the label so a later Tick builds a new one.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    // Collects the quick slot and panel keys that clash with each other, with the game's own
    // actions or with shortcuts bound in other plugins' configs, and shows them as a note on the HUD.
    internal static class KeyConflicts
    {
        /// <summary>
        /// The note's lines, rebuilt by Check; an empty list keeps the label hidden.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Game button names that AddGameActions skips, along with every name starting with "Joy".
        /// </summary>
        private static readonly HashSet<string> RawMouseButtons = new HashSet<string> { "MouseLeft", "MouseRight", "MouseMiddle", "MouseForward", "MouseBack" };
        /// <summary>
        /// Unscaled time at which the next rebuild is due; zero makes the next Tick rebuild.
        /// </summary>
        private static float s_nextCheck;
        /// <summary>
        /// Text last written to the label, so the label's text is only reassigned when the list
        /// changes; cleared with the label so a new label gets its text.
        /// </summary>
        private static string s_shown;
        private static TextMeshProUGUI s_text;

        /// <summary>
        /// Zero is never above the current unscaled time, so the next Tick that gets past its null
        /// checks rebuilds the list.
        /// </summary>
        internal static void Recheck() => s_nextCheck = 0;

        internal static void Destroy()
        {
            if (s_text != null) UnityEngine.Object.Destroy(s_text.gameObject);
            s_text = null;
            s_shown = null;
        }

        internal static void Tick()
        {
            Hud hud = Hud.instance;
            Player player = Player.m_localPlayer;
            // The timer is not advanced here, so the first check runs on the first call where the
            // HUD, the local player and the input system all exist.
            if (hud == null || player == null || ZInput.instance == null) return;

            // Checked every two seconds.
            if (Time.unscaledTime >= s_nextCheck)
            {
                // The next time is set before checking, so a check that throws is tried again two
                // seconds later rather than on every call.
                s_nextCheck = Time.unscaledTime + 2f;
                try
                {
                    Lines.Clear();
                    // With the setting off the list stays empty, which hides the label below.
                    if (ModConfig.ShowKeyConflicts.Value) Check();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Quick slot key check failed: " + e.Message);
                    // Lines added before the failure are dropped so no half-built note shows.
                    Lines.Clear();
                }
            }

            // Conflicts stay hidden while the inventory is open or the player is dead.
            bool show = Lines.Count > 0 && !InventoryGui.IsVisible() && !player.IsDead();
            if (!show)
            {
                if (s_text != null && s_text.gameObject.activeSelf) s_text.gameObject.SetActive(false);
                return;
            }
            // Create fails while the hotkey bar or the player name text is missing; it is tried
            // again on the next call.
            if (s_text == null && !Create(hud)) return;
            if (!s_text.gameObject.activeSelf) s_text.gameObject.SetActive(true);

            string joined = string.Join("\n", Lines.ToArray());
            if (joined != s_shown)
            {
                s_shown = joined;
                s_text.text = joined;
            }
            // Placed on every shown call, so the label follows the bar when it moves.
            Place(hud);
        }

        private static void Check()
        {
            // The panel key only takes part when its show-on-key setting is on and a main key is
            // set.
            bool panelOn = ModConfig.ShowOnKey.Value && ModConfig.PanelKey.Value.MainKey != KeyCode.None;

            KeyboardShortcut[] keys = new KeyboardShortcut[SlotLayout.QuickCount];
            for (int i = 0; i < keys.Length; i++) keys[i] = ModConfig.SlotKey(i);

            // Keys that cannot be read are reported first.
            for (int i = 0; i < keys.Length; i++) AddUnreadable(keys[i], Localize("$jalvator_es_keyconflict_slot", (i + 1).ToString()));
            if (panelOn) AddUnreadable(ModConfig.PanelKey.Value, Localize("$jalvator_es_keyconflict_panelname"));
            AddUnreadable(ModConfig.AltModifier.Value, "AltModifier");

            for (int i = 0; i < keys.Length; i++)
            {
                KeyboardShortcut own = keys[i];
                // Unset keys are skipped, and unreadable ones were already reported above.
                if (own.MainKey == KeyCode.None || QuickSlots.Unreadable(own) != null) continue;
                List<string> with = new List<string>();
                for (int j = 0; j < keys.Length; j++)
                {
                    // A shared key is listed from both sides: if slots 1 and 3 share a key, slot
                    // 1's line names slot 3 and slot 3's line names slot 1.
                    if (j != i && Same(own, keys[j])) with.Add(Localize("$jalvator_es_keyconflict_slot", (j + 1).ToString()));
                }
                if (panelOn && Same(own, ModConfig.PanelKey.Value)) with.Add(Localize("$jalvator_es_keyconflict_panelname"));
                // Game actions are compared only for keys with no modifiers, and not at all when
                // the quick slot keys are set to win over the game's own.
                if (IsEmpty(own.Modifiers) && !ModConfig.KeysWinOverVanilla.Value) AddGameActions(own, with);
                AddOtherPlugins(own, with);
                if (with.Count > 0) Lines.Add(Localize("$jalvator_es_keyconflict", (i + 1).ToString(), QuickSlots.Label(i), string.Join(", ", with.ToArray())));
            }

            if (panelOn)
            {
                KeyboardShortcut panel = ModConfig.PanelKey.Value;
                List<string> with = new List<string>();
                for (int j = 0; j < keys.Length; j++)
                {
                    if (Same(panel, keys[j])) with.Add(Localize("$jalvator_es_keyconflict_slot", (j + 1).ToString()));
                }
                // Unlike the slot keys, the panel key is compared with game actions whatever the
                // KeysWinOverVanilla setting is.
                if (IsEmpty(panel.Modifiers)) AddGameActions(panel, with);
                AddOtherPlugins(panel, with);
                if (with.Count > 0) Lines.Add(Localize("$jalvator_es_keyconflict_panel", QuickSlots.Label(panel), string.Join(", ", with.ToArray())));
            }
        }

        // A key this mod cannot read, with the setting that holds it and the reason.
        private static void AddUnreadable(KeyboardShortcut key, string setting)
        {
            string why = QuickSlots.Unreadable(key);
            if (why != null) Lines.Add(Localize("$jalvator_es_keyunreadable", setting, why));
        }

        // The game's own actions bound to this key; gamepad buttons and raw mouse buttons are skipped.
        private static void AddGameActions(KeyboardShortcut key, List<string> with)
        {
            foreach (KeyValuePair<string, ZInput.ButtonDef> button in ZInput.instance.m_buttons)
            {
                if (button.Key.StartsWith("Joy", System.StringComparison.Ordinal) || RawMouseButtons.Contains(button.Key)) continue;
                // Only the main key is passed, which fits because both callers pass only keys
                // without modifiers.
                if (QuickSlots.ActionUses(button.Value?.ButtonAction, key.MainKey)) with.Add(button.Key);
            }
        }

        // Shortcuts and plain key codes bound in other plugins' configs.
        private static void AddOtherPlugins(KeyboardShortcut key, List<string> with)
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Plugins with no instance and this mod's own GUID are skipped.
                if (info?.Instance == null || info.Metadata.GUID == "jalvator.equipmentslots") continue;
                ConfigFile file = info.Instance.Config;
                foreach (ConfigDefinition def in file.Keys)
                {
                    ConfigEntryBase entry = file[def];
                    bool clash;
                    // A shortcut entry must match in main key and modifiers, while a plain KeyCode
                    // entry matches on the main key alone; for example Shift+F here clashes with
                    // another plugin's KeyCode F.
                    if (entry.BoxedValue is KeyboardShortcut other) clash = Same(key, other);
                    else clash = entry.BoxedValue is KeyCode code && code != KeyCode.None && code == key.MainKey;
                    if (clash) with.Add(info.Metadata.Name + " [" + def.Section + "] " + def.Key);
                }
            }
        }

        /// <summary>
        /// A key with no main key never matches; modifiers compare as sets, so
        /// LeftShift+LeftControl+G equals LeftControl+LeftShift+G.
        /// </summary>
        private static bool Same(KeyboardShortcut a, KeyboardShortcut b) =>
            a.MainKey != KeyCode.None && a.MainKey == b.MainKey && new HashSet<KeyCode>(a.Modifiers).SetEquals(b.Modifiers);

        private static bool IsEmpty(System.Collections.Generic.IEnumerable<KeyCode> keys)
        {
            // Returns at the first element, so no count of the sequence is needed.
            foreach (KeyCode key in keys) return false;
            return true;
        }

        // Writes the words into the text after the token is done, so one that happens to contain a
        // token of its own is read as text.
        private static string Localize(string key, params string[] words)
        {
            // Without a Localization instance the raw key is used as the template.
            StringBuilder text = new StringBuilder(Localization.instance != null ? Localization.instance.Localize(key) : key);
            // Indexes are replaced from highest to lowest, so with ten or more words "$10" is
            // replaced before the "$1" inside it could be.
            for (int i = words.Length - 1; i >= 0; --i) text.Replace("$" + i, words[i]);
            return text.ToString();
        }

        // Beside the hotkey bar, in the font of the player name text.
        private static bool Create(Hud hud)
        {
            HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
            TMP_Text font = hud.m_gpName;
            if (bar == null || font == null) return false;

            GameObject go = new GameObject("JALVATOR_QuickSlotKeyConflicts", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            // Parented beside the bar, so both share the coordinate space Place works in.
            rect.SetParent(bar.transform.parent, false);
            // A top-left anchor and pivot make anchoredPosition the offset of the label's top-left
            // corner from the parent's top-left corner.
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(520f, 200f);
            // Ignored by any layout group on the parent, so only Place moves it.
            go.AddComponent<LayoutElement>().ignoreLayout = true;

            s_text = go.AddComponent<TextMeshProUGUI>();
            s_text.font = font.font;
            s_text.fontSharedMaterial = font.fontSharedMaterial;
            s_text.fontSize = 15f;
            s_text.color = new Color(1f, 0.62f, 0.3f, 1f);
            s_text.alignment = TextAlignmentOptions.TopLeft;
            s_text.textWrappingMode = TextWrappingModes.Normal;
            s_text.overflowMode = TextOverflowModes.Overflow;
            // The note takes no clicks, so they reach whatever lies beneath it.
            s_text.raycastTarget = false;
            s_text.outlineWidth = 0.25f;
            s_text.outlineColor = new Color32(0, 0, 0, 220);
            return true;
        }

        // Under the hotkey bar, tracking its left edge, so it moves with any slot spacing.
        private static void Place(Hud hud)
        {
            HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
            RectTransform rect = (RectTransform)s_text.transform;
            if (bar == null || !(rect.parent is RectTransform panel)) return;

            Vector3[] corners = new Vector3[4];
            float left = float.MaxValue, bottom = float.MaxValue;
            // Only active rects are used, the bar's own included; corners[0] is the bottom-left
            // world corner, so the minimums give the bar's leftmost edge and lowest bottom.
            foreach (RectTransform element in bar.GetComponentsInChildren<RectTransform>(false))
            {
                element.GetWorldCorners(corners);
                left = Mathf.Min(left, corners[0].x);
                bottom = Mathf.Min(bottom, corners[0].y);
            }
            // With no active rect found, the label keeps its last position.
            if (bottom == float.MaxValue) return;

            Vector3 local = panel.InverseTransformPoint(new Vector3(left, bottom, 0f));
            Rect bounds = panel.rect;
            // Example: with a panel rect xMin of -400 and yMax of 300 and the bar's corner at
            // local (-350, 180), the label lands at (50, -126), 6 units below the bar's bottom.
            rect.anchoredPosition = new Vector2(local.x - bounds.xMin, local.y - bounds.yMax - 6f);
        }
    }
}
