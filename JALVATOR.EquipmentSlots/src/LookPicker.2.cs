/*
 * Shows the looks the player owns for one look slot as a paged grid of three columns, in one
 * window laid over the slot box. Build makes the dormant window once, and Place sets its size from
 * the slot box and stores the spacing the grid is derived from. Toggle opens the window for a slot
 * index or closes it when that index is already open. Fill then lays out the current page, reusing
 * pooled Entry cells. A click on a cell goes to Choose, which stores the choice through
 * Appearance.Set and closes the window. Index, s_page and the Entries pool are shared by all of
 * these, and Index is -1 while closed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    // The panel's own picker, opened by a look slot's gear button: the appearances the player owns
    // in one paged window. Two fixed cells lead the list: no look, and the hidden look.
    internal static class LookPicker
    {
        /// <summary>
        /// Position of the hidden-look cell in Shown; position 0 is the "no look" cell.
        /// </summary>
        private const int HiddenAt = 1;
        /// <summary>
        /// Pool of cells, grown by NewEntry as a page needs more; cells a page does not use are
        /// deactivated.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Refilled with the player's owned looks for the slot kind on every Fill.
        /// </summary>
        private static readonly List<GameObject> Known = new List<GameObject>();
        /// <summary>
        /// The full list the pages cut from: two null placeholders followed by Known.
        /// </summary>
        private static readonly List<GameObject> Shown = new List<GameObject>();
        private static RectTransform s_root;
        private static Image s_style;
        private static TMP_Text s_textTemplate;
        private static GameObject s_tooltipPrefab;
        private static RectTransform s_window;       // covers the slot box; its own background
        private static TMP_Text s_emptyText;
        private static Button s_prev, s_next;
        private static TMP_Text s_pageText;
        /// <summary>
        /// Default slot spacing and size, used until Place passes the real ones.
        /// </summary>
        private static float s_space = 70f;
        private static float s_cell = 64f;
        private static int s_page;                   // -1: reopening on the page of the current look
        private static readonly Color Chosen = new Color(1f, 0.72f, 0.30f, 0.95f);

        /// <summary>
        /// The open look slot, indexing Appearance.Kinds; -1 while the picker is closed.
        /// </summary>
        internal static int Index { get; private set; } = -1;

        // Built once, dormant; Fill lays it over the slot it opens.
        internal static void Build(RectTransform root, Image style, TMP_Text textTemplate, GameObject tooltipPrefab)
        {
            s_root = root;
            s_style = style;
            s_textTemplate = textTemplate;
            s_tooltipPrefab = tooltipPrefab;
            // Cells from an earlier build are forgotten, so new cells are created under this
            // window.
            Entries.Clear();

            GameObject go = new GameObject("LookPicker", typeof(RectTransform));
            s_window = (RectTransform)go.transform;
            s_window.SetParent(root, false);
            // With a top-left anchor and pivot, the window and its children are positioned from
            // the top-left with y going negative downwards.
            s_window.anchorMin = s_window.anchorMax = s_window.pivot = new Vector2(0f, 1f);
            Image background = go.AddComponent<Image>();
            background.color = new Color(0.06f, 0.05f, 0.04f, 0.97f);
            // The background takes raycasts, so clicks on the window's empty area do not reach the
            // slot tiles under it.
            background.raycastTarget = true;
            if (style != null && style.sprite != null)
            {
                background.sprite = style.sprite;
                background.type = style.type;
                background.pixelsPerUnitMultiplier = style.pixelsPerUnitMultiplier;
            }

            s_emptyText = Text("Empty", 13f, TextAlignmentOptions.Center);
            s_prev = PageButton("Prev", "<", -1);
            s_next = PageButton("Next", ">", 1);
            s_pageText = Text("Page", 13f, TextAlignmentOptions.Center);
            go.SetActive(false);
        }

        // Lays the window over the slot box.
        internal static void Place(RectTransform area, float space, float cell)
        {
            if (s_window == null || area == null) return;
            s_space = space;
            s_cell = cell;
            s_window.anchoredPosition = area.anchoredPosition;
            s_window.sizeDelta = area.sizeDelta;
            // An open picker is laid out again at the new size.
            if (Index >= 0) Fill();
        }

        internal static void Toggle(int index)
        {
            if (Index == index) { Close(); return; }
            Index = index;
            // -1 makes Fill open on the page that holds the current look.
            s_page = -1;
            Fill();
        }

        internal static void Close()
        {
            Index = -1;
            if (s_window != null) s_window.gameObject.SetActive(false);
        }

        private static void Fill()
        {
            Player player = Player.m_localPlayer;
            // Closes instead if the window was never built, there is no local player or no slot is
            // open.
            if (s_window == null || player == null || Index < 0) { Close(); return; }
            SlotKind kind = Appearance.Kinds[Index];

            // The first cell is "no look", the second the hidden look, then the owned looks.
            Appearance.Known(player, kind, Known);
            Shown.Clear();
            Shown.Add(null);
            Shown.Add(null);
            Shown.AddRange(Known);

            Vector2 area = s_window.sizeDelta;
            // Example: a window of 230 by 300 with space 70 and cell 64 gives a gap of 6, a pitch
            // of 72, cells of 66 and 3 rows; 10 entries exceed 9, so pages hold 6 and there are 2
            // pages.
            float gap = Mathf.Max(4f, s_space - s_cell);
            float pitch = (area.x - 20f + gap) / 3f;
            float cell = pitch - gap;
            int rows = Mathf.Max(2, Mathf.FloorToInt((area.y - 20f + gap) / pitch));
            bool pages = Shown.Count > 3 * rows;
            int onPage = pages ? 3 * (rows - 1) : 3 * rows; // the bottom row carries the buttons
            int pageCount = (Shown.Count + onPage - 1) / onPage;

            if (s_page < 0)
            {
                GameObject current = Appearance.Chosen(player, Index);
                // A chosen look missing from Shown gives -1, which Max turns into page 0; for
                // example the look at position 8 with 6 per page opens page 1.
                int shown = current != null ? Shown.IndexOf(current) : (Appearance.IsHidden(player, Index) ? HiddenAt : 0);
                s_page = Mathf.Max(0, shown) / onPage;
            }
            // Keeps the page in range after prev and next or when the owned list has shrunk.
            s_page = Mathf.Clamp(s_page, 0, pageCount - 1);

            // Centres the three columns; with an area width of 230 and a pitch of 72 the grid is
            // 210 wide and starts at 10.
            float left = (area.x - (3f * pitch - gap)) * 0.5f;
            const float top = 10f;

            // What is worn right now.
            GameObject worn = Appearance.Chosen(player, Index);
            // The hidden state only counts when no look is chosen.
            bool hidden = worn == null && Appearance.IsHidden(player, Index);

            int first = s_page * onPage;
            int count = Mathf.Min(onPage, Shown.Count - first);
            // Runs over the whole pool so cells past this page's count are hidden.
            for (int i = 0; i < Mathf.Max(count, Entries.Count); ++i)
            {
                if (i >= count) { Entries[i].Go.SetActive(false); continue; }
                Entry e = i < Entries.Count ? Entries[i] : NewEntry();
                GameObject look = Shown[first + i];
                e.Look = look;
                e.Hidden = first + i == HiddenAt;
                e.Go.SetActive(true);
                RectTransform rect = (RectTransform)e.Go.transform;
                rect.sizeDelta = new Vector2(cell, cell);
                // i % 3 is the column and i / 3 the row; cell 4 sits in column 1, row 1, at (left
                // + 72, -82) with a pitch of 72.
                rect.anchoredPosition = new Vector2(left + i % 3 * pitch, -(top + i / 3 * pitch));
                // The hidden cell is marked when hidden; the "no look" cell is marked when nothing
                // is worn and the slot is not hidden; an owned look is marked when it is the worn
                // one.
                bool selected = e.Hidden ? hidden : look == worn && (look != null || !hidden);
                e.Back.color = selected ? Chosen : BackColor();
                // The two fixed cells show the slot kind's placeholder icon in the placeholder
                // tint.
                e.Icon.sprite = look != null ? Appearance.Icon(look) : Placeholders.Get(kind);
                e.Icon.color = look != null ? Color.white : Placeholders.Tint;
                e.Icon.enabled = e.Icon.sprite != null;
                HiddenMark.Show(e.Icon, e.Hidden);
                if (e.Tooltip != null)
                {
                    string topicKey = e.Hidden ? "$jalvator_es_look_hidden" : "$jalvator_es_look_none";
                    e.Tooltip.m_topic = look != null ? Appearance.DisplayName(look) : Localization.instance.Localize(topicKey);
                    // Fixed cells take their tooltip text from the topic key with "_tip" appended;
                    // owned looks get an empty text.
                    e.Tooltip.m_text = look != null ? "" : Localization.instance.Localize(topicKey + "_tip");
                }
            }

            s_emptyText.gameObject.SetActive(Known.Count == 0);
            if (Known.Count == 0)
            {
                s_emptyText.text = Localization.instance.Localize("$jalvator_es_look_empty");
                RectTransform rect = s_emptyText.rectTransform;
                // The empty message fills the area below the first row, which still holds the two
                // fixed cells.
                rect.sizeDelta = new Vector2(area.x - 20f, area.y - pitch - 20f);
                rect.anchoredPosition = new Vector2(10f, -(top + pitch));
            }

            s_prev.gameObject.SetActive(pages);
            s_next.gameObject.SetActive(pages);
            s_pageText.gameObject.SetActive(pages);
            if (pages)
            {
                // The bottom row has prev in the first column, next in the third and the page
                // label spanning the gap between them; with a pitch of 72 and cells of 66 the
                // label is 78 wide.
                float y = -(top + (rows - 1) * pitch);
                PlaceSmall((RectTransform)s_prev.transform, left, y, cell);
                PlaceSmall((RectTransform)s_next.transform, left + 2f * pitch, y, cell);
                RectTransform middle = s_pageText.rectTransform;
                middle.sizeDelta = new Vector2(3f * pitch - gap - 2f * cell, cell);
                middle.anchoredPosition = new Vector2(left + cell, y);
                s_pageText.text = (s_page + 1) + " / " + pageCount;
                // Each button is disabled at its end of the page range.
                s_prev.interactable = s_page > 0;
                s_next.interactable = s_page < pageCount - 1;
            }

            s_window.SetAsLastSibling(); // over the tiles placed after it
            s_window.gameObject.SetActive(true);
        }

        private static void PlaceSmall(RectTransform rect, float x, float y, float cell)
        {
            rect.sizeDelta = new Vector2(cell, cell);
            rect.anchoredPosition = new Vector2(x, y);
        }

        private static Color BackColor()
        {
            Color color = s_style != null ? s_style.color : new Color(0f, 0f, 0f, 0.35f);
            // The cell background's alpha is raised to at least 0.6.
            color.a = Mathf.Max(color.a, 0.6f);
            return color;
        }

        private static Entry NewEntry()
        {
            Entry entry = new Entry();
            entry.Go = new GameObject("Look", typeof(RectTransform));
            RectTransform rect = (RectTransform)entry.Go.transform;
            rect.SetParent(s_window, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);

            entry.Back = entry.Go.AddComponent<Image>();
            if (s_style != null && s_style.sprite != null)
            {
                entry.Back.sprite = s_style.sprite;
                entry.Back.type = s_style.type;
                entry.Back.pixelsPerUnitMultiplier = s_style.pixelsPerUnitMultiplier;
            }
            entry.Button = entry.Go.AddComponent<Button>();
            entry.Button.targetGraphic = entry.Back;
            // The listener captures this cell, so Choose reads the Look and Hidden values that the
            // latest Fill wrote to it.
            entry.Button.onClick.AddListener(delegate { Choose(entry); });

            GameObject iconGO = new GameObject("Icon", typeof(RectTransform));
            RectTransform icon = (RectTransform)iconGO.transform;
            icon.SetParent(rect, false);
            icon.anchorMin = Vector2.zero;
            icon.anchorMax = Vector2.one;
            icon.offsetMin = new Vector2(6f, 6f);
            icon.offsetMax = new Vector2(-6f, -6f);
            entry.Icon = iconGO.AddComponent<Image>();
            entry.Icon.preserveAspect = true;
            // The icon takes no raycasts, so clicks reach the cell's button.
            entry.Icon.raycastTarget = false;

            if (s_tooltipPrefab != null)
            {
                entry.Tooltip = entry.Go.AddComponent<UITooltip>();
                entry.Tooltip.m_tooltipPrefab = s_tooltipPrefab;
                // Tooltips anchor to the slot panel grid's tooltip anchor when that grid exists.
                entry.Tooltip.m_anchor = SlotPanel.Grid != null ? SlotPanel.Grid.m_tooltipAnchor : null;
            }
            Entries.Add(entry);
            return entry;
        }

        private static void Choose(Entry entry)
        {
            Player player = Player.m_localPlayer;
            if (player != null && Index >= 0)
                Appearance.Set(player, Index, entry.Hidden ? Appearance.HiddenValue : (entry.Look != null ? entry.Look.name : null));
            Close();
        }

        private static Button PageButton(string name, string label, int step)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(s_window, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            Image back = go.AddComponent<Image>();
            back.color = BackColor();
            if (s_style != null && s_style.sprite != null)
            {
                back.sprite = s_style.sprite;
                back.type = s_style.type;
                back.pixelsPerUnitMultiplier = s_style.pixelsPerUnitMultiplier;
            }
            Button button = go.AddComponent<Button>();
            button.targetGraphic = back;
            // Steps the page by one either way; Fill clamps it to the valid range.
            button.onClick.AddListener(delegate { s_page += step; Fill(); });

            TMP_Text arrow = Text(name + "Label", 22f, TextAlignmentOptions.Center, rect);
            arrow.text = label;
            RectTransform arrowRect = arrow.rectTransform;
            arrowRect.anchorMin = Vector2.zero;
            arrowRect.anchorMax = Vector2.one;
            arrowRect.offsetMin = arrowRect.offsetMax = Vector2.zero;
            return button;
        }

        private static TMP_Text Text(string name, float size, TextAlignmentOptions alignment, RectTransform parent = null)
        {
            // A copy of the slot text template, so it keeps that font.
            TMP_Text text = UnityEngine.Object.Instantiate(s_textTemplate, parent != null ? (Transform)parent : s_window, false);
            text.name = name;
            text.gameObject.SetActive(true);
            text.raycastTarget = false;
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.Normal;
            RectTransform rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            return text;
        }

        /// <summary>
        /// One pooled picker cell; Look and Hidden are rewritten on each Fill and read by Choose.
        /// </summary>
        private sealed class Entry
        {
            internal GameObject Go;
            internal Image Back, Icon;
            internal UITooltip Tooltip;
            internal Button Button;
            internal GameObject Look;
            internal bool Hidden;
        }
    }
}
