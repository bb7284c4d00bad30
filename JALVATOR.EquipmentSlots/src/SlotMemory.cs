using System.Collections.Generic;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Each equipment item remembers its cell.
    ///
    /// The stamps ride in m_customData, which travels with the item through drops, graves and other
    /// inventories. Every stamp carries the player id, so only that player's own inventory restores it.
    /// </summary>
    internal static class SlotMemory
    {
        internal const string Key = "JALVATOR_EquipmentSlots_slot";

        internal const string CellKey = "JALVATOR_EquipmentSlots_cell";



        /// <summary>remember that an item's cell is its equipment home</summary>
        internal static void Stamp(ItemDrop.ItemData item, SlotCell cell, long playerId)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            // The format is "index|playerId". For example, cell 9 stamped for player 42 reads
            // "9|42".
            item.m_customData[Key] = cell.Index + "|" + playerId;
        }

        /// <remarks>
        /// Owner-scoped: the position means a cell of THIS player's inventory, so a stamp carried into
        /// another player's inventory is not restored there.
        /// </remarks>
        private static void StampCell(ItemDrop.ItemData item, Vector2i pos, long playerId)
        {
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            // The format is "x,y|playerId", for example "3,1|42".
            item.m_customData[CellKey] = pos.x + "," + pos.y + "|" + playerId;
        }

        /// <summary>
        /// Returns the stamped item to its cell when the item lies outside the mod's region and the cell
        /// is free and accepts it. The stamp is always cleared, and only this player's stamps count.
        /// </summary>
        internal static bool Restore(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item.m_customData == null || item.m_customData.TryGetValue(Key, out string value) == false)
            {
                return false;
            }

            // The stamp is removed before parsing, so a stamp that is malformed, for another
            // player, or blocked is still dropped.
            item.m_customData.Remove(Key);

            string[] parts = value.Split('|');

            if (parts.Length != 2 ||
                int.TryParse(parts[0], out int index) == false ||
                long.TryParse(parts[1], out long playerId) == false || playerId != player.GetPlayerID() ||
                index < 0 || index >= SlotLayout.All.Count)
            {
                return false;
            }

            SlotCell cell = SlotLayout.All[index];

            // Only items outside the mod's region are returned, so an item already in a slot never
            // moves.
            if (SlotLayout.At(item.m_gridPos) != null || SlotLayout.Accepts(cell, item) == false || SlotInventory.ItemIn(inventory, cell) != null)
            {
                return false;
            }

            item.m_gridPos = cell.Pos;
            return true;
        }

        /// <summary>
        /// Returns items whose cell stamp names this player to the stamped grid cells. Every stamp is read
        /// and cleared first, then the returns run from the last one back: an empty cell takes its item, an
        /// occupant that is itself still waiting swaps with it, and anything else blocks that return.
        /// True when any item moved.
        /// </summary>
        internal static bool RestoreCells(Player player, Inventory inventory, List<ItemDrop.ItemData> items)
        {
            // Pending is a shared static list, so this method must not be re-entered while it
            // runs.
            Pending.Clear();
            long playerId = player.GetPlayerID();

            foreach (ItemDrop.ItemData item in items)
            {
                if (item.m_customData == null || item.m_customData.TryGetValue(CellKey, out string value) == false)
                {
                    continue;
                }

                // The stamp is removed before it is validated, so even rejected stamps are
                // consumed.
                item.m_customData.Remove(CellKey);

                string[] parts = value.Split('|');
                string[] section = parts.Length == 2 ? parts[0].Split(',') : null;

                if (section == null || section.Length != 2 ||
                    int.TryParse(section[0], out int px) == false || int.TryParse(section[1], out int py) == false ||
                    long.TryParse(parts[1], out long stampedFor) == false || stampedFor != playerId)
                {
                    continue;
                }

                Vector2i cell = new Vector2i(px, py);

                if (SlotLayout.At(item.m_gridPos) != null || SlotInventory.InGrid(inventory, cell) == false || item.m_gridPos == cell)
                {
                    continue;
                }

                Pending.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(item, cell));
            }

            bool restored = false;
            bool progressed = true;

            // Passes repeat while any move succeeds, so a return blocked by another pending item
            // can complete once that item has moved.
            while (progressed == true && Pending.Count > 0)
            {
                progressed = false;

                // The loop runs backwards so RemoveAt does not skip the next entry.
                for (int i = Pending.Count - 1; i >= 0; i -= 1)
                {
                    ItemDrop.ItemData item = Pending[i].Key;
                    Vector2i cell = Pending[i].Value;
                    ItemDrop.ItemData occupant = inventory.GetItemAt(cell.x, cell.y);

                    if (occupant == null)
                    {
                        item.m_gridPos = cell;
                    }
                    /// an occupant still waiting for its own cell swaps with the item, and its own
                    /// return follows
                    else if (IsPending(occupant) == true)
                    {
                        // The occupant takes the item's old position and stays pending for its own
                        // cell.
                        occupant.m_gridPos = item.m_gridPos;
                        item.m_gridPos = cell;
                    }
                    else
                    {
                        continue;
                    }

                    Pending.RemoveAt(i);
                    restored = progressed = true;
                }
            }

            Pending.Clear();

            return restored;
        }

        /// <summary>the returns <see cref="RestoreCells"/> still has to make, each with its cell</summary>
        private static readonly List<KeyValuePair<ItemDrop.ItemData, Vector2i>> Pending = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>();

        private static bool IsPending(ItemDrop.ItemData item)
        {
            for (int i = 0; i < Pending.Count; i += 1)
            {
                if (Pending[i].Key == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Packs a grave to the top of its grid. Nothing moves unless some item lies outside the grid or
        /// shares a cell; then those items go first, in cell order, the ones in the mod's cells stamped
        /// with their slot, and the grid's own items follow in grid order, each stamped with its cell.
        /// The height grows to hold them all.
        /// </summary>
        internal static void CompactGrave(Inventory grave, long playerId)
        {
            List<ItemDrop.ItemData> items = grave.m_inventory;
            HashSet<Vector2i> taken = new HashSet<Vector2i>();
            List<ItemDrop.ItemData> keep = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();

            foreach (ItemDrop.ItemData item in items)
            {
                // A second item on an already taken grid cell is treated like one outside the grid
                // and gets repacked.
                if (SlotInventory.InGrid(grave, item.m_gridPos) == true && taken.Add(item.m_gridPos) == true)
                {
                    keep.Add(item);
                }
                else
                {
                    worn.Add(item);
                }
            }

            if (worn.Count == 0)
            {
                return;
            }

            // Items from the mod's cells come first, by cell index; stash and unknown positions
            // sort last.
            worn.Sort((a, b) => Order(a).CompareTo(Order(b)));
            /// ascending by position: row first, then column
            keep.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));

            int width = grave.m_width;
            int slot = 0;

            /// an item in one of the mod's cells other than the stash keeps its slot in a stamp
            foreach (ItemDrop.ItemData item in worn)
            {
                SlotCell cell = SlotLayout.At(item.m_gridPos);

                if (cell != null && cell.Kind != SlotKind.Stash)
                {
                    Stamp(item, cell, playerId);
                }

                // Items are packed row-major. For example, with width 8 the tenth item, slot 9,
                // lands at (1, 1).
                item.m_gridPos = new Vector2i(slot % width, slot / width);
                slot += 1;
            }

            /// the grid's own items follow, each remembering the cell it had
            foreach (ItemDrop.ItemData item in keep)
            {
                StampCell(item, item.m_gridPos, playerId);
                item.m_gridPos = new Vector2i(slot % width, slot / width);
                slot += 1;
            }

            // Rounds up. For example, 17 items at width 8 need 3 rows. The height only grows,
            // never shrinks.
            grave.m_height = System.Math.Max(grave.m_height, (slot + width - 1) / width);
            grave.Changed();
        }

        /// <summary>an item's cell index - stashed and unknown items sort after every cell</summary>
        private static int Order(ItemDrop.ItemData item)
        {
            SlotCell cell = SlotLayout.At(item.m_gridPos);
            return cell == null ? int.MaxValue : cell.Index;
        }

        /// <summary>
        /// coming home: items stamped for the local player move from another inventory into the player's
        /// own - slot stamps first, quiver cells once a quiver is worn, and cell stamps last
        /// </summary>
        internal static void TakeBack(Inventory into, Inventory from)
        {
            Player player = Player.m_localPlayer;

            if (player == null || from == null || into != player.m_inventory || from == into)
            {
                return;
            }

            long playerId = player.GetPlayerID();
            bool restored = false;

            // Pass 0 restores the slot stamps, pass 1 restores the quiver cells after WearQuiver
            // runs, and pass 2 restores the cell stamps.
            for (int pass = 0; pass < 3; pass += 1)
            {
                if (pass == 1)
                {
                    WearQuiver(player, into);
                }

                // A copy is iterated because RemoveItem changes from.m_inventory during the loop.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.m_inventory))
                {
                    Vector2i pos;

                    if (Stamped(item, Key, playerId, out string head) == true)
                    {
                        if (pass == 2 || int.TryParse(head, out int index) == false || index < 0 || index >= SlotLayout.All.Count)
                        {
                            continue;
                        }

                        SlotCell cell = SlotLayout.All[index];

                        /// quiver cells only take their ammo in the pass after the quiver is worn
                        if ((cell.Kind == SlotKind.Quiver) != (pass == 1) || SlotLayout.Accepts(cell, item) == false || SlotInventory.ItemIn(into, cell) != null)
                        {
                            continue;
                        }

                        pos = cell.Pos;
                    }
                    else if (pass != 2 || Stamped(item, CellKey, playerId, out string xy) == false || TryCell(xy, out pos) == false ||
                        SlotInventory.InGrid(into, pos) == false || into.GetItemAt(pos.x, pos.y) != null)
                    {
                        continue;
                    }

                    if (into.AddItem(item, item.m_stack, pos.x, pos.y) == true)
                    {
                        from.RemoveItem(item);

                        // The item is read back from the cell, since AddItem may store a different
                        // instance than the one passed in.
                        ItemDrop.ItemData added = into.GetItemAt(pos.x, pos.y);

                        if (added?.m_customData != null)
                        {
                            added.m_customData.Remove(Key);
                            added.m_customData.Remove(CellKey);
                        }

                        restored = true;
                    }
                }
            }

            if (restored == true)
            {
                into.Changed();
            }
        }

        private static void WearQuiver(Player player, Inventory inventory)
        {
            if (BetterArcheryHost.QuiverActive == false || BetterArcheryHost.IsQuiverEquipped() == true)
            {
                return;
            }

            foreach (SlotCell cell in SlotLayout.CellsOf(SlotKind.Ammo))
            {
                ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, cell);

                if (item != null && BetterArcheryHost.IsQuiver(item) == true && item.m_equipped == false)
                {
                    // A quiver already equipped is skipped; only unequipped quivers in the ammo
                    // cells are put on.
                    player.EquipItem(item, false);
                }
            }
        }

        /// <summary>head part of a stamp whose player matches</summary>
        private static bool Stamped(ItemDrop.ItemData item, string key, long playerId, out string head)
        {
            head = null;

            if (item.m_customData == null || item.m_customData.TryGetValue(key, out string value) == false)
            {
                return false;
            }

            /// the player id rides last, behind the "|"
            int cut = value.LastIndexOf('|');

            // A cut at 0 means an empty head, which is rejected.
            if (cut <= 0 || long.TryParse(value.Substring(cut + 1), out long stampedFor) == false || stampedFor != playerId)
            {
                return false;
            }

            head = value.Substring(0, cut);
            return true;
        }

        private static bool TryCell(string xy, out Vector2i cell)
        {
            cell = default;
            string[] parts = xy.Split(',');

            if (parts.Length != 2 || int.TryParse(parts[0], out int x) == false || int.TryParse(parts[1], out int y) == false)
            {
                return false;
            }

            cell = new Vector2i(x, y);
            return true;
        }
    }
}
