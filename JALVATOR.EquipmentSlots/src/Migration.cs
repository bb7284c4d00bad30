/*
 * Repairs item positions in an inventory so each item ends up in its own cell that the layout can
 * show. Normalize first lets items already on the visible grid or in the slot region claim their
 * cells. It then places the rest in priority order, using FromEaqsStamp for a target slot and
 * FreeCell as the fallback, and clears the stamp data of each item it moves. VisibleRows supplies
 * the row count that Normalize and FreeCell treat as the visible grid height.
 */
using System.Collections.Generic;
using System.Linq;

namespace JALVATOR.EquipmentSlots
{
    // Every item that sits outside the inventory grid (x 0..width-1, y 0..visibleRows-1)
    // and outside the slot region, or shares its cell with another item, is moved: to the
    // slot its EQAS stamp names, else, when worn, to a free slot of its kind, else into
    // the first free cell.
    internal static class Migration
    {
        private const string EaqsSlot = "eaqs_slot";
        private const string EaqsPlayer = "eaqs_player";

        internal static int Normalize(Inventory inventory, int visibleRows)
        {
            List<ItemDrop.ItemData> outside = new List<ItemDrop.ItemData>();
            // Cells already claimed. The placement loop and FreeCell share this set, so no two
            // moved items land on the same cell.
            HashSet<Vector2i> taken = new HashSet<Vector2i>();
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                Vector2i g = item.m_gridPos;
                bool inGrid = g.x >= 0 && g.x < inventory.m_width && g.y >= 0 && g.y < visibleRows;
                // The first item met at a cell keeps it, and any later item with the same position
                // is queued to move. The earlier entry in m_inventory therefore wins a shared
                // cell.
                if (inGrid || SlotLayout.InRegion(g)) { if (!taken.Add(g)) { /* duplicate */ outside.Add(item); } continue; }
                outside.Add(item);
            }
            if (outside.Count == 0) { return 0; }

            // Stamped items first, then worn ones, then the rest.
            outside.Sort((a, b) => StampRank(a).CompareTo(StampRank(b)));
            int moved = 0;
            foreach (ItemDrop.ItemData item in outside)
            {
                SlotCell stamp = FromEaqsStamp(item);
                SlotCell home = stamp;
                if (home == null && item.m_equipped)
                {
                    SlotKind kind = SlotLayout.HomeKind(item);
                    if (kind != SlotKind.None)
                    {
                        foreach (SlotCell c in SlotLayout.CellsOf(kind)) { if (!taken.Contains(c.Pos)) { home = c; break; } }
                    }
                }
                Vector2i pos;
                // A stamped or worn target is used only if it is still free and is either a quiver
                // cell, which skips the Accepts check, or a slot that accepts the item. Otherwise
                // the item falls back to a free cell.
                if (home != null && !taken.Contains(home.Pos)
                    && (home.Kind == SlotKind.Quiver || SlotLayout.Accepts(home, item)))
                {
                    pos = home.Pos;
                }
                else
                {
                    pos = FreeCell(inventory, visibleRows, taken);
                    // No free cell left: the item stays where it is.
                    if (pos.x < 0) { continue; }
                    // An item placed in a cell that is not an equipment slot has its equipped flag
                    // cleared.
                    if (SlotLayout.At(pos) == null || !SlotLayout.At(pos).IsEquipment) { item.m_equipped = false; }
                }
                taken.Add(pos);
                item.m_gridPos = pos;
                if (item.m_customData != null) { item.m_customData.Remove(EaqsSlot); item.m_customData.Remove(EaqsPlayer); }
                moved++;
            }
            // Counts only items actually moved. Items left in place for lack of space are not
            // included.
            return moved;
        }

        // 0: stamped, 1: worn, 2: anything else.
        private static int StampRank(ItemDrop.ItemData item)
        {
            return FromEaqsStamp(item) != null ? 0 : (item.m_equipped ? 1 : 2);
        }

        private static SlotCell FromEaqsStamp(ItemDrop.ItemData item)
        {
            if (item.m_customData == null
                || !item.m_customData.TryGetValue(EaqsSlot, out string slot) || string.IsNullOrEmpty(slot))
            {
                return null;
            }
            int n;
            // "Quick3" maps to Quick[2] and "CustomBetterArcheryQuiver2" maps to Quiver[1].
            // Numbers outside the checked ranges fall through to the name switch and end up as
            // null.
            if (slot.StartsWith("Quick") && int.TryParse(slot.Substring(5), out n) && n >= 1 && n <= 6)
            {
                return SlotLayout.Quick[n - 1];
            }
            if (slot.StartsWith("CustomBetterArcheryQuiver")
                && int.TryParse(slot.Substring("CustomBetterArcheryQuiver".Length), out n) && n >= 1 && n <= 3)
            {
                return SlotLayout.Quiver[n - 1];
            }
            SlotKind kind;
            switch (slot)
            {
                case "Helmet": kind = SlotKind.Helmet; break;
                case "Chest": kind = SlotKind.Chest; break;
                case "Legs": kind = SlotKind.Legs; break;
                case "Shoulder": kind = SlotKind.Cape; break;
                case "Utility": kind = SlotKind.Belt; break;
                case "Trinket": kind = SlotKind.Trinket; break;
                default: return null;
            }
            // A named kind maps to the first cell of that kind, or to null when the layout has
            // none.
            foreach (SlotCell c in SlotLayout.CellsOf(kind)) { return c; }
            return null;
        }

        private static Vector2i FreeCell(Inventory inventory, int visibleRows, HashSet<Vector2i> taken)
        {
            // Visible grid from the second row on first, then the top row, then the hidden stash.
            for (int y = 1; y < visibleRows; y++)
            {
                for (int x = 0; x < inventory.m_width; x++)
                {
                    Vector2i p = new Vector2i(x, y);
                    if (!taken.Contains(p)) { return p; }
                }
            }
            // With width 8 and four visible rows, cells (0,1) through (7,3) are scanned first,
            // then (0,0) through (7,0), then the stash cells.
            for (int x = 0; x < inventory.m_width; x++)
            {
                Vector2i p = new Vector2i(x, 0);
                if (!taken.Contains(p)) { return p; }
            }
            foreach (SlotCell cell in SlotLayout.Stash) { if (!taken.Contains(cell.Pos)) { return cell.Pos; } }
            // (-1,-1) signals that nothing is free, which Normalize detects with x < 0.
            return new Vector2i(-1, -1);
        }

        private static string Name(ItemDrop.ItemData item)
        {
            // Uses the prefab name, else the shared item name, else "?". Stacks get a count suffix
            // such as " x20".
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : (item.m_shared?.m_name ?? "?");
            return item.m_stack > 1 ? name + " x" + item.m_stack : name;
        }

        internal static int VisibleRows(Player player)
        {
            // A stored "invrows" value wins and is clamped to 1..9, so "12" yields 9. Otherwise
            // the inventory height is used, but never less than 4.
            if (player.TryGetUniqueKeyValue("invrows", out string value) && int.TryParse(value, out int rows))
            {
                return UnityEngine.Mathf.Clamp(rows, 1, 9);
            }
            return UnityEngine.Mathf.Max(player.m_inventory.m_height, 4);
        }
    }
}
