/*
 * Builds and runs an extra equipment window beside the player's inventory, made from copies of the
 * game's own grid prefab, wood window art, title text and crafting tab. Create builds the root,
 * the windows, the character preview, the cell group and a private InventoryGrid once. Refresh
 * then runs the per-update work: it picks the wanted cells, rebuilds the elements only when that
 * list changes, draws each cell and repositions the root. Layout is worked out in y-down units
 * from the root's top-left and negated when written to anchored positions. Cells, CellPositions
 * and the grid's elements are parallel lists, and clearing Cells forces the next Render to
 * rebuild.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// All panel state is static, so one panel's state is held at a time. Destroy followed by
    /// Create replaces it.
    /// </summary>
    internal static class SlotPanel
    {
        // Page padding, and the spacing between the module blocks.
        private static Vector4 s_pad = new Vector4(26f, 26f, 26f, 26f);
        /// <summary>
        /// Both the default padding and the largest value MeasurePadding allows for any side.
        /// </summary>
        private const float Margin = 26f;
        private const float Gap = 10f;
        /// <summary>
        /// Vertical space one title row takes in the layout. It is also the upper clamp on
        /// LiftToTop's lift.
        /// </summary>
        private const float TitleHeight = 30f;
        /// <summary>
        /// How far a main title's box sits below the current layout y.
        /// </summary>
        private const float TitleDrop = 8f;
        /// <summary>
        /// The sheet is five cell spacings wide: the left column sits at 0, the right column at 4,
        /// and the three-wide character preview fills the columns between them. Every window width
        /// is derived from this.
        /// </summary>
        private const int Columns = 5;
        /// <summary>
        /// Also the width of the character preview, in cells.
        /// </summary>
        private const int SectionColumns = 3;   // the quickslot strip width
        /// <summary>
        /// Distance that MoveRepairTab leaves between the repair controls and the crafting window's
        /// floor.
        /// </summary>
        private const float RepairTabInset = 10f;
        /// <summary>
        /// Horizontal gap between the main window and a side window.
        /// </summary>
        private const float WindowGap = 8f;

        /// <summary>
        /// The panel's own InventoryGrid, built in Build and compared against by IsPanelGrid. It is
        /// null before the first build and after Destroy.
        /// </summary>
        internal static InventoryGrid Grid;
        /// <summary>
        /// Height of the sheet in cell rows: the longer of the two columns, so 6 with jewellery and
        /// 4 without. BuildSheet sets it before AddColumn spreads the columns over it.
        /// </summary>
        private static int s_sheetRows = 6;
        private static GameObject s_tooltipPrefab;
        /// <summary>
        /// Title texts created during a rebuild. The start of the next rebuild destroys them.
        /// </summary>
        private static readonly List<TMP_Text> Titles = new List<TMP_Text>();
        /// <summary>
        /// The slots the current elements show. Entry i belongs with grid.m_elements[i] and
        /// CellPositions[i], and SameCells compares this list against Wanted.
        /// </summary>
        private static readonly List<SlotCell> Cells = new List<SlotCell>();
        /// <summary>
        /// Top-left of each cell in layout units, with x to the right and y downward from the
        /// root's top-left. Rebuild appends sheet, quick, quiver, extra belt and then stash
        /// positions. This must match the order in which ChooseCells appends those groups, or
        /// positions pair with the wrong cells.
        /// </summary>
        private static readonly List<Vector2> CellPositions = new List<Vector2>();
        /// <summary>
        /// Cells chosen by ChooseCells on this Render, in display order. Entries are compared
        /// against Cells by reference.
        /// </summary>
        private static readonly List<SlotCell> Wanted = new List<SlotCell>();
        /// <summary>
        /// True while the Look tab is active. BuildSheet then swaps look cells into the sheet.
        /// </summary>
        internal static bool LookMode;
        private static Button s_tabGear;
        private static Button s_tabLook;
        private static RectTransform s_root;
        private static RectTransform s_cellsRoot;
        private static TMP_Text s_titleTemplate;
        /// <summary>
        /// Distance between the origins of neighbouring cells. Build copies it from the player
        /// grid's m_elementSpace.
        /// </summary>
        private static float s_space = 70f;
        /// <summary>
        /// Drawn width of one cell. Each run of cells subtracts the gap (s_space - s_cellSize)
        /// once, so no trailing gap is left after the last cell.
        /// </summary>
        private static float s_cellSize = 64f;
        private static RectTransform s_bkg;
        private static Image s_braidLeft;
        private static Image s_braidRight;
        /// <summary>
        /// The side windows start hidden. SideWindow shows them only when cells belong in them.
        /// </summary>
        private static RectTransform s_quiverWindow;
        private static RectTransform s_utilityWindow;
        private static RawImage s_preview;
        private static Image s_backing;
        private static TMP_Text s_hintTemplate;
        /// <summary>
        /// In Look mode the attack text and icon carry the single look hint, and the block pair is
        /// hidden.
        /// </summary>
        private static TMP_Text s_hintAttack;
        private static TMP_Text s_hintBlock;
        private static Image s_iconAttack;
        private static Image s_iconBlock;

        /// <summary>
        /// Sheet columns as (kind, ordinal) pairs, resolved against SlotLayout.Equipment by Find.
        /// With jewellery, both columns have six entries.
        /// </summary>
        private static readonly (SlotKind, int)[] LeftWithJewelry =
        {
            (SlotKind.Helmet, 0), (SlotKind.Chest, 0), (SlotKind.Legs, 0), (SlotKind.Cape, 0), (SlotKind.Belt, 0), (SlotKind.Trinket, 0)
        };
        private static readonly (SlotKind, int)[] RightWithJewelry =
        {
            (SlotKind.Earring, 0), (SlotKind.Earring, 1), (SlotKind.Amulet, 0), (SlotKind.Ring, 0), (SlotKind.Ring, 1), (SlotKind.Ammo, 0)
        };
        /// <summary>
        /// Without jewellery the left column has four entries and the right has three. AddColumn
        /// spreads the three over the four rows.
        /// </summary>
        private static readonly (SlotKind, int)[] LeftPlain =
        {
            (SlotKind.Helmet, 0), (SlotKind.Chest, 0), (SlotKind.Legs, 0), (SlotKind.Cape, 0)
        };
        private static readonly (SlotKind, int)[] RightPlain =
        {
            (SlotKind.Belt, 0), (SlotKind.Trinket, 0), (SlotKind.Ammo, 0)
        };
        /// <summary>
        /// Sheet and SheetPlaces are parallel. A place is (column, row) in cell units, and the row
        /// can be fractional.
        /// </summary>
        private static readonly List<SlotCell> Sheet = new List<SlotCell>();
        private static readonly List<Vector2> SheetPlaces = new List<Vector2>();

        /// <summary>
        /// The slot name label added to each element by AddSlotName. Rebuild clears it together
        /// with the elements.
        /// </summary>
        private static readonly Dictionary<InventoryElement, TMP_Text> SlotNames = new Dictionary<InventoryElement, TMP_Text>();
        /// <summary>
        /// Example: with a 40-unit braid, its top sits 16 units above the title's middle line.
        /// </summary>
        private const float BraidLine = 0.4f;   // height of the braid watermark above the rail

        // The game's wood window sprites, in order of preference.
        private static readonly string[] WantedArt = { "woodpanel_info", "woodpanel_crafting", "woodpanel_playerinventory" };
        /// <summary>
        /// Set when the hotkey opens or toggles the panel. TickKey clears it whenever the inventory
        /// is not visible.
        /// </summary>
        private static bool s_keyOpen;

        /// <summary>
        /// Named views of s_pad's components, which follow the sprite border order.
        /// </summary>
        private static float PadLeft { get { return s_pad.x; } }
        private static float PadBottom { get { return s_pad.y; } }
        private static float PadRight { get { return s_pad.z; } }
        private static float PadTop { get { return s_pad.w; } }

        /// <summary>
        /// Uses activeInHierarchy, so this is also false while the player window or any of its
        /// parents is inactive.
        /// </summary>
        internal static bool IsShown()
        {
            return s_root != null && s_root.gameObject.activeInHierarchy;
        }

        internal static bool IsPanelGrid(InventoryGrid grid)
        {
            // ReferenceEquals(null, null) is true, so the null test keeps a null grid from
            // matching before the panel is built.
            return object.ReferenceEquals(grid, Grid) && grid != null;
        }

        /// <summary>
        /// The window backgrounds, for callers that need their rectangles. They are null before
        /// Build.
        /// </summary>
        internal static RectTransform PanelRect { get { return s_bkg; } }
        internal static RectTransform QuiverRect { get { return s_quiverWindow; } }
        internal static RectTransform UtilityRect { get { return s_utilityWindow; } }

        /// <summary>
        /// Braid copies created during a rebuild, for both the main and the side windows. The start
        /// of the next rebuild destroys them.
        /// </summary>
        private static readonly List<Image> Braids = new List<Image>();

        /// <summary>
        /// Tears the panel down so that Create can build it again. The look picker is closed first.
        /// </summary>
        internal static void Destroy()
        {
            LookPicker.Close();
            if (s_root != null)
            {
                GameObject go = s_root.gameObject;
                // Object.Destroy only takes effect at the end of the frame. Deactivating and
                // renaming the root first keeps the old copy from showing or being found under the
                // panel's name during that frame.
                go.SetActive(false);
                go.name = "JALVATOR_EquipmentSlots_old";
                UnityEngine.Object.Destroy(go);
            }
            // Clearing Cells makes SameCells fail, so the next build starts from a fresh element
            // list.
            s_root = null;
            Grid = null;
            s_tabLook = null;
            s_tabGear = null;
            Cells.Clear();
            CellPositions.Clear();
        }

        /// <summary>
        /// Any exception from Build is logged here instead of propagating to the caller.
        /// </summary>
        internal static void Create(InventoryGui gui)
        {
            try
            {
                Build(gui);
            }
            catch (Exception ex)
            {
                // The live inventory keeps working either way.
                Plugin.Log.LogError($"Could not build the equipment panel: {ex}");
            }
        }

        /// <summary>
        /// Uses the player grid as the template for cells, spacing and tooltips. The build order
        /// matters: art and padding are read before windows are made, and the grid is fully wired
        /// before tabs and the picker read it.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            InventoryGrid source = gui.m_player.GetComponentInChildren<InventoryGrid>(true);
            if (source == null)
            {
                Plugin.Log.LogError("InventoryGui has no player grid; no equipment panel.");
                return;
            }

            // Its own group handler, so switching tabs does not blank the hotbar or inventory.
            GameObject root = new GameObject("JALVATOR_EquipmentSlots", typeof(RectTransform));
            s_root = (RectTransform)root.transform;
            s_root.SetParent(gui.m_player, false);
            // With the anchor at (1,1) and the pivot at (0,1), the root's top-left corner sits on
            // the player window's top-right corner. Refresh then shifts it right by the centred x.
            s_root.anchorMin = s_root.anchorMax = new Vector2(1, 1);
            s_root.pivot = new Vector2(0, 1);

            // The three windows share one art image, and padding is measured from it before any
            // window copies it.
            Image platform = WindowArt(gui);
            MeasurePadding(platform);
            // Braid templates are looked up once here. AddBraids copies them during each rebuild.
            FindBraids(gui);
            s_bkg = NewWindow("Bkg", platform);
            s_quiverWindow = NewWindow("QuiverBkg", platform);
            s_quiverWindow.gameObject.SetActive(false);
            s_utilityWindow = NewWindow("UtilityBkg", platform);
            s_utilityWindow.gameObject.SetActive(false);

            // Backing behind the character preview.
            GameObject chrButton = new GameObject("CharacterBacking", typeof(RectTransform));
            chrButton.transform.SetParent(s_root, false);
            s_backing = chrButton.AddComponent<Image>();
            s_backing.raycastTarget = false;
            // The hint texts are copies of the container name text, like the titles.
            s_hintTemplate = gui.m_containerName;

            // The backing borrows the look of one inventory cell.
            Image tile = source.m_elementPrefab.GetComponent<Image>();

            if (tile != null)
            {
                s_backing.sprite = tile.sprite;
                s_backing.type = tile.type;
                Color multiplier = Color.white;
                Button tileButton = source.m_elementPrefab.GetComponent<Button>();
                // A colour tint transition means the tile's drawn colour is its own colour times
                // the button's normal colour and multiplier.
                if (tileButton != null && tileButton.transition == Selectable.Transition.ColorTint)
                {
                    // A tile's own highlight is a tint, not an opaque colour.
                    multiplier = tileButton.colors.normalColor * tileButton.colors.colorMultiplier;
                }
                s_backing.color = tile.color * multiplier;
                // A bright, opaque tile would read as a flat panel; use a dark translucent backing instead.
                Color c = s_backing.color;
                // Example: a colour of (0.8, 0.8, 0.8, 1) has an alpha above 0.6 and an RGB sum of
                // 2.4, above 2.1, so it is replaced by the dark backing.
                if (c.a > 0.6f && c.r + c.g + c.b > 2.1f)
                {
                    s_backing.sprite = null;
                    s_backing.color = new Color(0f, 0f, 0f, 0.35f);
                }
                s_backing.material = tile.material;
                s_backing.pixelsPerUnitMultiplier = tile.pixelsPerUnitMultiplier;
            }
            else
            {
                // No Image exists on the cell prefab, so a plain translucent black is used.
                s_backing.color = new Color(0f, 0f, 0f, 0.3f);
            }

            // Live picture of the character.
            GameObject chrImage = new GameObject("Character", typeof(RectTransform));
            chrImage.transform.SetParent(s_root, false);
            s_preview = chrImage.AddComponent<RawImage>();
            s_preview.raycastTarget = true;   // carries the drag script; nothing on it is clickable
            chrImage.AddComponent<PreviewDrag>();
            s_preview.enabled = false;        // shown when ModConfig.PanelCharacter is on

            // The panel title, copied from the container name so it carries the game's own font and material.
            s_titleTemplate = gui.m_containerName;
            Titles.Clear();

            // Cells sit in their own stretched group.
            GameObject cells = new GameObject("Cells", typeof(RectTransform));
            s_cellsRoot = (RectTransform)cells.transform;
            s_cellsRoot.SetParent(s_root, false);
            // Stretched over the root, so the top-left anchoring in CreateElement places cells
            // relative to the root's top-left corner.
            Stretch(s_cellsRoot);

            // Tooltip anchor at the panel's top right.
            GameObject tipAnchor = new GameObject("TooltipAnchor", typeof(RectTransform));
            RectTransform tipRect = (RectTransform)tipAnchor.transform;
            tipRect.SetParent(s_root, false);
            tipRect.anchorMin = tipRect.anchorMax = new Vector2(1, 1);
            tipRect.pivot = new Vector2(1, 1);
            tipRect.sizeDelta = Vector2.one;
            // Places the tooltip anchor 90 units right of and 40 units above the root's top-right
            // corner, outside the window.
            tipRect.anchoredPosition = new Vector2(90f, 40f);

            // The real inventory parents its grids to its hotbar and inventory group handlers. A copy needs
            // its own handler, or toggling which tab shows would also dim or hide the player's hotbar.
            UIGroupHandler ownGroup = root.AddComponent<UIGroupHandler>();
            // Unity defers the Awake and OnEnable of a component added to an inactive object until
            // activation. The grid below therefore starts only at root.SetActive(true), after its
            // fields and handlers are set.
            ownGroup.SetActive(false);
            root.SetActive(false);

            Grid = cells.AddComponent<InventoryGrid>();
            Grid.m_elementPrefab = source.m_elementPrefab;
            Grid.m_gridRoot = s_cellsRoot;
            Grid.m_elementSpace = source.m_elementSpace;
            Grid.m_uiGroup = ownGroup;
            Grid.m_tooltipAnchor = tipRect;

            // Look cells are consumed by LookClick. An empty cell that mirrors gear is redirected
            // to the player grid, and everything else goes to the game's normal handler with this
            // grid.
            Grid.m_onSelected += (g, item, pos, mod) =>
            {
                if (LookClick(gui, pos)) { return; }
                // An empty cell that mirrors equipped gear selects that gear in the player grid.
                ItemDrop.ItemData displayed = item == null && gui.m_dragGo == null
                    ? EquipSync.MirrorOf(Player.m_localPlayer, SlotLayout.At(pos)) : null;
                if (displayed != null)
                {
                    // The selection is issued as if on the player grid, at the item's real grid
                    // position.
                    gui.OnSelectedItem(gui.m_playerGrid, displayed, displayed.m_gridPos, mod);
                    return;
                }
                gui.OnSelectedItem(g, item, pos, mod);
            };
            Grid.m_onRightClick += OnRightClick;
            // A release on a look cell is consumed by LookClick. Any other release goes to the
            // game's handler.
            Grid.m_onReleased += (g, item, pos) =>
            {
                if (!LookClick(gui, pos)) { gui.OnReleasedItem(g, item, pos); }
            };
            Grid.m_onEnter += gui.OnEnterElement;
            Grid.CanDropDragOntoItem += gui.CanDropDragOntoItem;
            // Activating the root here starts the grid with every field and callback in place.
            root.SetActive(true);

            s_space = source.m_elementSpace;
            RectTransform prefabRect = Grid.m_elementPrefab.transform as RectTransform;
            // Uses the prefab's width when it is above 1. Otherwise it falls back to the spacing
            // minus 6, for example 70 becomes 64.
            s_cellSize = prefabRect != null && prefabRect.rect.width > 1f ? prefabRect.rect.width : s_space - 6f;

            // Empty lists make the first Render rebuild every element.
            Cells.Clear();
            CellPositions.Clear();
            // CreateTabs reads Grid's prefab and tooltip anchor and sets s_tooltipPrefab, so it
            // must follow the grid setup and precede LookPicker.Build, which receives that prefab.
            CreateTabs(gui);
            LookPicker.Build(s_root, s_backing, s_hintTemplate, s_tooltipPrefab);
            // The repair controls are moved only when MultiUtilityHost reports itself active.
            if (MultiUtilityHost.Active) { MoveRepairTab(gui); }
        }

        // The game's own wood window art, so the panel looks like the rest of the inventory.
        private static Image WindowArt(InventoryGui gui)
        {
            // Searches under the player window's parent first, then under the player window
            // itself.
            Transform inventoryParent = gui.m_player != null ? gui.m_player.parent : null;

            // The first wanted sprite found, and within it, the largest piece.
            Image panel = null;
            // The loop stops at the first name that yields any image, so a later name is used only
            // when every earlier one found nothing.
            for (int i = 0; panel == null && i < WantedArt.Length; i++)
            {
                panel = WoodPanel(inventoryParent, WantedArt[i]) ?? WoodPanel(gui.m_player, WantedArt[i]);
            }

            if (panel == null)
            {
                // The last fallback is the player window's child named "Bkg". If that is also
                // missing, null is returned and NewWindow draws a plain dark panel.
                Transform bg = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                panel = bg != null ? bg.GetComponent<Image>() : null;
            }

            return panel;
        }

        // How much the window's own artwork extends past its frame. Read from the sprite's nine-slice
        // borders rather than from its visible pixels, so it is the same for every wood background.
        private static void MeasurePadding(Image art)
        {
            // A missing sprite or a zero border leaves s_pad as it was: the 26 default or an
            // earlier measurement.
            if (art == null || art.sprite == null || art.sprite.border == Vector4.zero) { return; }
            Vector4 b = art.sprite.border;
            // Each side's pad is Margin minus how much thinner that side's border is than the
            // widest one. Example: borders (40, 30, 40, 30) give an outer of 40, so left and right
            // get 26 and bottom and top get 16, all within the 12..26 clamp.
            float outer = Mathf.Max(Mathf.Max(b.x, b.z), Mathf.Max(b.y, b.w));
            s_pad = new Vector4(
                Mathf.Clamp(Margin - (outer - b.x), 12f, Margin), Mathf.Clamp(Margin - (outer - b.y), 12f, Margin),
                Mathf.Clamp(Margin - (outer - b.z), 12f, Margin), Mathf.Clamp(Margin - (outer - b.w), 12f, Margin));
        }

        // The braid ornaments beside a window title, found in the game's own canvas.
        private static void FindBraids(InventoryGui gui)
        {
            Transform canvas = gui.m_player != null ? gui.m_player.parent : null;
            if (canvas == null) { return; }

            // Scans all images, including inactive ones. Once a half is found it is kept, and
            // later builds never replace it because these fields survive Destroy.
            foreach (Image candidate in canvas.GetComponentsInChildren<Image>(true))
            {
                string name = candidate.sprite != null ? candidate.sprite.name : null;
                // The sprite name must contain "Braid", ignoring case. Images already under the
                // panel are skipped so its own copies are never picked.
                if (name == null || name.IndexOf("Braid", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                if (s_root != null && candidate.transform.IsChildOf(s_root)) { continue; }

                if (s_braidLeft == null && name.EndsWith("HalfL", StringComparison.OrdinalIgnoreCase)) { s_braidLeft = candidate; }
                else if (s_braidRight == null && name.EndsWith("HalfR", StringComparison.OrdinalIgnoreCase)) { s_braidRight = candidate; }
            }
        }

        // Title sits against the top rail and its centre line is lifted to the braid's centre.
        private static float LiftToTop(TMP_Text title, float top, bool raiseHalf)
        {
            title.ForceMeshUpdate();
            Bounds bounds = title.textBounds;
            float rail = 15f;                // distance from the top edge to the rail
            float center = (bounds.max.y + bounds.min.y) * 0.5f;
            float lift = Mathf.Clamp(-rail - center, -30f, TitleHeight);
            if (raiseHalf) { lift += Mathf.Clamp(bounds.size.y, 4f, TitleHeight) * 0.5f; }

            RectTransform text = title.rectTransform;
            text.anchoredPosition = new Vector2(text.anchoredPosition.x, text.anchoredPosition.y + lift);

            return top + rail;
        }

        // Fills the gap between the title and the rail at each end.
        private static void AddBraids(RectTransform window, TMP_Text title, float middle, float windowWidth)
        {
            // Nothing is drawn unless both halves were found.
            if (s_braidLeft == null || s_braidRight == null) { return; }

            // The title width is capped at the window's inner width.
            float text = Mathf.Min(title.GetPreferredValues(title.text).x, windowWidth - PadLeft - PadRight);
            float sideWidth = windowWidth * 0.5f;
            // Each braid runs from the padding to 10 units short of the title's edge. Example: a
            // window of 396, a title of 120 and a PadLeft of 26 give 198 - 60 - 10 - 26 = 102.
            float side = sideWidth - text * 0.5f - 10f - PadLeft;   // title at the window centre
            // When less than 24 units are free on a side, neither braid is drawn.
            if (side < 24f) { return; }

            float height = ((RectTransform)s_braidLeft.transform).rect.height;
            // Layout y of the braid's top edge.
            float top = middle - BraidLine * height;

            // Y is negated because layout y grows downward. The right braid mirrors the left one
            // and ends at the right padding.
            Braid(s_braidLeft, window, new Vector2(PadLeft, -top), side, height);
            Braid(s_braidRight, window, new Vector2(windowWidth - PadRight - side, -top), side, height);
        }

        private static void Braid(Image template, RectTransform window, Vector2 position, float width, float height)
        {
            // The copy is activated in case the template is inactive, and it never catches clicks.
            Image watermark = UnityEngine.Object.Instantiate(template, window, false);
            watermark.name = "TitleBraid";
            watermark.gameObject.SetActive(true);
            watermark.raycastTarget = false;

            RectTransform rect = watermark.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;

            // Tracked so the next rebuild destroys it.
            Braids.Add(watermark);
        }

        // The largest visible piece under root whose sprite name contains the wanted name; mask sprites are passed over.
        private static Image WoodPanel(Transform root, string sprite)
        {
            // A null root yields null, which lets WindowArt chain its two searches with ??.
            if (root == null) { return null; }

            // The window frame is the piece with the biggest area; the first one found may be a slat.
            Image best = null;
            float bestArea = 0f;
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null) { continue; }
                if (s_root != null && image.transform.IsChildOf(s_root)) { continue; }   // our own
                // Mostly transparent images are skipped.
                if (image.color.a < 0.5f) { continue; }

                if (image.sprite.name.IndexOf(sprite, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                if (image.sprite.name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }

                Rect r = image.rectTransform.rect;
                float area = r.width * r.height;
                // With equal areas, the first image found is kept.
                if (area > bestArea) { bestArea = area; best = image; }
            }
            return best;
        }

        // A window: the game's wood panel art when found, or a plain dark panel otherwise.
        private static RectTransform NewWindow(string name, Image art)
        {
            // Placed at the root's top-left corner. Rebuild or SideWindow sets its size and
            // position later.
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(s_root, false);
            TopLeft(rect);
            Image image = go.AddComponent<Image>();
            image.raycastTarget = false;

            if (art != null)
            {
                image.sprite = art.sprite;
                image.type = art.type;
                // fillCenter is forced on so a sliced sprite also draws its middle.
                image.fillCenter = true;
                image.color = art.color;
                image.material = art.material;
                image.pixelsPerUnitMultiplier = art.pixelsPerUnitMultiplier;
                image.preserveAspect = false;
            }
            else
            {
                image.color = new Color(0f, 0f, 0f, 0.6f);
            }
            return rect;
        }

        private static void TopLeft(RectTransform rect)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Fills the parent exactly, with zero offsets on every side.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        // Always wanted when ShowOnKey is off; otherwise only while opened with the hotkey.
        internal static bool PanelWanted { get { return !ModConfig.ShowOnKey.Value || s_keyOpen; } }

        /// <summary>
        /// Handles the panel hotkey. With ShowOnKey off, only the reset below runs.
        /// </summary>
        internal static void TickKey()
        {
            // Closing the inventory by any means resets the flag, so a later opening without the
            // key leaves the panel hidden.
            if (!InventoryGui.IsVisible()) { s_keyOpen = false; }

            if (!ModConfig.ShowOnKey.Value) { return; }
            // The key is ignored while a console, text input or chat has focus.
            if (Typing() || !QuickSlots.ShortcutDown(ModConfig.PanelKey.Value)) { return; }

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null) { return; }

            if (InventoryGui.IsVisible())
            {
                // Inventory already open: the key only toggles the panel.
                s_keyOpen = !s_keyOpen;
                return;
            }

            // The inventory is only opened while the player accepts input and is neither dead nor
            // teleporting.
            if (player.TakeInput() && !player.IsDead() && !player.IsTeleporting())
            {
                // Open the inventory with the panel shown.
                s_keyOpen = true;
                gui.Show(null, 1);
            }
        }

        private static bool Typing()
        {
            // Same three states the game checks before its own hotkeys run.
            return Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        }

        // Shows or hides the panel as wanted; returns whether it is wanted.
        internal static bool ApplyShown()
        {
            // Returns false before the panel is built. SetActive is only called when the state
            // actually differs, and the picker is closed before the panel hides.
            if (s_root == null) { return false; }
            bool want = PanelWanted;
            if (s_root.gameObject.activeSelf != want)
            {
                if (!want) { LookPicker.Close(); }
                s_root.gameObject.SetActive(want);
            }
            return want;
        }

        /// <summary>
        /// Uses two separate try blocks, so a failed draw still lets the position update and the
        /// other way round. s_failedOnce is shared and never reset, so only the first failure from
        /// either block is logged.
        /// </summary>
        internal static void Refresh(InventoryGui gui, Player player)
        {
            if (Grid == null || s_root == null || player == null) { return; }

            try
            {
                // The inventory is assigned on every call because Render reads grid.m_inventory.
                Grid.m_inventory = player.GetInventory();
                Render(Grid, player, gui.m_dragItem);
                // Progress and locks are drawn after Render, on the elements it has just built or
                // reused.
                EquipProgress.Draw(Grid, player);
                CellLocks.Refresh(Grid, player);
            }
            catch (Exception ex)
            {
                if (!s_failedOnce)
                {
                    s_failedOnce = true;
                    Plugin.Log.LogError($"Equipment panel update failed: {ex}");
                }
            }

            try
            {
                Vector2 nudge = ModConfig.PanelOffset.Value;
                // Measure what other mods add past the player window's right edge, and centre the
                // page in the free gap; 84 is the fallback.
                MeasureOverhang(gui);
                float x = CenteredX(gui);
                // Any non-finite x, or one outside 0..4000, falls back to 84.
                if (float.IsNaN(x) || float.IsInfinity(x) || x < 0f || x > 4000f) { x = 84f; }
                Vector2 position = new Vector2(x + nudge.x, nudge.y);
                // The root is only written when it moved by more than 0.5 units, since the squared
                // distance is compared with 0.25.
                if ((s_root.anchoredPosition - position).sqrMagnitude > 0.25f) { s_root.anchoredPosition = position; }

                bool wantSelf = ModConfig.PanelCharacter.Value;
                // The preview is rendered only with PanelCharacter on. A null texture disables the
                // RawImage.
                Texture preview = wantSelf ? PlayerPreview.Render(player) : null;
                s_preview.texture = preview;
                s_preview.enabled = preview != null;
            }
            catch (Exception ex)
            {
                if (!s_failedOnce)
                {
                    s_failedOnce = true;
                    Plugin.Log.LogError($"Equipment panel update failed: {ex}");
                }
            }
        }

        // Where the window sits to be centred between the player and crafting windows.
        private static float CenteredX(InventoryGui gui)
        {
            float edge = s_overhang;                         // how far extensions reach past the player window
            float panel = s_root.rect.width;

            RectTransform inventory = gui.m_player.parent as RectTransform;
            RectTransform crafting = gui.m_crafting;
            // Without the parent rect or the crafting window, the window sits 12 units past the
            // overhang.
            if (inventory == null || crafting == null) { return edge + 12f; }

            float left = 40f + gui.m_player.rect.width;
            float right = inventory.rect.width - 40f - crafting.rect.width;
            float middle = (left + edge + right) * 0.5f;
            // Reserves room for one side window: gap, padding and one cell, for example 8 + 26 +
            // 26 + 64 = 124.
            float ourSpace = (BetterArcheryHost.QuiverActive || MultiUtilityHost.Active) ? 8f + PadLeft + PadRight + s_cellSize : 0f;
            return Mathf.Max(edge + 8f, middle - (panel + ourSpace) * 0.5f - left);
        }

        // How far other graphics under the player window reach past its own right edge,
        // so our window never lands inside them.
        private static readonly List<Graphic> Graphics = new List<Graphic>();
        /// <summary>
        /// Shared scratch for GetWorldCorners, used both here and in MoveRepairTab.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Starts at 72 and is only updated by a measurement strictly between 0 and 400.
        /// </summary>
        private static float s_overhang = 72f;

        private static void MeasureOverhang(InventoryGui gui)
        {
            RectTransform w = gui != null ? gui.m_player : null;
            // The world x scale converts world widths back into the player window's own units. A
            // zero or unset scale skips the measurement.
            float scale = w != null ? w.lossyScale.x : 0f;
            if (scale <= 0f) { return; }

            w.GetWorldCorners(Corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so index 2
            // gives the right edge.
            float edge = Corners[2].x;
            float overhang = 0f;
            // Only active graphics are gathered, and disabled ones are skipped below.
            w.GetComponentsInChildren<Graphic>(false, Graphics);
            for (int i = 0; i < Graphics.Count; i++)
            {
                Graphic graphic = Graphics[i];
                if (graphic == null || !graphic.enabled) { continue; }
                // The panel's root is a child of the player window, so its own graphics are
                // excluded or it would measure itself.
                if (s_root != null && graphic.transform.IsChildOf(s_root)) { continue; }
                graphic.rectTransform.GetWorldCorners(Corners);
                overhang = Mathf.Max(overhang, (Corners[2].x - edge) / scale);
            }
            Graphics.Clear();

            // A measurement of 0 or of 400 and above keeps the previous value.
            if (overhang > 0f && overhang < 400f) { s_overhang = overhang; }
        }

        /// <summary>
        /// Chooses the cells, rebuilds them only when they change, then draws each element from its
        /// slot.
        /// </summary>
        internal static void Render(InventoryGrid grid, Player player, ItemDrop.ItemData dragItem)
        {
            Inventory inventory = grid.m_inventory;
            if (inventory == null) { return; }

            ChooseCells(inventory);
            // A rebuild happens only when the wanted cells differ from the built ones.
            if (!SameCells()) { Rebuild(grid); }

            InventoryElement hovered = grid.GetHoveredElement();
            // Bounded by both counts, so a short element list never indexes past its end.
            for (int i = 0; i < grid.m_elements.Count && i < Cells.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                SlotCell cell = Cells[i];
                bool picked = cell.Kind == SlotKind.Look && LookPicker.Index == cell.Ordinal;
                // While the picker is open (Index of 0 or more), every cell except the picked look
                // cell is dimmed.
                Dim(element, LookPicker.Index >= 0 && !picked);
                if (cell.Kind == SlotKind.Look)
                {
                    DrawLook(element, cell, player);
                    // Passing null clears any decoration EpicLootHost put on the element before.
                    EpicLootHost.Cell(element, null);
                    element.m_selected.SetActive(picked);
                }
                else
                {
                    // Shows the real item at the slot's inventory position or, failing that, the
                    // mirror of equipped gear. Both are drawn the same way.
                    ItemDrop.ItemData item = inventory.GetItemAt(cell.Pos.x, cell.Pos.y) ?? EquipSync.MirrorOf(player, cell);
                    if (item != null) { DrawItem(grid, element, item, player, dragItem, element == hovered); }
                    else { DrawEmpty(element, cell); }
                    element.m_selected.SetActive(false);
                }
            }
        }

        private static bool s_failedOnce;
        private static readonly Dictionary<InventoryElement, CanvasGroup> Dimmers = new Dictionary<InventoryElement, CanvasGroup>();
        private static readonly Color SlotNameColor = new Color(0.85f, 0.8f, 0.7f, 0.85f);
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        // Dim around the selected look cell only while the picker is open.
        // An existing CanvasGroup is only ever written when its alpha changes.
        private static void Dim(InventoryElement element, bool dim)
        {
            CanvasGroup group;
            // An entry whose CanvasGroup was destroyed compares equal to null and is replaced.
            if (!Dimmers.TryGetValue(element, out group) || group == null)
            {
                if (!dim) { return; }   // Never wrap an element until the picker needs one.
                group = element.gameObject.GetComponent<CanvasGroup>() ?? element.gameObject.AddComponent<CanvasGroup>();
                Dimmers[element] = group;
            }
            // Example: a dimmed cell goes to alpha 0.25, and an undimmed one back to 1.
            float wanted = dim ? 0.25f : 1f;
            if (!Mathf.Approximately(group.alpha, wanted)) { group.alpha = wanted; }
        }

        // A look cell: shows the chosen cosmetic, or the placeholder when none is chosen.
        private static void DrawLook(InventoryElement element, SlotCell cell, Player player)
        {
            GameObject look = Appearance.Chosen(player, cell.Ordinal);
            // Hidden is only consulted when no look is chosen.
            bool hidden = look == null && Appearance.IsHidden(player, cell.Ordinal);
            // A hidden look is drawn as empty, but with the name label off and the placeholder
            // icon kept when one exists. HiddenMark is then added below.
            if (look == null) { DrawEmpty(element, cell); if (hidden) { ShowSlotName(element, false); element.m_icon.enabled = element.m_icon.sprite != null; } }
            else
            {
                element.m_used = false;
                element.m_canBeDroppedOn = false;
                element.m_durability.gameObject.SetActive(false);
                element.m_amount.enabled = false;
                element.m_quality.enabled = false;
                element.m_equiped.enabled = false;
                element.m_queued.enabled = false;
                element.m_noteleport.enabled = false;
                element.m_food.enabled = false;
                ShowSlotName(element, false);
                element.m_icon.enabled = true;
                element.m_icon.sprite = Appearance.Icon(look);
                element.m_icon.color = Color.white;
            }
            HiddenMark.Show(element.m_icon, hidden);
            // The tooltip topic is the cosmetic's name, the hidden text, or the placeholder name
            // for the cell, in that order.
            element.m_tooltip.m_topic = look != null ? Appearance.DisplayName(look)
                : hidden ? Localization.instance.Localize("$jalvator_es_look_hidden")
                : Localization.instance.Localize(Placeholders.NameKey(SlotLayout.LookKind(cell)));
            element.m_tooltip.m_text = Localization.instance.Localize("$jalvator_es_look_cell");
        }

        // Dropping a matching item on a look cell takes its look; a plain click toggles the picker.
        // Returns whether the position was a look cell; the caller must then stop there.
        private static bool LookClick(InventoryGui gui, Vector2i pos)
        {
            SlotCell cell = SlotLayout.At(pos);
            if (cell == null || cell.Kind != SlotKind.Look) { return false; }

            Player player = Player.m_localPlayer;
            // With no local player the click is still consumed, because the cell is a look cell.
            if (player == null) { return true; }
            ItemDrop.ItemData dragged = gui.m_dragItem;
            if (dragged != null)
            {
                // The drag always ends on a look cell. A matching kind copies the dragged item's
                // look, and any other kind just cancels the drag.
                if (Appearance.KindOf(dragged) == SlotLayout.LookKind(cell)) { Appearance.TakeLookOf(player, dragged); }
                gui.SetupDragItem(null, null, 1);
                LookPicker.Close();
                return true;
            }
            LookPicker.Toggle(cell.Ordinal);
            return true;
        }

        /// <summary>
        /// Turns off every overlay the prefab carries, then shows the tinted placeholder, an empty
        /// tooltip and the slot name.
        /// </summary>
        private static void DrawEmpty(InventoryElement element, SlotCell cell)
        {
            element.m_used = false;
            element.m_canBeDroppedOn = false;
            element.m_durability.gameObject.SetActive(false);
            element.m_amount.enabled = false;
            element.m_quality.enabled = false;
            element.m_equiped.enabled = false;
            element.m_queued.enabled = false;
            element.m_noteleport.enabled = false;
            element.m_food.enabled = false;

            // The placeholder is chosen by SlotLayout.LookKind of the cell. A missing sprite
            // leaves the icon disabled.
            Sprite sprite = Placeholders.Get(SlotLayout.LookKind(cell));
            element.m_icon.enabled = sprite != null;
            element.m_icon.sprite = sprite;
            element.m_icon.color = Placeholders.Tint;
            element.m_tooltip.m_topic = "";
            element.m_tooltip.m_text = "";
            ShowSlotName(element, true);
            HiddenMark.Show(element.m_icon, false);
            EpicLootHost.Cell(element, null);
        }

        private static void DrawItem(InventoryGrid grid, InventoryElement element, ItemDrop.ItemData item,
            Player player, ItemDrop.ItemData dragItem, bool hovered)
        {
            element.m_used = true;
            ShowSlotName(element, false);
            HiddenMark.Show(element.m_icon, false);
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            // The item being dragged is drawn grey, matched by reference.
            element.m_icon.color = (object)item == (object)dragItem ? Color.grey : Color.white;

            // The bar shows only for items that use durability and are below their maximum.
            bool showDurability = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(showDurability);
            if (showDurability)
            {
                // A broken item shows a full bar that blinks between red and transparent as
                // sin(time × 10) changes sign, about every 0.31 seconds.
                if (item.m_durability <= 0f)
                {
                    element.m_durability.SetValue(1f);
                    element.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : new Color(0f, 0f, 0f, 0f));
                }
                else
                {
                    element.m_durability.SetValue(item.GetDurabilityPercentage());
                    element.m_durability.ResetColor();
                }
            }

            // The equipped marker is suppressed for magic items. EpicLootHost then decorates the
            // cell instead.
            element.m_equiped.enabled = item.m_equipped && !EpicLootHost.IsMagic(item);
            EpicLootHost.Cell(element, item);
            element.m_queued.enabled = player.IsEquipActionQueued(item);
            // The no-teleport marker hides once the TeleportAll global key is set.
            element.m_noteleport.enabled = !item.m_shared.m_teleportable && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);

            // The food marker shows only on consumables with some health, stamina or eitr value.
            element.m_food.enabled = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
            if (element.m_food.enabled) { element.m_food.color = FoodColor(item.m_shared); }

            // Quality is shown only when the item can have more than one quality level.
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            if (element.m_quality.enabled) { element.m_quality.text = item.m_quality.ToString(); }

            bool stacked = item.m_shared.m_maxStackSize > 1;
            element.m_amount.enabled = stacked;
            // Example: a stack of 20 of at most 50 reads "20/50".
            if (stacked) { element.m_amount.text = $"{item.m_stack}/{item.m_shared.m_maxStackSize}"; }

            // The item tooltip is only built for the hovered element.
            if (hovered) { grid.CreateItemTooltip(item, element.m_tooltip); }
            // A drop is allowed only when the grid has a callback and that callback accepts the
            // item.
            element.m_canBeDroppedOn = grid.CanDropDragOntoItem != null && grid.CanDropDragOntoItem(item);
        }

        // Food marker colour by the food's main stat.
        internal static Color FoodColor(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_food < shared.m_foodEitr / 2f && shared.m_foodStamina < shared.m_foodEitr / 2f) { return new Color(0.6f, 0.6f, 1f, 1f); }
            if (shared.m_foodStamina < shared.m_food / 2f) { return new Color(1f, 0.5f, 0.5f, 1f); }
            if (shared.m_food < shared.m_foodStamina / 2f) { return new Color(1f, 1f, 0.5f, 1f); }
            return Color.white;
        }

        // The slot name label shows only on empty cells.
        private static void ShowSlotName(InventoryElement element, bool show)
        {
            TMP_Text label;
            if (SlotNames.TryGetValue(element, out label) && label != null && label.enabled != show)
            {
                label.enabled = show;
            }
        }

        /// <summary>
        /// Only equipment, quiver and look cells get a label. It is copied from the amount text so
        /// it keeps the game's font, and starts hidden.
        /// </summary>
        private static void AddSlotName(InventoryElement element, SlotCell cell)
        {
            if ((!cell.IsEquipment && cell.Kind != SlotKind.Quiver && cell.Kind != SlotKind.Look)
                || element.m_amount == null) { return; }

            TMP_Text label = UnityEngine.Object.Instantiate(element.m_amount, element.m_amount.transform.parent, false);
            label.name = "slotname";
            label.enabled = false;
            label.raycastTarget = false;
            label.enableAutoSizing = false;
            label.fontSize = 11f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = TextAlignmentOptions.Bottom;
            label.color = SlotNameColor;
            string text = Localization.instance.Localize(Placeholders.NameKey(SlotLayout.LookKind(cell)));
            int colon = text.IndexOf(':');
            // Keeps the trimmed text after the first colon, so "Abc: Def" becomes "Def". With no
            // colon, or a colon as the last character, the whole text is used.
            label.text = colon >= 0 && colon + 1 < text.Length ? text.Substring(colon + 1).Trim() : text;

            RectTransform rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // The label is 4 units narrower than the cell and sits 3 units above the cell's
            // bottom.
            rt.sizeDelta = new Vector2(s_cellSize - 4f, 16f);
            rt.anchoredPosition = new Vector2(0f, 3f);
            SlotNames[element] = label;
        }

        /// <summary>
        /// Appends sheet, quick, quiver, extra belt and stash cells in that fixed order, which
        /// Rebuild relies on when it positions them.
        /// </summary>
        private static void ChooseCells(Inventory inventory)
        {
            BuildSheet(inventory);

            Wanted.Clear();
            Wanted.AddRange(Sheet);
            Wanted.AddRange(SlotLayout.Quick);

            bool hasQuiver = false;
            // The quiver cells are shown when any of them holds something, or when
            // BetterArcheryHost reports an equipped quiver.
            foreach (SlotCell cell in SlotLayout.Quiver) { hasQuiver |= SlotInventory.ItemIn(inventory, cell) != null; }
            if (hasQuiver || BetterArcheryHost.IsQuiverEquipped())
            {
                Wanted.AddRange(SlotLayout.Quiver);
            }

            // Extra belt cells show whenever they are open or hold something.
            foreach (SlotCell cell in SlotLayout.ExtraBelt)
            {
                if (SlotLayout.IsOpen(cell) || SlotInventory.ItemIn(inventory, cell) != null) { Wanted.Add(cell); }
            }

            // Stash cells show only while they hold something.
            foreach (SlotCell cell in SlotLayout.Stash)
            {
                if (SlotInventory.ItemIn(inventory, cell) != null) { Wanted.Add(cell); }
            }
        }

        // The sheet: two columns of equipment beside the preview, with the jewellery column when
        // jewellery is known or held. In Look mode, cells with a cosmetic counterpart become look cells.
        private static void BuildSheet(Inventory inventory)
        {
            // The jewellery column is used while any jewellery is known or while a jewellery slot
            // holds an item.
            bool wearsJewelry = Jewelry.AnyKnown || HoldsJewelry(inventory);
            (SlotKind, int)[] left = wearsJewelry ? LeftWithJewelry : LeftPlain;
            (SlotKind, int)[] right = wearsJewelry ? RightWithJewelry : RightPlain;
            s_sheetRows = Mathf.Max(left.Length, right.Length);

            Sheet.Clear();
            SheetPlaces.Clear();
            AddColumn(left, 0f);
            // The right column sits at column 4, the last of the five.
            AddColumn(right, Columns - 1f);
            if (LookMode)
            {
                for (int i = 0; i < Sheet.Count; i++)
                {
                    int look = Appearance.IndexOf(Sheet[i].Kind);
                    // Only ordinal 0 is swapped, so a second earring or ring stays a gear cell.
                    // The swap happens in place, so SheetPlaces stays valid.
                    if (look >= 0 && Sheet[i].Ordinal == 0) { Sheet[i] = SlotLayout.Look[look]; }
                }
            }
        }

        private static void AddColumn((SlotKind, int)[] column, float col)
        {
            // Spread over the full height, so a short column lines up with the tall one.
            float step = column.Length > 1 ? (s_sheetRows - 1f) / (column.Length - 1) : 0f;
            for (int i = 0; i < column.Length; i++)
            {
                // Find throws if the layout lacks the slot. The exception ends Render and reaches
                // Refresh's catch.
                Sheet.Add(Find(SlotLayout.Equipment, column[i].Item1, column[i].Item2));
                SheetPlaces.Add(new Vector2(col, i * step));
            }
        }

        // Whether any jewellery slot holds an item.
        private static bool HoldsJewelry(Inventory inventory)
        {
            foreach (SlotCell cell in SlotLayout.Equipment)
            {
                if (SlotLayout.IsJewelryKind(cell.Kind) && SlotInventory.ItemIn(inventory, cell) != null) { return true; }
            }
            return false;
        }

        private static SlotCell Find(List<SlotCell> cells, SlotKind kind, int ordinal)
        {
            foreach (SlotCell cell in cells)
            {
                if (cell.Kind == kind && cell.Ordinal == ordinal) { return cell; }
            }
            // Thrown when no cell matches. Callers inside Refresh have it caught and logged there.
            throw new InvalidOperationException($"No {kind} {ordinal} slot.");
        }

        // Whether the built cells are exactly the wanted ones, in order.
        private static bool SameCells()
        {
            // The element count is compared as well, so a grid whose elements were cleared is
            // rebuilt even when the cells match.
            if (Wanted.Count != Cells.Count || Grid.m_elements.Count != Cells.Count) { return false; }
            for (int i = 0; i < Wanted.Count; i++)
            {
                // Identity, not equality: a new SlotCell object for the same slot still forces a
                // rebuild.
                if (!object.ReferenceEquals(Wanted[i], Cells[i])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Destroys all elements, slot labels, titles and braids, lays the page out from top to
        /// bottom while filling CellPositions, sizes the windows and root, then creates one element
        /// per cell.
        /// </summary>
        private static void Rebuild(InventoryGrid grid)
        {
            foreach (InventoryElement element in grid.m_elements)
            {
                if (element != null) { UnityEngine.Object.Destroy(element.gameObject); }
            }
            grid.m_elements.Clear();
            SlotNames.Clear();
            Dimmers.Clear();   // Looked up by key; holding dead elements forever would leak.

            Cells.Clear();
            Cells.AddRange(Wanted);

            foreach (TMP_Text title in Titles)
            {
                if (title != null) { UnityEngine.Object.Destroy(title.gameObject); }
            }
            Titles.Clear();

            foreach (Image mark in Braids)
            {
                if (mark != null) { UnityEngine.Object.Destroy(mark.gameObject); }
            }
            Braids.Clear();

            // Positions are appended group by group below, in the same order as Cells.
            CellPositions.Clear();

            // Example: pads of 26, a spacing of 70 and a cell of 64 give 26 + 26 + 350 - 6 = 396.
            float windowWidth = PadLeft + PadRight + Columns * s_space - (s_space - s_cellSize);
            float y = PadTop;
            // When both tabs exist they take the title's place. Otherwise the plain title is
            // added.
            if (!PlaceTabs(ref y, windowWidth)) { AddTitle("$jalvator_es_title", ref y, windowWidth); }

            // Sheet first, with the character preview between its two columns.
            float sheetTop = y;
            int sheetLength = Sheet.Count;
            for (int i = 0; i < sheetLength; i++)
            {
                // Example: the right column 4 sits at x 26 + 280 = 306. Row 1.5 sits 105 below the
                // sheet top.
                CellPositions.Add(new Vector2(PadLeft + SheetPlaces[i].x * s_space, y + SheetPlaces[i].y * s_space));
            }

            RectTransform previewRect = s_preview.rectTransform;
            previewRect.anchorMin = previewRect.anchorMax = new Vector2(0f, 1f);
            previewRect.pivot = new Vector2(0f, 1f);
            // The preview starts one column in, at the sheet's top. Y is negated for the anchored
            // position.
            previewRect.anchoredPosition = new Vector2(PadLeft + s_space, -sheetTop);
            previewRect.sizeDelta = new Vector2(
                SectionColumns * s_space - (s_space - s_cellSize), s_sheetRows * s_space - (s_space - s_cellSize));
            PlayerPreview.SetAspect(previewRect.sizeDelta);

            // Behind the preview, and the same size.
            RectTransform chrBackingRect = s_backing.rectTransform;
            chrBackingRect.anchorMin = chrBackingRect.anchorMax = previewRect.anchorMin;
            chrBackingRect.pivot = previewRect.pivot;
            chrBackingRect.anchoredPosition = previewRect.anchoredPosition;
            chrBackingRect.sizeDelta = previewRect.sizeDelta;
            PlaceHint(previewRect);
            // The picker sits over the backing in Look mode and is closed in gear mode.
            if (LookMode) { LookPicker.Place(chrBackingRect, s_space, s_cellSize); }
            else { LookPicker.Close(); }
            y += s_sheetRows * s_space;

            // Quick slots below the sheet; quiver and extra belt cells in their own windows beside the page.
            y = Section(sheetLength, SlotKind.Quick, "$jalvator_es_quick", y);
            int extraCount = CountCells(sheetLength, IsExtraBeltCell);
            // When belt extras exist, the quiver window is pushed below the belt window plus 8.
            float quiverTop = extraCount > 0 ? SideWindowHeight(extraCount) + 8f : 0f;   // stacked below the belt one
            // Both side windows go to the right of the panel, since onLeft is false.
            SideWindow(s_quiverWindow, sheetLength, windowWidth, false, quiverTop, "$jalvator_es_quiver", IsQuiverCell);
            SideWindow(s_utilityWindow, sheetLength, windowWidth, false, 0f, "$jalvator_es_utility", IsExtraBeltCell);
            y = Section(sheetLength, SlotKind.Stash, "$jalvator_es_stash", y);

            // Height runs to the last row minus its trailing gap, plus the bottom padding.
            float windowHeight = y - (s_space - s_cellSize) + PadBottom;
            if (s_bkg != null) { s_bkg.sizeDelta = new Vector2(windowWidth, windowHeight); }
            // The root is sized like the window, so CenteredX reads its width and the stretched
            // cell group matches it.
            s_root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, windowWidth);
            s_root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, windowHeight);

            for (int i = 0; i < Cells.Count; i++)
            {
                // Each element is created at the position with the same index.
                grid.m_elements.Add(CreateElement(grid, Cells[i], CellPositions[i]));
            }
        }

        // Moves the crafting window's repair controls down to its bottom edge.
        private static void MoveRepairTab(InventoryGui gui)
        {
            RectTransform crafting = gui.m_crafting;
            if (crafting == null) { return; }

            List<Transform> parts = new List<Transform>();
            // Keeps only the repair parts that exist and lie inside the crafting window, without
            // duplicates.
            foreach (Component part in new Component[] { gui.m_repairPanel, gui.m_repairPanelSelection, gui.m_repairButton, gui.m_repairButtonGlow })
            {
                if (part != null && part.transform.IsChildOf(crafting) && !parts.Contains(part.transform)) { parts.Add(part.transform); }
            }
            // Only the outermost of nested parts moves.
            parts.RemoveAll(t => parts.Exists(other => other != t && t.IsChildOf(other)));
            if (parts.Count == 0) { return; }

            float top = float.MinValue;
            float bottom = float.MaxValue;
            foreach (Transform part in parts)
            {
                RectTransform rect = part as RectTransform;
                if (rect == null) { continue; }
                rect.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    float y = crafting.InverseTransformPoint(Corners[i]).y;
                    top = Mathf.Max(top, y);
                    bottom = Mathf.Min(bottom, y);
                }
            }

            Rect bounds = crafting.rect;
            // Nothing moves when the extent is empty or lies outside the crafting rect by more
            // than 1 unit.
            if (top <= bottom || top > bounds.yMax + 1f || bottom < bounds.yMin - 1f) { return; }

            // The floor is the bottom of the crafting rect, or the bottom-left corner of its "Bkg"
            // child when one exists.
            float floor = bounds.yMin;
            RectTransform bkg = crafting.Find("Bkg") as RectTransform;
            if (bkg != null)
            {
                bkg.GetWorldCorners(Corners);
                floor = crafting.InverseTransformPoint(Corners[0]).y;
            }
            // Example: a floor of -300 and a bottom of -250 give -300 + 10 + 250 = -40, so the
            // parts move down 40. A second call finds a shift under 0.5 and returns.
            float shift = floor + RepairTabInset - bottom;
            if (Mathf.Abs(shift) < 0.5f) { return; }

            // The local shift is converted into a world vector, so parts under different parents
            // all move by the same amount.
            Vector3 offset = crafting.TransformVector(new Vector3(0f, shift, 0f));
            foreach (Transform part in parts) { part.position += offset; }
        }

        private static bool IsQuiverCell(SlotCell cell)
        {
            return cell.Kind == SlotKind.Quiver;
        }

        private static bool IsExtraBeltCell(SlotCell cell)
        {
            // Belt ordinal 0 is in the sheet. Higher ordinals are the extra belt cells.
            return cell.Kind == SlotKind.Belt && cell.Ordinal > 0;
        }

        // A narrow window beside the page: one column of cells under its own title.
        private static void SideWindow(RectTransform window, int start, float panelWidth, bool onLeft, float top, string key, Predicate<SlotCell> belongs)
        {
            int count = CountCells(start, belongs);
            if (window == null || count == 0)
            {
                if (window != null) { window.gameObject.SetActive(false); }
                return;
            }

            float titleTop = SideTitleTop;
            float width = PadLeft + PadRight + s_cellSize;
            // The window sits WindowGap past the panel's right edge, or to its left when onLeft is
            // set.
            float x = onLeft ? -(WindowGap + width) : panelWidth + WindowGap;
            float height = SideWindowHeight(count);
            window.gameObject.SetActive(true);
            window.anchoredPosition = new Vector2(x, -top);
            window.sizeDelta = new Vector2(width, height);
            AddWindowTitle(window, key, titleTop);
            for (int i = 0; i < count; i++)
            {
                // Cells are stacked under the title, starting at the window's left padding.
                CellPositions.Add(new Vector2(x + PadLeft, top + titleTop + TitleHeight + i * s_space));
            }
        }

        private static int CountCells(int start, Predicate<SlotCell> belongs)
        {
            int count = 0;
            for (int i = start; i < Cells.Count; i++)
            {
                if (belongs(Cells[i])) { count++; }
            }
            return count;
        }

        // Inset of a side window's title from its top rail.
        private static float SideTitleTop { get { return Mathf.Max(8f, PadTop * 0.5f); } }

        private static float SideWindowHeight(int count)
        {
            // Example: with 2 cells, 13 + 26 + 30 + 140 - 6 = 203.
            return SideTitleTop + PadBottom + TitleHeight + count * s_space - (s_space - s_cellSize);
        }

        // A side window's title: same font and material as the panel title, smaller, centred.
        private static void AddWindowTitle(RectTransform window, string key, float top)
        {
            // Without a template, no title or braids are added, but the title space stays
            // reserved.
            if (s_titleTemplate == null) { return; }

            TMP_Text text = UnityEngine.Object.Instantiate(s_titleTemplate, window, false);
            text.name = "Title";
            text.gameObject.SetActive(true);
            text.text = Localization.instance.Localize(key);
            text.alignment = TextAlignmentOptions.Top;
            text.enableAutoSizing = false;
            // Never larger than 16, and never larger than the template's own size.
            text.fontSize = Mathf.Min(text.fontSize, 16f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;

            RectTransform rt = text.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, TitleHeight);
            rt.anchoredPosition = new Vector2(0f, -top);

            Titles.Add(text);
            // The braids span the side window's own width. Here LiftToTop adds no half-height
            // raise.
            AddBraids(window, text, LiftToTop(text, top, false), window.sizeDelta.x);
        }

        // A titled section of cells of one kind, centred rows of up to three.
        private static float Section(int extraStart, SlotKind kind, string title, float y)
        {
            int count = 0;
            for (int i = extraStart; i < Cells.Count; i++)
            {
                if (Cells[i].Kind == kind) { count++; }
            }
            if (count == 0) { return y; }   // A section with nothing in it leaves no heading either

            y += 6f;
            AddTitle(title, ref y, PadLeft + PadRight + Columns * s_space - (s_space - s_cellSize));

            int col = 0;
            for (int i = extraStart; i < Cells.Count; i++)
            {
                if (Cells[i].Kind != kind) { continue; }
                // Cells on the current row. Example: with 5 cells, row 0 holds 3 and row 1 holds
                // min(3, 5 - 3) = 2.
                int onRow = Math.Min(SectionColumns, count - col / SectionColumns * SectionColumns);
                // A two-cell row starts at 26 + 3 × 70 / 2 = 131, and a three-cell row at 26 + 70
                // = 96.
                float left = PadLeft + (Columns - onRow) * s_space * 0.5f;
                CellPositions.Add(new Vector2(left + col % SectionColumns * s_space, y + col / SectionColumns * s_space));
                col++;
            }
            // Rows are rounded up, so 5 cells make 2 rows and move y by 140.
            return y + ((count + SectionColumns - 1) / SectionColumns) * s_space;
        }

        // The hints under the character preview: one look hint in Look mode, otherwise the two mouse hints.
        private static void PlaceHint(RectTransform previewRect)
        {
            if (LookMode)
            {
                // The horizontal centre of the preview, 5 units above its bottom edge.
                Vector2 center = previewRect.anchoredPosition + new Vector2(previewRect.sizeDelta.x * 0.5f, -previewRect.sizeDelta.y + 5f);
                PlaceHintGroup(ref s_hintAttack, ref s_iconAttack, null, "$jalvator_es_look_hint", center, previewRect.sizeDelta.x, previewRect);
                if (s_hintBlock != null) { s_hintBlock.enabled = false; }
                if (s_iconBlock != null) { s_iconBlock.enabled = false; }
                return;
            }

            // Each mouse hint is centred in its own half of the preview's width.
            float half = previewRect.sizeDelta.x * 0.5f;
            Vector2 bottomLeft = previewRect.anchoredPosition + new Vector2(0f, -previewRect.sizeDelta.y + 5f);
            Sprite attackIcon = GameSprite("mouse1_icon");
            Sprite blockIcon = GameSprite("mouse2_icon");
            // Separate text keys are used depending on whether the mouse icon was found.
            PlaceHintGroup(ref s_hintAttack, ref s_iconAttack, attackIcon,
                attackIcon != null ? "$jalvator_es_preview_attack_icon" : "$jalvator_es_preview_attack",
                bottomLeft + new Vector2(half * 0.5f, 0f), half, previewRect);
            PlaceHintGroup(ref s_hintBlock, ref s_iconBlock, blockIcon,
                blockIcon != null ? "$jalvator_es_preview_block_icon" : "$jalvator_es_preview_block",
                bottomLeft + new Vector2(half * 1.5f, 0f), half, previewRect);
        }

        // A loaded game sprite by name, cached once found.
        private static Sprite GameSprite(string name)
        {
            Sprite cached;
            if (Sprites.TryGetValue(name, out cached) && cached != null) { return cached; }

            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == name)
                {
                    Sprites[name] = sprite;
                    return sprite;
                }
            }
            return null;
        }

        // An optional icon followed by a text, centred on bottomCenter.
        private static void PlaceHintGroup(ref TMP_Text text, ref Image icon, Sprite sprite, string key, Vector2 bottomCenter, float width, RectTransform previewRect)
        {
            // The hint is created once and reused across rebuilds. Without a template, text stays
            // null and only the icon is placed.
            if (text == null && s_hintTemplate != null)
            {
                text = UnityEngine.Object.Instantiate(s_hintTemplate, s_root, false);
                text.name = "CharacterHint";
                text.gameObject.SetActive(true);
                text.raycastTarget = false;
                text.enableAutoSizing = false;
                text.fontSize = 14f;
                text.alignment = TextAlignmentOptions.BottomLeft;
                text.textWrappingMode = TextWrappingModes.NoWrap;
            }

            if (icon == null)
            {
                GameObject go = new GameObject("CharacterHintIcon", typeof(RectTransform));
                go.transform.SetParent(s_root, false);
                icon = go.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
            }

            // Hints are visible only with PanelCharacter on, but they are positioned either way.
            bool shown = ModConfig.PanelCharacter.Value;
            icon.sprite = sprite;
            icon.enabled = shown && sprite != null;
            // The 20-unit icon plus a 3-unit gap. Zero when the icon is hidden.
            float iconWidth = icon.enabled ? 23f : 0f;
            float textWidth = 0f;
            if (text != null)
            {
                text.text = Localization.instance.Localize(key);
                text.enabled = shown;
                textWidth = Mathf.Min(text.GetPreferredValues(text.text).x, width - iconWidth);
            }
            // Example: a centre of 100, an icon of 23 and text of 77 put the group's left edge at
            // 50.
            float left = bottomCenter.x - (iconWidth + textWidth) * 0.5f;

            RectTransform iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = previewRect.anchorMin;
            iconRect.pivot = new Vector2(0f, 0f);
            iconRect.sizeDelta = new Vector2(20f, 20f);
            iconRect.anchoredPosition = new Vector2(left, bottomCenter.y - 2f);
            // Moved to last so the hint draws above the preview and the backing.
            icon.transform.SetAsLastSibling();

            if (text != null)
            {
                RectTransform textRect = text.rectTransform;
                textRect.anchorMin = textRect.anchorMax = previewRect.anchorMin;
                textRect.pivot = new Vector2(0f, 0f);
                textRect.sizeDelta = new Vector2(textWidth + 2f, 20f);
                textRect.anchoredPosition = new Vector2(left + iconWidth, bottomCenter.y);
                text.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Clearing Cells makes SameCells fail, so the next Render rebuilds.
        /// </summary>
        internal static void Invalidate()
        {
            Cells.Clear();
        }

        /// <summary>
        /// An index out of range yields (-1, -1).
        /// </summary>
        internal static Vector2i PositionOf(int index)
        {
            return index >= 0 && index < Cells.Count ? Cells[index].Pos : new Vector2i(-1, -1);
        }

        /// <summary>
        /// A linear search that relies on Cells and the grid's elements sharing indices. Returns
        /// null when no cell is at that position.
        /// </summary>
        internal static InventoryElement ElementAt(InventoryGrid grid, int x, int y)
        {
            for (int i = 0; i < Cells.Count && i < grid.m_elements.Count; i++)
            {
                if (Cells[i].Pos.x == x && Cells[i].Pos.y == y) { return grid.m_elements[i]; }
            }
            return null;
        }

        /// <summary>
        /// A look cell clears its chosen look. While dragging, and on quick and quiver cells, the
        /// game's own right click runs. Any other slot goes to EquipSync.
        /// </summary>
        private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            SlotCell cell = SlotLayout.At(pos);
            if (cell == null) { return; }

            if (cell.Kind == SlotKind.Look)
            {
                Appearance.Set(Player.m_localPlayer, cell.Ordinal, null);
                LookPicker.Close();
                return;
            }

            // While dragging, and on quick and quiver cells, the game's own right click applies.
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && (gui.m_dragGo != null || cell.Kind == SlotKind.Quick || cell.Kind == SlotKind.Quiver))
            {
                gui.OnRightClickItem(grid, item, pos);
                return;
            }

            EquipSync.OnSlotRightClick(Player.m_localPlayer, cell, item);
        }

        private static void CreateTabs(InventoryGui gui)
        {
            // With no craft tab or window, no tabs are made. PlaceTabs then returns false and the
            // plain title is used.
            if (gui.m_tabCraft == null || s_bkg == null) { return; }
            UITooltip tooltipTemplate = Grid.m_elementPrefab != null ? Grid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            // The tooltip prefab comes from the cell prefab's tooltip. LookPicker.Build receives
            // it afterwards.
            s_tooltipPrefab = tooltipTemplate != null ? tooltipTemplate.m_tooltipPrefab : null;
            s_tabGear = Tab(gui, "TabEquipment", "$jalvator_es_title", false, tooltipTemplate, null);
            s_tabLook = Tab(gui, "TabAppearance", "$jalvator_es_look", true, tooltipTemplate, "$jalvator_es_look_tip");
        }

        private static Button Tab(InventoryGui gui, string name, string key, bool look, UITooltip tooltipTemplate, string tooltipKey)
        {
            // A copy of the crafting tab, without its gamepad and tooltip components.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_bkg, false);
            go.name = name;
            go.SetActive(true);
            // Copied gamepad and tooltip components are removed from the clone. Their removal
            // takes effect at the end of the frame.
            foreach (UIGamePad drift in go.GetComponentsInChildren<UIGamePad>(true)) { UnityEngine.Object.Destroy(drift); }
            foreach (UITooltip drift in go.GetComponentsInChildren<UITooltip>(true)) { UnityEngine.Object.Destroy(drift); }

            // Anchored at the window's top left, positioned later by PlaceTabs.
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);

            Button button = go.GetComponent<Button>();
            // A fresh event drops every listener copied from the crafting tab, including
            // persistent ones.
            button.onClick = new Button.ButtonClickedEvent();
            // Each tab captures its own mode flag.
            button.onClick.AddListener(() => SetLookMode(look));

            TMP_Text label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = Localization.instance.Localize(key); }

            // The Look tab explains that it holds cosmetics, not further gear.
            if (tooltipKey != null && tooltipTemplate != null)
            {
                UITooltip tip = go.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tooltipTemplate.m_tooltipPrefab;
                tip.m_anchor = Grid.m_tooltipAnchor;
                tip.m_topic = Localization.instance.Localize(key);
                tip.m_text = Localization.instance.Localize(tooltipKey);
            }

            return button;
        }

        /// <summary>
        /// Calls with the current mode are ignored. A change closes the picker and forces a
        /// rebuild.
        /// </summary>
        private static void SetLookMode(bool look)
        {
            if (LookMode == look) { return; }
            LookMode = look;

            // The sheet differs between the modes, so the cells are rebuilt.
            LookPicker.Close();
            Invalidate();
        }

        private static bool PlaceTabs(ref float y, float windowWidth)
        {
            // Returns false when either tab is missing, so Rebuild adds the plain title instead.
            if (s_tabGear == null || s_tabLook == null) { return false; }

            // Side by side, each half the inner width.
            float width = windowWidth - PadLeft - PadRight;
            // Example: a window of 396 has an inner width of 344, so each tab is (344 - 6) / 2 =
            // 169 wide.
            float half = (width - 6f) * 0.5f;
            float top = y + 2f;
            Place(s_tabGear, PadLeft, top, half);
            Place(s_tabLook, PadLeft + half + 6f, top, half);

            // Labels and the tooltip are set again on each rebuild, from the localisation current
            // at that time.
            Label(s_tabGear, "$jalvator_es_title");
            Label(s_tabLook, "$jalvator_es_look");

            UITooltip lookTip = s_tabLook.GetComponent<UITooltip>();
            if (lookTip != null)
            {
                lookTip.m_topic = Localization.instance.Localize("$jalvator_es_look");
                lookTip.m_text = Localization.instance.Localize("$jalvator_es_look_tip");
            }

            // The active mode's tab is not clickable. Only the other tab can switch.
            s_tabGear.interactable = LookMode;
            s_tabLook.interactable = !LookMode;

            // The tab row takes 34 units: a title height plus 4.
            y += TitleHeight + 4f;
            return true;
        }

        private static void Label(Button tab, string key)
        {
            TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = Localization.instance.Localize(key); }
        }

        private static void Place(Button tab, float left, float top, float width)
        {
            RectTransform rect = (RectTransform)tab.transform;
            // Each tab is 28 high. Its label autosizes between 12 and 18 and never wraps.
            rect.sizeDelta = new Vector2(width, 28f);
            rect.anchoredPosition = new Vector2(left, -top);
            TMP_Text label = tab.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.enableAutoSizing = true;
                label.fontSizeMin = 12f;
                label.fontSizeMax = 18f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
            }
        }

        private static void AddTitle(string key, ref float y, float windowWidth)
        {
            // Without a template, only the space is reserved.
            if (s_titleTemplate == null) { y += TitleHeight; return; }

            TMP_Text text = UnityEngine.Object.Instantiate(s_titleTemplate,
                s_bkg != null ? (Transform)s_bkg : s_root, false);
            text.name = "Title";
            text.gameObject.SetActive(true);
            text.text = Localization.instance.Localize(key);

            RectTransform rt = text.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Stretched across the window, minus left and right padding.
            rt.sizeDelta = new Vector2(-(PadLeft + PadRight), TitleHeight);
            rt.anchoredPosition = new Vector2(0f, -(y + TitleDrop));

            text.alignment = TextAlignmentOptions.Top;
            text.enableAutoSizing = false;
            text.fontSize = 22f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;

            Titles.Add(text);
            // Raised by half its height. The returned rail line is where the braids are centred.
            float middle = LiftToTop(text, y + TitleDrop, true);
            AddBraids(s_bkg != null ? (RectTransform)s_bkg : s_root, text, middle, windowWidth);
            y += TitleHeight;
        }

        /// <summary>
        /// Instantiates one cell, anchors it top-left at the given layout position, and wires its
        /// input and drag handlers to the grid, as the grid's callbacks expect.
        /// </summary>
        private static InventoryElement CreateElement(InventoryGrid grid, SlotCell cell, Vector2 topLeft)
        {
            GameObject go = UnityEngine.Object.Instantiate(grid.m_elementPrefab, grid.m_gridRoot);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            // Y is negated because layout y grows downward.
            rect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);

            UIInputHandler input = go.GetComponentInChildren<UIInputHandler>();
            input.m_onRightDown += grid.OnRightDown;
            input.m_onLeftDown += grid.OnLeftDown;
            input.m_onLeftClick += grid.OnLeftClick;
            input.m_onLeftUp += grid.OnLeftRelease;
            input.m_onPointerEnter += grid.OnPointerEnter;

            UIDragHandler drag = go.GetComponentInChildren<UIDragHandler>();
            drag.m_onBeginDrag += grid.OnBeginDrag;
            drag.m_onEndDrag += grid.OnDragEnd;
            drag.m_onReleasedOn += grid.OnReleasedOn;

            // Quickslot key label on the shortcut cells, bottom right.
            Transform bindingRoot = go.transform.Find("binding");
            TMP_Text label = bindingRoot != null ? bindingRoot.GetComponent<TMP_Text>() : null;
            if (label != null)
            {
                string text = cell.Kind == SlotKind.Quick ? QuickSlots.Label(cell.Ordinal) : null;
                label.enabled = text != null;
                if (text != null)
                {
                    label.text = text;
                    label.enableAutoSizing = false;
                    label.fontSize = Mathf.Min(label.fontSize, 13f);
                    label.alignment = TextAlignmentOptions.BottomRight;
                    label.overflowMode = TextOverflowModes.Overflow;
                    RectTransform rt = label.rectTransform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
                    rt.sizeDelta = new Vector2(s_cellSize - 6f, 16f);
                    rt.anchoredPosition = new Vector2(-4f, 3f);
                }
            }

            InventoryElement element = go.GetComponent<InventoryElement>();
            // Initialised with the slot's inventory position, so the grid's callbacks report that
            // position, which SlotLayout.At maps back to the cell.
            element.Initialize(cell.Pos.x, cell.Pos.y);
            AddSlotName(element, cell);
            return element;
        }
    }
}
