/*
 * Adds a pinned-builds calculator tab to the build menu. The tab lists the pinned pieces, and a
 * strip under them totals the resources those pieces need against what the local player carries. A
 * Harmony postfix on BuildUi.Update runs Sync every frame. Sync builds the tab button, the strip
 * and the header band once per BuildUi, appends the tab to the UI's three parallel tab lists,
 * resizes the piece view around the strip, and rebuilds the totals when Pinned.Version changes.
 * Other patches draw count and trash badges on the piece buttons and turn piece clicks into an
 * amount prompt. Guard switches the feature off after the first exception, and all state is shared
 * through static fields.
 */
using System;
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Pins
{
    [HarmonyPatch]
    internal static class CalculatorTab
    {
        /// <summary>
        /// These names let Build find and destroy earlier copies, and let Counts and Remove find
        /// badges on the piece buttons by name, so every created object must keep them.
        /// </summary>
        private const string ButtonName = "JALVATOR_PerfectUI_Calculator";
        private const string StripName = "JALVATOR_PerfectUI_CalculatorTotal";
        private const string HeadName = "JALVATOR_PerfectUI_CalculatorHead";
        private const string TrashName = "JALVATOR_PerfectUI_BuildTrash";
        private const string CountName = "JALVATOR_PerfectUI_BuildCount";
        /// <summary>
        /// Cell is the side of one resource cell and Slot is the row pitch and the widest column
        /// pitch. Rows is how many lines the strip shows before it scrolls, and MinGap is the
        /// smallest gap PerLine allows between cells.
        /// </summary>
        private const float Cell = 64f;
        private const float Slot = 70f;
        private const float StripPad = 6f;
        private const float Gap = 6f;
        private const float HeadH = 34f;
        private const float PiecesHeadH = 46f;
        private const float Bar = 14f;
        private const float RefreshEvery = 0.3f;
        private const int Rows = 2;
        private const float MinGap = 3f;
        private static readonly Color Enough = new Color(0.62f, 0.86f, 0.45f, 1f);
        private static readonly Color Missing = new Color(1f, 0.45f, 0.38f, 1f);

        /// <summary>
        /// These four lists are indexed together: Items[i] and Needs[i] are one resource and its
        /// total, and Icons[i] and Texts[i] are the cell that shows it. Totals rebuilds Items and
        /// Needs, and the cell pool only grows until Remove clears it, so Icons.Count is at least
        /// Items.Count.
        /// </summary>
        private static readonly List<Image> Icons = new List<Image>();
        private static readonly List<TMP_Text> Texts = new List<TMP_Text>();
        private static readonly List<ItemDrop> Items = new List<ItemDrop>();
        private static readonly List<int> Needs = new List<int>();

        private static BuildUi _ui;
        private static Button _button;
        private static TabHandler.Tab _tab;
        private static CalculatorPieceList _list;
        private static RectTransform _strip;
        private static RectTransform _cells;
        private static RectTransform _head;
        private static ScrollRect _scroll;
        private static TMP_Text _title;
        /// <summary>
        /// Compared with Time.unscaledTime, so the refresh throttle keeps running when the game's
        /// time scale changes.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Set by Guard on the first exception. Nothing in this class clears it, so the tab stays
        /// off after a failure.
        /// </summary>
        private static bool _failed;
        private static bool _countsShown;
        /// <summary>
        /// The piece view's original bottom and top offsets, captured while the strip is shown so
        /// Strip can restore them. NaN means nothing is captured.
        /// </summary>
        private static float _viewBottom = float.NaN;
        private static float _viewTop = float.NaN;
        /// <summary>
        /// The Pinned.Version that the totals were last built for. A value of -1 forces a rebuild
        /// the next time the tab is current.
        /// </summary>
        private static int _version = -1;
        private static Sprite _trashSprite;
        private static readonly Color TrashOff = new Color(0.93f, 0.89f, 0.8f, 0.6f);
        private static readonly Color TrashHot = new Color(1f, 0.45f, 0.38f, 1f);

        internal static bool Shows(BuildUi ui) { return ui != null && Current(ui); }

        /// <summary>
        /// True only when the selected piece list is this tab's list. The range checks keep the
        /// index lookup from throwing when m_currentPieceList is -1 or stale.
        /// </summary>
        private static bool Current(BuildUi ui)
        {
            return _list != null && ui.m_currentPieceList >= 0
                && ui.m_currentPieceList < ui.m_pieceLists.Count
                && ui.m_pieceLists[ui.m_currentPieceList] == _list;
        }

        /// <summary>
        /// Runs after the game's own per-frame Update, so the tab, the strip and the layout are
        /// checked again every frame.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "Update")]
        private static void Update_Postfix(BuildUi __instance) { Guard(() => Sync(__instance)); }

        /// <summary>
        /// Runs each time the game redraws its piece buttons, which would otherwise drop the badges
        /// that Counts draws.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void UpdatePieceButtons_Postfix(BuildUi __instance) { Guard(() => Counts(__instance)); }

        /// <summary>
        /// Every patch that works on the UI goes through this wrapper. After one exception it logs,
        /// tears the tab down and skips all later calls.
        /// </summary>
        private static void Guard(Action action)
        {
            if (_failed) { return; }
            try { action(); }
            catch (Exception error)
            {
                _failed = true;
                PerfectUIPlugin.Log.LogError("Calculator tab failed: " + error);
                Remove();
            }
        }

        private static void Sync(BuildUi ui)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            // Pins are loaded on every frame before the wanted check, so Pinned.BuildPins matches
            // the current player.
            Pinned.Load(player);
            bool wanted = ModConfig.PinBuilds.Value && Pinned.BuildPins.Count > 0;
            // The tab is rebuilt when the game hands over a different BuildUi or when the button
            // is gone. If Build finds no host button or panel it leaves _button null, the next
            // line returns, and the build is tried again on the next frame.
            if (wanted && (_ui != ui || _button == null)) { Build(ui); }
            if (_button == null) { return; }
            if (!wanted) { Unlist(ui); return; }

            // The list, the button and the tab are appended together, so the new tab has the same
            // index in all three game lists. The button is disabled if the handler's selection
            // already points at that last index.
            if (!ui.m_pieceLists.Contains(_list))
            {
                ui.m_pieceLists.Add(_list);
                ui.m_tabButtons.Add(_button);
                ui.m_tabHandler.m_tabs.Add(_tab);
                _button.interactable = ui.m_tabHandler.m_selected != ui.m_tabHandler.m_tabs.Count - 1;
                _button.gameObject.SetActive(true);
            }

            // Strip runs before Totals here, so a changed strip height takes effect through the
            // next frame's Strip call.
            bool current = Current(ui);
            Strip(ui, current);
            // Totals are rebuilt only when the pins changed while the tab is shown.
            // UpdatePieceButtons redraws the badges, and setting _nextRefresh to 0 makes the
            // inventory counts below refresh in this same frame.
            if (current && _version != Pinned.Version)
            {
                _version = Pinned.Version;
                Totals();
                ui.UpdatePieceButtons();
                _nextRefresh = 0f;
            }
            // Inventory counts are refreshed at most every RefreshEvery seconds. For example, a
            // refresh at time 10.0 schedules the next one for 10.3.
            if (current && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshEvery;
                Refresh(player);
            }
        }

        /// <summary>
        /// Takes the tab out of all three game lists and puts the layout back. If the tab was
        /// selected, or an index now points past the end of its list, the UI falls back to piece
        /// list 0.
        /// </summary>
        private static void Unlist(BuildUi ui)
        {
            if (ui == null || _list == null) { return; }
            int index = ui.m_pieceLists.IndexOf(_list);
            if (index < 0) { return; }
            bool wasCurrent = ui.m_currentPieceList == index;
            // Runs before the removal, so the piece view gets its original offsets back while the
            // strip and head are still known.
            Strip(ui, false);
            ui.m_pieceLists.RemoveAt(index);
            ui.m_tabButtons.Remove(_button);
            ui.m_tabHandler.m_tabs.Remove(_tab);
            if (_button != null)
            {
                _button.interactable = true;
                _button.gameObject.SetActive(false);
            }
            if (wasCurrent || ui.m_currentPieceList >= ui.m_pieceLists.Count
                || ui.m_tabHandler.m_selected >= ui.m_tabHandler.m_tabs.Count)
            {
                ui.SelectPieceList(0, false);
            }
            // Makes the totals rebuild when the tab is listed and shown again.
            _version = -1;
        }

        /// <summary>
        /// Creates the tab from scratch for one BuildUi. It clones the first tab button as the tab
        /// button, builds the resource strip under the piece view and the "pieces" header band
        /// above it, and leaves the strip and the band hidden until Strip shows them.
        /// </summary>
        private static void Build(BuildUi ui)
        {
            Remove();
            // The first tab button serves as the template, and the parent of the piece view is the
            // panel that receives the strip and the header.
            Button host = ui.m_tabButtons != null && ui.m_tabButtons.Count > 0 ? ui.m_tabButtons[0] : null;
            Transform panel = ui.m_pieceView != null ? ui.m_pieceView.parent : null;
            if (host == null || panel == null) { return; }

            // clear leftovers from a UI that survived
            Transform[] stale = { ui.m_tabContainer.Find(ButtonName), panel.Find(StripName), panel.Find(HeadName) };
            // Remove frees objects with the deferred Destroy, so the objects it just released can
            // still be found here by name. DestroyImmediate removes them before the new clones are
            // named the same way.
            foreach (Transform s in stale) { if (s != null) { UnityEngine.Object.DestroyImmediate(s.gameObject); } }

            _ui = ui;
            _list = new CalculatorPieceList(Translations.Get(Translations.Key.BuildCalculator));

            GameObject clone = UnityEngine.Object.Instantiate(host.gameObject, ui.m_tabContainer, false);
            clone.name = ButtonName;
            Revert.Own(clone);
            Transform badge = clone.transform.Find("JALVATOR_PerfectUI_New");
            if (badge != null) { UnityEngine.Object.DestroyImmediate(badge.gameObject); }

            _button = clone.GetComponent<Button>();
            // A new event replaces the onClick listeners copied from the host, so the clone only
            // selects this tab.
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(() =>
            {
                int index = ui.m_pieceLists.IndexOf(_list);
                if (index >= 0) { ui.SelectPieceList(index, false); }
            });
            _button.interactable = true;
            TMP_Text text = clone.GetComponentInChildren<TMP_Text>(true);
            if (text != null) { text.text = _list.DisplayName; }
            // The three text colors are copied from the host button's ButtonTextColor.
            ButtonTextColor colors = clone.GetComponent<ButtonTextColor>();
            if (colors != null)
            {
                ButtonTextColor colorsSource = host.GetComponent<ButtonTextColor>();
                if (colorsSource != null)
                {
                    colors.m_defaultColor = colorsSource.m_defaultColor;
                    colors.m_defaultMeshColor = colorsSource.m_defaultMeshColor;
                    colors.m_disabledColor = colorsSource.m_disabledColor;
                }
            }
            clone.transform.SetAsLastSibling();
            // The clone stays hidden until Sync appends the tab to the game lists.
            clone.SetActive(false);

            // The tab handler's click selects the list only when it is not already current, which
            // avoids selecting the same list twice.
            UnityEngine.Events.UnityEvent onClick = new UnityEngine.Events.UnityEvent();
            onClick.AddListener(() =>
            {
                int index = ui.m_pieceLists.IndexOf(_list);
                if (index >= 0 && ui.m_currentPieceList != index) { ui.SelectPieceList(index, false); }
            });
            _tab = new TabHandler.Tab { m_button = _button, m_page = null, m_default = false, m_onClick = onClick };

            // The strip is anchored to the panel's bottom edge and stretches across its width.
            // Totals sets its height and Strip sets its offsets.
            _strip = Ui.Rect(StripName, panel);
            _strip.anchorMin = new Vector2(0f, 0f);
            _strip.anchorMax = new Vector2(1f, 0f);
            _strip.pivot = new Vector2(0.5f, 0f);
            RectTransform back = Ui.Rect("Back", _strip);
            back.anchorMin = Vector2.zero;
            back.anchorMax = Vector2.one;
            back.offsetMin = Vector2.zero;
            // The backdrop fills the strip except the top HeadH band, where the title sits.
            back.offsetMax = new Vector2(0f, -HeadH);
            Image backDrop = back.gameObject.AddComponent<Image>();
            // The backdrop takes its look from the first Image under the piece view and falls back
            // to a translucent black.
            Image hostBack = ui.m_pieceView.GetComponentInChildren<Image>(true);
            if (hostBack != null)
            {
                backDrop.sprite = hostBack.sprite;
                backDrop.type = hostBack.type;
                backDrop.color = hostBack.color;
                backDrop.pixelsPerUnitMultiplier = hostBack.pixelsPerUnitMultiplier;
            }
            else { backDrop.color = new Color(0f, 0f, 0f, 0.39f); }
            backDrop.raycastTarget = false;

            _title = Heading(_strip, Translations.Get(Translations.Key.BuildPinTotal));
            // Heading returns the label, and the label's parent is the band itself. That band,
            // with the clear button, becomes the header shown above the piece view.
            _head = (RectTransform)Heading(panel, Translations.Get(Translations.Key.BuildCalcPieces), PiecesHeadH).transform.parent;
            _head.name = HeadName;
            ClearButton.Make(_head);
            _head.gameObject.SetActive(false);

            // The viewport is inset by StripPad on every side and sits below the heading.
            // RectMask2D clips the cells to it, and ScrollRect scrolls them vertically only.
            RectTransform viewport = Ui.Rect("Area", _strip);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(StripPad, StripPad);
            viewport.offsetMax = new Vector2(-StripPad, -(HeadH + StripPad));
            viewport.gameObject.AddComponent<RectMask2D>();
            Ui.Image(viewport, Sprites.Pixel, Palette.Clear, true);
            _scroll = viewport.gameObject.AddComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 30f;

            // The content is anchored to the viewport's top edge. Totals sets its height, and the
            // cells are placed at negative y from that edge.
            _cells = Ui.Rect("Cells", viewport);
            _cells.anchorMin = new Vector2(0f, 1f);
            _cells.anchorMax = new Vector2(1f, 1f);
            _cells.pivot = new Vector2(0.5f, 1f);
            _cells.sizeDelta = Vector2.zero;
            _scroll.content = _cells;
            _scroll.viewport = viewport;
            Widgets.Scrollbar(_scroll, 2f, false);
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The strip starts hidden with no captured offsets, and _version = -1 makes the first
            // shown frame build the totals.
            _strip.gameObject.SetActive(false);
            _viewBottom = float.NaN;
            _version = -1;
        }

        /// <summary>
        /// Builds a titled band of the given height at the top of the parent, with a one-pixel rule
        /// along its bottom. A band placed in the strip is named "Head", and any other band gets
        /// HeadName so Build can find it by name. When a tab button exists, the label copies its
        /// font, material, size, style and spacing; otherwise it gets the shadow material.
        /// </summary>
        private static TMP_Text Heading(Transform parent, string text, float height = HeadH)
        {
            RectTransform band = parent == _strip ? Ui.Rect("Head", parent) : Ui.Rect(HeadName, parent);
            band.anchorMin = new Vector2(0f, 1f);
            band.anchorMax = new Vector2(1f, 1f);
            band.pivot = new Vector2(0.5f, 1f);
            band.offsetMin = new Vector2(0f, -height);
            band.offsetMax = Vector2.zero;
            TMP_Text label = Ui.Label("Text", band, text, Fonts.Heading, 17f, Palette.Accent,
                TextAlignmentOptions.MidlineLeft, 1f);
            Ui.Stretch(label.rectTransform, StripPad, StripPad, 2f, 0f);
            TMP_Text host = _button != null ? _button.GetComponentInChildren<TMP_Text>(true) : null;
            if (host != null)
            {
                label.font = host.font;
                label.fontSharedMaterial = host.fontSharedMaterial;
                // With auto sizing on, the host's largest size is used, because its fontSize field
                // may not be the size it shows.
                label.fontSize = host.enableAutoSizing ? host.fontSizeMax : host.fontSize;
                label.fontStyle = host.fontStyle;
                label.characterSpacing = host.characterSpacing;
            }
            else { Shadow(label); }
            RectTransform rule = Ui.Rect("Rule", band);
            rule.anchorMin = new Vector2(0f, 0f);
            rule.anchorMax = new Vector2(1f, 0f);
            rule.pivot = new Vector2(0.5f, 0f);
            rule.offsetMin = new Vector2(0f, 0f);
            rule.offsetMax = new Vector2(0f, 1f);
            Ui.Image(rule, Sprites.Pixel, Palette.WithAlpha(Palette.Accent, 0.3f), false);
            return label;
        }

        /// <summary>
        /// When on, the piece view's bottom is raised by the strip height plus a 6-unit gap and its
        /// top is lowered by PiecesHeadH, and the strip and the head fill the freed space. For
        /// example, an original bottom of 20 and a strip of 180 give a view bottom of 206, with the
        /// strip spanning 20 to 200. When off, the captured offsets are restored and cleared, so
        /// the next show captures them again.
        /// </summary>
        private static void Strip(BuildUi ui, bool on)
        {
            if (_strip == null) { return; }
            RectTransform view = ui.m_pieceView;
            if (on)
            {
                // The original offsets are captured only once, so this per-frame call keeps
                // measuring from the untouched layout and not from its own earlier shift.
                if (float.IsNaN(_viewBottom)) { _viewBottom = view.offsetMin.y; }
                float band = _strip.sizeDelta.y;
                const float bandGap = 6f;
                // The offsets are only written when they differ, so an unchanged layout is not
                // marked dirty on every frame.
                if (!Mathf.Approximately(view.offsetMin.y, _viewBottom + band + bandGap))
                {
                    view.offsetMin = new Vector2(view.offsetMin.x, _viewBottom + band + bandGap);
                }
                _strip.offsetMin = new Vector2(view.offsetMin.x, _viewBottom);
                _strip.offsetMax = new Vector2(view.offsetMax.x, _viewBottom + band);
                if (!_strip.gameObject.activeSelf) { _strip.gameObject.SetActive(true); }

                if (float.IsNaN(_viewTop)) { _viewTop = view.offsetMax.y; }
                if (!Mathf.Approximately(view.offsetMax.y, _viewTop - PiecesHeadH))
                {
                    view.offsetMax = new Vector2(view.offsetMax.x, _viewTop - PiecesHeadH);
                }
                _head.offsetMin = new Vector2(view.offsetMin.x, _viewTop - PiecesHeadH);
                _head.offsetMax = new Vector2(view.offsetMax.x, _viewTop);
                if (!_head.gameObject.activeSelf) { _head.gameObject.SetActive(true); }
            }
            else
            {
                if (!float.IsNaN(_viewBottom)) { view.offsetMin = new Vector2(view.offsetMin.x, _viewBottom); }
                if (!float.IsNaN(_viewTop)) { view.offsetMax = new Vector2(view.offsetMax.x, _viewTop); }
                _viewBottom = _viewTop = float.NaN;
                if (_strip.gameObject.activeSelf) { _strip.gameObject.SetActive(false); }
                if (_head != null && _head.gameObject.activeSelf) { _head.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Sums the resource needs of every pinned piece, merged by ItemDrop. For example, pin A
        /// with count 3 needing 2 wood and pin B with count 1 needing 4 wood give 3×2 + 1×4 = 10
        /// wood. Totals then lays out one cell per resource and sizes the strip.
        /// </summary>
        private static void Totals()
        {
            Items.Clear();
            Needs.Clear();
            foreach (Pinned.BuildPin pin in Pinned.BuildPins)
            {
                // A pin whose prefab cannot be found, or which has no Piece or no requirements,
                // adds nothing.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pin.Piece) : null;
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece?.m_resources == null) { continue; }
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    // Empty requirements and amounts of zero or less are skipped, so no cell ever
                    // shows a need of 0.
                    if (req?.m_resItem == null || req.m_amount <= 0) { continue; }
                    int slot = Items.IndexOf(req.m_resItem);
                    if (slot < 0) { Items.Add(req.m_resItem); Needs.Add(req.m_amount * pin.Count); }
                    else { Needs[slot] += req.m_amount * pin.Count; }
                }
            }

            // New cells are added until there is one per resource, and cells beyond Items.Count
            // are hidden below.
            while (Icons.Count < Items.Count) { MakeCell(); }

            // The width comes from the piece view, which matches the strip's width, minus the
            // padding on both sides. 800 is used when no UI is known.
            float width = (_ui != null ? _ui.m_pieceView.rect.width : 800f) - StripPad * 2f;
            // For example, a width of 788 fits (788+3)/(64+3) ≈ 11.8, so 11 per line, and 25
            // resources need ceil(25/11) = 3 lines.
            int perLine = PerLine(width);
            int lines = Math.Max(1, (Items.Count + perLine - 1) / perLine);
            // With more than Rows lines the scrollbar shows, so the columns are recounted for the
            // narrower width.
            if (lines > Rows)
            {
                // leave room for the scrollbar
                width -= Bar;
                perLine = PerLine(width);
                lines = Math.Max(1, (Items.Count + perLine - 1) / perLine);
            }
            // The columns are spread to fill the width, but never wider than Slot. For example, a
            // width of 690 gives 10 per line and a step of (690−64)/9 ≈ 69.6, while 788 gives
            // (788−64)/10 = 72.4, which is capped at 70.
            float step = perLine > 1 ? Mathf.Min(Slot, (width - Cell) / (perLine - 1)) : Slot;

            for (int i = 0; i < Icons.Count; i++)
            {
                RectTransform cellRect = (RectTransform)Icons[i].transform.parent;
                bool used = i < Items.Count;
                if (cellRect.gameObject.activeSelf != used) { cellRect.gameObject.SetActive(used); }
                if (!used) { continue; }
                // A cell goes to column i % perLine and row i / perLine. For example, i = 12 with
                // 11 per line lands at (step, −70).
                cellRect.anchoredPosition = new Vector2((i % perLine) * step, -(i / perLine) * Slot);
                Icons[i].sprite = Items[i].m_itemData.GetIcon();
            }
            // The content's height covers every line, for example 64 + 2×70 = 204 for 3 lines. The
            // strip's height is capped at Rows lines: 34 + 2×70 + 6 = 180. That leaves a 134-unit
            // viewport, exactly two lines of 64 + 70.
            _cells.sizeDelta = new Vector2(0f, Cell + (lines - 1) * Slot);
            _cells.anchoredPosition = Vector2.zero;
            _strip.sizeDelta = new Vector2(0f, HeadH + Mathf.Min(lines, Rows) * Slot + StripPad);
        }

        /// <summary>
        /// Finds the background image of a game piece button: the button's target graphic if it is
        /// an Image, otherwise the Image on the piece button's own object. Returns null when there
        /// is no UI or no piece button.
        /// </summary>
        private static Image PieceBack()
        {
            BuildUiPieceButton host = _ui != null ? _ui.GetComponentInChildren<BuildUiPieceButton>(true) : null;
            if (host == null) { return null; }
            Image target = host.m_button != null ? host.m_button.targetGraphic as Image : null;
            return target != null ? target : host.GetComponent<Image>();
        }

        /// <summary>
        /// Counts how many cells fit when each gap is at least MinGap. n cells need 64n + 3(n−1),
        /// so (width+3)/(64+3) is floored. At least 1 is returned even for a width under one cell.
        /// </summary>
        private static int PerLine(float width)
        {
            return Mathf.Max(1, Mathf.FloorToInt((width + MinGap) / (Cell + MinGap)));
        }

        /// <summary>
        /// Adds one display-only resource cell to the pool. It clones the inventory grid's element,
        /// strips its interactive components, hides its overlay markers and restyles the background
        /// after a piece button. Without that prefab it draws a plain rounded box. The cell's
        /// CellTip index is its position in the pool.
        /// </summary>
        private static void MakeCell()
        {
            // Clone the game's own slot so the box style follows the game and the active skin.
            GameObject prefab = InventoryGui.instance != null && InventoryGui.instance.m_playerGrid != null
                ? InventoryGui.instance.m_playerGrid.m_elementPrefab
                : null;
            RectTransform rect;
            Image icon;
            TMP_Text amount;
            if (prefab != null)
            {
                GameObject made = UnityEngine.Object.Instantiate(prefab, _cells, false);
                made.name = "Res" + Icons.Count;
                Revert.Own(made);
                Button slotButton = made.GetComponent<Button>();
                if (slotButton != null)
                {
                    Image slotImage = made.GetComponent<Image>();
                    if (slotImage != null && slotButton.transition == Selectable.Transition.ColorTint)
                    {
                        // The Button is destroyed below and will stop tinting this image, so its
                        // normal tint is multiplied into the color here. When a piece button
                        // background is found, the color is overwritten again further down.
                        slotImage.color *= slotButton.colors.normalColor * slotButton.colors.colorMultiplier;
                    }
                }
                // Pick up the game's slot chrome as it is now, so every skin decides its own look.
                Image back = made.GetComponent<Image>();
                // The piece button's sprite and color replace the slot's own, and a ColorTint
                // normal color on that source is multiplied in the same way.
                if (back != null)
                {
                    Image source = PieceBack();
                    if (source != null)
                    {
                        back.sprite = source.sprite;
                        back.type = source.type;
                        back.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                        Color tint = source.color;
                        Button sourceButton = source.GetComponent<Button>();
                        if (sourceButton != null && sourceButton.targetGraphic == source && sourceButton.transition == Selectable.Transition.ColorTint)
                        {
                            tint *= sourceButton.colors.normalColor * sourceButton.colors.colorMultiplier;
                        }
                        back.color = tint;
                    }
                }
                // These components are removed so the cell reacts only to CellTip and cannot be
                // dragged, clicked or bound to inventory logic.
                foreach (Type remove in new[] { typeof(ButtonSfx), typeof(UIDragHandler), typeof(UIInputHandler),
                                                typeof(UITooltip), typeof(Button), typeof(InventoryElement) })
                {
                    Component part = made.GetComponent(remove);
                    if (part != null) { UnityEngine.Object.DestroyImmediate(part); }
                }
                // Named child markers from the inventory slot are turned off when present, and
                // missing ones are ignored.
                string[] marks = { "equiped", "queued", "durability", "binding", "quality",
                                   "selected", "noteleport", "foodicon", "dropFocus" };
                foreach (string mark in marks)
                {
                    Transform t = made.transform.Find(mark);
                    if (t != null) { t.gameObject.SetActive(false); }
                }

                rect = (RectTransform)made.transform;
                // The prefab must have "icon" and "amount" children. If either is missing, the
                // exception reaches Guard, which turns the tab off.
                icon = made.transform.Find("icon").GetComponent<Image>();
                amount = made.transform.Find("amount").GetComponent<TMP_Text>();
                // squeeze long counts like 123/4566 so they do not spill across the cell
                amount.enableAutoSizing = true;
                amount.fontSizeMin = 10f;
                amount.fontSizeMax = amount.fontSize;
            }
            else
            {
                rect = Ui.Rect("Res" + Icons.Count, _cells);
                Widgets.RoundedImage(rect, Palette.WithAlpha(Palette.Surface, 0.8f), 6f, false);
                icon = Ui.Image(Ui.Stretch(Ui.Rect("icon", rect), 6f, 6f, 6f, 10f), null, Color.white, false);
                icon.preserveAspect = true;
                amount = Ui.Label("amount", rect, "", Fonts.Heading, 14f, Palette.Ink, TextAlignmentOptions.Bottom, 0f);
                Ui.Stretch(amount.rectTransform, 0f, 0f, 0f, 0f);
            }
            // The top-left pivot and anchor make the positions set by Totals offsets from the
            // content's top-left corner.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(Cell, Cell);

            // The background must accept raycasts for CellTip to receive pointer events.
            Image hit = rect.GetComponent<Image>();
            if (hit != null) { hit.raycastTarget = true; }
            rect.gameObject.AddComponent<CellTip>().Index = Icons.Count;

            rect.localScale = Vector3.one;
            Icons.Add(icon);
            Texts.Add(amount);
        }

        /// <summary>
        /// Writes "have/need" in each used cell, green when the inventory holds enough and red
        /// otherwise. For example, 7 of 10 shows "7/10" in red. Items are counted by their shared
        /// name, so every stack of that item counts.
        /// </summary>
        private static void Refresh(Player player)
        {
            Inventory inv = player.GetInventory();
            for (int i = 0; i < Items.Count; i++)
            {
                int have = inv.CountItems(Items[i].m_itemData.m_shared.m_name);
                Texts[i].text = have + "/" + Needs[i];
                Texts[i].color = have >= Needs[i] ? Enough : Missing;
            }
        }

        /// <summary>
        /// While the calculator tab is shown, clicking a piece opens the amount prompt instead of
        /// selecting the piece. Returning false skips the game's handler even when the prompt
        /// throws, and a failure here is logged without switching the tab off.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(BuildUiPieceButton), "OnClickButton")]
        private static bool OnClickButton_Prefix(BuildUiPieceButton __instance)
        {
            if (_failed || __instance == null || __instance.Piece == null || !Shows(__instance.m_buildUi))
            {
                return true;
            }
            try { BuildPinButton.AskAmount((RectTransform)__instance.m_buildUi.transform,
                                           BuildPinButton.PrefabOf(__instance.Piece), __instance.Piece, false); }
            catch (Exception error) { PerfectUIPlugin.Log.LogError("Calculator click failed: " + error); }
            return false;
        }

        /// <summary>
        /// Shows the piece's localized name with the given hint above the hovered element. Nothing
        /// is shown when the button has no piece or no UI.
        /// </summary>
        private static void Tip(RectTransform over, BuildUiPieceButton button, Translations.Key what)
        {
            if (button == null || button.Piece == null || button.m_buildUi == null) { return; }
            CategoryTip.Show(InventoryGui.instance, over, Localization.instance.Localize(button.Piece.m_name),
                             Translations.Get(what), true, false, true, button.m_buildUi.transform);
        }

        /// <summary>
        /// Searches every loaded sprite by name and caches the first match. A miss is not cached,
        /// so later calls search again, and callers fall back to the plain pixel sprite.
        /// </summary>
        private static Sprite TrashSprite()
        {
            if (_trashSprite != null) { return _trashSprite; }
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == "trash_icon") { return _trashSprite = sprite; }
            }
            return null;
        }

        /// <summary>
        /// Draws a count label and a trash icon on each piece button whose piece is pinned, and
        /// hides the favorite star on those buttons. When the tab stops being current, one more
        /// pass runs with show false, so every count is 0 and all badges are hidden. After that,
        /// calls return early until the tab is shown again.
        /// </summary>
        private static void Counts(BuildUi ui)
        {
            bool show = Current(ui);
            if (!show && !_countsShown) { return; }
            _countsShown = show;
            foreach (BuildUiPieceButton button in ui.m_pieceButtons)
            {
                if (button == null) { continue; }
                Transform mark = button.transform.Find(CountName);
                // The count is 0 when the tab is not shown or the button has no piece, so the
                // branch below hides that button's badges.
                int count = show && button.Piece != null ? Pinned.BuildCount(BuildPinButton.PrefabOf(button.Piece)) : 0;
                Transform trash = button.transform.Find(TrashName);
                if (count <= 0)
                {
                    if (mark != null && mark.gameObject.activeSelf) { mark.gameObject.SetActive(false); }
                    if (trash != null && trash.gameObject.activeSelf) { trash.gameObject.SetActive(false); }
                    continue;
                }
                if (trash == null)
                {
                    // An 18×18 icon in the button's top-right corner, inset by 2. It is created
                    // once and found again by name in later passes.
                    RectTransform wrap = Ui.Place(Ui.Rect(TrashName, button.transform), new Vector2(1f, 1f), new Vector2(-2f, -2f), new Vector2(18f, 18f));
                    Image icon = Ui.Image(wrap, TrashSprite() ?? Sprites.Pixel, TrashOff, true);
                    icon.preserveAspect = true;
                    wrap.gameObject.AddComponent<Trash>().Image = icon;
                    trash = wrap;
                }
                // The Trash handler needs the button to know which piece to unpin and where to
                // show its tip. PieceTip adds the click hint on hover.
                trash.GetComponent<Trash>().Button = button;
                if (button.GetComponent<PieceTip>() == null) { button.gameObject.AddComponent<PieceTip>(); }
                // Moved to the last place among the button's children, so it draws above the
                // button's own children.
                trash.SetAsLastSibling();
                if (!trash.gameObject.activeSelf) { trash.gameObject.SetActive(true); }
                if (button.m_favoriteStar != null && button.m_favoriteStar.gameObject.activeSelf)
                {
                    button.m_favoriteStar.gameObject.SetActive(false);
                }
                if (mark == null)
                {
                    TMP_Text made = Ui.Label(CountName, button.transform, "", Fonts.Heading, 15f, Palette.Accent,
                        TextAlignmentOptions.BottomRight, 0f);
                    Ui.Stretch(made.rectTransform, 0f, 4f, 0f, 1f);
                    Shadow(made);
                    mark = made.transform;
                }
                // Shown as, for example, "×3" for three pinned copies.
                mark.GetComponent<TMP_Text>().text = "×" + count;
                mark.SetAsLastSibling();
                if (!mark.gameObject.activeSelf) { mark.gameObject.SetActive(true); }
            }
        }

        private static void Shadow(TMP_Text t)
        {
            Material shadow = Fonts.Shadow(t.font);
            if (shadow != null) { t.fontSharedMaterial = shadow; }
        }

        /// <summary>
        /// Takes the tab out of the game lists, destroys the badges and PieceTip components on the
        /// piece buttons, destroys the button, strip and head, and resets the shared state. Build
        /// calls it first, and Guard calls it on failure. The destruction is deferred, which
        /// Build's name lookup takes into account.
        /// </summary>
        internal static void Remove()
        {
            if (_ui != null)
            {
                Unlist(_ui);
                foreach (Transform mark in _ui.GetComponentsInChildren<Transform>(true))
                {
                    if (mark.name == CountName || mark.name == TrashName)
                    {
                        UnityEngine.Object.Destroy(mark.gameObject);
                    }
                }
                foreach (PieceTip tip in _ui.GetComponentsInChildren<PieceTip>(true))
                {
                    UnityEngine.Object.Destroy(tip);
                }
            }
            if (_button != null) { UnityEngine.Object.Destroy(_button.gameObject); }
            if (_strip != null) { UnityEngine.Object.Destroy(_strip.gameObject); }
            if (_head != null) { UnityEngine.Object.Destroy(_head.gameObject); }
            _button = null;
            _head = null;
            _cells = null;
            _strip = null;
            _scroll = null;
            _title = null;
            Icons.Clear();
            Texts.Clear();
            _tab = null;
            _list = null;
            _ui = null;
            _countsShown = false;
        }

        /// <summary>
        /// Hover handler on each resource cell that shows the item's name with "have / need". The
        /// index check skips cells beyond the current resource list, since the pool can hold more
        /// cells than there are items.
        /// </summary>
        private sealed class CellTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal int Index;

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (Index >= Items.Count || _ui == null || Player.m_localPlayer == null) { return; }
                ItemDrop item = Items[Index];
                int have = Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name);
                CategoryTip.Show(InventoryGui.instance, (RectTransform)transform,
                                 Localization.instance.Localize(item.m_itemData.m_shared.m_name),
                                 have + " / " + Needs[Index], true, false, true, _ui.transform);
            }

            public void OnPointerExit(PointerEventData eventData) { CategoryTip.Hide(transform); }

            /// <summary>
            /// Hides the tip when the cell is deactivated, for example when the strip is hidden, so
            /// no tooltip is left behind.
            /// </summary>
            private void OnDisable() { CategoryTip.Hide(transform); }
        }

        /// <summary>
        /// Handler on a piece button's trash icon. A left click sets that piece's pinned count to
        /// 0, and hovering tints the icon and shows the remove hint.
        /// </summary>
        private sealed class Trash : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            internal BuildUiPieceButton Button;
            internal Image Image;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button != PointerEventData.InputButton.Left) { return; }
                if (Button == null || Button.Piece == null) { return; }
                Pinned.SetBuild(BuildPinButton.PrefabOf(Button.Piece), 0);
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                Image.color = TrashHot;
                Tip((RectTransform)transform, Button, Translations.Key.BuildCalcTrash);
            }

            /// <summary>
            /// After leaving the icon, the piece button's own hint is shown again if its PieceTip
            /// still reports the pointer over the button.
            /// </summary>
            public void OnPointerExit(PointerEventData eventData)
            {
                Image.color = TrashOff;
                CategoryTip.Hide(transform);
                if (Button != null)
                {
                    PieceTip tip = Button.GetComponent<PieceTip>();
                    if (tip != null && tip.Over) { tip.OnPointerEnter(eventData); }
                }
            }

            /// <summary>
            /// Resets the tint and the tip when Counts hides the icon, so it does not come back
            /// highlighted.
            /// </summary>
            private void OnDisable()
            {
                if (Image != null) { Image.color = TrashOff; }
                CategoryTip.Hide(transform);
            }
        }

        /// <summary>
        /// The header band's clear button, which clears every pinned build, plus the hover tip that
        /// explains it.
        /// </summary>
        private sealed class ClearButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal static void Make(RectTransform band)
            {
                // A 160×38 button pinned to the band's right edge and centered vertically, with
                // its anchors and pivot all at (1, 0.5).
                FrostSelectable made = Widgets.Button(band, "Clear", Translations.Get(Translations.Key.BuildCalcClear),
                                                      false, new Vector2(160f, 38f), () => Pinned.ClearBuilds());
                RectTransform rect = (RectTransform)made.transform;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0.5f);
                rect.anchoredPosition = new Vector2(0f, 1f);
                rect.gameObject.AddComponent<ClearButton>();
            }

            public void OnPointerEnter(PointerEventData eventData)
            {
                if (_ui != null)
                {
                    CategoryTip.Show(InventoryGui.instance, (RectTransform)transform,
                                     Translations.Get(Translations.Key.BuildCalcClear),
                                     Translations.Get(Translations.Key.BuildCalcClearTip), true, false, false, _ui.transform);
                }
            }

            public void OnPointerExit(PointerEventData eventData) { CategoryTip.Hide(transform); }

            private void OnDisable() { CategoryTip.Hide(transform); }
        }

        /// <summary>
        /// Added to piece buttons with a pinned count, and shows the click hint while the
        /// calculator tab is shown. Trash reads Over to restore this hint when the pointer moves
        /// back from the icon.
        /// </summary>
        private sealed class PieceTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            internal bool Over;

            public void OnPointerEnter(PointerEventData eventData)
            {
                Over = true;
                BuildUiPieceButton button = GetComponent<BuildUiPieceButton>();
                if (button != null && Shows(button.m_buildUi))
                {
                    Tip((RectTransform)transform, button, Translations.Key.BuildCalcClick);
                }
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                Over = false;
                CategoryTip.Hide(transform);
            }

            /// <summary>
            /// Clears Over as well, so a hidden button never reads as hovered.
            /// </summary>
            private void OnDisable() { Over = false; CategoryTip.Hide(transform); }
        }
    }
}
