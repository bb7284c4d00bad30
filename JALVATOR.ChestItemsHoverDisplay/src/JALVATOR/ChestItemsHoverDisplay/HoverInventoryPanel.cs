/*
 * Shows a hovered source's items as a grid of icon cells on the HUD, inside a panel with a title
 * row. Awake builds the hierarchy once and leaves the panel inactive: a dark background, a
 * vertical layout holding the title text and a GridLayoutGroup. Show takes a HoverSource, polls it
 * and consumes its dirty flags. It redoes layout only when the source, the settings version, the
 * grid shape or the available area changes. Slot views are created lazily, reused and never
 * destroyed, and slots beyond the current grid are deactivated. Hide unbinds the source so the
 * next Show starts from a full redraw.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.ChestItemsHoverDisplay
{
    internal class HoverInventoryPanel : MonoBehaviour
    {
        /// <summary>
        /// Horizontal and vertical allowances that ApplyCellSize subtracts from the available area
        /// before dividing it into cells; PadY is taken together with TitleSize.
        /// </summary>
        private const float PadX = 12f;
        private const float PadY = 16f;
        /// <summary>
        /// Used both as the title's font size and as the title row height, and ApplyCellSize
        /// reserves the same amount of height for it.
        /// </summary>
        private const float TitleSize = 16f;
        private const float CellSpacing = 2f;
        /// <summary>
        /// Lower bound on the cell size, applied after fitting, so a very large grid can make the
        /// panel exceed the configured area.
        /// </summary>
        private const int MinCell = 16;
        private const float HoverTextGap = 6f;

        private RectTransform _root;
        private RectTransform _gridRoot;
        private GridLayoutGroup _grid;
        private TextMeshProUGUI _title;
        /// <summary>
        /// Grows to the largest grid seen and never shrinks; slot i shows the item at x = i %
        /// _gridW, y = i / _gridW.
        /// </summary>
        private List<SlotView> _slots;
        /// <summary>
        /// Indices into _slots whose item has zero durability. Rebuild refills it, and every Show
        /// reads it to pulse those bars.
        /// </summary>
        private readonly List<int> _brokenSlots = new List<int>(8);

        /// <summary>
        /// Background holds the optional magic-rarity image, not the cell's own translucent
        /// backdrop.
        /// </summary>
        private struct SlotView
        {
            public GameObject Go;
            public Image Background;
            public Image Icon;
            public TextMeshProUGUI Count;
            public TextMeshProUGUI Quality;
            public RectTransform Durability;
            public Image DurabilityImage;
        }

        /// <summary>
        /// Fonts, materials and colours captured once in Build, so slots created later match the
        /// first ones.
        /// </summary>
        private struct Style
        {
            public TMP_FontAsset TitleFont;
            public Material TitleMaterial;
            public TMP_FontAsset CountFont;
            public Material CountMaterial;
            public Color CountColor;
            public TextAlignmentOptions CountAlignment;
            public TMP_FontAsset QualityFont;
            public Material QualityMaterial;
            public Color QualityColor;
            public TextAlignmentOptions QualityAlignment;
            public Sprite DurabilitySprite;
            public Color DurabilityColor;
        }

        private Style _style;
        private HoverSource _source;
        /// <summary>
        /// Last grid width, height and area applied; Show compares against them to detect a
        /// reshape.
        /// </summary>
        private int _gridW;
        private int _gridH;
        /// <summary>
        /// Last cell size applied. It starts at 0, and MinCell keeps every computed size above 0,
        /// so the first ApplyCellSize always sets the grid and fonts.
        /// </summary>
        private int _cell;
        private Vector2 _areaSize;
        private bool _built;
        private string _localizedTitle = string.Empty;
        /// <summary>
        /// Show compares this against Plugin.SettingsVersion to decide when to reapply the position
        /// and force a full redraw.
        /// </summary>
        private int _settingsVersion = -1;
        private bool _dirty = true;

        /// <summary>
        /// Prebuilt labels avoid allocating a string per slot on each rebuild. BuildCache("x", 128)
        /// yields 129 entries "x0" to "x128", so a stack of 5 reads "x5"; the quality cache holds
        /// "0" to "16".
        /// </summary>
        private static readonly string[] s_stackCache = BuildCache("x", 128);
        private static readonly string[] s_qualityCache = BuildCache(string.Empty, 16);

        private static string[] BuildCache(string prefix, int n)
        {
            var cache = new string[n + 1];
            for (int i = 0; i <= n; i++) cache[i] = prefix + i;
            return cache;
        }

        private void Awake()
        {
            // Assumes the component sits on a UI object, since the cast throws for a plain
            // Transform.
            _root = (RectTransform)transform;
            _slots = new List<SlotView>(32);
            Build();
        }

        private void OnDestroy()
        {
            // Removes the source's subscription so a destroyed panel leaves no handler on the
            // inventory.
            _source?.Unbind();
            _source = null;
        }

        // Built once against the live hover style (fonts, materials, count/quality colors).
        private void Build()
        {
            // Show also calls Build, so this guard keeps the components from being added twice.
            if (_built) return;
            _built = true;
            _style = FindStyle();

            // Centre anchors make anchoredPosition in ApplyPosition an offset from the parent's
            // centre.
            _root.anchorMin = new Vector2(0.5f, 0.5f);
            _root.anchorMax = new Vector2(0.5f, 0.5f);

            var bg = gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.66f);
            bg.raycastTarget = false;

            // The fitter sizes the panel to the vertical layout's preferred size, which is the
            // title row plus the grid plus padding.
            var fitter = gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var vlg = gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(6, 6, 5, 6);
            vlg.spacing = 5f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            // Children keep their own widths, while heights are driven so the title's
            // LayoutElement height takes effect.
            vlg.childControlWidth = false;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = false;
            vlg.childForceExpandHeight = false;

            _title = NewText("Title", transform, _style.TitleFont, _style.TitleMaterial);
            var titleGo = _title.gameObject;
            _title.fontSize = TitleSize;
            _title.fontStyle = FontStyles.Bold;
            _title.color = Color.white;
            _title.alignment = TextAlignmentOptions.Left;
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            _title.overflowMode = TextOverflowModes.Overflow;
            _title.richText = true;
            _title.raycastTarget = false;

            // Fixes the title row to TitleSize, matching the height ApplyCellSize reserves for it.
            var titleLayout = titleGo.AddComponent<LayoutElement>();
            titleLayout.minHeight = TitleSize;
            titleLayout.preferredHeight = TitleSize;

            var gridGo = new GameObject("Grid", typeof(RectTransform));
            gridGo.transform.SetParent(transform, false);
            _gridRoot = (RectTransform)gridGo.transform;
            var gridFitter = gridGo.AddComponent<ContentSizeFitter>();
            gridFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _grid = gridGo.AddComponent<GridLayoutGroup>();
            _grid.spacing = new Vector2(CellSpacing, CellSpacing);
            _grid.padding = new RectOffset(0, 0, 0, 0);
            _grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            _grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            _grid.childAlignment = TextAnchor.UpperLeft;
            // Show sets the column count to the source width, so cells wrap into rows that mirror
            // the inventory's shape.
            _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _grid.constraintCount = 1;

            // Stays hidden until Show has content to display.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Starts from fixed defaults, then copies the hover-name font and the player inventory
        /// cell's count, quality and durability look. Missing fonts fall back along the chain
        /// quality, then count, then title. If neither the HUD nor the inventory GUI exists, the
        /// fonts stay null and ApplyFont leaves the text defaults.
        /// </summary>
        private static Style FindStyle()
        {
            var s = new Style
            {
                CountColor = Color.white,
                CountAlignment = TextAlignmentOptions.BottomRight,
                QualityColor = new Color(1f, 0.85f, 0.4f),
                QualityAlignment = TextAlignmentOptions.TopRight,
                DurabilityColor = new Color(0.4f, 0.85f, 0.3f),
            };

            var hoverName = Hud.instance != null ? Hud.instance.m_hoverName : null;
            if (hoverName != null)
            {
                s.TitleFont = hoverName.font;
                s.TitleMaterial = hoverName.fontSharedMaterial;
            }

            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            var element = grid != null && grid.m_elementPrefab != null
                ? grid.m_elementPrefab.GetComponent<InventoryElement>() : null;
            if (element != null)
            {
                if (element.m_amount != null)
                {
                    s.CountFont = element.m_amount.font;
                    s.CountMaterial = element.m_amount.fontSharedMaterial;
                    s.CountColor = element.m_amount.color;
                    s.CountAlignment = element.m_amount.alignment;
                }
                if (element.m_quality != null)
                {
                    s.QualityFont = element.m_quality.font;
                    s.QualityMaterial = element.m_quality.fontSharedMaterial;
                    s.QualityColor = element.m_quality.color;
                    s.QualityAlignment = element.m_quality.alignment;
                }
                if (element.m_durability != null && element.m_durability.m_barImage != null)
                {
                    s.DurabilitySprite = element.m_durability.m_barImage.sprite;
                    s.DurabilityColor = element.m_durability.m_barImage.color;
                }
            }

            // Borrows the font and material as a pair so a material is never paired with a
            // different font.
            if (s.CountFont == null)
            {
                s.CountFont = s.TitleFont;
                s.CountMaterial = s.TitleMaterial;
            }
            if (s.QualityFont == null)
            {
                s.QualityFont = s.CountFont;
                s.QualityMaterial = s.CountMaterial;
            }
            return s;
        }

        /// <summary>
        /// A null font leaves the text's default font, and a material is applied only alongside a
        /// font.
        /// </summary>
        private static void ApplyFont(TMP_Text text, TMP_FontAsset font, Material material)
        {
            if (font == null) return;
            text.font = font;
            if (material != null) text.fontSharedMaterial = material;
        }

        /// <summary>
        /// Children are added in draw order: magic background, icon, count, quality and durability
        /// bar, so later ones render on top. The texts start disabled and the bar inactive until
        /// Rebuild decides what the item needs.
        /// </summary>
        private SlotView CreateSlot(int idx)
        {
            var go = new GameObject("Slot" + idx, typeof(RectTransform));
            go.transform.SetParent(_gridRoot, false);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(1f, 1f, 1f, 0.08f);
            bg.raycastTarget = false;

            // Epic Loot's rarity background, under the icon; EpicLootHost.Paint shows it for magic items only.
            var magicGo = new GameObject("MagicBackground", typeof(RectTransform));
            magicGo.transform.SetParent(go.transform, false);
            Stretch((RectTransform)magicGo.transform, 0f);
            var magic = magicGo.AddComponent<Image>();
            magic.raycastTarget = false;
            magicGo.SetActive(false);

            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(go.transform, false);
            Stretch((RectTransform)iconGo.transform, 0f);
            var icon = iconGo.AddComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;

            var count = NewText("Count", go.transform, _style.CountFont, _style.CountMaterial);
            Stretch((RectTransform)count.transform, 2f);
            count.color = _style.CountColor;
            count.alignment = _style.CountAlignment;
            SetupCellText(count);

            var quality = NewText("Quality", go.transform, _style.QualityFont, _style.QualityMaterial);
            Stretch((RectTransform)quality.transform, 2f);
            quality.color = _style.QualityColor;
            quality.alignment = _style.QualityAlignment;
            SetupCellText(quality);

            // Same look as the game's inventory bar, as a strip at the bottom of the cell.
            var durGo = new GameObject("Durability", typeof(RectTransform));
            durGo.transform.SetParent(go.transform, false);
            var dur = (RectTransform)durGo.transform;
            // The bar spans 10% to 90% of the cell width and 4% to 10% of its height; Rebuild
            // moves only anchorMax.x to shorten it.
            dur.anchorMin = new Vector2(0.1f, 0.04f);
            dur.anchorMax = new Vector2(0.9f, 0.1f);
            dur.offsetMin = Vector2.zero;
            dur.offsetMax = Vector2.zero;
            var durImage = durGo.AddComponent<Image>();
            durImage.sprite = _style.DurabilitySprite;
            durImage.color = _style.DurabilityColor;
            durImage.raycastTarget = false;
            durGo.SetActive(false);

            return new SlotView { Go = go, Background = magic, Icon = icon, Count = count, Quality = quality, Durability = dur, DurabilityImage = durImage };
        }

        /// <summary>
        /// Fills the parent, with the inset applied only on the left and right edges.
        /// </summary>
        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, 0f);
            rt.offsetMax = new Vector2(-inset, 0f);
        }

        private static TextMeshProUGUI NewText(string name, Transform parent, TMP_FontAsset font, Material material)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // The object stays inactive while the text component is added and given its font, then
            // is activated already configured.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            ApplyFont(text, font, material);
            go.SetActive(true);
            return text;
        }

        private static void SetupCellText(TextMeshProUGUI text)
        {
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = false;
            // Hidden until Rebuild finds an item that needs this label.
            text.enabled = false;
        }

        public void Hide()
        {
            // Hide before Build has run has nothing to hide.
            if (!_built) return;
            if (gameObject.activeSelf) gameObject.SetActive(false);
            _source?.Unbind();
            _source = null;
            // Forces a full redraw the next time Show is called, even with the same source.
            _dirty = true;
        }

        /// <summary>
        /// Ordered steps: poll the source, consume its flags, apply settings and position, detect a
        /// reshape, rebuild when dirty, then hide or show. The broken-bar pulse runs on every call
        /// where the panel is shown.
        /// </summary>
        public void Show(HoverSource source)
        {
            if (!_built) Build();

            // Switching provider re-syncs everything.
            if (!ReferenceEquals(source, _source))
            {
                // Releases the old source's subscription before taking the new one.
                _source?.Unbind();
                _source = source;
                _dirty = true;
            }

            // Poll runs before the flags are consumed, so a change it detects is handled in this
            // same call.
            source.Poll();
            var titleDirty = source.ConsumeTitleDirty();
            if (titleDirty)
            {
                var key = source.TitleKey ?? string.Empty;
                // The key is localized only when the title changed, and is used raw if no
                // localization instance exists.
                _localizedTitle = Localization.instance != null ? Localization.instance.Localize(key) : key;
            }
            var contentDirty = source.ConsumeDirty();
            if (contentDirty) _dirty = true;

            if (_settingsVersion != Plugin.SettingsVersion)
            {
                _settingsVersion = Plugin.SettingsVersion;
                // A settings change can move the panel, alter the title fill count and change cell
                // size or visible overlays, so it refreshes all three.
                ApplyPosition();
                titleDirty = true;
                _dirty = true;
            }

            // The title can include the item count, so a content change also rewrites it.
            if (titleDirty | contentDirty) UpdateTitle();
            // This mode repositions on every call, because the hover text moves and resizes
            // independently of this panel.
            if (Plugin.CfgPosition.Value == PanelPosition.UnderHoverText) FollowHoverText();

            var w = source.Width;
            var h = source.Height;
            var area = AreaSize();
            // Any change in grid width, height or available area needs new cell sizes and possibly
            // more slots.
            if (w != _gridW || h != _gridH || area != _areaSize)
            {
                _gridW = w;
                _gridH = h;
                _areaSize = area;
                _grid.constraintCount = w;
                _dirty = true;
            }

            var relayout = false;
            if (_dirty)
            {
                // Cell size comes before Rebuild so newly created slots get the current font size.
                ApplyCellSize();
                Rebuild();
                relayout = true;
            }

            // Contents are still rebuilt first, so the slots are current when the panel reappears.
            // The early return also skips the pulse and the layout pass.
            if (Plugin.CfgHideWhenEmpty.Value && source.ItemCount == 0)
            {
                if (gameObject.activeSelf) gameObject.SetActive(false);
                return;
            }
            if (!gameObject.activeSelf) gameObject.SetActive(true);

            // Cheap per-frame pulse, only while something is broken.
            if (_brokenSlots.Count > 0)
            {
                // sin(time × 10) has a period of about 0.63 s, so each broken bar switches between
                // red and fully transparent roughly every 0.31 s.
                var pulse = Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f);
                for (var i = 0; i < _brokenSlots.Count; i++)
                    _slots[_brokenSlots[i]].DurabilityImage.color = pulse;
            }

            // Runs the layout immediately so the fitters resize the panel now rather than on a
            // later layout pass.
            if (relayout) LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
        }

        /// <summary>
        /// With fill count enabled and a capacity of 32 holding 12 items, the title becomes the
        /// localized name followed by a grey "12/32". A capacity of 0 shows the name alone.
        /// </summary>
        private void UpdateTitle()
        {
            if (_title == null || _source == null) return;
            if (Plugin.CfgShowFillCount.Value && _source.Capacity > 0)
                _title.text = _localizedTitle + "  <color=#B4B4B4>" + _source.ItemCount + "/" + _source.Capacity + "</color>";
            else
                _title.text = _localizedTitle;
        }

        /// <summary>
        /// Chooses the pivot so the panel's near edge sits d units from the parent centre. Above
        /// uses the bottom-centre pivot shifted up, Left uses the right-middle pivot shifted left,
        /// and Below uses the top-centre pivot shifted down.
        /// </summary>
        private void ApplyPosition()
        {
            var d = Plugin.CfgDistance.Value;
            switch (Plugin.CfgPosition.Value)
            {
                case PanelPosition.Above:
                    _root.pivot = new Vector2(0.5f, 0f);
                    _root.anchoredPosition = new Vector2(0f, d);
                    break;
                case PanelPosition.Left:
                    _root.pivot = new Vector2(1f, 0.5f);
                    _root.anchoredPosition = new Vector2(-d, 0f);
                    break;
                case PanelPosition.UnderHoverText:
                    _root.pivot = new Vector2(0f, 1f); // re-anchored every frame in FollowHoverText
                    break;
                default: // Below
                    _root.pivot = new Vector2(0.5f, 1f);
                    _root.anchoredPosition = new Vector2(0f, -d);
                    break;
            }
        }

        /// <summary>
        /// Places the panel's top-left pivot at the bottom-left corner of the rendered hover-name
        /// text, HoverTextGap units lower, in the parent's local space. Coordinates are rounded to
        /// whole units. When the text is inactive or has empty bounds, the previous position is
        /// kept.
        /// </summary>
        private void FollowHoverText()
        {
            var text = Hud.instance != null ? Hud.instance.m_hoverName : null;
            var parent = _root.parent as RectTransform;
            if (text == null || parent == null || !text.isActiveAndEnabled)
                return;

            var b = text.textBounds;
            if (b.size.x <= 0f || b.size.y <= 0f)
                return;

            var p = text.rectTransform.TransformPoint(new Vector3(b.min.x, b.min.y, 0f));
            var local = parent.InverseTransformPoint(p);
            var pos = new Vector2(Mathf.Round(local.x), Mathf.Round(local.y - HoverTextGap));
            // Writes only on change, so an unmoved panel does not dirty its layout each frame.
            if (_root.anchoredPosition != pos) _root.anchoredPosition = pos;
        }

        /// <summary>
        /// Uses the HUD root's rect, or the screen size if it is missing, scaled by the configured
        /// percentage; 1920×1080 at 50 gives 960×540.
        /// </summary>
        private Vector2 AreaSize()
        {
            var area = Hud.instance != null && Hud.instance.m_rootObject != null
                ? Hud.instance.m_rootObject.transform as RectTransform : null;
            var size = area != null ? area.rect.size : new Vector2(Screen.width, Screen.height);
            return size * (Plugin.CfgMaxScreenPercent.Value / 100f);
        }

        /// <summary>
        /// For a 960×540 area and an 8×4 grid, fitWidth = (960 − 12 − 2×7) / 8 = 116.75 and
        /// fitHeight = (540 − 16 − 16 − 2×3) / 4 = 125.5. The floor of their minimum is 116, capped
        /// by the configured size (say 64) and raised to at least 16. The label font then becomes
        /// max(9, round(64 × 0.35)) = 22.
        /// </summary>
        private void ApplyCellSize()
        {
            // Clamping to 1 keeps the divisions defined even for a zero-sized grid.
            var w = Mathf.Max(1, _gridW);
            var h = Mathf.Max(1, _gridH);
            var fitWidth = (_areaSize.x - PadX - CellSpacing * (w - 1)) / w;
            var fitHeight = (_areaSize.y - PadY - TitleSize - CellSpacing * (h - 1)) / h;

            var cell = Mathf.Min(Plugin.CfgCellSize.Value, Mathf.FloorToInt(Mathf.Min(fitWidth, fitHeight)));
            cell = Mathf.Max(MinCell, cell);
            // The font sizes of existing slots are rewritten only when the cell size changes;
            // slots created later get theirs in Rebuild.
            if (cell == _cell) return;

            _cell = cell;
            _grid.cellSize = new Vector2(cell, cell);
            var small = Mathf.Max(9f, Mathf.Round(cell * 0.35f));
            for (var i = 0; i < _slots.Count; i++)
            {
                _slots[i].Count.fontSize = small;
                _slots[i].Quality.fontSize = small;
            }
        }

        /// <summary>
        /// Clears the dirty flag and the broken list, and creates slots until there is one per grid
        /// cell. Each active slot is refilled from the source, and slots past the grid are
        /// deactivated. With a width of 8, slot 10 shows the item at (2, 1).
        /// </summary>
        private void Rebuild()
        {
            _dirty = false;
            _brokenSlots.Clear();
            var capacity = _gridW * _gridH;
            var smallFont = Mathf.Max(9f, Mathf.Round(_cell * 0.35f));

            while (_slots.Count < capacity)
            {
                var slot = CreateSlot(_slots.Count);
                slot.Count.fontSize = smallFont;
                slot.Quality.fontSize = smallFont;
                _slots.Add(slot);
            }

            var showDurability = Plugin.CfgShowDurability.Value;
            var showQuality = Plugin.CfgShowQuality.Value;

            for (var i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (i >= capacity)
                {
                    if (slot.Go.activeSelf) slot.Go.SetActive(false);
                    continue;
                }

                var it = _source.GetItemAt(i % _gridW, i / _gridW);
                var icon = PickIcon(it);
                slot.Icon.sprite = icon;
                slot.Icon.enabled = icon != null;
                EpicLootHost.Paint(slot.Background, it);

                var stack = it != null ? it.m_stack : 0;
                // Stackable items show their count even at a single unit ("x1"), while
                // non-stackable items show it only if the stack exceeds 1.
                var showCount = (stack > 1) || (it != null && it.m_shared != null && it.m_shared.m_maxStackSize > 1);
                // Stacks from 0 to 128 reuse cached strings; anything else is concatenated.
                if (showCount) slot.Count.text = stack >= 0 && stack < s_stackCache.Length ? s_stackCache[stack] : "x" + stack;
                slot.Count.enabled = showCount;

                var showQualityText = showQuality && it != null && it.m_shared != null && it.m_shared.m_maxQuality > 1;
                if (showQualityText)
                {
                    var q = it.m_quality;
                    slot.Quality.text = q >= 0 && q < s_qualityCache.Length ? s_qualityCache[q] : q.ToString();
                }
                slot.Quality.enabled = showQualityText;

                // The bar appears only when the item uses durability and is below its maximum, so
                // full-health gear shows none.
                var showDur = showDurability && it != null && it.m_shared != null
                    && it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability();
                if (showDur)
                {
                    var broken = it.m_durability <= 0f;
                    // A broken item gets a full-width bar, which the pulse in Show then flashes.
                    // Otherwise 50% durability gives anchorMax.x = 0.1 + 0.8 × 0.5 = 0.5.
                    var fraction = broken ? 1f : Mathf.Clamp01(it.GetDurabilityPercentage());
                    slot.Durability.anchorMax = new Vector2(0.1f + 0.8f * fraction, slot.Durability.anchorMax.y);
                    // Restores the normal colour, because the pulse may have left this slot red or
                    // transparent.
                    slot.DurabilityImage.color = _style.DurabilityColor;
                    if (broken) _brokenSlots.Add(i);
                }
                if (slot.Durability.gameObject.activeSelf != showDur)
                    slot.Durability.gameObject.SetActive(showDur);

                if (!slot.Go.activeSelf) slot.Go.SetActive(true);
            }
        }

        /// <summary>
        /// Clamps the variant index into the icon array, so variant 5 with 3 icons uses the last
        /// icon and a negative variant uses the first.
        /// </summary>
        private static Sprite PickIcon(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return null;
            var icons = it.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            var v = it.m_variant;
            if (v < 0) v = 0;
            if (v >= icons.Length) v = icons.Length - 1;
            return icons[v];
        }
    }
}
