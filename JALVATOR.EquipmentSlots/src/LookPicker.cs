/*
 * Shows a floating grid of look choices for one appearance slot and writes the clicked choice back
 * through Appearance. Build makes the hidden window, page buttons and texts once, and it must run
 * before any other call. Toggle or a pad move sets the slot and page and calls Fill, which lays
 * out and reuses tile entries, colours the chosen one and shows the page controls when the choices
 * overflow. Choose, whether from a click or the pad's A button, stores the look and then closes
 * the window. Place resizes the window to a host area, and PadUpdate is meant to be called once
 * per frame.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// A paged swatch of choices for one slot's look. It holds every known look for that slot, a blank
    /// one that hides the slot and an empty one that puts the default back. Clicking one sets the
    /// slot's look and closes the swatch.
    /// </summary>
    internal static class LookPicker
    {
        /// <summary>
        /// One reusable tile: its root object, background and icon images, tooltip and button, plus
        /// the look it currently stands for and whether it is the hide-the-slot tile.
        /// </summary>
        private sealed class Entry
        {
            internal GameObject Go;
            internal Image Back;
            internal Image Icon;
            internal UITooltip Tooltip;
            internal Button Button;
            internal Appearance.Look Look;
            internal bool Hidden;
        }

        /// <summary>
        /// Tiles made so far, in page order; Fill reuses them from the front and deactivates any
        /// beyond the current page.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Scratch list that Appearance.Known refills with the player's looks for the open slot on
        /// each Fill.
        /// </summary>
        private static readonly List<Appearance.Look> Known = new List<Appearance.Look>();
        /// <summary>
        /// What the grid pages through: index 0 is an empty look that restores the default, index
        /// HiddenAt is the hide tile, and the known looks follow.
        /// </summary>
        private static readonly List<Appearance.Look> Shown = new List<Appearance.Look>();
        private static RectTransform s_root;
        private static Image s_style;
        private static TMP_Text s_textTemplate;
        private static GameObject s_tooltipPrefab;
        private static float s_space = 70f;
        private static float s_cell = 64f;
        private static RectTransform s_window;
        private static TMP_Text s_emptyText;
        private static Button s_prev;
        private static Button s_next;
        private static TMP_Text s_pageText;
        /// <summary>
        /// Current page; -1 asks the next Fill to jump to the page holding the player's current
        /// choice.
        /// </summary>
        private static int s_page;
        /// <summary>
        /// Page count and tiles per page from the last Fill, kept so PadUpdate can step across
        /// pages.
        /// </summary>
        private static int s_pages = 1;
        private static int s_perPage = 1;
        /// <summary>
        /// Gamepad highlight as an index among the tiles of the current page; -1 means no highlight
        /// is drawn.
        /// </summary>
        private static int s_pad = -1;
        private static readonly Color PadColor = new Color(0.55f, 0.8f, 1f, 0.9f);
        private static readonly Color Chosen = new Color(1f, 0.72f, 0.3f, 0.95f);
        private const int Cols = 3;
        private const int HiddenAt = 1;

        /// <summary>Which slot's swatch is drawn (Appearance.Kinds' index), -1 when hidden.</summary>
        internal static int Index { get; private set; } = -1;

        internal static void Build(RectTransform root, Image style, TMP_Text textTemplate,
            GameObject tooltipPrefab)
        {
            // The template and style are stored before the window exists because Text, PageButton
            // and NewEntry read them.
            s_root = root;
            s_style = style;
            s_textTemplate = textTemplate;
            s_tooltipPrefab = tooltipPrefab;
            // The list is emptied so that NewEntry builds fresh tiles under the new window.
            Entries.Clear();

            var go = new GameObject("LookPicker", typeof(RectTransform));
            // s_window must be set before Text and PageButton below, because both parent their
            // objects to it.
            s_window = (RectTransform)go.transform;
            s_window.SetParent(root, false);
            s_window.pivot = s_window.anchorMin = s_window.anchorMax = new Vector2(0f, 1f);
            var back = go.AddComponent<Image>();
            back.color = new Color(0.06f, 0.05f, 0.04f, 0.97f);
            back.raycastTarget = true;
            if (style != null && style.sprite != null)
            {
                back.sprite = style.sprite;
                back.type = style.type;
                back.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
            }

            s_emptyText = Text("Empty", 13f, TextAlignmentOptions.Center, null);
            s_prev = PageButton("Prev", "<", -1);
            s_next = PageButton("Next", ">", 1);
            s_pageText = Text("Page", 13f, TextAlignmentOptions.Center, null);
            // The window starts hidden until Toggle opens a slot.
            go.SetActive(false);
        }

        internal static void Place(RectTransform area, float space, float cell)
        {
            if (s_window == null || area == null) return;
            s_space = space;
            s_cell = cell;
            s_window.anchoredPosition = area.anchoredPosition;
            s_window.sizeDelta = area.sizeDelta;
            // The grid is relaid only while open, because Fill would otherwise open the window.
            if (Index >= 0) Fill();
        }

        internal static void Toggle(int index)
        {
            // Toggling the slot that is already open closes the window instead of refilling it.
            if (Index == index) { Close(); return; }
            Index = index;
            // Reset so Fill starts on the page of the current choice.
            s_page = -1;
            // The highlight starts on the first tile only when gamepad navigation is active.
            s_pad = GamepadPanel.Active ? 0 : -1;
            Fill();
        }

        internal static void Close()
        {
            Index = -1;
            s_pad = -1;
            if (s_window != null) s_window.gameObject.SetActive(false);
        }

        private static void Fill()
        {
            Player player = Player.m_localPlayer;
            // Without a window, a local player or an open slot there is nothing to draw, so the
            // picker closes.
            if (s_window == null || player == null || Index < 0) { Close(); return; }
            SlotKind kind = Appearance.Kinds[Index];
            Appearance.Known(player, kind, Known);

            Shown.Clear();
            // Two blank looks take indices 0 and HiddenAt; only the Hidden flag set below tells
            // them apart.
            Shown.Add(default(Appearance.Look));
            Shown.Add(default(Appearance.Look));
            Shown.AddRange(Known);

            Vector2 size = s_window.sizeDelta;
            // Tiles use the slot panel's spacing minus its cell size as the gap, at least 4.
            // Example: width 230, space 70, cell 64 gives gap 6, pitch (230-20+6)/3 = 72 and tile
            // 66.
            float gap = Mathf.Max(4f, s_space - s_cell);
            float pitch = (size.x - 20f + gap) / Cols;
            float tile = pitch - gap;
            // With height 236, floor((236-20+6)/72) = 3 rows. When more than Cols*rows choices
            // exist, the last row holds the page controls, so 12 choices give 6 per page and 2
            // pages.
            int rows = Mathf.Max(2, Mathf.FloorToInt((size.y - 20f + gap) / pitch));
            bool paged = Shown.Count > Cols * rows;
            int perPage = paged ? Cols * (rows - 1) : Cols * rows;
            int pages = (Shown.Count + perPage - 1) / perPage;
            s_pages = pages;
            s_perPage = perPage;
            if (s_page < 0)
            {
                Appearance.Look current = Appearance.ChosenLook(player, Index);
                // FindIndex gives -1 when the current look is not among the known ones, and the
                // Max below turns that into page 0.
                int at = current.Prefab != null
                    ? Shown.FindIndex(x => x.Same(current))
                    : (Appearance.IsHidden(player, Index) ? HiddenAt : 0);
                s_page = Mathf.Max(0, at) / perPage;
            }
            // The clamp also catches page-button steps past either end and a page that no longer
            // exists after the list shrank.
            s_page = Mathf.Clamp(s_page, 0, pages - 1);

            // The left margin centres the grid: (230 - (3*72 - 6)) / 2 = 10.
            float x0 = (size.x - (Cols * pitch - gap)) * 0.5f;
            float y0 = 10f;
            Appearance.Look chosen = Appearance.ChosenLook(player, Index);
            bool chosenHidden = chosen.Prefab == null && Appearance.IsHidden(player, Index);
            int first = s_page * perPage;
            int onPage = Mathf.Min(perPage, Shown.Count - first);
            // The loop runs over every existing tile so that tiles past this page's count get
            // hidden.
            for (int i = 0; i < Mathf.Max(onPage, Entries.Count); i++)
            {
                if (i >= onPage) { Entries[i].Go.SetActive(false); continue; }
                Entry entry = i < Entries.Count ? Entries[i] : NewEntry();
                Appearance.Look look = Shown[first + i];
                bool has = look.Prefab != null;
                entry.Look = look;
                entry.Hidden = first + i == HiddenAt;
                entry.Go.SetActive(true);
                var rect = (RectTransform)entry.Go.transform;
                rect.sizeDelta = new Vector2(tile, tile);
                rect.anchoredPosition = new Vector2(x0 + i % Cols * pitch, -(y0 + i / Cols * pitch));
                // The hide tile is lit when the slot is hidden. A look with no prefab (the restore
                // tile) is lit only when the choice is empty and not hidden, so it never lights
                // together with the hide tile.
                bool isChosen = entry.Hidden
                    ? chosenHidden
                    : look.Same(chosen) && (has || !chosenHidden);
                // The pad highlight wins over the chosen colour, which wins over the plain
                // background.
                entry.Back.color = i == s_pad ? PadColor : isChosen ? Chosen : BackColor();
                entry.Icon.sprite = has ? Appearance.Icon(look) : Placeholders.Get(kind);
                entry.Icon.color = has ? Color.white : Placeholders.Tint;
                entry.Icon.enabled = entry.Icon.sprite != null;
                HiddenMark.Show(entry.Icon, entry.Hidden);
                if (entry.Tooltip != null)
                {
                    string key = entry.Hidden ? "$jalvator_es_look_hidden" : "$jalvator_es_look_none";
                    entry.Tooltip.m_topic = has
                        ? Appearance.DisplayName(look.Prefab)
                        : Localization.instance.Localize(key);
                    entry.Tooltip.m_text = has ? "" : Localization.instance.Localize(key + "_tip");
                }
            }
            // The no-looks message fills the space below the first row, which still holds the
            // restore and hide tiles.
            s_emptyText.gameObject.SetActive(Known.Count == 0);
            if (Known.Count == 0)
            {
                s_emptyText.text = Localization.instance.Localize("$jalvator_es_look_empty");
                RectTransform text = s_emptyText.rectTransform;
                text.sizeDelta = new Vector2(size.x - 20f, size.y - pitch - 20f);
                text.anchoredPosition = new Vector2(10f, -(y0 + pitch));
            }
            s_prev.gameObject.SetActive(paged);
            s_next.gameObject.SetActive(paged);
            s_pageText.gameObject.SetActive(paged);
            if (paged)
            {
                // The page controls sit on the last grid row: prev in the first column, next in
                // the last, and the page text spans the gap between them.
                float y = -(y0 + (rows - 1) * pitch);
                PlaceSmall((RectTransform)s_prev.transform, x0, y, tile);
                PlaceSmall((RectTransform)s_next.transform, x0 + (Cols - 1) * pitch, y, tile);
                RectTransform text = s_pageText.rectTransform;
                // With pitch 72, gap 6 and tile 66, the text is 216-6-132 = 78 wide, starting
                // right after the prev button.
                text.sizeDelta = new Vector2(Cols * pitch - gap - (Cols - 1) * tile, tile);
                text.anchoredPosition = new Vector2(x0 + tile, y);
                s_pageText.text = string.Format("{0} / {1}", s_page + 1, pages);
                s_prev.interactable = s_page > 0;
                s_next.interactable = s_page < pages - 1;
            }
            // The window is moved to the end of its parent so it draws above the other panels.
            s_window.SetAsLastSibling();
            s_window.gameObject.SetActive(true);
        }

        /// <summary>Reads this frame's pad moves for the picker.</summary>
        internal static void PadUpdate()
        {
            if (Index < 0) return;
            // Counts the active tiles on the current page, because the highlight may only rest on
            // those.
            int live = 0;
            foreach (Entry entry in Entries) if (entry.Go.activeSelf) live++;
            if (live == 0) return;
            s_pad = Mathf.Clamp(s_pad, 0, live - 1);
            int move = 0;
            if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) move = -1;
            else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) move = 1;
            else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) move = -Cols;
            else if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) move = Cols;
            if (move != 0)
            {
                int next = s_pad + move;
                // Stepping before the first tile goes to the last tile of the previous page, which
                // is always full; stepping past the end goes to the first tile of the next page.
                // Otherwise the move is clamped within this page.
                if (next < 0 && s_page > 0) { s_page--; s_pad = s_perPage - 1; }
                else if (next >= live && s_page < s_pages - 1) { s_page++; s_pad = 0; }
                else s_pad = Mathf.Clamp(next, 0, live - 1);
                // Refill to redraw the highlight and any new page.
                Fill();
            }
            else if (ZInput.GetButtonDown("JoyButtonA")) Choose(Entries[s_pad]);
            else if (ZInput.GetButtonDown("JoyButtonX") || ZInput.GetButtonDown("JoyButtonB")) Close();
        }

        private static void PlaceSmall(RectTransform rect, float x, float y, float cell)
        {
            rect.sizeDelta = new Vector2(cell, cell);
            rect.anchoredPosition = new Vector2(x, y);
        }

        private static Color BackColor()
        {
            // Without a style image a dark translucent fallback is used. The alpha is raised to at
            // least 0.6, so the fallback's 0.35 becomes 0.6.
            Color c = s_style != null ? s_style.color : new Color(0f, 0f, 0f, 0.35f);
            c.a = Mathf.Max(c.a, 0.6f);
            return c;
        }

        private static Entry NewEntry()
        {
            var entry = new Entry();
            entry.Go = new GameObject("Look", typeof(RectTransform));
            var rect = (RectTransform)entry.Go.transform;
            rect.SetParent(s_window, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            entry.Back = entry.Go.AddComponent<Image>();
            if (s_style != null && s_style.sprite != null)
            {
                entry.Back.sprite = s_style.sprite;
                entry.Back.type = s_style.type;
                entry.Back.pixelsPerUnitMultiplier = s_style.pixelsPerUnitMultiplier;
            }
            entry.Button = entry.Go.AddComponent<Button>();
            entry.Button.targetGraphic = entry.Back;
            // The lambda captures this entry, so a click applies whatever look Fill last assigned
            // to the tile.
            entry.Button.onClick.AddListener(() => Choose(entry));

            var iconGo = new GameObject("Icon", typeof(RectTransform));
            var icon = (RectTransform)iconGo.transform;
            icon.SetParent(rect, false);
            icon.anchorMin = Vector2.zero;
            icon.anchorMax = Vector2.one;
            icon.offsetMin = new Vector2(6f, 6f);
            // The icon stretches with the tile, inset 6 units on each side.
            icon.offsetMax = new Vector2(-6f, -6f);
            entry.Icon = iconGo.AddComponent<Image>();
            entry.Icon.preserveAspect = true;
            // Raycasts are left to the background so the button receives the clicks.
            entry.Icon.raycastTarget = false;

            if (s_tooltipPrefab != null)
            {
                entry.Tooltip = entry.Go.AddComponent<UITooltip>();
                entry.Tooltip.m_tooltipPrefab = s_tooltipPrefab;
                // Tooltips anchor to the slot grid's tooltip anchor when that grid exists.
                entry.Tooltip.m_anchor = SlotPanel.Grid != null ? SlotPanel.Grid.m_tooltipAnchor : null;
            }
            Entries.Add(entry);
            return entry;
        }

        private static void Choose(Entry entry)
        {
            Player player = Player.m_localPlayer;
            if (player != null && Index >= 0)
                Appearance.Set(player, Index, entry.Hidden ? Appearance.HiddenValue : entry.Look.Value);
            Close();
        }

        private static Button PageButton(string name, string label, int step)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(s_window, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            var image = go.AddComponent<Image>();
            image.color = BackColor();
            if (s_style != null && s_style.sprite != null)
            {
                image.sprite = s_style.sprite;
                image.type = s_style.type;
                image.pixelsPerUnitMultiplier = s_style.pixelsPerUnitMultiplier;
            }
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            // Only the page number is stepped here; Fill clamps it into range.
            button.onClick.AddListener(() => { s_page += step; Fill(); });

            TMP_Text text = Text(name + "Label", 22f, TextAlignmentOptions.Center, rect);
            text.text = label;
            RectTransform trect = text.rectTransform;
            trect.anchorMin = Vector2.zero;
            trect.anchorMax = Vector2.one;
            // The label fills the button.
            trect.offsetMax = trect.offsetMin = Vector2.zero;
            return button;
        }

        private static TMP_Text Text(string name, float size, TextAlignmentOptions alignment,
            RectTransform parent = null)
        {
            // Clones the text template under the given parent, or under the window when none is
            // given, so s_window must already exist.
            TMP_Text text = UnityEngine.Object.Instantiate(s_textTemplate, parent != null ? parent : s_window, false);
            text.name = name;
            // The clone is activated explicitly so it shows whatever the template's active state
            // is.
            text.gameObject.SetActive(true);
            text.raycastTarget = false;
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.Normal;
            RectTransform rect = text.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            return text;
        }
    }
}
