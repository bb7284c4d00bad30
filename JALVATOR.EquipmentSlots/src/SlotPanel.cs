/*
 * Adds an equipment window beside the character sheet, using its own InventoryGrid. Each cell
 * stands for an inventory position described by a SlotCell. Create builds the window once per
 * InventoryGui: the root, the borrowed wood art, the character preview, the tabs, and the grid
 * with its event handlers. Refresh runs while the inventory is drawn and hands off to Render.
 * Render chooses the wanted cells, rebuilds the layout only when that list differs by reference
 * from the current one, and then draws each element as an item, an empty slot or a look. After
 * each Rebuild, index i in Cells, CellPositions and the grid's m_elements refers to the same cell;
 * Invalidate empties Cells to force the next rebuild, and the chosen tab decides which sheet cells
 * are picked.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// All state is static, so there is one panel at a time. Build must run before Refresh, Render
    /// or the index lookups return anything, and Destroy drops the root, the grid and the cell
    /// lists.
    /// </summary>
    internal static class SlotPanel
    {
        // Margins included on all four sides of the window.
        private const float Margin = 26f;
        private const float Gap = 10f;
        /// <summary>
        /// Height reserved for each title row; it also bounds the shift LiftToTop applies and is
        /// part of every side window's height.
        /// </summary>
        private const float TitleHeight = 30f;
        /// <summary>
        /// The main title sits this much below the current y, but AddTitle still advances y by
        /// TitleHeight alone.
        /// </summary>
        private const float TitleDrop = 8f;
        // Columns on the equipment sheets.
        private const int Columns = 5;
        // Columns on the Quick and Stash sections.
        private const int SectionColumns = 3;
        // How far below the title's middle the braids' top edge sits, in braid heights.
        private const float BraidLine = 0.4f;
        /// <summary>
        /// Bottom offset handed to KeyLabelLift.Place for the quick row's key labels.
        /// </summary>
        private const float KeyLabelBottom = 3f;
        /// <summary>
        /// Distance MoveRepairTab leaves between the repair controls and the bottom of the crafting
        /// backdrop.
        /// </summary>
        private const float RepairTabInset = 10f;
        /// <summary>
        /// Gap between the main window and the side windows, and between a stacked utility and
        /// quiver window; CenteredX also counts it when a side window can show.
        /// </summary>
        private const float WindowGap = 8f;

        /// <summary>
        /// The panel's own grid, added to the "Cells" object in Build. Refresh points its
        /// m_inventory at the local player's inventory on every call, and IsPanelGrid compares
        /// against it by reference.
        /// </summary>
        internal static InventoryGrid Grid;
        // Gear, Look and Info are three views of the one panel.
        internal enum PanelTab { Equipment, Style, Info }
        /// <summary>
        /// Starts on the gear view and changes only through SetTab, which also invalidates the
        /// layout.
        /// </summary>
        private static PanelTab s_tab = PanelTab.Equipment;
        internal static bool LookMode { get { return s_tab == PanelTab.Style; } }
        internal static bool InfoMode { get { return s_tab == PanelTab.Info; } }
        /// <summary>
        /// Tooltip prefab taken in CreateTabs from the cell prefab's UITooltip and later handed to
        /// LookPicker.Build.
        /// </summary>
        private static GameObject s_tooltipPrefab;
        private static Button s_tabGear;
        private static Button s_tabLook;
        private static Button s_tabInfo;
        /// <summary>
        /// Null before Build and after Destroy; most entry points return early while it is null.
        /// </summary>
        private static RectTransform s_root;
        /// <summary>
        /// Stretched over the root; every cell element is instantiated under it, so cell positions
        /// are in root coordinates.
        /// </summary>
        private static RectTransform s_cellsRoot;
        /// <summary>
        /// The inventory's container name text, cloned for every window and section title.
        /// </summary>
        private static TMP_Text s_titleTemplate;

        // The window's inner padding, measured from the borrowed art's borders.
        private static Vector4 s_pad = new Vector4(Margin, Margin, Margin, Margin);
        /// <summary>
        /// The four components follow Sprite.border's order, which is how MeasurePadding fills
        /// them: x left, y bottom, z right, w top.
        /// </summary>
        private static float PadLeft { get { return s_pad.x; } }
        private static float PadBottom { get { return s_pad.y; } }
        private static float PadRight { get { return s_pad.z; } }
        private static float PadTop { get { return s_pad.w; } }
        /// <summary>
        /// Row count of the taller sheet column: 6 with jewelry and 4 without. It sets the height
        /// of the preview, the info card and the sheet area.
        /// </summary>
        private static int s_sheetRows = 6;
        /// <summary>
        /// Main window background: it is exposed as PanelRect and is the parent of the tabs and
        /// titles.
        /// </summary>
        private static RectTransform s_bkg;
        // Braids over the title, one each side. Both halves must be present.
        private static Image s_braidLeft;
        private static Image s_braidRight;
        /// <summary>
        /// Every title made during one layout; the next Rebuild destroys them all before making new
        /// ones.
        /// </summary>
        private static readonly List<TMP_Text> Titles = new List<TMP_Text>();
        private static readonly List<Image> Braids = new List<Image>();
        // The cells, and each one's top left position.
        private static readonly List<SlotCell> Cells = new List<SlotCell>();
        /// <summary>
        /// Measured in pixels from the root's top-left, with y growing downward; CreateElement
        /// negates y when it places the element.
        /// </summary>
        private static readonly List<Vector2> CellPositions = new List<Vector2>();
        /// <summary>
        /// Scratch list that ChooseCells refills on every Render; SameCells compares it to Cells
        /// entry by entry.
        /// </summary>
        private static readonly List<SlotCell> Wanted = new List<SlotCell>();

        /// <summary>
        /// Side windows start hidden; SideWindow shows one only when the current cells include some
        /// that belong to it.
        /// </summary>
        private static RectTransform s_quiverWindow;
        private static RectTransform s_utilityWindow;
        /// <summary>
        /// Shows the rendered model texture and is enabled only while a texture came back.
        /// </summary>
        private static RawImage s_preview;
        private static Image s_backing;
        /// <summary>
        /// The same container name text as the title template, cloned by PlaceHintGroup for the
        /// hints.
        /// </summary>
        private static TMP_Text s_hintTemplate;
        /// <summary>
        /// The hint texts and icons are made lazily by PlaceHintGroup; the attack pair also carries
        /// the single look hint on the look tab.
        /// </summary>
        private static TMP_Text s_hintAttack;
        private static TMP_Text s_hintBlock;
        private static Image s_iconAttack;
        private static Image s_iconBlock;
        /// <summary>
        /// Shared by both try blocks in Refresh, and Destroy does not reset it, so at most one
        /// update error is logged.
        /// </summary>
        private static bool s_failedOnce;

        // The cell spacing and the visible cell size in it.
        private static float s_space = 70f;
        /// <summary>
        /// The difference between the spacing and the cell size is the gap between neighbouring
        /// cells. With 70 and 64, the gap is 6, and a five-column window with 26 pads is 26 + 26 +
        /// 5 * 70 - 6 = 396 wide.
        /// </summary>
        private static float s_cellSize = 64f;

        // The sheet's left and right columns, with the jewelry slots on the
        // right once any jewelry is known or held.
        private static readonly (SlotKind, int)[] LeftWithJewelry =
        {
            (SlotKind.Helmet, 0), (SlotKind.Chest, 0), (SlotKind.Legs, 0), (SlotKind.Cape, 0), (SlotKind.Belt, 0), (SlotKind.Trinket, 0)
        };
        /// <summary>
        /// Both jewelry columns hold six entries, so every row has a cell on each side.
        /// </summary>
        private static readonly (SlotKind, int)[] RightWithJewelry =
        {
            (SlotKind.Earring, 0), (SlotKind.Earring, 1), (SlotKind.Amulet, 0), (SlotKind.Ring, 0), (SlotKind.Ring, 1), (SlotKind.Ammo, 0)
        };
        // The columns when no jewelry is in use.
        private static readonly (SlotKind, int)[] LeftPlain =
        {
            (SlotKind.Helmet, 0), (SlotKind.Chest, 0), (SlotKind.Legs, 0), (SlotKind.Cape, 0)
        };
        /// <summary>
        /// This column holds three entries while the left holds four, so AddColumn spreads them
        /// with a step of (4 - 1) / (3 - 1) = 1.5 rows: rows 0, 1.5 and 3.
        /// </summary>
        private static readonly (SlotKind, int)[] RightPlain =
        {
            (SlotKind.Belt, 0), (SlotKind.Trinket, 0), (SlotKind.Ammo, 0)
        };
        // The sheet's cells and their places, in cell units.
        private static readonly List<SlotCell> Sheet = new List<SlotCell>();
        /// <summary>
        /// x is the column (0 or Columns - 1) and y may be a fractional row; Rebuild multiplies
        /// both by the cell spacing.
        /// </summary>
        private static readonly List<Vector2> SheetPlaces = new List<Vector2>();
        // The name subtitle drawn on each empty equipment cell. These are
        // only drawn for empty slots and are forgotten whenever cells change.
        private static readonly Dictionary<InventoryElement, TMP_Text> SlotNames = new Dictionary<InventoryElement, TMP_Text>();

        // The wood panel sprites the window borrows its art from, in order of preference.
        private static readonly string[] WantedArt = { "woodpanel_info", "woodpanel_crafting", "woodpanel_playerinventory" };
        // How far the character sheet's art reaches past its right edge.
        private static float s_overhang = 72f;
        /// <summary>
        /// Reused buffer for MeasureOverhang, cleared after each use so it keeps no references.
        /// </summary>
        private static readonly List<Graphic> Graphics = new List<Graphic>();
        /// <summary>
        /// Shared buffer for GetWorldCorners, which fills bottom-left, top-left, top-right and
        /// bottom-right in that order; [2] is the top-right and [0] the bottom-left corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        // Each cell's dim layer and key label.
        private static readonly Dictionary<InventoryElement, CanvasGroup> Dimmers = new Dictionary<InventoryElement, CanvasGroup>();
        /// <summary>
        /// Only quick cells with ShowKeys on get an entry; PlaceKeyLabel skips every other element.
        /// </summary>
        private static readonly Dictionary<InventoryElement, TMP_Text> KeyLabels = new Dictionary<InventoryElement, TMP_Text>();

        private static readonly Color SlotNameColor = new Color(0.85f, 0.8f, 0.7f, 0.85f);

        /// <summary>
        /// Moves the title so its text's vertical centre lands 15 px below the given top and
        /// returns that depth as the middle line for the braids. ForceMeshUpdate makes textBounds
        /// match the current text. Example: bounds from -20 to -4 give a centre of -12 and a shift
        /// of -15 + 12 = -3. With raiseHalf, the text rises by a further half of its height
        /// (clamped to 4..30), so its lower edge rests on that line instead.
        /// </summary>
        private static float LiftToTop(TMP_Text title, float top, bool raiseHalf)
        {
            const float lift = 15f;
            title.ForceMeshUpdate();
            Bounds bounds = title.textBounds;
            float capCentre = (bounds.max.y + bounds.min.y) * 0.5f;
            float shift = Mathf.Clamp(-lift - capCentre, -TitleHeight, TitleHeight);
            if (raiseHalf) shift += Mathf.Clamp(bounds.size.y, 4f, TitleHeight) * 0.5f;
            RectTransform titleRect = title.rectTransform;
            titleRect.anchoredPosition = new Vector2(titleRect.anchoredPosition.x,
                titleRect.anchoredPosition.y + shift);
            return top + lift;
        }

        /// <summary>
        /// Clones the left and right braid halves into the window on each side of the title, each
        /// reaching from the pad to 10 px short of the title. It does nothing unless both halves
        /// were found. Example: a 396 window with 26 pads and a 120 px title gives 198 - 60 - 10 -
        /// 26 = 102 px per side.
        /// </summary>
        private static void AddBraids(RectTransform window, TMP_Text title, float middle, float windowWidth)
        {
            if (s_braidLeft == null || s_braidRight == null) return;
            // GetPreferredValues measures the unwrapped text, and the result is capped at the
            // inner width so a long title cannot make the side width negative through the title
            // alone.
            float titleWidth = Mathf.Min(title.GetPreferredValues(title.text).x, windowWidth - PadLeft - PadRight);
            float centre = windowWidth * 0.5f;
            const float gap = 10f;
            float sideWidth = centre - titleWidth * 0.5f - gap - PadLeft;
            // Too narrow for a visible length, so plain band.
            if (sideWidth < 24f) return;

            // Both strips take their height from the left template, and their top edge goes 0.4
            // braid heights above the middle depth, so 60% of each strip hangs below that line.
            RectTransform source = (RectTransform)s_braidLeft.transform;
            float height = source.rect.height;
            float seam = middle - BraidLine * height;
            Braid(s_braidLeft, window, new Vector2(PadLeft, -seam), sideWidth, height);
            Braid(s_braidRight, window, new Vector2(windowWidth - PadRight - sideWidth, -seam), sideWidth, height);
        }

        /// <summary>
        /// The clone is forced active because FindBraids also accepts inactive templates. It is
        /// registered in Braids so the next Rebuild destroys it.
        /// </summary>
        private static void Braid(Image template, RectTransform window, Vector2 position, float width, float height)
        {
            Image braid = UnityEngine.Object.Instantiate(template, window, false);
            braid.name = "TitleBraid";
            braid.gameObject.SetActive(true);
            braid.raycastTarget = false;
            RectTransform rect = braid.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;
            Braids.Add(braid);
        }

        // The largest opaque image whose sprite has the wanted name, masks left out.
        private static Image WoodPanel(Transform root, string sprite)
        {
            // Returns null when nothing matches, and WindowArt then moves on to the next place or
            // name.
            if (root == null) return null;
            Image best = null;
            float bestArea = 0f;
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image.sprite == null) continue;
                // Skips the panel's own images, since the windows already carry copies of the
                // chosen sprite.
                if (s_root != null && image.transform.IsChildOf(s_root)) continue;
                // Faint images are skipped so a near-transparent overlay cannot be chosen as
                // window art.
                if (image.color.a < 0.5f) continue;
                if (image.sprite.name.IndexOf(sprite, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (image.sprite.name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Rect rect = image.rectTransform.rect;
                float area = rect.width * rect.height;
                // The largest area wins; on a tie the first image found is kept.
                if (area > bestArea) { bestArea = area; best = image; }
            }
            return best;
        }

        // A panel drawn with the borrowed art, or a flat dark panel without it.
        private static RectTransform NewWindow(string name, Image art)
        {
            // Each window is parented to the root at its top-left corner; callers then set its
            // size and position.
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform t = (RectTransform)gameObject.transform;
            t.SetParent(s_root, false);
            TopLeft(t);
            Image image = gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            // The sprite, type, colour, material and pixels-per-unit multiplier are copied so a
            // sliced sprite keeps its borders. fillCenter is forced on so the middle is drawn even
            // if the source left it empty.
            if (art != null)
            {
                image.sprite = art.sprite;
                image.type = art.type;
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
            return t;
        }

        private static void TopLeft(RectTransform rect)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Anchors to the parent's corners with zero offsets, so the rect always matches its
        /// parent's size.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        // Whether the panel belongs on screen right now: only while its own key is
        // open, when ShowOnKey is set.
        private static bool s_keyOpen;
        /// <summary>
        /// Always true while ShowOnKey is off; otherwise it follows s_keyOpen.
        /// </summary>
        internal static bool PanelWanted { get { return !ModConfig.ShowOnKey.Value || s_keyOpen; } }

        // The panel key toggles the panel while ShowOnKey is set, and opens the
        // inventory with it when the inventory is closed. Never while typing.
        internal static void TickKey()
        {
            // Closing the inventory by any means resets the flag, so the panel starts hidden on
            // the next open.
            if (!InventoryGui.IsVisible()) s_keyOpen = false;
            if (!ModConfig.ShowOnKey.Value || Typing()) return;
            if (!QuickSlots.ShortcutDown(ModConfig.PanelKey.Value)) return;
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null) return;
            // With the inventory already open, the key only toggles the panel.
            if (InventoryGui.IsVisible())
            {
                s_keyOpen = !s_keyOpen;
                return;
            }
            // Opening the inventory by key needs a living player who takes input and is not
            // teleporting. The flag is set before Show so the panel appears together with the
            // inventory.
            if (!player.TakeInput() || player.IsDead() || player.IsTeleporting()) return;
            s_keyOpen = true;
            gui.Show(null);
        }

        // A focused typing field owns the keyboard.
        private static bool Typing()
        {
            return Console.IsVisible() || TextInput.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus());
        }

        // Shows or hides the whole panel for this frame and returns whether it is
        // showing.
        internal static bool ApplyShown()
        {
            // Only a change of state is applied. When hiding, the look picker is closed and
            // gamepad mode is left before the root goes inactive.
            if (s_root == null) return false;
            bool show = PanelWanted;
            if (s_root.gameObject.activeSelf != show)
            {
                if (!show)
                {
                    LookPicker.Close();
                    GamepadPanel.Leave(InventoryGui.instance);
                }
                s_root.gameObject.SetActive(show);
            }
            return show;
        }

        internal static void Refresh(InventoryGui gui, Player player)
        {
            // Also does nothing before Build or after Destroy, when the grid and root are null.
            if (Grid == null || s_root == null || player == null) return;
            try
            {
                // Reassigned on every call so the grid follows the current local player's
                // inventory.
                Grid.m_inventory = player.m_inventory;
                // Render runs first because it may rebuild grid.m_elements, which the three
                // following calls receive through Grid.
                Render(Grid, player, gui.m_dragItem);
                EquipProgress.Draw(Grid, player);
                CellLocks.Refresh(Grid, player);
                GamepadPanel.Update(gui);
            }
            catch (Exception ex)
            {
                // The first failure is logged, and later ones are swallowed without a message.
                if (!s_failedOnce)
                {
                    s_failedOnce = true;
                    Plugin.Log.LogError("Equipment panel update failed: " + ex);
                }
            }
            // A separate try keeps positioning and the preview updating even when the drawing
            // block throws.
            try
            {
                Vector2 panelOffset = ModConfig.PanelOffset.Value;
                MeasureOverhang(gui);
                float x = CenteredX(gui);
                // A position that is not finite or lies outside 0..4000 falls back to 84.
                if (float.IsNaN(x) || float.IsInfinity(x) || x < 0f || x > 4000f) x = 84f;
                Vector2 position = new Vector2(x + panelOffset.x, panelOffset.y);
                // Moves smaller than half a pixel (0.25 squared distance) are ignored, so the
                // position is not rewritten on every frame.
                if ((s_root.anchoredPosition - position).sqrMagnitude > 0.25f)
                    s_root.anchoredPosition = position;
                // The character model is drawn on every tab but Info.
                bool modelTab = ModConfig.PanelCharacter.Value && !InfoMode;
                InfoView.Tick(player);
                // Rendering is skipped off the model tabs, and a null texture disables the
                // RawImage.
                Texture preview = modelTab ? PlayerPreview.Render(player) : null;
                s_preview.texture = preview;
                s_preview.enabled = preview != null;
            }
            catch (Exception ex)
            {
                if (!s_failedOnce)
                {
                    s_failedOnce = true;
                    Plugin.Log.LogError("Equipment panel update failed: " + ex);
                }
            }
        }

        // Centres the panel in the space between the character sheet and the
        // crafting panel, never closer to the sheet than its art's overhang.
        private static float CenteredX(InventoryGui gui)
        {
            // Returns the root's x offset from the sheet's right edge. Example: sheet 400, row
            // 1600, crafting 500, overhang 72 give characterRect 440, size 1060 and wanted (440 +
            // 72 + 1060) / 2 = 786. A 396 panel with no side window then gives 786 - 198 - 440 =
            // 148, which is above the floor of 80.
            float overhang = s_overhang;
            float width = s_root.rect.width;
            RectTransform row = gui.m_player.parent as RectTransform;
            RectTransform crafting = gui.m_crafting;
            // Without the parent row or the crafting panel, the panel simply sits 12 px past the
            // overhang.
            if (row == null || crafting == null) return overhang + 12f;
            float characterRect = 40f + gui.m_player.rect.width;
            float size = row.rect.width - 40f - crafting.rect.width;
            float wanted = (characterRect + overhang + size) * 0.5f;
            // When a quiver or utility window can show, its width joins the panel's, so the pair
            // is centred together.
            float sideWindows = BetterArcheryHost.QuiverActive || MultiUtilityHost.Active ? WindowGap + PadLeft + PadRight + s_cellSize : 0f;
            return Mathf.Max(overhang + 8f, wanted - (width + sideWindows) * 0.5f - characterRect);
        }

        // Measures how far the character sheet's visible graphics reach past
        // its right edge, in the sheet's own units.
        private static void MeasureOverhang(InventoryGui gui)
        {
            // The sheet's lossyScale converts world distances back into the sheet's units; a
            // missing sheet or non-positive scale leaves the last measurement.
            RectTransform rect = gui != null ? gui.m_player : null;
            float scale = rect != null ? rect.lossyScale.x : 0f;
            if (scale <= 0f) return;

            rect.GetWorldCorners(Corners);
            float rightEdge = Corners[2].x;
            float overhang = 0f;
            // Only active children are listed (includeInactive is false), and disabled graphics
            // are skipped below.
            rect.GetComponentsInChildren(false, Graphics);
            for (int i = 0; i < Graphics.Count; i++)
            {
                Graphic graphic = Graphics[i];
                if (graphic == null || !graphic.enabled) continue;
                // The panel hangs off the sheet's right edge, so its own graphics would otherwise
                // count as overhang.
                if (s_root != null && graphic.transform.IsChildOf(s_root)) continue;
                graphic.rectTransform.GetWorldCorners(Corners);
                overhang = Mathf.Max(overhang, (Corners[2].x - rightEdge) / scale);
            }
            Graphics.Clear();
            // Results outside 0..400 are discarded, and the previous value (72 at start) stays.
            if (overhang > 0f && overhang < 400f) s_overhang = overhang;
        }

        // Picks the cells, rebuilds them when they changed, and draws each one.
        internal static void Render(InventoryGrid grid, Player player, ItemDrop.ItemData dragItem)
        {
            // Without an inventory nothing is chosen or drawn.
            Inventory inventory = grid.m_inventory;
            if (inventory == null) return;
            ChooseCells(inventory);
            // A rebuild happens only when the chosen list differs from the cells now shown.
            if (!SameCells()) Rebuild(grid);
            InventoryElement hoveredElement = grid.GetHoveredElement();
            // -1 matches no index, so no cell is marked when gamepad mode is off.
            int cursor = GamepadPanel.Active ? GamepadPanel.Cursor : -1;
            // Bounded by both counts, so a mismatch between Cells and the elements cannot index
            // out of range.
            for (int i = 0; i < grid.m_elements.Count && i < Cells.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                SlotCell cell = Cells[i];
                // A look cell counts as picked when its ordinal is the one LookPicker has open.
                bool picked = cell.Kind == SlotKind.Look && LookPicker.Index == cell.Ordinal;
                // While a look is being picked, every other cell fades.
                Dim(element, LookPicker.Index >= 0 && !picked);
                if (cell.Kind == SlotKind.Look)
                {
                    DrawLook(element, cell, player);
                    // Look cells pass a null item here, as empty cells do in DrawEmpty.
                    EpicLootHost.Cell(element, null);
                    element.m_selected.SetActive(picked || i == cursor);
                }
                else
                {
                    // An empty position falls back to EquipSync.MirrorOf, and a cell with such an
                    // item is drawn as occupied.
                    ItemDrop.ItemData item = inventory.GetItemAt(cell.Pos.x, cell.Pos.y) ?? EquipSync.MirrorOf(player, cell);
                    // The tooltip is built for the item under the mouse or under the gamepad
                    // cursor.
                    if (item != null) DrawItem(grid, element, item, player, dragItem, element == hoveredElement || i == cursor);
                    else DrawEmpty(element, cell);
                    element.m_selected.SetActive(i == cursor);
                }
            }
        }

        // The food mark's tint by what the food mostly restores.
        internal static Color FoodColor(ItemDrop.ItemData.SharedData shared)
        {
            // The checks run in order, so eitr wins first. Example: food 10, stamina 10, eitr 40
            // is blue; food 30, stamina 10 is red; food 10, stamina 30 is yellow. Equal values,
            // all zeros included, fall through to white.
            if (shared.m_food < shared.m_foodEitr / 2f && shared.m_foodStamina < shared.m_foodEitr / 2f)
                return new Color(0.6f, 0.6f, 1f, 1f);
            if (shared.m_foodStamina < shared.m_food / 2f)
                return new Color(1f, 0.5f, 0.5f, 1f);
            if (shared.m_food < shared.m_foodStamina / 2f)
                return new Color(1f, 1f, 0.5f, 1f);
            return Color.white;
        }

        // One occupied cell, drawn like the stock inventory draws it.
        private static void DrawItem(InventoryGrid grid, InventoryElement element, ItemDrop.ItemData item, Player player,
            ItemDrop.ItemData dragItem, bool hovered)
        {
            // Marks the element as used and clears the empty-slot name and hidden mark before the
            // item's own overlays are set.
            element.m_used = true;
            ShowSlotName(element, false);
            HiddenMark.Show(element.m_icon, false);
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            // The item being dragged shows greyed in its cell.
            element.m_icon.color = item == dragItem ? Color.grey : Color.white;
            // The bar shows only for items that use durability and are below their maximum.
            bool worn = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            element.m_durability.gameObject.SetActive(worn);
            if (worn)
            {
                // A broken item shows a full bar that flashes between red and transparent on the
                // sign of sin(time * 10).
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
            // The equipped mark is hidden for items EpicLootHost.IsMagic reports, and the next
            // call is given the item.
            element.m_equiped.enabled = item.m_equipped && !EpicLootHost.IsMagic(item);
            EpicLootHost.Cell(element, item);
            element.m_queued.enabled = player.IsEquipActionQueued(item);
            // The no-teleport mark is dropped once the TeleportAll global key is set.
            element.m_noteleport.enabled = !item.m_shared.m_teleportable && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
            element.m_food.enabled = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
            if (element.m_food.enabled) element.m_food.color = FoodColor(item.m_shared);
            element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
            // BetterUiHost's text is used when it returns one; otherwise the plain quality number.
            if (element.m_quality.enabled) element.m_quality.text = BetterUiHost.QualityText(item) ?? item.m_quality.ToString();
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            // Stackable items show "stack/max", for example "12/50".
            if (element.m_amount.enabled) element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            BetterUiHost.Cell(element, item);
            // Runs after the amount and durability are set, because their rects are handed to
            // KeyLabelLift.
            PlaceKeyLabel(element);
            if (hovered) grid.CreateItemTooltip(item, element.m_tooltip);
            // Without a CanDropDragOntoItem handler, nothing can be dropped onto the item.
            element.m_canBeDroppedOn = grid.CanDropDragOntoItem != null && grid.CanDropDragOntoItem(item);
        }

        /// <summary>
        /// A CanvasGroup is added only when a cell is first dimmed; cells never dimmed get none.
        /// Dimmed cells drop to 0.25 alpha, and alpha is written only when it changes.
        /// </summary>
        private static void Dim(InventoryElement element, bool dim)
        {
            CanvasGroup group;
            if (!Dimmers.TryGetValue(element, out group) || group == null)
            {
                if (!dim) return;
                group = element.gameObject.GetComponent<CanvasGroup>() ?? element.gameObject.AddComponent<CanvasGroup>();
                Dimmers[element] = group;
            }
            float alpha = dim ? 0.25f : 1f;
            if (!Mathf.Approximately(group.alpha, alpha)) group.alpha = alpha;
        }

        // A look cell shows the chosen look's icon, the slot's placeholder when
        // none is chosen, and a hidden mark when the slot is set to hide.
        private static void DrawLook(InventoryElement element, SlotCell cell, Player player)
        {
            // A null Prefab means no look is chosen, and only then is the hide setting consulted.
            Appearance.Look look = Appearance.ChosenLook(player, cell.Ordinal);
            GameObject prefab = look.Prefab;
            bool hidden = prefab == null && Appearance.IsHidden(player, cell.Ordinal);
            if (prefab == null)
            {
                // A hidden slot reuses the empty drawing, then drops the name label and keeps the
                // placeholder icon only if it has a sprite.
                DrawEmpty(element, cell);
                if (hidden)
                {
                    ShowSlotName(element, false);
                    element.m_icon.enabled = element.m_icon.sprite != null;
                }
            }
            else
            {
                // A chosen look clears every item overlay as DrawEmpty does, but shows the look's
                // icon at full colour.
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
            // The topic is the look's name, the hidden text, or the slot's name, in that order of
            // preference.
            element.m_tooltip.m_topic = prefab != null
                ? Appearance.DisplayName(prefab)
                : hidden
                    ? Localization.instance.Localize("$jalvator_es_look_hidden")
                    : Localization.instance.Localize(Placeholders.NameKey(SlotLayout.LookKind(cell)));
            element.m_tooltip.m_text = Localization.instance.Localize("$jalvator_es_look_cell");
        }

        // A click or release on a look cell. A dragged item of the right kind
        // becomes the slot's look and the drag ends; otherwise the picker
        // toggles. Returns false for any other cell.
        private static bool LookClick(InventoryGui gui, Vector2i pos)
        {
            // Returns false only for an unknown or non-look cell. It returns true even without a
            // player, so the caller never falls back to stock handling for a look cell.
            SlotCell cell = SlotLayout.At(pos);
            if (cell == null || cell.Kind != SlotKind.Look) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            ItemDrop.ItemData dragItem = gui.m_dragItem;
            if (dragItem != null)
            {
                // The drag is cleared and the picker closed whether or not the item matched, but
                // only an item of the cell's look kind is taken as the look.
                if (Appearance.KindOf(dragItem) == SlotLayout.LookKind(cell)) Appearance.TakeLookOf(player, dragItem);
                gui.SetupDragItem(null, null, 1);
                LookPicker.Close();
                return true;
            }
            LookPicker.Toggle(cell.Ordinal);
            return true;
        }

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
            // A slot kind without a placeholder sprite leaves the icon disabled.
            Sprite placeholder = Placeholders.Get(SlotLayout.LookKind(cell));
            element.m_icon.enabled = placeholder != null;
            element.m_icon.sprite = placeholder;
            element.m_icon.color = Placeholders.Tint;
            // Empty cells carry no tooltip text.
            element.m_tooltip.m_topic = "";
            element.m_tooltip.m_text = "";
            // Empty slots are the only place the slot name subtitle shows.
            ShowSlotName(element, true);
            HiddenMark.Show(element.m_icon, false);
            EpicLootHost.Cell(element, null);
            PlaceKeyLabel(element);
        }

        private static void PlaceKeyLabel(InventoryElement element)
        {
            TMP_Text label;
            // Only elements that got a key label in CreateElement are adjusted.
            if (KeyLabels.TryGetValue(element, out label) && label != null)
            {
                KeyLabelLift.Place((RectTransform)element.transform, label, KeyLabelBottom, element.m_amount,
                    element.m_durability != null ? (RectTransform)element.m_durability.transform : null);
            }
        }

        internal static bool IsShown()
        {
            // Uses activeInHierarchy, so this is false while the character sheet itself is hidden,
            // even if the root is active.
            return s_root != null && s_root.gameObject.activeInHierarchy;
        }

        internal static bool IsPanelGrid(InventoryGrid grid)
        {
            return grid != null && ReferenceEquals(grid, Grid);
        }

        internal static int CellCount
        {
            // The smaller of the two counts, so callers never index past either list.
            get { return Grid == null ? 0 : Mathf.Min(Cells.Count, Grid.m_elements.Count); }
        }

        internal static SlotCell CellAt(int index)
        {
            // Out-of-range indices give null instead of throwing.
            return index < 0 || index >= Cells.Count ? null : Cells[index];
        }

        // The cell's local top-left position.
        internal static Vector2 CellPlace(int index)
        {
            return index < 0 || index >= CellPositions.Count ? Vector2.zero : CellPositions[index];
        }

        /// <summary>
        /// PanelRect, QuiverRect and UtilityRect hand out the window rects, which are null before
        /// Build.
        /// </summary>
        internal static RectTransform PanelRect { get { return s_bkg; } }
        internal static RectTransform QuiverRect { get { return s_quiverWindow; } }
        internal static RectTransform UtilityRect { get { return s_utilityWindow; } }

        /// <summary>
        /// Cache for GameSprite; only sprites that were found are stored.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        internal static void Destroy()
        {
            // The picker and info view go first, while the objects they build under the root still
            // exist.
            LookPicker.Close();
            InfoView.Destroy();
            if (s_root != null)
            {
                GameObject go = s_root.gameObject;
                // Object.Destroy only removes the object at the end of the frame, so it is
                // deactivated at once to stop it drawing and taking input meanwhile.
                go.SetActive(false);
                go.name = "JALVATOR_EquipmentSlots_old";
                UnityEngine.Object.Destroy(go);
            }
            s_root = null;
            Grid = null;
            // With the tab buttons null, PlaceTabs falls back to a plain title until CreateTabs
            // runs again.
            s_tabInfo = s_tabLook = s_tabGear = null;
            Cells.Clear();
            CellPositions.Clear();
        }

        internal static void Create(InventoryGui gui)
        {
            // A failed build is logged, and the panel is simply absent; a root made before the
            // failure is kept.
            try { Build(gui); }
            catch (Exception ex) { Plugin.Log.LogError("Could not build the equipment panel: " + ex); }
        }

        private static void Build(InventoryGui gui)
        {
            // The stock player grid supplies the cell prefab, spacing and UI group priority;
            // without it nothing is built.
            InventoryGrid source = gui.m_player.GetComponentInChildren<InventoryGrid>(true);
            if (source == null) { Plugin.Log.LogError("InventoryGui has no player grid; no equipment panel."); return; }

            // Everything hangs under the character sheet so it opens and closes
            // with it.
            GameObject panelGo = new GameObject("JALVATOR_EquipmentSlots", typeof(RectTransform));
            s_root = (RectTransform)panelGo.transform;
            // Anchored at the sheet's top-right corner with a top-left pivot, so
            // anchoredPosition.x is the gap from the sheet's right edge that CenteredX computes.
            s_root.SetParent(gui.m_player, false);
            s_root.anchorMin = s_root.anchorMax = new Vector2(1f, 1f);
            s_root.pivot = new Vector2(0f, 1f);

            // The art is found first, because padding is measured from its sprite borders and all
            // three windows copy it.
            Image snatch = WindowArt(gui);
            MeasurePadding(snatch);
            FindBraids(gui);

            // All three windows share the same art; the side windows stay hidden until SideWindow
            // needs them.
            s_bkg = NewWindow("Bkg", snatch);
            s_quiverWindow = NewWindow("QuiverBkg", snatch);
            s_quiverWindow.gameObject.SetActive(false);
            s_utilityWindow = NewWindow("UtilityBkg", snatch);
            s_utilityWindow.gameObject.SetActive(false);
            // The backing sits behind the character preview and takes the
            // stock cell's image and colour.
            GameObject backingGo = new GameObject("CharacterBacking", typeof(RectTransform));
            backingGo.transform.SetParent(s_root, false);
            s_backing = backingGo.AddComponent<Image>();
            s_backing.raycastTarget = false;
            s_hintTemplate = gui.m_containerName;

            // The backing takes the cell prefab's colour times the button's normal tint and
            // multiplier when the button uses colour tinting.
            Image slot = source.m_elementPrefab.GetComponent<Image>();
            if (slot != null)
            {
                s_backing.sprite = slot.sprite;
                s_backing.type = slot.type;
                Color backingMask = Color.white;
                Button cellButton = source.m_elementPrefab.GetComponent<Button>();
                if (cellButton != null && cellButton.transition == Selectable.Transition.ColorTint)
                    backingMask = cellButton.colors.normalColor * cellButton.colors.colorMultiplier;
                s_backing.color = slot.color * backingMask;
                Color tint = s_backing.color;
                // Pale means more than 0.6 alpha and an RGB sum above 2.1, an average channel
                // above 0.7.
                if (tint.a > 0.6f && tint.r + tint.g + tint.b > 2.1f)
                {
                    // A pale opaque cell would wash out the model, so a plain
                    // dark backing is used instead.
                    s_backing.sprite = null;
                    s_backing.color = new Color(0f, 0f, 0f, 0.35f);
                }
                s_backing.material = slot.material;
                s_backing.pixelsPerUnitMultiplier = slot.pixelsPerUnitMultiplier;
            }
            else
            {
                s_backing.color = new Color(0f, 0f, 0f, 0.3f);
            }

            // The character shown over the sheet. Dragging it turns the model.
            GameObject previewGo = new GameObject("Character", typeof(RectTransform));
            previewGo.transform.SetParent(s_root, false);
            s_preview = previewGo.AddComponent<RawImage>();
            // The preview takes raycasts so PreviewDrag receives pointer events; it stays disabled
            // until Refresh has a texture.
            s_preview.raycastTarget = true;
            previewGo.AddComponent<PreviewDrag>();
            s_preview.enabled = false;

            s_titleTemplate = gui.m_containerName;
            Titles.Clear();

            GameObject cellsGo = new GameObject("Cells", typeof(RectTransform));
            s_cellsRoot = (RectTransform)cellsGo.transform;
            s_cellsRoot.SetParent(s_root, false);
            Stretch(s_cellsRoot);

            // A 1x1 anchor at the root's top-right corner, offset 90 right and 40 up, used for
            // cell and tab tooltips.
            GameObject anchorGo = new GameObject("TooltipAnchor", typeof(RectTransform));
            RectTransform anchor = (RectTransform)anchorGo.transform;
            anchor.SetParent(s_root, false);
            anchor.anchorMin = anchor.anchorMax = anchor.pivot = new Vector2(1f, 1f);
            anchor.sizeDelta = Vector2.one;
            anchor.anchoredPosition = new Vector2(90f, 40f);

            // The panel's UI group takes the stock grid's priority, or 0 when the stock grid has
            // no group.
            UIGroupHandler group = panelGo.AddComponent<UIGroupHandler>();
            group.m_groupPriority = source.m_uiGroup != null ? source.m_uiGroup.m_groupPriority : 0;
            group.SetActive(false);
            // The grid is added and set up while the object is inactive; Unity defers Awake and
            // OnEnable until the object is activated after the wiring.
            panelGo.SetActive(false);

            Grid = cellsGo.AddComponent<InventoryGrid>();
            Grid.m_elementPrefab = source.m_elementPrefab;
            Grid.m_gridRoot = s_cellsRoot;
            Grid.m_elementSpace = source.m_elementSpace;
            Grid.m_uiGroup = group;
            Grid.m_tooltipAnchor = anchor;
            // Look cells are handled first, and any other click goes to the stock OnSelectedItem.
            Grid.m_onSelected += (g, item, pos, mod) =>
            {
                if (LookClick(gui, pos)) return;
                // An empty cell whose item lives in the player's inventory acts
                // on that item.
                ItemDrop.ItemData sourceItem = item == null && gui.m_dragGo == null
                    ? EquipSync.MirrorOf(Player.m_localPlayer, SlotLayout.At(pos))
                    : null;
                if (sourceItem != null) gui.OnSelectedItem(gui.m_playerGrid, sourceItem, sourceItem.m_gridPos, mod);
                else gui.OnSelectedItem(g, item, pos, mod);
            };
            // Look cells and the other cell kinds are split up in OnRightClick.
            Grid.m_onRightClick += OnRightClick;
            // A release over a look cell only ends the gesture; it neither takes
            // the dragged item nor returns it home.
            Grid.m_onReleased += (g, item, pos) =>
            {
                if (!LookClick(gui, pos)) gui.OnReleasedItem(g, item, pos);
            };
            // Hover and drop checks are the stock inventory's own, so they behave as on the player
            // grid.
            Grid.m_onEnter += gui.OnEnterElement;
            Grid.CanDropDragOntoItem += gui.CanDropDragOntoItem;
            panelGo.SetActive(true);

            // The spacing comes from the stock grid. The cell size is the prefab's width, or
            // spacing minus 6 when the width is unknown, for example 70 - 6 = 64.
            s_space = source.m_elementSpace;
            RectTransform prefabRect = Grid.m_elementPrefab.transform as RectTransform;
            s_cellSize = prefabRect != null && prefabRect.rect.width > 1f ? prefabRect.rect.width : s_space - 6f;
            // Empty cells make SameCells fail, so the first Render lays the panel out.
            Cells.Clear();
            CellPositions.Clear();

            // The tabs come after the grid exists, because CreateTabs reads the grid's element
            // prefab and Tab reads its tooltip anchor.
            CreateTabs(gui);
            LookPicker.Build(s_root, s_backing, s_hintTemplate, s_tooltipPrefab);
            InfoView.Build(s_root, s_hintTemplate, s_backing, s_titleTemplate);
            if (MultiUtilityHost.Active) MoveRepairTab(gui);
        }

        // Wood for the window's frame, borrowed from the game's own panels,
        // else the character sheet's own background.
        private static Image WindowArt(InventoryGui gui)
        {
            // Each wanted name is tried in order, first under the sheet's parent and then under
            // the sheet. Without a match the sheet's "Bkg" image is used, and null leaves flat
            // dark windows.
            Transform hudRoot = gui.m_player != null ? gui.m_player.parent : null;
            Image art = null;
            for (int i = 0; art == null && i < WantedArt.Length; i++)
                art = WoodPanel(hudRoot, WantedArt[i]) ?? WoodPanel(gui.m_player, WantedArt[i]);
            if (art == null)
            {
                Transform target = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                art = target != null ? target.GetComponent<Image>() : null;
            }
            return art;
        }

        /// <summary>
        /// Sides with thinner art borders get less padding. Example: borders (20, 30, 20, 30) have
        /// a widest side of 30, giving pads of 16 left, 26 bottom, 16 right and 26 top. Results are
        /// clamped to 12..26, and a sprite with no borders keeps the default 26.
        /// </summary>
        private static void MeasurePadding(Image art)
        {
            if (art == null || art.sprite == null || art.sprite.border == Vector4.zero) return;
            Vector4 border = art.sprite.border;
            float widest = Mathf.Max(Mathf.Max(border.x, border.z), Mathf.Max(border.y, border.w));
            s_pad = new Vector4(
                Mathf.Clamp(Margin - (widest - border.x), 12f, Margin),
                Mathf.Clamp(Margin - (widest - border.y), 12f, Margin),
                Mathf.Clamp(Margin - (widest - border.z), 12f, Margin),
                Mathf.Clamp(Margin - (widest - border.w), 12f, Margin));
        }

        /// <summary>
        /// Takes the first sprites whose names contain "Braid" and end in HalfL or HalfR, skipping
        /// the panel's own clones. A half that is already set is kept.
        /// </summary>
        private static void FindBraids(InventoryGui gui)
        {
            Transform hudRoot = gui.m_player != null ? gui.m_player.parent : null;
            if (hudRoot == null) return;
            foreach (Image image in hudRoot.GetComponentsInChildren<Image>(true))
            {
                string name = image.sprite != null ? image.sprite.name : null;
                if (name == null || name.IndexOf("Braid", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (s_root != null && image.transform.IsChildOf(s_root)) continue;
                if (s_braidLeft == null && name.EndsWith("HalfL", StringComparison.OrdinalIgnoreCase)) s_braidLeft = image;
                else if (s_braidRight == null && name.EndsWith("HalfR", StringComparison.OrdinalIgnoreCase)) s_braidRight = image;
            }
        }

        /// <summary>
        /// Elements without a name label are skipped, and enabled is written only when it changes.
        /// </summary>
        private static void ShowSlotName(InventoryElement element, bool show)
        {
            TMP_Text name;
            if (SlotNames.TryGetValue(element, out name) && name != null && name.enabled != show)
                name.enabled = show;
        }

        // The slot's name at the bottom of equipment, quiver and look cells.
        private static void AddSlotName(InventoryElement element, SlotCell cell)
        {
            // Equipment, quiver and look cells get a label, provided the element has an amount
            // text to clone.
            if (!cell.IsEquipment && cell.Kind != SlotKind.Quiver && cell.Kind != SlotKind.Look || element.m_amount == null) return;

            // Cloning the amount text keeps the cell's font and material; the clone starts
            // disabled until DrawEmpty shows it.
            TMP_Text label = UnityEngine.Object.Instantiate(element.m_amount, element.m_amount.transform.parent);
            label.name = "slotname";
            label.enabled = false;
            label.raycastTarget = false;

            label.enableAutoSizing = false;
            label.fontSize = 11f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.alignment = TextAlignmentOptions.Bottom;
            label.color = SlotNameColor;
            string slot = Localization.instance.Localize(Placeholders.NameKey(SlotLayout.LookKind(cell)));
            int colon = slot.IndexOf(':');
            // Only the part after the first colon is kept, trimmed. "Slot: Helmet" becomes
            // "Helmet", and a name with no colon, or one ending in a colon, is used whole.
            label.text = colon >= 0 && colon + 1 < slot.Length ? slot.Substring(colon + 1).Trim() : slot;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            // The label spans the cell less 4 px, is 16 px high and sits 3 px above the bottom.
            rect.sizeDelta = new Vector2(s_cellSize - 4f, 16f);
            rect.anchoredPosition = new Vector2(0f, 3f);

            SlotNames[element] = label;
        }

        // Fills Wanted with the panel's cells, in order: the visible sheet, the
        // quick row, then the quiver, utility and stash cells that are in use.
        private static void ChooseCells(Inventory inventory)
        {
            BuildSheet(inventory);
            Wanted.Clear();
            Wanted.AddRange(Sheet);
            Wanted.AddRange(SlotLayout.Quick);
            bool hasQuiver = false;
            // The quiver cells appear when any of them holds an item or BetterArcheryHost reports
            // a quiver equipped.
            for (int i = 0; !hasQuiver && i < SlotLayout.Quiver.Count; i++) hasQuiver = SlotInventory.ItemIn(inventory, SlotLayout.Quiver[i]) != null;
            if (hasQuiver || BetterArcheryHost.IsQuiverEquipped()) Wanted.AddRange(SlotLayout.Quiver);
            for (int i = 0; i < SlotLayout.ExtraBelt.Count; i++)
            {
                SlotCell cell = SlotLayout.ExtraBelt[i];
                // Extra belt cells appear when SlotLayout reports them open or they hold an item.
                if (SlotLayout.IsOpen(cell) || SlotInventory.ItemIn(inventory, cell) != null) Wanted.Add(cell);
            }
            for (int i = 0; i < SlotLayout.Stash.Count; i++)
            {
                SlotCell cell = SlotLayout.Stash[i];
                // Stash cells appear only while they hold an item.
                if (SlotInventory.ItemIn(inventory, cell) != null) Wanted.Add(cell);
            }
        }

        // The visible sheet: jewelry takes a place once jewelry is known or
        // held. Look mode replaces each equipment cell with its matching look
        // cell.
        private static void BuildSheet(Inventory inventory)
        {
            bool jewelry = Jewelry.AnyKnown || HoldsJewelry(inventory);
            var left = jewelry ? LeftWithJewelry : LeftPlain;
            var right = jewelry ? RightWithJewelry : RightPlain;
            // Rows follow the taller column, so the shorter one is spread over the same height.
            s_sheetRows = Mathf.Max(left.Length, right.Length);
            Sheet.Clear();
            SheetPlaces.Clear();
            AddColumn(left, 0f);
            // The right column sits at Columns - 1 = 4, leaving the three middle columns for the
            // model.
            AddColumn(right, Columns - 1);
            if (LookMode)
            {
                for (int i = 0; i < Sheet.Count; i++)
                {
                    int look = Appearance.IndexOf(Sheet[i].Kind);
                    // Only ordinal 0 cells are swapped. Kinds without a look (IndexOf below 0) and
                    // the second earring and ring keep their equipment cells.
                    if (look >= 0 && Sheet[i].Ordinal == 0) Sheet[i] = SlotLayout.Look[look];
                }
            }
            // Info is one window: its card instead of cells.
            if (InfoMode) { Sheet.Clear(); SheetPlaces.Clear(); }
        }

        private static void AddColumn((SlotKind, int)[] column, float col)
        {
            // Entries are spread evenly from row 0 to the last row; a single entry gets a step of
            // 0 and sits on row 0.
            float rowStep = column.Length > 1 ? (s_sheetRows - 1f) / (column.Length - 1) : 0f;
            for (int r = 0; r < column.Length; r++)
            {
                Sheet.Add(Find(SlotLayout.Equipment, column[r].Item1, column[r].Item2));
                SheetPlaces.Add(new Vector2(col, r * rowStep));
            }
        }

        private static bool HoldsJewelry(Inventory inventory)
        {
            for (int i = 0; i < SlotLayout.Equipment.Count; i++)
            {
                SlotCell cell = SlotLayout.Equipment[i];
                if (SlotLayout.IsJewelryKind(cell.Kind) && SlotInventory.ItemIn(inventory, cell) != null)
                    return true;
            }
            return false;
        }

        private static SlotCell Find(List<SlotCell> cells, SlotKind kind, int ordinal)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                if (cells[i].Kind == kind && cells[i].Ordinal == ordinal) return cells[i];
            }
            // A missing layout entry throws; from Render this ends in Refresh's catch and is
            // logged once.
            throw new InvalidOperationException("No " + kind + " " + ordinal + " slot.");
        }

        private static bool SameCells()
        {
            // A count mismatch with the grid's elements also forces a rebuild, as after Invalidate
            // or a cleared grid.
            if (Wanted.Count != Cells.Count || Grid.m_elements.Count != Cells.Count) return false;
            for (int i = 0; i < Wanted.Count; i++)
            {
                // Cells are compared by reference, so a different SlotCell object for the same
                // position counts as a change.
                if (!ReferenceEquals(Wanted[i], Cells[i])) return false;
            }
            return true;
        }

        // Destroys the old cells and lays the panel out afresh.
        private static void Rebuild(InventoryGrid grid)
        {
            foreach (InventoryElement element in grid.m_elements)
            {
                // Destroy is deferred to the end of the frame, but the list is cleared now so no
                // old element is used again.
                if (element != null) UnityEngine.Object.Destroy(element.gameObject);
            }
            grid.m_elements.Clear();
            // These dictionaries are keyed by the old elements and would otherwise hold on to
            // destroyed cells.
            SlotNames.Clear();
            Dimmers.Clear();
            KeyLabels.Clear();
            KeyLabelLift.Forget();
            Cells.Clear();
            Cells.AddRange(Wanted);
            // Unity's null check also catches titles whose objects were already destroyed, for
            // example after Destroy.
            foreach (TMP_Text title in Titles) { if (title != null) UnityEngine.Object.Destroy(title.gameObject); }
            Titles.Clear();
            foreach (Image braid in Braids) { if (braid != null) UnityEngine.Object.Destroy(braid.gameObject); }
            Braids.Clear();
            CellPositions.Clear();

            // Example: 26 + 26 + 5 * 70 - (70 - 64) = 396.
            float windowWidth = PadLeft + PadRight + Columns * s_space - (s_space - s_cellSize);
            float y = PadTop;
            if (!PlaceTabs(ref y, windowWidth)) AddTitle("$jalvator_es_title", ref y, windowWidth);
            int equipmentCount = Sheet.Count;
            // Sheet positions are the first entries, matching the sheet's place at the front of
            // Cells. Example: the right column's row 1.5 sits at x 26 + 4 * 70 = 306 and 105 below
            // the tab row.
            for (int i = 0; i < equipmentCount; i++)
                CellPositions.Add(new Vector2(PadLeft + SheetPlaces[i].x * s_space, y + SheetPlaces[i].y * s_space));

            // The model fills the three middle columns between the sheet's
            // left and right columns.
            RectTransform previewRect = s_preview.rectTransform;
            previewRect.anchorMin = previewRect.anchorMax = new Vector2(0f, 1f);
            previewRect.pivot = new Vector2(0f, 1f);
            // The model starts one column in, is three columns wide less one gap (3 * 70 - 6 =
            // 204), and spans every sheet row less one gap.
            previewRect.anchoredPosition = new Vector2(PadLeft + s_space, -y);
            previewRect.sizeDelta = new Vector2(3 * s_space - (s_space - s_cellSize), s_sheetRows * s_space - (s_space - s_cellSize));
            PlayerPreview.SetAspect(previewRect.sizeDelta);

            // The backing copies the preview's rect so it sits exactly behind the model.
            RectTransform backing = s_backing.rectTransform;
            backing.anchorMin = backing.anchorMax = previewRect.anchorMin;
            backing.pivot = previewRect.pivot;
            backing.anchoredPosition = previewRect.anchoredPosition;
            backing.sizeDelta = previewRect.sizeDelta;
            PlaceHint(previewRect);
            // The picker is placed only on the look tab; on any other tab it is closed.
            if (LookMode) LookPicker.Place(backing, s_space, s_cellSize);
            else LookPicker.Close();
            // On the info tab the backing is hidden and the info card covers all five columns of
            // the sheet area.
            s_backing.enabled = !InfoMode;
            InfoView.Place(new Vector2(PadLeft, y), new Vector2(
                Columns * s_space - (s_space - s_cellSize), s_sheetRows * s_space - (s_space - s_cellSize)));
            InfoView.Show(InfoMode);
            // The sheet takes the full row count of space before the sections below it.
            y += s_sheetRows * s_space;

            // Positions are appended in the same order as Cells (sheet, quick, quiver, utility,
            // stash), because the last loop pairs them by index.
            y = Section(equipmentCount, SlotKind.Quick, "$jalvator_es_quick", y);
            // The quiver window sits below the utility window when both show.
            int utilityCount = CountCells(equipmentCount, IsExtraBeltCell);
            // The quiver window starts below the utility window plus the gap when both show, and
            // at the top otherwise.
            float quiverTop = utilityCount > 0 ? SideWindowHeight(utilityCount) + WindowGap : 0f;
            // The quiver is placed before the utility window because its cells come first in
            // Cells.
            SideWindow(s_quiverWindow, equipmentCount, windowWidth, false, quiverTop, "$jalvator_es_quiver", IsQuiverCell);
            SideWindow(s_utilityWindow, equipmentCount, windowWidth, false, 0f, "$jalvator_es_utility", IsExtraBeltCell);
            y = Section(equipmentCount, SlotKind.Stash, "$jalvator_es_stash", y);

            // The trailing gap after the last row is removed before the bottom padding is added.
            float height = y - (s_space - s_cellSize) + PadBottom;
            if (s_bkg != null) s_bkg.sizeDelta = new Vector2(windowWidth, height);
            // The root takes the main window's size; the side windows sit outside it.
            s_root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, windowWidth);
            s_root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            for (int i = 0; i < Cells.Count; i++)
                grid.m_elements.Add(CreateElement(grid, Cells[i], CellPositions[i]));
        }

        // Moves the crafting panel's repair controls down to its bottom edge.
        private static void MoveRepairTab(InventoryGui gui)
        {
            // Without the crafting panel there is nothing to move.
            RectTransform tab = gui.m_crafting;
            if (tab == null) return;
            var parts = new List<Transform>();
            Component[] candidates = { gui.m_repairPanel, gui.m_repairPanelSelection, gui.m_repairButton, gui.m_repairButtonGlow };
            for (int i = 0; i < candidates.Length; i++)
            {
                Component c = candidates[i];
                // Only repair parts under the crafting panel are kept, and each transform is
                // listed once.
                if (c != null && c.transform.IsChildOf(tab) && !parts.Contains(c.transform)) parts.Add(c.transform);
            }
            // Parts nested inside another listed part are dropped, so each one moves only once.
            parts.RemoveAll(t => parts.Exists(other => other != t && t.IsChildOf(other)));
            if (parts.Count == 0) return;

            // The parts' combined vertical extent is measured in the crafting panel's local space
            // from their world corners.
            float maxY = float.MinValue, minY = float.MaxValue;
            foreach (Transform part in parts)
            {
                RectTransform rt = part as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    float y = tab.InverseTransformPoint(Corners[i]).y;
                    maxY = Mathf.Max(maxY, y);
                    minY = Mathf.Min(minY, y);
                }
            }
            Rect panelRect = tab.rect;
            // Stops when nothing was measured or the parts reach more than 1 px beyond the panel.
            if (maxY <= minY || maxY > panelRect.yMax + 1f || minY < panelRect.yMin - 1f) return;

            float backdropBottom = panelRect.yMin;
            RectTransform backdrop = tab.Find("Bkg") as RectTransform;
            if (backdrop != null)
            {
                backdrop.GetWorldCorners(Corners);
                // The target is the bottom of the panel's "Bkg" child when it has one, otherwise
                // the panel's own bottom.
                backdropBottom = tab.InverseTransformPoint(Corners[0]).y;
            }
            float target = backdropBottom + RepairTabInset;
            float shift = target - minY;
            // A shift under half a pixel is skipped, so repeated calls leave the parts still.
            if (Mathf.Abs(shift) < 0.5f) return;

            // The local shift is turned into a world vector because the parts are moved through
            // their world positions.
            Vector3 delta = tab.TransformVector(0f, shift, 0f);
            foreach (Transform part in parts) part.position += delta;
        }

        private static bool IsQuiverCell(SlotCell cell)
        {
            return cell.Kind == SlotKind.Quiver;
        }

        private static bool IsExtraBeltCell(SlotCell cell)
        {
            // Belt ordinal 0 is on the sheet; only the higher ordinals go to the utility window.
            return cell.Kind == SlotKind.Belt && cell.Ordinal > 0;
        }

        // A sibling wood window at the side of the main panel.
        private static void SideWindow(RectTransform window, int start, float panelWidth, bool onLeft, float top, string key,
            Predicate<SlotCell> belongs)
        {
            // Counting starts after the sheet cells. With no matching cells, or no window, the
            // window is hidden.
            int count = CountCells(start, belongs);
            if (window == null || count == 0)
            {
                if (window != null) window.gameObject.SetActive(false);
                return;
            }
            float sideTop = SideTitleTop;
            float sideWidth = PadLeft + PadRight + s_cellSize;
            // Example: a 396 panel puts the window at x 404, 116 wide (26 + 26 + 64).
            float left = onLeft ? -(WindowGap + sideWidth) : panelWidth + WindowGap;
            float height = SideWindowHeight(count);
            window.gameObject.SetActive(true);
            window.anchoredPosition = new Vector2(left, -top);
            window.sizeDelta = new Vector2(sideWidth, height);
            AddWindowTitle(window, key, sideTop);
            // Positions are in root coordinates, because the elements live under the cells root
            // and not under the window.
            for (int i = 0; i < count; i++) CellPositions.Add(new Vector2(left + PadLeft, top + sideTop + TitleHeight + i * s_space));
        }

        private static int CountCells(int start, Predicate<SlotCell> belongs)
        {
            int count = 0;
            for (int i = start; i < Cells.Count; i++) if (belongs(Cells[i])) count++;
            return count;
        }

        /// <summary>
        /// Half the top padding but at least 8, so 13 with the default 26.
        /// </summary>
        private static float SideTitleTop { get { return Mathf.Max(8f, PadTop * 0.5f); } }

        /// <summary>
        /// Example with two cells: 13 + 26 + 30 + 2 * 70 - 6 = 203.
        /// </summary>
        private static float SideWindowHeight(int count)
        {
            return SideTitleTop + PadBottom + TitleHeight + count * s_space - (s_space - s_cellSize);
        }

        /// <summary>
        /// Side titles are capped at 16 pt, anchored across the window's top, and get braids from
        /// an unraised title line.
        /// </summary>
        private static void AddWindowTitle(RectTransform window, string key, float top)
        {
            if (s_titleTemplate == null) return;
            TMP_Text t = UnityEngine.Object.Instantiate(s_titleTemplate, window, false);
            t.name = "Title";
            t.gameObject.SetActive(true);
            t.text = Localization.instance.Localize(key);
            t.alignment = TextAlignmentOptions.Top;
            t.enableAutoSizing = false;
            t.fontSize = Mathf.Min(t.fontSize, 16f);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            RectTransform r = t.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.sizeDelta = new Vector2(0f, TitleHeight);
            r.anchoredPosition = new Vector2(0f, -top);
            Titles.Add(t);
            AddBraids(window, t, LiftToTop(t, top, false), window.sizeDelta.x);
        }

        // A titled section of cells, three to a row.
        // Returns the y after the section.
        private static float Section(int start, SlotKind kind, string title, float y)
        {
            // Only cells from the start index on are counted, which skips the sheet.
            int cells = 0;
            for (int i = start; i < Cells.Count; i++) if (Cells[i].Kind == kind) cells++;
            // A kind with no cells adds neither a title nor any space.
            if (cells == 0) return y;
            y += 6f;
            AddTitle(title, ref y, PadLeft + PadRight + Columns * s_space - (s_space - s_cellSize));
            int placed = 0;
            for (int i = start; i < Cells.Count; i++)
            {
                if (Cells[i].Kind != kind) continue;
                // Short rows centre under the title, like the sheet.
                int remaining = Math.Min(SectionColumns, cells - (placed / SectionColumns) * SectionColumns);
                float rowStart = PadLeft + (Columns - remaining) * s_space * 0.5f;
                CellPositions.Add(new Vector2(rowStart + placed % SectionColumns * s_space, y + placed / SectionColumns * s_space));
                placed++;
            }
            // The section's height rounds up to whole rows: 5 cells take (5 + 2) / 3 = 2 rows.
            return y + ((cells + SectionColumns - 1) / SectionColumns) * s_space;
        }

        // The hints under the character preview: what the mouse buttons do on
        // the gear tab, the look hint on the look tab, none on the info tab.
        private static void PlaceHint(RectTransform previewRect)
        {
            // The info tab hides every hint text and icon.
            if (InfoMode)
            {
                foreach (Graphic g in new Graphic[] { s_hintAttack, s_hintBlock, s_iconAttack, s_iconBlock })
                    if (g != null) g.enabled = false;
                return;
            }
            if (LookMode)
            {
                // The look hint is centred under the preview, 5 px above its bottom edge, and uses
                // the attack pair while the block pair is hidden.
                Vector2 centre = previewRect.anchoredPosition + new Vector2(previewRect.sizeDelta.x * 0.5f, -previewRect.sizeDelta.y + 5f);
                PlaceHintGroup(ref s_hintAttack, ref s_iconAttack, null, "$jalvator_es_look_hint", centre, previewRect.sizeDelta.x, previewRect);
                if (s_hintBlock != null) s_hintBlock.enabled = false;
                if (s_iconBlock != null) s_iconBlock.enabled = false;
                return;
            }
            // The gear tab splits the preview's width in half, centring attack in the left half
            // and block in the right.
            float halfWidth = previewRect.sizeDelta.x * 0.5f;
            Vector2 sheet = previewRect.anchoredPosition + new Vector2(0f, -previewRect.sizeDelta.y + 5f);
            // When a mouse sprite is found, the hint text switches to its icon variant key.
            Sprite attack = GameSprite("mouse1_icon"), block = GameSprite("mouse2_icon");
            PlaceHintGroup(ref s_hintAttack, ref s_iconAttack, attack,
                attack != null ? "$jalvator_es_preview_attack_icon" : "$jalvator_es_preview_attack",
                sheet + new Vector2(halfWidth * 0.5f, 0f), halfWidth, previewRect);
            PlaceHintGroup(ref s_hintBlock, ref s_iconBlock, block,
                block != null ? "$jalvator_es_preview_block_icon" : "$jalvator_es_preview_block",
                sheet + new Vector2(halfWidth * 1.5f, 0f), halfWidth, previewRect);
        }

        // A sprite found once by name in Unity's loaded sprites.
        private static Sprite GameSprite(string name)
        {
            Sprite sprite;
            // Found sprites are cached; a name that was not found is searched for again on each
            // call.
            if (Sprites.TryGetValue(name, out sprite) && sprite != null) return sprite;
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
                if (candidate != null && candidate.name == name) { Sprites[name] = candidate; return candidate; }
            return null;
        }

        private static void PlaceHintGroup(ref TMP_Text text, ref Image icon, Sprite sprite,
            string key, Vector2 bottomCenter, float width, RectTransform previewRect)
        {
            // The text and icon are created on first use and then reused; without a hint template
            // there is only an icon.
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
                GameObject iconGo = new GameObject("CharacterHintIcon", typeof(RectTransform));
                iconGo.transform.SetParent(s_root, false);
                icon = iconGo.AddComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
            }

            // With the character model turned off, the hints are hidden too.
            bool enabled = ModConfig.PanelCharacter.Value;
            icon.sprite = sprite;
            icon.enabled = enabled && sprite != null;
            // 23 px are reserved for a 20 px icon plus spacing, and the text may take the rest of
            // the given width.
            float iconWidth = icon.enabled ? 23f : 0f;
            float textWidth = 0f;
            if (text != null)
            {
                text.text = Localization.instance.Localize(key);
                text.enabled = enabled;
                textWidth = Mathf.Min(text.GetPreferredValues(text.text).x, width - iconWidth);
            }
            // Icon and text are centred together. Example: 23 + 77 = 100, so they start 50 px left
            // of the centre.
            float left = bottomCenter.x - (iconWidth + textWidth) * 0.5f;
            RectTransform iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = previewRect.anchorMin;
            iconRect.pivot = new Vector2(0f, 0f);
            iconRect.sizeDelta = new Vector2(20f, 20f);
            iconRect.anchoredPosition = new Vector2(left, bottomCenter.y - 2f);
            // Moved last so they draw over the preview and the backing.
            icon.transform.SetAsLastSibling();
            if (text != null)
            {
                RectTransform rect = text.rectTransform;
                rect.anchorMin = rect.anchorMax = previewRect.anchorMin;
                rect.pivot = new Vector2(0f, 0f);
                rect.sizeDelta = new Vector2(textWidth + 2f, 20f);
                rect.anchoredPosition = new Vector2(left + iconWidth, bottomCenter.y);
                text.transform.SetAsLastSibling();
            }
        }

        // Three tab buttons copied from the inventory's crafting tab.
        private static void CreateTabs(InventoryGui gui)
        {
            // Needs the crafting tab to copy and the main window to hold the copies; otherwise no
            // tabs are made.
            if (gui.m_tabCraft == null || s_bkg == null) return;
            UITooltip equipmentTooltip = Grid.m_elementPrefab != null ? Grid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            s_tooltipPrefab = equipmentTooltip != null ? equipmentTooltip.m_tooltipPrefab : null;

            // The gear tab gets no tooltip; the look and info tabs do.
            s_tabGear = Tab(gui, "TabEquipment", "$jalvator_es_title", PanelTab.Equipment, equipmentTooltip, null);
            s_tabLook = Tab(gui, "TabAppearance", "$jalvator_es_look", PanelTab.Style, equipmentTooltip, "$jalvator_es_look_tip");
            s_tabInfo = Tab(gui, "TabInfo", "$jalvator_es_info", PanelTab.Info, equipmentTooltip, "$jalvator_es_info_tip");
        }

        // A copy of the crafting tab, pasted into the window with its gamepad
        // hint and tooltip removed, that switches to the given view.
        private static Button Tab(InventoryGui gui, string name, string key, PanelTab tab, UITooltip tooltipTemplate,
            string tooltipKey)
        {
            GameObject go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, s_bkg, false);
            go.name = name;
            go.SetActive(true);
            // The copy's gamepad hints and stock tooltips are removed.
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (pad.m_hint != null) UnityEngine.Object.Destroy(pad.m_hint);
                UnityEngine.Object.Destroy(pad);
            }
            foreach (UITooltip template in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.Destroy(template);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);

            Button button = go.GetComponent<Button>();
            // A fresh event drops every listener the crafting tab brought, so the click only
            // switches the view.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => SetTab(tab));
            TMP_Text label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = Localization.instance.Localize(key);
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

        // Steps the view by the given amount, wrapping around.
        internal static void StepTab(int step)
        {
            // Adding 3 keeps the value non-negative for steps down to -3. Example: a step of -1
            // from Equipment gives (0 - 1 + 3) % 3 = 2, which is Info.
            SetTab((PanelTab)(((int)s_tab + step + 3) % 3));
        }

        private static void SetTab(PanelTab tab)
        {
            // Picking the current tab does nothing; any other tab closes the picker and
            // invalidates, so the next Render rebuilds.
            if (s_tab == tab) return;
            s_tab = tab;
            LookPicker.Close();
            Invalidate();
        }

        // Gear, Look and Info sharing the width equally. Returns false when the
        // tabs were not built, and the window falls back to a plain title.
        private static bool PlaceTabs(ref float y, float windowWidth)
        {
            if (s_tabGear == null || s_tabLook == null || s_tabInfo == null) return false;
            float avail = windowWidth - PadLeft - PadRight;
            const float gap = 6f;
            // Example: 344 px of inner width gives (344 - 12) / 3 ≈ 110.7 px per tab.
            float width = (avail - 2f * gap) / 3f;
            float top = y + 2f;
            Place(s_tabGear, PadLeft, top, width);
            Place(s_tabLook, PadLeft + width + gap, top, width);
            Place(s_tabInfo, PadLeft + 2f * (width + gap), top, width);
            Label(s_tabGear, "$jalvator_es_title");
            Label(s_tabLook, "$jalvator_es_look");
            Label(s_tabInfo, "$jalvator_es_info");
            Tip(s_tabLook, "$jalvator_es_look", "$jalvator_es_look_tip");
            Tip(s_tabInfo, "$jalvator_es_info", "$jalvator_es_info_tip");
            // The current tab is made non-interactable.
            s_tabGear.interactable = s_tab != PanelTab.Equipment;
            s_tabLook.interactable = s_tab != PanelTab.Style;
            s_tabInfo.interactable = s_tab != PanelTab.Info;
            // 28 px of tab height plus 6 px of spacing.
            y += 34f;
            return true;
        }

        private static void Tip(Button tab, string topic, string text)
        {
            UITooltip tip = tab.GetComponent<UITooltip>();
            if (tip != null) { tip.m_topic = Localization.instance.Localize(topic); tip.m_text = Localization.instance.Localize(text); }
        }

        private static void Label(Button tab, string key)
        {
            TMP_Text text = tab.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = Localization.instance.Localize(key);
        }

        // One tab at the given place and width, its caption auto-sized to fit.
        private static void Place(Button tab, float left, float top, float width)
        {
            // Tabs are 28 px high, and the caption is inset 5 px on each side and auto-sized
            // between 9 and 16 pt.
            RectTransform button = (RectTransform)tab.transform;
            button.sizeDelta = new Vector2(width, 28f);
            button.anchoredPosition = new Vector2(left, -top);
            TMP_Text text = tab.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                RectTransform label = text.rectTransform;
                label.anchorMin = Vector2.zero;
                label.anchorMax = Vector2.one;
                label.pivot = new Vector2(0.5f, 0.5f);
                label.offsetMin = new Vector2(5f, 0f);
                label.offsetMax = new Vector2(-5f, 0f);
                text.enableAutoSizing = true;
                text.fontSizeMin = 9f;
                text.fontSizeMax = 16f;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.alignment = TextAlignmentOptions.Center;
            }
        }

        // A centred title across the window, with braids either side.
        private static void AddTitle(string key, ref float y, float windowWidth)
        {
            // Without a template the title's height is still reserved, so the layout below does
            // not move.
            if (s_titleTemplate == null) { y += TitleHeight; return; }

            // Titles go under the main window when it exists, otherwise under the root.
            TMP_Text title = UnityEngine.Object.Instantiate(s_titleTemplate, s_bkg != null ? s_bkg : s_root, false);
            title.name = "Title";
            title.gameObject.SetActive(true);
            title.text = Localization.instance.Localize(key);
            RectTransform rect = title.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // With stretched horizontal anchors, a negative width insets the title by both pads.
            rect.sizeDelta = new Vector2(-(PadLeft + PadRight), TitleHeight);
            rect.anchoredPosition = new Vector2(0f, -(y + TitleDrop));
            title.alignment = TextAlignmentOptions.Top;
            title.enableAutoSizing = false;
            title.fontSize = 22f;
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Overflow;
            Titles.Add(title);
            // The main title is raised by half its height so its lower edge sits on the braid
            // line.
            float middle = LiftToTop(title, y + TitleDrop, true);
            AddBraids(s_bkg != null ? s_bkg : s_root, title, middle, windowWidth);
            y += TitleHeight;
        }

        // One cell's element, wired like the stock inventory's so drag, use,
        // rotate and tooltips behave the same.
        private static InventoryElement CreateElement(InventoryGrid grid, SlotCell cell, Vector2 topLeft)
        {
            // Each element is placed from its top-left; y is negated because positions are
            // measured downward.
            GameObject go = UnityEngine.Object.Instantiate(grid.m_elementPrefab, grid.m_gridRoot);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);

            // The handlers are hooked up to the grid's own methods, as the stock grid does for its
            // elements.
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

            // The quick row's key labels, at the cell's bottom right when
            // ShowKeys is set.
            Transform bindingTransform = go.transform.Find("binding");
            TMP_Text keyText = bindingTransform != null ? bindingTransform.GetComponent<TMP_Text>() : null;
            if (keyText != null)
            {
                string key = cell.Kind == SlotKind.Quick && ModConfig.ShowKeys.Value ? QuickSlots.Label(cell.Ordinal) : null;
                keyText.enabled = key != null;
                if (key != null)
                {
                    keyText.text = key;
                    keyText.enableAutoSizing = false;
                    keyText.fontSize = Mathf.Min(keyText.fontSize, 13f);
                    keyText.alignment = TextAlignmentOptions.BottomRight;
                    keyText.overflowMode = TextOverflowModes.Overflow;
                    RectTransform keyRect = keyText.rectTransform;
                    keyRect.anchorMin = keyRect.anchorMax = keyRect.pivot = new Vector2(1f, 0f);
                    keyRect.sizeDelta = new Vector2(s_cellSize - 6f, 16f);
                    keyRect.anchoredPosition = new Vector2(-4f, 3f);
                    // Registered so PlaceKeyLabel can adjust it on each draw.
                    KeyLabels[go.GetComponent<InventoryElement>()] = keyText;
                }
            }
            InventoryElement element = go.GetComponent<InventoryElement>();
            // The element takes the cell's inventory position, so the grid's events report that
            // position and SlotLayout.At can look the cell up.
            element.Initialize(cell.Pos.x, cell.Pos.y);
            AddSlotName(element, cell);
            return element;
        }

        internal static void Invalidate()
        {
            // Empty Cells make SameCells fail, so the next Render rebuilds; until then CellCount
            // is 0 and the lookups find nothing.
            Cells.Clear();
        }

        internal static Vector2i PositionOf(int index)
        {
            // Out-of-range indices give (-1, -1).
            return index < 0 || index >= Cells.Count ? new Vector2i(-1, -1) : Cells[index].Pos;
        }

        internal static InventoryElement ElementAt(InventoryGrid grid, int x, int y)
        {
            // Returns the first element whose cell matches the position, or null when none does.
            for (int i = 0; i < Cells.Count && i < grid.m_elements.Count; i++)
            {
                if (Cells[i].Pos.x == x && Cells[i].Pos.y == y) return grid.m_elements[i];
            }
            return null;
        }

        // A right click clears a look cell's look. While dragging, and on quick
        // and quiver cells, it acts as in the stock inventory; on other cells
        // the slot handles it.
        private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            SlotCell cell = SlotLayout.At(pos);
            if (cell == null) return;
            // A right click on a look cell clears its look and closes the picker.
            if (cell.Kind == SlotKind.Look) { Appearance.Set(Player.m_localPlayer, cell.Ordinal, null); LookPicker.Close(); return; }

            InventoryGui gui = InventoryGui.instance;
            // During a drag, and on quick and quiver cells, the stock handler runs; other cells go
            // to EquipSync.OnSlotRightClick.
            if (gui != null && (gui.m_dragGo != null || cell.Kind == SlotKind.Quick || cell.Kind == SlotKind.Quiver))
                gui.OnRightClickItem(grid, item, pos);
            else
                EquipSync.OnSlotRightClick(Player.m_localPlayer, cell, item);
        }
    }
}
