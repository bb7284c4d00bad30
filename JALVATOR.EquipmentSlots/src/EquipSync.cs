/*
 * Keeps the local player's slot cells in step with what the humanoid wears. Hooks for single
 * actions (OnEquipped, OnUnequipped, AfterDrop, OnSlotRightClick, AllowToggle) each fix the one
 * item involved. Tick runs Repair at most once per PassInterval, or on the next tick after
 * MarkDirty, and Repair sweeps a snapshot of the whole inventory in a fixed order: slot memory,
 * jewelry flags, worn gear into slots, misfits out of slots, equipping slotted gear, returning
 * grid-kept gear, then emptying the stash. Most moves run inside a BusyScope, and while s_busy is
 * above zero the hooks and Tick return at once.
 */
using System.Collections.Generic;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Keeps the equipment slots in step with the humanoid: items in their
    /// slot cells are worn, worn items move into their slot, and items in
    /// cells that cannot take them go back to the grid or the stash. Slot
    /// memory restores gear to its cells after inventory changes.
    /// </summary>
    internal static class EquipSync
    {
        /// <summary>
        /// Starts true so the first Tick runs a pass without waiting for the interval; Tick clears
        /// it again.
        /// </summary>
        private static bool s_dirty = true;
        /// <summary>
        /// Reused snapshot of the inventory's item list for Repair, so its loops can change
        /// positions and flags without walking the live list; emptied when the pass ends.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Nesting count shared by Enter/Exit and BusyScope; Busy is true while it is above zero.
        /// </summary>
        private static int s_busy;
        /// <summary>
        /// While above zero, OnUnequipped leaves an unequipped item where it is.
        /// </summary>
        internal static int EquipDepth;
        internal static bool Busy { get { return s_busy > 0; } }
        internal static void Enter() { s_busy++; }
        /// <summary>
        /// Clamped at zero, so an Exit without a matching Enter cannot push the count below zero.
        /// </summary>
        internal static void Exit() { s_busy = System.Math.Max(0, s_busy - 1); }

        /// <summary>Inventory changed: run the pass on the next tick instead of waiting for the interval.</summary>
        internal static void MarkDirty()
        {
            s_dirty = true;
        }

        /// <summary>
        /// Reference comparison, so only the current local player object qualifies and null never
        /// does.
        /// </summary>
        internal static bool IsLocal(Humanoid humanoid)
        {
            return humanoid != null && object.ReferenceEquals(humanoid, Player.m_localPlayer);
        }

        /// <summary>
        /// Loading or dead players and players without an inventory are left alone; most entry
        /// points check this before touching the inventory.
        /// </summary>
        private static bool CanManage(Player player)
        {
            return player != null && !player.m_isLoading && !player.IsDead()
                && player.m_inventory != null;
        }

        /// <summary>
        /// With the option on, worn armor, cape, belt and trinket stay in their
        /// grid cell; ammo does so unless a quiver takes it.
        /// </summary>
        internal static bool StaysInGrid(ItemDrop.ItemData item, SlotKind kind)
        {
            // With the option off, every worn item is meant to live in its slot, so nothing stays
            // in the grid.
            if (!ModConfig.KeepWornInInventory.Value || item == null)
            {
                return false;
            }

            switch (kind)
            {
                case SlotKind.Helmet:
                case SlotKind.Chest:
                case SlotKind.Legs:
                case SlotKind.Cape:
                case SlotKind.Belt:
                case SlotKind.Trinket:
                    return true;

                // A quiver never stays; other ammo stays only while no quiver is equipped, because
                // with one equipped PlaceIntoSlot puts ammo into a free quiver cell.
                case SlotKind.Ammo:
                    if (BetterArcheryHost.IsQuiver(item))
                    {
                        return false;
                    }

                    return !BetterArcheryHost.IsQuiverEquipped();
            }

            // Jewelry, quick, quiver and any other kind never stay in the grid.
            return false;
        }

        /// <summary>
        /// The worn item shown in a slot cell while it stays in the grid, or null.
        /// </summary>
        internal static ItemDrop.ItemData MirrorOf(Player player, SlotCell cell)
        {
            ItemDrop.ItemData item;

            if (!ModConfig.KeepWornInInventory.Value || player == null || cell == null)
            {
                return null;
            }

            // Reads the humanoid's worn item for the cell's kind; only the belt cell with Ordinal
            // 0 mirrors the utility item, other belt cells show nothing.
            switch (cell.Kind)
            {
                case SlotKind.Helmet: item = player.m_helmetItem; break;
                case SlotKind.Chest: item = player.m_chestItem; break;
                case SlotKind.Legs: item = player.m_legItem; break;
                case SlotKind.Cape: item = player.m_shoulderItem; break;
                case SlotKind.Belt: item = cell.Ordinal == 0 ? player.m_utilityItem : null; break;
                case SlotKind.Trinket: item = player.m_trinketItem; break;
                case SlotKind.Ammo: item = player.m_ammoItem; break;

                default: return null;
            }

            // Shown only while the worn item is kept in the grid: not when it already sits in its
            // own cell (the cell then holds the real item) or has left this inventory.
            if (item == null || !StaysInGrid(item, cell.Kind)
                || SlotInventory.InOwnCell(item) || !player.m_inventory.ContainsItem(item))
            {
                return null;
            }

            return item;
        }

        /// <summary>
        /// Gear equipped from the grid is put into its slot.
        /// </summary>
        internal static void OnEquipped(Player player, ItemDrop.ItemData item)
        {
            SlotKind kind;

            if (Busy || !CanManage(player) || item == null)
            {
                return;
            }

            // HomeKind returns None for items that have no slot, which ends the method.
            kind = SlotLayout.HomeKind(item);

            // Nothing to do if the item is already home, is not in this inventory, or the option
            // keeps it in its grid cell.
            if (kind == SlotKind.None || SlotInventory.InOwnCell(item)
                || !player.m_inventory.ContainsItem(item) || StaysInGrid(item, kind))
            {
                return;
            }

            // Changed runs inside the scope, so any hook or Tick reached from it sees Busy and
            // returns at once.
            using (BusyScope scope = BusyScope.Enter())
            {
                if (PlaceIntoSlot(player.m_inventory, item, kind))
                {
                    player.m_inventory.Changed(false, false);
                }
            }
        }

        /// <summary>
        /// Moves an item that was just taken off out of its slot cell into a free grid cell,
        /// preferring the bag; it returns early if the humanoid still wears the item.
        /// </summary>
        internal static void OnUnequipped(Player player, ItemDrop.ItemData item)
        {
            if (Busy || EquipDepth > 0 || !CanManage(player) || item == null || player.IsItemEquiped(item))
            {
                return;
            }

            // Only items sitting in their own slot cell are moved; anything in the grid is already
            // where it belongs.
            if (!SlotInventory.InOwnCell(item) || !player.m_inventory.ContainsItem(item))
            {
                return;
            }

            // Broken gear stays in its slot.
            if (item.m_shared.m_useDurability && item.m_durability <= 0f)
            {
                return;
            }

            // Ammo in a quiver cell stays there when unequipped.
            SlotCell slot = SlotLayout.At(item.m_gridPos);

            if (slot != null && slot.Kind == SlotKind.Quiver)
            {
                return;
            }

            using (BusyScope scope = BusyScope.Enter())
            {
                // A returned x below zero means no free grid cell.
                Vector2i cell = SlotInventory.FreeGridCellPreferBag(player.m_inventory);

                if (cell.x >= 0)
                {
                    item.m_gridPos = cell;
                    player.m_inventory.Changed(false, false);
                }

                // A full grid leaves it in its slot rather than losing it.
            }
        }

        /// <summary>
        /// Moves an item into a slot cell of the given kind, swapping out any occupant, and returns
        /// true when the item's position changed; it does not call Changed, the caller does.
        /// Non-quiver ammo with a quiver equipped goes to the first empty quiver cell, or nowhere
        /// if none is empty.
        /// </summary>
        internal static bool PlaceIntoSlot(Inventory inventory, ItemDrop.ItemData item, SlotKind kind)
        {
            if (kind == SlotKind.Ammo && BetterArcheryHost.IsQuiverEquipped() && !BetterArcheryHost.IsQuiver(item))
            {
                foreach (SlotCell c in SlotLayout.Quiver)
                {
                    if (SlotInventory.ItemIn(inventory, c) == null)
                    {
                        item.m_gridPos = c.Pos;
                        return true;
                    }
                }

                return false;
            }

            // TargetCell picks the cell for this kind; null means there is no usable slot, so
            // nothing moves.
            SlotCell cell = SlotInventory.TargetCell(inventory, kind, item);

            if (cell == null)
            {
                return false;
            }

            ItemDrop.ItemData other = SlotInventory.ItemIn(inventory, cell);

            // The item is already in the chosen cell.
            if (ReferenceEquals(other, item))
            {
                return false;
            }

            // An equipped quiver, and a belt occupant while MultiUtilityHost.Active, are never
            // displaced.
            if (other != null && BetterArcheryHost.IsQuiver(other))
            {
                return false;
            }

            if (other != null && kind == SlotKind.Belt && MultiUtilityHost.Active)
            {
                return false;
            }

            // The item's current cell, used both as the occupant's new cell in a swap and to
            // restore the item if the swap fails.
            Vector2i home = item.m_gridPos;

            if (other != null)
            {
                // The occupant takes the item's old cell when it fits there,
                // otherwise a free grid cell or the stash.
                SlotCell dest = SlotLayout.At(home);
                // If home is a grid cell the occupant takes it when it lies in the grid; if home
                // is another slot cell, only when that cell accepts the occupant. Example: a
                // helmet equipped from grid cell (3,1) sends the helmet already in the slot to
                // (3,1).
                bool destFree = dest == null ? SlotInventory.InGrid(inventory, home) : SlotLayout.Accepts(dest, other);

                if (destFree)
                {
                    other.m_gridPos = home;
                }
                else
                {
                    // Parks the item at a position outside every cell while the occupant is moved;
                    // if that move fails the item goes back home and nothing changes.
                    item.m_gridPos = new Vector2i(-1000, -1000);

                    if (!SlotInventory.MoveToGridOrStash(inventory, other))
                    {
                        item.m_gridPos = home;
                        return false;
                    }
                }

                // The displaced item is no longer worn.
                if (other.m_equipped && Player.m_localPlayer != null
                    && object.ReferenceEquals(Player.m_localPlayer.m_inventory, inventory))
                {
                    Player.m_localPlayer.UnequipItem(other, false);
                }
            }

            // Set last, after the occupant has left the cell.
            item.m_gridPos = cell.Pos;

            return true;
        }

        /// <summary>
        /// Where a drag-and-drop took an item from and where it put it.
        /// </summary>
        internal struct DragState
        {
            /// <summary>
            /// False when no drop happened; AfterDrop then does nothing.
            /// </summary>
            internal bool Dropping;
            internal Inventory TargetInventory;
            internal Vector2i TargetPos;
            internal Inventory SourceInventory;
            internal Vector2i SourcePos;
        }

        /// <summary>
        /// using-block form of Enter/Exit: the struct carries no state and Dispose decrements the
        /// shared counter, so each Enter must be disposed exactly once.
        /// </summary>
        internal readonly struct BusyScope : System.IDisposable
        {
            internal static BusyScope Enter()
            {
                s_busy++;
                return default(BusyScope);
            }

            public void Dispose()
            {
                s_busy--;
            }
        }

        /// <summary>
        /// After a drag-and-drop touching the player's own inventory, equips or unequips the item
        /// now at the target cell and the item now at the source cell, then marks Repair to run on
        /// the next tick.
        /// </summary>
        internal static void AfterDrop(DragState state)
        {
            Player player = Player.m_localPlayer;

            if (!state.Dropping || !CanManage(player))
            {
                return;
            }

            Inventory inventory = player.m_inventory;

            using (BusyScope scope = BusyScope.Enter())
            {
                if (object.ReferenceEquals(state.TargetInventory, inventory))
                {
                    ItemDrop.ItemData target = inventory.GetItemAt(state.TargetPos.x, state.TargetPos.y);

                    ApplyLocation(player, target);

                    // A grid-kept item dragged from a grid cell into its own slot is equipped by
                    // ApplyLocation above; its source cell is remembered so Repair later puts it
                    // back there. Example: a helmet dragged from (2,0) onto the helmet slot is
                    // worn, then returned to (2,0) if that cell is still empty.
                    if (target != null && object.ReferenceEquals(state.SourceInventory, inventory)
                        && SlotInventory.InGrid(inventory, state.SourcePos)
                        && SlotInventory.InOwnCell(target) && StaysInGrid(target, SlotLayout.HomeKind(target)))
                    {
                        ReturnCells[target] = state.SourcePos;
                    }
                }

                // After a swap the source cell holds the previous occupant of the target, which
                // needs the same check.
                if (object.ReferenceEquals(state.SourceInventory, inventory))
                {
                    ApplyLocation(player, inventory.GetItemAt(state.SourcePos.x, state.SourcePos.y));
                }
            }

            // Called after the scope closes so the next Tick runs a full pass.
            MarkDirty();
        }

        /// <summary>
        /// Matches wearing to location: an item in its own cell is put on, and a worn item that
        /// left its cell is taken off unless it is kept in the grid.
        /// </summary>
        private static void ApplyLocation(Player player, ItemDrop.ItemData item)
        {
            bool home;
            bool worn;

            if (item == null || !player.m_inventory.ContainsItem(item) || SlotLayout.HomeKind(item) == SlotKind.None)
            {
                return;
            }

            home = SlotInventory.InOwnCell(item);
            worn = player.IsItemEquiped(item);

            if (home && !worn)
            {
                // Gear with an equip duration goes through the equip queue; the check avoids
                // queuing it twice.
                if (item.m_shared.m_equipDuration > 0f && SlotInventory.InGridOrSlot(item))
                {
                    // Gear with an equip duration is queued like a vanilla equip.
                    if (!player.IsEquipActionQueued(item))
                    {
                        player.QueueEquipAction(item);
                    }
                }
                else
                {
                    player.EquipItem(item, false);
                }
            }
            else if (!home && worn && !StaysInGrid(item, SlotLayout.HomeKind(item)))
            {
                player.UnequipItem(item, false);
            }
        }

        /// <summary>
        /// Right-click on a slot cell: an empty cell takes off the mirrored grid-kept item, quick
        /// and quiver cells use their item, and any other item is taken off and moved to a free
        /// grid cell.
        /// </summary>
        internal static void OnSlotRightClick(Player player, SlotCell cell, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                if (CanManage(player))
                {
                    // Gear worn from the grid is taken off from its slot icon
                    // with a right-click like any other slot.
                    ItemDrop.ItemData mirror = MirrorOf(player, cell);

                    if (mirror != null)
                    {
                        player.RemoveEquipAction(mirror);
                        player.UnequipItem(mirror);
                    }
                }

                return;
            }

            if (!CanManage(player))
            {
                return;
            }

            if (cell.Kind == SlotKind.Quick || cell.Kind == SlotKind.Quiver)
            {
                player.UseItem(player.m_inventory, item, true);
                return;
            }

            // Checked before anything changes, so a full grid leaves the item worn and in place.
            Vector2i free = SlotInventory.FreeGridCellPreferBag(player.m_inventory);

            if (free.x < 0)
            {
                player.Message(MessageHud.MessageType.Center, "$jalvator_es_nospace");
                return;
            }

            using (BusyScope scope = BusyScope.Enter())
            {
                if (player.IsItemEquiped(item))
                {
                    player.RemoveEquipAction(item);
                    player.UnequipItem(item, true);
                }

                item.m_gridPos = free;
                // The flag is cleared even if IsItemEquiped was false, so a stale flag does not
                // cause the next pass to re-equip it in the grid.
                item.m_equipped = false;
            }

            player.m_inventory.Changed(false, false);
        }

        /// <summary>
        /// Worn gear in its slot may only be taken off when the grid has room
        /// for it.
        /// </summary>
        internal static bool AllowToggle(Player player, ItemDrop.ItemData item)
        {
            if (!IsLocal(player) || item == null || !player.IsItemEquiped(item) || !SlotInventory.InOwnCell(item))
            {
                return true;
            }

            if (SlotInventory.FreeGridCellPreferBag(player.m_inventory).x >= 0)
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, "$jalvator_es_nospace");

            return false;
        }

        /// <summary>
        /// Runs Repair for the local player when it is dirty or the interval has passed. Example: a
        /// pass at time 10.0 sets the next one to 11.0, and ticks before 11.0 return unless
        /// MarkDirty was called.
        /// </summary>
        internal static void Tick()
        {
            Player player;

            player = Player.m_localPlayer;

            if (Busy || !CanManage(player))
            {
                return;
            }

            if (!s_dirty && UnityEngine.Time.time < s_nextPass)
            {
                return;
            }

            s_dirty = false;
            // Advanced before the pass, so a pass that throws is retried only after the interval.
            s_nextPass = UnityEngine.Time.time + PassInterval;

            try
            {
                if (Repair(player))
                {
                    player.m_inventory.Changed(false, false);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Slot pass failed: " + ex);
            }

            // Changed() re-marked the pass while busy; that is not a reason to
            // run again within the second.
            s_dirty = false;
        }

        /// <summary>
        /// Seconds between passes when nothing marks the state dirty.
        /// </summary>
        private const float PassInterval = 1f;
        private static float s_nextPass;
        /// <summary>
        /// The player object that Refused and ReturnCells belong to.
        /// </summary>
        private static Player s_refusedFor;
        /// <summary>
        /// Item to the cell where EquipItem last refused it; the item is not retried until its
        /// position differs.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> Refused = new Dictionary<ItemDrop.ItemData, Vector2i>();
        /// <summary>
        /// Grid cell a grid-kept item was dragged from, filled by AfterDrop and consumed by Repair.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> ReturnCells = new Dictionary<ItemDrop.ItemData, Vector2i>();

        private static bool Repair(Player player)
        {
            Inventory inventory;
            bool changed;

            inventory = player.m_inventory;

            changed = false;

            // A new player object means a new set of items, so entries for the old ones are
            // dropped.
            if (!object.ReferenceEquals(s_refusedFor, player))
            {
                Refused.Clear();
                ReturnCells.Clear();
                s_refusedFor = player;
            }

            using (BusyScope scope = BusyScope.Enter())
            {
                Items.Clear();
                Items.AddRange(inventory.m_inventory);

                foreach (ItemDrop.ItemData item in Items)
                {
                    // Slot memory goes first so every later step sees the restored positions.
                    changed |= SlotMemory.Restore(player, inventory, item);
                }

                changed |= SlotMemory.RestoreCells(player, inventory, Items);

                // Jewelry is only worn from its own cells.
                foreach (ItemDrop.ItemData item in Items)
                {
                    // Only the flag is cleared; the jewelry is not worn from any cell other than
                    // its own.
                    if (item.m_equipped && Jewelry.IsJewelry(item) &&
                        !SlotInventory.InOwnCell(item))
                    {
                        item.m_equipped = false;
                        changed = true;
                    }
                }

                // Worn gear outside its slot moves into it, unless it stays in
                // the grid.
                foreach (ItemDrop.ItemData item in Items)
                {
                    SlotKind kind;

                    kind = SlotLayout.HomeKind(item);

                    // Skips items without a slot, already home, not worn, or kept in the grid.
                    if (kind == SlotKind.None || SlotInventory.InOwnCell(item) || !player.IsItemEquiped(item)
                        || StaysInGrid(item, kind))
                    {
                        continue;
                    }

                    changed |= PlaceIntoSlot(inventory, item, kind);
                }

                // What sits in a cell it cannot use goes to the grid or the stash.
                foreach (ItemDrop.ItemData item in Items)
                {
                    SlotCell cell = SlotLayout.At(item.m_gridPos);

                    if (cell != null && cell.Kind != SlotKind.Stash && !SlotLayout.Accepts(cell, item))
                    {
                        // The humanoid is asked first; the flag is cleared afterwards only if it
                        // really no longer wears the item.
                        if (player.IsItemEquiped(item))
                        {
                            player.UnequipItem(item, false);
                        }

                        // Gear the humanoid no longer wears must not stay
                        // flagged as equipped.
                        if (!player.IsItemEquiped(item))
                        {
                            item.m_equipped = false;
                        }

                        // changed is set only when the move succeeds; otherwise the item stays
                        // where it is.
                        if (SlotInventory.MoveToGridOrStash(inventory, item))
                        {
                            changed = true;
                        }
                    }
                }

                // Slots drifting out of step with the humanoid.
                foreach (SlotCell eq in SlotLayout.Equipment)
                {
                    ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, eq);

                    // A slot item is put on only if the cell accepts it and it is neither flagged,
                    // worn nor queued.
                    if (item != null && !item.m_equipped && SlotLayout.Accepts(eq, item) && !player.IsItemEquiped(item)
                        && !player.IsEquipActionQueued(item))
                    {
                        // Broken gear is not put on.
                        if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                        {
                            continue;
                        }

                        Vector2i attempted;

                        // Example: a ring refused at its slot is stored with that position and
                        // skipped on every pass until it is moved to another cell.
                        if (Refused.TryGetValue(item, out attempted) && attempted == item.m_gridPos)
                        {
                            continue;
                        }

                        // No equipping during an attack, a dodge, or while swimming off the
                        // ground; the next pass tries again.
                        if (player.InAttack() || player.InDodge()
                            || (player.IsSwimming() && !player.IsOnGround()))
                        {
                            continue;
                        }

                        if (player.EquipItem(item, false))
                        {
                            Refused.Remove(item);
                        }
                        else
                        {
                            // Refused: do not try again until the item moves.
                            Refused[item] = item.m_gridPos;
                        }
                    }
                }

                // Worn gear that stays in the grid goes back to the cell it was
                // dragged from, or to any free cell when that one is taken.
                foreach (SlotCell eq in SlotLayout.Equipment)
                {
                    ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, eq);

                    // Only grid-kept items the humanoid wears and that sit in a slot cell are sent
                    // back to the grid.
                    if (item == null || !StaysInGrid(item, eq.Kind) || !player.IsItemEquiped(item))
                    {
                        continue;
                    }

                    {
                        Vector2i wanted;
                        Vector2i cell;

                        // The remembered cell is used only if it is in the grid and empty;
                        // otherwise any free cell, bag first. The entry is removed either way.
                        cell = ReturnCells.TryGetValue(item, out wanted) && SlotInventory.InGrid(inventory, wanted)
                            && inventory.GetItemAt(wanted.x, wanted.y) == null
                            ? wanted : SlotInventory.FreeGridCellPreferBag(inventory);

                        ReturnCells.Remove(item);

                        if (cell.x >= 0)
                        {
                            item.m_gridPos = cell;
                            changed = true;
                        }
                    }
                }

                // More than 32 leftover entries clears them all.
                if (ReturnCells.Count > 32)
                {
                    ReturnCells.Clear();
                }

                // Stashed items go back to the grid when there is room.
                foreach (SlotCell stash in SlotLayout.Stash)
                {
                    ItemDrop.ItemData stashItem = SlotInventory.ItemIn(inventory, stash);

                    if (stashItem == null)
                    {
                        continue;
                    }

                    Vector2i cell = SlotInventory.FreeGridCellPreferBag(inventory);

                    if (cell.x < 0)
                    {
                        break;
                    }

                    stashItem.m_gridPos = cell;
                    changed = true;
                }

                // Clears the snapshot so no item references are kept between passes.
                Items.Clear();
            }

            return changed;
        }
    }
}
