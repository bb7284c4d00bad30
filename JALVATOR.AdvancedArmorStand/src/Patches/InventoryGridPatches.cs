using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.AdvancedArmorStand.Patches;

/// <summary>
/// Enforces a stand's cell rules when items are dropped into or out of its panel.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class InventoryGridDropItemPatch
{
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
        int amount, ref Vector2i pos, ref bool __result)
    {
        try
        {
            // The item-stand session is checked first; while it exists, the armor stand rules
            // below are not consulted.
            if (item != null && ItemStandSession.Current != null)
                return ItemStandDrop(__instance, fromInventory, item, amount, pos, ref __result);

            StandSession session = StandSession.Current;
            if (session == null || item == null)
                return true;
            Inventory mine = session.Inventory;
            Inventory target = __instance.m_inventory;
            // Drops that neither enter nor leave the stand's inventory are left to vanilla.
            if (target != mine && fromInventory != mine)
                return true;

            bool allowed = true;
            // pos is by ref, so changing it here also moves where the engine places the item. If
            // there is no weapon cell (CellOf below 0), pos stays and CanPlace decides.
            if (target == mine && item.IsTwoHanded() && session.SlotAt(pos) == session.CellOf(CellKind.Offhand))
            {
                // A two-hander dragged onto the off-hand cell goes to the weapon cell.
                int main = session.CellOf(CellKind.Weapon);
                if (main >= 0)
                    pos = session.PosOf(main);
            }
            // The cell rule is checked at the possibly redirected position.
            if (target == mine)
                allowed = session.CanPlace(session.SlotAt(pos), item);
            ItemDrop.ItemData atTarget = target.GetItemAt(pos.x, pos.y);
            // On a full-stack swap out of the stand, the displaced item lands in the dragged
            // item's old cell, so that cell's rule must accept it too.
            if (allowed && fromInventory == mine && atTarget != null && atTarget != item && WouldSwap(atTarget, item, amount))
                allowed = session.CanPlace(session.SlotAt(item.m_gridPos), atTarget);
            if (allowed)
            {
                Player player = Player.m_localPlayer;
                // Only drags from the player's own inventory are remembered. m_gridPos is still
                // the origin cell, because the engine has not moved the item yet.
                if (target == mine && player != null && fromInventory == player.GetInventory())
                    StandMemory.Remember(item, item.m_gridPos);
                return true; // the engine places all (incl. swap) as on a player
            }
            // A refused drop reports false and skips the engine, so the item stays where it was.
            __result = false;
            return false;
        }
        catch (System.Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError("InventoryGrid.DropItem prefix failed: " + e);
            return true; // vanilla may still do the right thing
        }
    }

    /// <summary>Item-stand variant: the single display cell.</summary>
    private static bool ItemStandDrop(InventoryGrid grid, Inventory fromInventory, ItemDrop.ItemData item,
        int amount, Vector2i pos, ref bool result)
    {
        ItemStandSession session = ItemStandSession.Current;
        Inventory mine = session.Inventory;
        Inventory target = grid.m_inventory;
        if (target != mine && fromInventory != mine)
            return true;

        // Items leaving the display cell are not checked; only incoming items must pass CanPlace.
        bool allowed = target != mine || session.CanPlace(item);
        ItemDrop.ItemData atTarget = target.GetItemAt(pos.x, pos.y);
        if (allowed && fromInventory == mine && atTarget != null && atTarget != item && WouldSwap(atTarget, item, amount))
            allowed = session.CanPlace(atTarget);
        if (!allowed)
        {
            result = false;
            return false;
        }
        Player player = Player.m_localPlayer;
        if (target == mine && player != null && fromInventory == player.GetInventory())
            StandMemory.Remember(item, item.m_gridPos);
        return true; // the engine places all (incl. swap) as on a player
    }

    /// <summary>Mirrors the grid's full-stack swap condition for the incoming item.</summary>
    private static bool WouldSwap(ItemDrop.ItemData atTarget, ItemDrop.ItemData dragged, int amount) =>
        (atTarget.m_shared.m_name != dragged.m_shared.m_name ||
         (dragged.m_shared.m_maxQuality > 1 && atTarget.m_quality != dragged.m_quality) ||
         atTarget.m_shared.m_maxStackSize == 1) &&
        dragged.m_stack == amount;
}

/// <summary>
/// Shapes the container grid for stand sessions: item stands show one display cell, armor stands
/// show their 3x3 cells with placeholders and exclusion overlays. Other 3- or 1-wide grids get
/// their elements laid out again.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory))]
internal static class InventoryGridStandCellsPatch
{
    /// <summary>The tint of the overlay on excluded cells.</summary>
    private static readonly Color ExcludedColor = new Color(0.7f, 0.12f, 0.08f, 0.45f);

    /// <summary>Overlays created per element on demand.</summary>
    private static readonly ConditionalWeakTable<InventoryElement, GameObject> Overlays = new ConditionalWeakTable<InventoryElement, GameObject>();

    /// <summary>
    /// Runs after vanilla has filled the elements, so the icons and tooltips set below replace
    /// vanilla's for this update. Only the container grid is shaped.
    /// </summary>
    private static void Postfix(InventoryGrid __instance, Inventory inventory)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || __instance != gui.m_containerGrid)
            return;

        ItemStandSession itemSession = ItemStandSession.Current;
        if (itemSession != null && inventory == itemSession.Inventory)
        {
            StandPanel.Apply(gui, __instance, 1, 1);
            return;
        }

        StandSession session = StandSession.Current;
        bool cells = session != null && inventory == session.Inventory;
        if (cells)
            StandPanel.Apply(gui, __instance, StandLayout.Width, StandLayout.Height);
        else if (__instance.m_width == 3 || __instance.m_width == 1)
        {
            // Lay the elements out again only when the grid holds a full set of them.
            if (__instance.m_elements.Count == __instance.m_width * __instance.m_height)
                VanillaPositions(__instance);
        }
        // The hovered element is needed only for the excluded-cell tooltip note.
        InventoryElement hovered = cells ? __instance.GetHoveredElement() : null;

        for (int i = 0; i < __instance.m_elements.Count; i++)
        {
            InventoryElement element = __instance.m_elements[i];
            if (element == null)
                continue;
            // Elements outside the stand's cells map to -1 and are hidden.
            int index = cells ? session.SlotAt(element.Position) : -1;
            bool visible = !cells || index >= 0;
            if (element.gameObject.activeSelf != visible)
                element.gameObject.SetActive(visible);

            bool excluded = index >= 0 && session.IsExcluded(index);
            // This is set on every element on every update, so the overlay goes off when a cell is
            // included again or the grid shows another inventory.
            SetExcludedOverlay(element, excluded);
            if (index >= 0 && !element.m_used)
            {
                // Empty cells show their kind's hint, or the two-hander that also fills the off-hand.
                CellKind kind = session.KindOf(index);
                ItemDrop.ItemData main = kind == CellKind.Offhand ? session.TwoHanderInWeaponCell() : null;
                if (main != null)
                    ShowOccupiedBy(element, main);
                else
                    ShowPlaceholder(element, kind, excluded);
            }
            else if (excluded && element == hovered && element.m_tooltip != null && Localization.instance != null)
            {
                // Occupied excluded cells get the note appended to their tooltip.
                UITooltip tip = element.m_tooltip;
                // Only the hovered element gets the note appended.
                tip.Set(tip.m_topic, tip.m_text +
                    Localization.instance.Localize("\n\n<color=#ff8060>$jalvator_aas_cell_excluded</color>"),
                    tip.m_anchor, tip.m_fixedPosition);
            }
        }
    }

    /// <summary>Lays the elements out in rows at the grid's element spacing, centred on the grid.</summary>
    private static void VanillaPositions(InventoryGrid grid)
    {
        float spacing = grid.m_elementSpace;
        // Example: a grid 300 wide with 3 columns at spacing 70 gives left = 150 - 105 = 45, so
        // the columns sit at 45, 115 and 185.
        float left = ((RectTransform)grid.transform).rect.width / 2f - grid.m_width * spacing / 2f;
        for (int y = 0; y < grid.m_height; y++)
            for (int x = 0; x < grid.m_width; x++)
            {
                // Elements are row-major: index = y * width + x. For example, (2,1) in a 3-wide
                // grid is element 5.
                RectTransform rect = (RectTransform)grid.m_elements[(y * grid.m_width) + x].transform;
                Vector2 anchored = new Vector2(left + (x * spacing), -y * spacing);
                // The position is written only when it differs, so unchanged elements are not
                // touched on every update.
                if (rect.anchoredPosition != anchored)
                    rect.anchoredPosition = anchored;
            }
    }

    /// <summary>
    /// Shows the two-hander's icon and a hint that it needs both hands in the off-hand cell.
    /// </summary>
    private static void ShowOccupiedBy(InventoryElement element, ItemDrop.ItemData item)
    {
        Sprite[] icons = item.m_shared.m_icons;
        if (icons != null && icons.Length > 0 && element.m_icon != null)
        {
            element.m_icon.enabled = true; // the cell is otherwise hidden
            // The variant is clamped into the icon range; for example, variant 5 with 3 icons uses
            // icon 2.
            element.m_icon.sprite = icons[Mathf.Clamp(item.m_variant, 0, icons.Length - 1)];
            element.m_icon.color = StandPlaceholders.Tint;
        }
        if (element.m_tooltip != null && Localization.instance != null)
        {
            element.m_tooltip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
            element.m_tooltip.m_text = Localization.instance.Localize("$jalvator_aas_cell_twohanded");
        }
    }

    /// <summary>
    /// Turns the excluded-cell overlay on or off; it is created the first time it is needed.
    /// </summary>
    private static void SetExcludedOverlay(InventoryElement element, bool excluded)
    {
        // Entries drop with their element. An overlay is created only when a cell first becomes
        // excluded.
        if (!Overlays.TryGetValue(element, out GameObject overlay))
        {
            if (!excluded)
                return;
            overlay = CreateOverlay(element);
            Overlays.Add(element, overlay);
        }
        // A destroyed Unity object compares equal to null, so an overlay destroyed with its cell
        // is skipped.
        if (overlay != null && overlay.activeSelf != excluded)
            overlay.SetActive(excluded);
    }

    /// <summary>A full-size image under the cell's content, using the cell's background sprite, tinted.</summary>
    private static GameObject CreateOverlay(InventoryElement element)
    {
        GameObject go = new GameObject("JALVATOR_AdvancedArmorStand_Excluded", typeof(RectTransform), typeof(Image));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(element.transform, false);
        rt.SetAsFirstSibling(); // under the border and icon
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        Image image = go.GetComponent<Image>();
        // The overlay reuses the cell background's sprite and image type, so the tint follows the
        // cell's shape.
        Image background = element.GetComponent<Image>();
        if (background != null)
        {
            image.sprite = background.sprite;
            image.type = background.type;
        }
        image.color = ExcludedColor;
        // The overlay must not catch the pointer, otherwise clicks and hover would not reach the
        // cell.
        image.raycastTarget = false;
        return go;
    }

    /// <summary>Shows the kind's placeholder icon and a hint tooltip in an empty cell.</summary>
    private static void ShowPlaceholder(InventoryElement element, CellKind kind, bool excluded)
    {
        Sprite icon = StandPlaceholders.Get(kind);
        if (icon != null && element.m_icon != null)
        {
            element.m_icon.enabled = true; // the cell is otherwise hidden
            element.m_icon.sprite = icon;
            element.m_icon.color = StandPlaceholders.Tint;
        }
        if (element.m_tooltip != null && Localization.instance != null)
        {
            element.m_tooltip.m_topic = Localization.instance.Localize(StandPlaceholders.NameKey(kind));
            element.m_tooltip.m_text = Localization.instance.Localize(
                excluded ? "$jalvator_aas_cell_excluded" : "$jalvator_aas_cell_hint");
        }
    }
}

/// <summary>
/// Right click in the item stand's cell takes its item; right click in an armor stand cell
/// toggles the cell's exclusion.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
internal static class InventoryGuiRightClickPatch
{
    private static bool Prefix(InventoryGrid grid, Vector2i pos)
    {
        try
        {
            ItemStandSession itemSession = ItemStandSession.Current;
            // A right click anywhere in the item stand's grid takes its item, and vanilla's
            // right-click action is skipped.
            if (itemSession != null && grid != null && grid.GetInventory() == itemSession.Inventory)
            {
                itemSession.TakeAll();
                return false;
            }
            StandSession session = StandSession.Current;
            if (session == null || grid == null || grid.GetInventory() != session.Inventory)
                return true;
            // Vanilla's right-click on the item is skipped for every click in the stand's grid.
            session.ToggleExcluded(session.SlotAt(pos));
            return false;
        }
        catch (System.Exception e)
        {
            AdvancedArmorStandPlugin.Log.LogError("InventoryGui.OnRightClickItem prefix failed: " + e);
            return true;
        }
    }
}

/// <summary>Lets the stand buttons react before the inventory panel is shown for a container.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class InventoryGuiShowPatch
{
    /// <summary>
    /// Runs before other Show prefixes, so the stand buttons see the container first.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Container container)
    {
        try
        {
            StandButtons.OnInventoryShow(container);
        }
        catch (System.Exception e)
        {
            // Errors are logged and Show still runs.
            AdvancedArmorStandPlugin.Log.LogError("InventoryGui.Show prefix failed: " + e);
        }
    }
}
