using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Inventory queries - membership is a weak-keyed set, so a discarded inventory drops out
    /// without keeping itself alive.
    /// </summary>
    internal static class SlotInventory
    {
        private static readonly ConditionalWeakTable<Inventory, object> Registered = new ConditionalWeakTable<Inventory, object>();

        private static readonly object Marker = new object();

        internal static void Register(Inventory inventory)
        {
            // ConditionalWeakTable.Add throws on a duplicate key, so an inventory is only added
            // when it is not already present.
            if (inventory != null && Registered.TryGetValue(inventory, out object _) == false)
            {
                Registered.Add(inventory, Marker);
            }
        }

        /// <summary>drops an inventory being discarded, before its cells can be reused for something else</summary>
        internal static void Unregister(Inventory inventory)
        {
            if (inventory != null)
            {
                Registered.Remove(inventory);
            }
        }

        internal static bool IsSlotInventory(Inventory inventory)
        {
            // While the plugin is inactive, no inventory counts as a slot inventory, even
            // registered ones.
            return inventory != null && Plugin.Active == true && Registered.TryGetValue(inventory, out object _) == true;
        }

        internal static bool InGrid(Inventory inventory, Vector2i pos)
        {
            // Only the vanilla width and height are checked; the mod's rows lie past m_height, so
            // they fall outside the grid.
            return pos.x >= 0 && pos.y >= 0 && pos.x < inventory.m_width && pos.y < inventory.m_height;
        }

        internal static int GridItemCount(Inventory inventory)
        {
            int count = 0;
            List<ItemDrop.ItemData> items = inventory.m_inventory;

            for (int i = 0; i < items.Count; i += 1)
            {
                if (InGrid(inventory, items[i].m_gridPos) == true)
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>first free grid cell, scanned top-left - (-1, -1) when the grid is full</summary>
        internal static Vector2i FreeGridCell(Inventory inventory)
        {
            for (int y = 0; y < inventory.m_height; y += 1)
            {
                for (int x = 0; x < inventory.m_width; x += 1)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// First free grid cell, scanning the rows from the top when topFirst and from the bottom otherwise -
        /// (-1, -1) when the grid is full.
        /// </summary>
        internal static Vector2i FreeGridCell(Inventory inventory, bool topFirst)
        {
            for (int y = 0; y < inventory.m_height; y += 1)
            {
                int row = topFirst == true ? y : inventory.m_height - 1 - y;

                for (int x = 0; x < inventory.m_width; x += 1)
                {
                    if (inventory.GetItemAt(x, row) == null)
                    {
                        return new Vector2i(x, row);
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Free cell for an item leaving an equipment slot: the rows below the hotbar first, then the
        /// hotbar row itself - (-1, -1) when the grid is full.
        /// </summary>
        internal static Vector2i FreeGridCellPreferBag(Inventory inventory)
        {
            // Row 0 is skipped here because it is the hotbar, which is tried last.
            for (int y = 1; y < inventory.m_height; y += 1)
            {
                for (int x = 0; x < inventory.m_width; x += 1)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            for (int x = 0; x < inventory.m_width; x += 1)
            {
                if (inventory.GetItemAt(x, 0) == null)
                {
                    return new Vector2i(x, 0);
                }
            }

            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// <see cref="MoveToGridOrStash"/>'s search without the move - the cell it would take, for callers
        /// that must refuse before any side effect rather than after one
        /// </summary>
        internal static SlotCell FreeStashCell(Inventory inventory)
        {
            foreach (SlotCell cell in SlotLayout.Stash)
            {
                if (inventory.GetItemAt(cell.Pos.x, cell.Pos.y) == null)
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Moves an item to any free cell of the grid and then of the stash - the one place the mod decides
        /// where a displaced item goes, so every path agrees. False once both are full.
        /// </summary>
        internal static bool MoveToGridOrStash(Inventory inventory, ItemDrop.ItemData item)
        {
            Vector2i cell = SlotInventory.FreeGridCellPreferBag(inventory);

            // A negative x is the full-grid marker from FreeGridCellPreferBag.
            if (cell.x >= 0)
            {
                // Only m_gridPos is set here; the item is not added or removed from any list, and
                // the caller must call Changed itself.
                item.m_gridPos = cell;
                return true;
            }

            SlotCell stash = SlotInventory.FreeStashCell(inventory);

            if (stash != null)
            {
                item.m_gridPos = stash.Pos;
                return true;
            }

            return false;
        }

        internal static ItemDrop.ItemData ItemIn(Inventory inventory, SlotCell cell)
        {
            return inventory.GetItemAt(cell.Pos.x, cell.Pos.y);
        }

        /// <summary>
        /// The cell a new equip should land in: the open cell of its kind already holding the item or the
        /// first empty one, else the first open one of that kind (overwriting it). Null when the kind has
        /// no open cell.
        /// </summary>
        internal static SlotCell TargetCell(Inventory inventory, SlotKind kind, ItemDrop.ItemData item)
        {
            SlotCell first = null;
            SlotCell empty = null;

            foreach (SlotCell cell in SlotLayout.CellsOf(kind))
            {
                ItemDrop.ItemData held = SlotInventory.ItemIn(inventory, cell);

                // An item already in a cell of its kind stays where it is, rather than moving to
                // an earlier empty cell.
                if (held == item)
                {
                    return cell;
                }

                if (held == null && empty == null)
                {
                    empty = cell;
                }

                if (first == null)
                {
                    first = cell;
                }
            }

            return empty ?? first;
        }

        /// <summary>an item is in a proper place when it sits in one of our cells, or anywhere above the
        /// mod's rows</summary>
        internal static bool InGridOrSlot(ItemDrop.ItemData item)
        {
            // A position in the mod's region that has no cell counts as not proper.
            return SlotLayout.At(item.m_gridPos) != null || item.m_gridPos.y < SlotLayout.FirstRow;
        }

        /// <summary>an item sits in a cell that accepts its own kind</summary>
        internal static bool InOwnCell(ItemDrop.ItemData item)
        {
            SlotCell cell = SlotLayout.At(item.m_gridPos);

            if (cell == null)
            {
                return false;
            }

            SlotKind kind = SlotLayout.HomeKind(item);

            if (cell.IsEquipment == true && cell.Kind == kind && SlotLayout.IsOpen(cell) == true)
            {
                return true;
            }

            // Ammo in a quiver cell counts as in its own cell, though Quiver is not an equipment
            // kind.
            return cell.Kind == SlotKind.Quiver && kind == SlotKind.Ammo;
        }
    }
}
