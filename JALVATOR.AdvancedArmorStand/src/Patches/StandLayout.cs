/*
 * Harmony patches that reshape the inventory screen's container grid while a stand session is
 * open, with StandSession.Current as the state all three read. After vanilla refreshes a grid, the
 * postfix hands the layout to StandPanel when the grid shows the session's inventory, or puts back
 * the centred three-column layout for an ordinary chest. It then hides elements that map to no
 * session slot, toggles a red mark on excluded cells, and fills empty cells with a placeholder or
 * the offhand's two-handed marker. Right-click on a session cell toggles exclusion, and opening
 * the screen tells StandButtons first.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.AdvancedArmorStand.Patches
{
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
    internal static class InventoryGridStandCellsPatch
    {
        /// <summary>
        /// Semi-transparent red; the alpha of 0.45 lets the cell background show through.
        /// </summary>
        private static readonly Color ExcludedColor = new Color(0.7f, 0.12f, 0.08f, 0.45f);

        // Excluded marks, one red overlay per element, created once and then only toggled. The table holds its keys weakly, so
        // the elements of a destroyed grid take their marks with them.
        private static readonly ConditionalWeakTable<InventoryElement, GameObject> Overlays = new ConditionalWeakTable<InventoryElement, GameObject>();

        /// <summary>
        /// Runs after vanilla's UpdateInventory, so whatever it writes to icons and tooltips
        /// replaces vanilla's for this refresh.
        /// </summary>
        private static void Postfix(InventoryGrid __instance, Inventory inventory)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the container grid is handled; the player's own grid is left to vanilla.
            if (gui == null || __instance != gui.m_containerGrid) return;

            StandSession session = StandSession.Current;
            bool during_session = session != null && inventory == session.Inventory;
            // The vanilla layout is restored only when the element count matches the grid. For
            // example, a 3×4 grid needs exactly 12 elements, or VanillaPositions would index past
            // the list.
            if (during_session)
                StandPanel.Apply(gui, __instance, session);
            else if (__instance.m_width == 3 && __instance.m_elements.Count == 3 * __instance.m_height)
                VanillaPositions(__instance);

            // The hovered element is only needed for the excluded note on occupied session cells.
            InventoryElement hovered = during_session ? __instance.GetHoveredElement() : null;

            for (int i = 0; i < __instance.m_elements.Count; i++)
            {
                InventoryElement element = __instance.m_elements[i];
                if (element == null) continue;

                // Outside a session the slot is -1, so every element stays active and no mark is
                // shown.
                int slot = during_session ? session.SlotAt(element.Position) : -1;

                // SetActive only when it changes
                bool active = !during_session || slot >= 0;
                // During a session, elements that map to no slot are hidden.
                if (element.gameObject.activeSelf != active) element.gameObject.SetActive(active);

                bool excluded = slot >= 0 && session.IsExcluded(slot);
                // Called for every element, so a mark left over from an earlier session is
                // switched off on ordinary grids.
                SetExcludedOverlay(element, excluded);

                // Only empty session cells get a placeholder; occupied cells keep vanilla's icon.
                if (slot >= 0 && !element.m_used)
                {
                    CellKind kind = session.KindOf(slot);
                    // The Offhand is the only cell that can show an item from another cell: the
                    // two-hander held in the Weapon cell.
                    ItemDrop.ItemData in_other_cell = kind == CellKind.Offhand ? session.TwoHanderInWeaponCell() : null;
                    if (in_other_cell != null)
                        ShowOccupiedBy(element, in_other_cell);     // "Occupied by the two-handed weapon in the Weapon slot"
                    else
                        ShowPlaceholder(element, kind, excluded);
                }
                else if (excluded && element == hovered && element.m_tooltip != null && Localization.instance != null)
                {
                    // An occupied, excluded cell keeps vanilla's tooltip and gets the red note
                    // appended, but only while it is hovered.
                    UITooltip tooltip = element.m_tooltip;
                    tooltip.Set(tooltip.m_topic, tooltip.m_text + Localization.instance.Localize("\n\n<color=#ff8060>$jalvator_aas_cell_excluded</color>"), tooltip.m_anchor, tooltip.m_fixedPosition);
                }
            }
        }

        // Vanilla's centred 3-column layout, put back for an ordinary container
        private static void VanillaPositions(InventoryGrid grid)
        {
            float spacing = grid.m_elementSpace;
            // Centres the row. For example, a rect 300 wide with 3 columns and spacing 70 gives
            // 150 − 105 = 45, so the columns sit at 45, 115 and 185.
            float left = ((RectTransform) grid.transform).rect.width / 2f - grid.m_width * spacing / 2f;
            for (int r = 0; r < grid.m_height; r++)
            {
                for (int c = 0; c < grid.m_width; c++)
                {
                    // Elements are stored row by row, so index = r × width + c.
                    RectTransform el = (RectTransform) grid.m_elements[r * grid.m_width + c].transform;
                    Vector2 pos = new Vector2(left + c * spacing, -r * spacing);
                    // Assigns only on a change, which avoids dirtying the layout on every refresh.
                    if (el.anchoredPosition != pos) el.anchoredPosition = pos;
                }
            }
        }

        // The offhand cell shows the two-handed weapon that occupies it, tinted
        private static void ShowOccupiedBy(InventoryElement element, ItemDrop.ItemData item)
        {
            Sprite[] icons = item.m_shared.m_icons;
            if (icons != null && icons.Length > 0 && element.m_icon != null)
            {
                element.m_icon.enabled = true;
                // An out-of-range variant falls back to the nearest icon. For example, variant 5
                // with 3 icons uses index 2.
                element.m_icon.sprite = icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
                element.m_icon.color = StandPlaceholders.Tint;
            }
            if (element.m_tooltip != null && Localization.instance != null)
            {
                element.m_tooltip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
                element.m_tooltip.m_text = Localization.instance.Localize("$jalvator_aas_cell_twohanded");
            }
        }

        // The overlay is the element's first child so the icon still draws over it. It borrows the background's sprite and
        // type, so the color keeps the cell's shape.
        private static void SetExcludedOverlay(InventoryElement element, bool excluded)
        {
            // The overlay is created only the first time a cell becomes excluded; cells that never
            // are get no object.
            if (!Overlays.TryGetValue(element, out GameObject overlay))
            {
                if (!excluded) return;
                overlay = CreateOverlay(element);
                Overlays.Add(element, overlay);
            }

            // Unity's null check also catches an overlay that has been destroyed while its element
            // lives on.
            if (overlay != null && overlay.activeSelf != excluded)
                overlay.SetActive(excluded);
        }

        private static GameObject CreateOverlay(InventoryElement element)
        {
            GameObject overlay = new GameObject("JALVATOR_AdvancedArmorStand_Excluded", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform) overlay.transform;
            rect.SetParent(element.transform, false);
            rect.SetAsFirstSibling();
            // Zero anchors and offsets stretch the overlay over the whole cell.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = overlay.GetComponent<Image>();
            Image background = element.GetComponent<Image>();
            if (background != null)
            {
                image.sprite = background.sprite;
                image.type = background.type;
            }
            image.color = ExcludedColor;
            // Without this, the overlay would take the clicks and hovers meant for the cell.
            image.raycastTarget = false;
            return overlay;
        }

        // An empty cell shows its kind's placeholder icon, its name and a hint
        private static void ShowPlaceholder(InventoryElement element, CellKind kind, bool excluded)
        {
            Sprite icon = StandPlaceholders.Get(kind);
            // When no placeholder sprite exists for the kind, the icon is left as vanilla set it.
            if (icon != null && element.m_icon != null)
            {
                element.m_icon.enabled = true;
                element.m_icon.sprite = icon;
                element.m_icon.color = StandPlaceholders.Tint;
            }
            if (element.m_tooltip != null && Localization.instance != null)
            {
                element.m_tooltip.m_topic = Localization.instance.Localize(StandPlaceholders.NameKey(kind));
                // An excluded cell says so in place of the usual hint.
                element.m_tooltip.m_text = Localization.instance.Localize(excluded ? "$jalvator_aas_cell_excluded" : "$jalvator_aas_cell_hint");
            }
        }
    }

    // Right-click on a session cell flips its exclusion; every other grid keeps vanilla's right-click.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    internal static class InventoryGuiRightClickPatch
    {
        /// <summary>
        /// Returning false skips vanilla's right-click (using or equipping the item) for session
        /// cells only.
        /// </summary>
        private static bool Prefix(InventoryGrid grid, Vector2i pos)
        {
            try
            {
                StandSession session = StandSession.Current;
                if (session == null || grid == null || grid.GetInventory() != session.Inventory) return true;

                session.ToggleExcluded(session.SlotAt(pos));
                return false;
            }
            catch (System.Exception e)
            {
                // On error it falls back to vanilla's right-click instead of swallowing the click.
                AdvancedArmorStandPlugin.Log.LogError($"InventoryGui.OnRightClickItem prefix failed: {e}");
                return true;
            }
        }
    }

    // The inventory screen's buttons follow whether a session is open
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGuiShowPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes on Show, so the buttons are set before anything else reacts
        /// to the opening screen.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Container container)
        {
            try { StandButtons.OnInventoryShow(container); }
            catch (System.Exception e) { AdvancedArmorStandPlugin.Log.LogError($"InventoryGui.Show prefix failed: {e}"); }
        }
    }
}
