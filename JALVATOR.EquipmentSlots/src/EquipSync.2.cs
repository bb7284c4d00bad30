using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    // Keeps equipped items and their slot cells in step: equipping files an item into its cell, unequipping
    // moves it out, a drop equips or unequips by where the item lands, and a periodic pass repairs the rest.
    internal static class EquipSync
    {
        /// <summary>
        /// s_busy is a nesting counter. Hooks that equip, unequip or move items check Busy, so that
        /// moves made here don't trigger more moves.
        /// </summary>
        internal static bool Busy { get { return s_busy > 0; } }

        internal static void Enter() { s_busy++; }
        /// <summary>
        /// Clamped at zero, so an unmatched Exit cannot make the counter negative.
        /// </summary>
        internal static void Exit() { s_busy = Math.Max(0, s_busy - 1); }

        internal static void MarkDirty() { s_dirty = true; }

        internal static bool IsLocal(Humanoid humanoid)
        {
            return humanoid != null && humanoid == Player.m_localPlayer;
        }

        private static bool CanManage(Player player)
        {
            return player != null && !player.m_isLoading && !player.IsDead() && player.m_inventory != null;
        }

        // Configured keep-worn items live in their grid cell instead of a slot. Arrows do too, unless they
        // are a quiver or a quiver is equipped.
        internal static bool StaysInGrid(ItemDrop.ItemData item, SlotKind kind)
        {
            if (!ModConfig.KeepWornInInventory.Value || item == null)
            {
                return false;
            }

            switch (kind)
            {
                case SlotKind.Helmet: case SlotKind.Chest: case SlotKind.Legs: case SlotKind.Cape: case SlotKind.Belt: case SlotKind.Trinket:
                    return true;
                case SlotKind.Ammo:
                    return !BetterArcheryHost.IsQuiver(item) && !BetterArcheryHost.IsQuiverEquipped();
            }

            return false;
        }

        // The keep-worn item this cell's slot stands for while it is worn from the grid; null otherwise.
        internal static ItemDrop.ItemData MirrorOf(Player player, SlotCell cell)
        {
            if (!ModConfig.KeepWornInInventory.Value || player == null || cell == null)
            {
                return null;
            }

            ItemDrop.ItemData item;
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

            // Only returns an item that is still in the inventory, is kept worn from the grid, and
            // is not sitting in its own cell. The belt mirror exists only for ordinal 0.
            return item != null && StaysInGrid(item, cell.Kind) && !SlotInventory.InOwnCell(item) && player.m_inventory.ContainsItem(item) ? item : null;
        }

        internal static void OnEquipped(Player player, ItemDrop.ItemData item)
        {
            // Busy stops re-entry. For example, the UnequipItem inside PlaceIntoSlot would
            // otherwise come back through here.
            if (Busy || !CanManage(player) || item == null)
            {
                return;
            }

            SlotKind kind = SlotLayout.HomeKind(item);
            if (kind == SlotKind.None || SlotInventory.InOwnCell(item) || !player.m_inventory.ContainsItem(item) || StaysInGrid(item, kind))
            {
                return;
            }

            using (BusyScope busy = BusyScope.Enter())
            {
                if (PlaceIntoSlot(player.m_inventory, item, kind))
                {
                    player.m_inventory.Changed();
                }
            }
        }

        internal static void OnUnequipped(Player player, ItemDrop.ItemData item)
        {
            // Skipped while EquipDepth is above zero, and while the item still counts as equipped.
            if (Busy || EquipDepth > 0 || !CanManage(player) || item == null || player.IsItemEquiped(item))
            {
                return;
            }

            if (!SlotInventory.InOwnCell(item) || !player.m_inventory.ContainsItem(item))
            {
                return;
            }

            if (item.m_shared.m_useDurability && item.m_durability <= 0f)
            {
                return; // a broken item stays in its cell
            }

            SlotCell booked = SlotLayout.At(item.m_gridPos);
            if (booked != null && booked.Kind == SlotKind.Quiver)
            {
                return; // an item in a quiver cell stays there
            }

            using (BusyScope busy = BusyScope.Enter())
            {
                // An x below zero means there is no free grid or bag cell. In that case the item
                // stays in its slot.
                Vector2i cell = SlotInventory.FreeGridCellPreferBag(player.m_inventory);
                if (cell.x >= 0)
                {
                    item.m_gridPos = cell;
                    player.m_inventory.Changed();
                }
            }
        }

        // Places a newly equipped item into its cell. Whatever was in the way goes to the cell the item came
        // from when that cell takes it, otherwise to the grid or a stash slot.
        internal static bool PlaceIntoSlot(Inventory inventory, ItemDrop.ItemData item, SlotKind kind)
        {
            // While a quiver is equipped, plain arrows go into the first empty quiver cell instead
            // of the ammo slot.
            if (kind == SlotKind.Ammo && BetterArcheryHost.IsQuiverEquipped() && !BetterArcheryHost.IsQuiver(item))
            {
                foreach (SlotCell q in SlotLayout.Quiver)
                {
                    if (SlotInventory.ItemIn(inventory, q) == null)
                    {
                        item.m_gridPos = q.Pos;
                        return true;
                    }
                }
                return false; // every arrow slot is full; the arrows stay where they are
            }

            SlotCell cell = SlotInventory.TargetCell(inventory, kind, item);
            if (cell == null)
            {
                return false;
            }

            ItemDrop.ItemData occupant = SlotInventory.ItemIn(inventory, cell);
            if (occupant == item)
            {
                return false;
            }

            // A quiver in the cell is not displaced.
            if (occupant != null && BetterArcheryHost.IsQuiver(occupant))
            {
                return false;
            }

            // With Multi Utility Belt active, a belt in the cell is not displaced.
            if (occupant != null && kind == SlotKind.Belt && MultiUtilityHost.Active)
            {
                return false;
            }

            // The swap puts the occupant into the cell the item came from, but only if that cell
            // is a grid cell or a slot that accepts the occupant.
            Vector2i heldAt = item.m_gridPos;
            if (occupant != null)
            {
                SlotCell heldCell = SlotLayout.At(heldAt);
                bool stores = heldCell == null
                    ? SlotInventory.InGrid(inventory, heldAt)
                    : SlotLayout.Accepts(heldCell, occupant);

                if (stores)
                {
                    occupant.m_gridPos = heldAt;
                }
                else
                {
                    item.m_gridPos = new Vector2i(-1000, -1000); // vacate the item's old cell while the occupant is moved
                    if (!SlotInventory.MoveToGridOrStash(inventory, occupant))
                    {
                        item.m_gridPos = heldAt; // nowhere for the occupant, so the swap is off
                        return false;
                    }
                }

                // The occupant is unequipped only after it has been moved, and only for the local
                // player's inventory.
                if (occupant.m_equipped && Player.m_localPlayer != null && Player.m_localPlayer.m_inventory == inventory)
                {
                    Player.m_localPlayer.UnequipItem(occupant);
                }
            }

            item.m_gridPos = cell.Pos;
            return true;
        }

        internal struct DragState
        {
            internal bool Dropping;
            internal Inventory TargetInventory;
            internal Vector2i TargetPos;
            internal Inventory SourceInventory;
            internal Vector2i SourcePos;
        }

        /// <summary>
        /// Increments on Enter and decrements on Dispose. A using block therefore restores the
        /// counter even when an exception is thrown. Disposing a default value that never went
        /// through Enter would decrement it.
        /// </summary>
        internal readonly struct BusyScope : IDisposable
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
        /// Both the target and the source cell are re-evaluated, because a drop can swap an item
        /// back into the source cell. MarkDirty is called after the scope, so the repair pass runs
        /// on the next Tick.
        /// </summary>
        internal static void AfterDrop(DragState state)
        {
            Player player = Player.m_localPlayer;
            if (!state.Dropping || !CanManage(player))
            {
                return;
            }

            Inventory inventory = player.m_inventory;
            using (BusyScope busy = BusyScope.Enter())
            {
                if (state.TargetInventory == inventory)
                {
                    ItemDrop.ItemData arrived = inventory.GetItemAt(state.TargetPos.x, state.TargetPos.y);
                    ApplyLocation(player, arrived);

                    // A keep-worn item dropped from a grid cell into its own cell: remember the cell it came
                    // from, so the repair pass returns it there.
                    if (arrived != null && state.SourceInventory == inventory
                        && SlotInventory.InGrid(inventory, state.SourcePos) && SlotInventory.InOwnCell(arrived)
                        && StaysInGrid(arrived, SlotLayout.HomeKind(arrived)))
                    {
                        ReturnCells[arrived] = state.SourcePos;
                    }
                }

                if (state.SourceInventory == inventory)
                {
                    ApplyLocation(player, inventory.GetItemAt(state.SourcePos.x, state.SourcePos.y));
                }
            }

            MarkDirty();
        }

        private static void ApplyLocation(Player player, ItemDrop.ItemData item)
        {
            if (item == null || !player.m_inventory.ContainsItem(item) || SlotLayout.HomeKind(item) == SlotKind.None)
            {
                return;
            }

            bool belongs = SlotInventory.InOwnCell(item);
            bool equipped = player.IsItemEquiped(item);

            if (belongs && !equipped)
            {
                // Items with an equip duration are queued rather than equipped at once. The queued
                // check keeps the same item from being queued twice.
                if (item.m_shared.m_equipDuration > 0f && SlotInventory.InGridOrSlot(item))
                {
                    if (!player.IsEquipActionQueued(item))
                    {
                        player.QueueEquipAction(item);
                    }
                }
                else
                {
                    player.EquipItem(item);
                }
            }
            else if (!belongs && equipped && !StaysInGrid(item, SlotLayout.HomeKind(item)))
            {
                player.UnequipItem(item);
            }
        }

        // A right click on a slot: an empty slot unequips the keep-worn item it stands for, a quick or quiver
        // slot uses its item, and any other slot moves its item to a free grid or bag cell, unequipped.
        internal static void OnSlotRightClick(Player player, SlotCell cell, ItemDrop.ItemData item)
        {
            if (item == null)
            {
                if (!CanManage(player))
                {
                    return;
                }

                ItemDrop.ItemData mirrored = MirrorOf(player, cell);
                if (mirrored != null)
                {
                    player.RemoveEquipAction(mirrored);
                    player.UnequipItem(mirrored, true);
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

            Vector2i cell2 = SlotInventory.FreeGridCellPreferBag(player.m_inventory);
            if (cell2.x < 0)
            {
                player.Message(MessageHud.MessageType.Center, "$jalvator_es_nospace");
                return;
            }

            using (BusyScope busy = BusyScope.Enter())
            {
                bool equipped = player.IsItemEquiped(item);
                if (equipped)
                {
                    player.RemoveEquipAction(item);
                    // Silent.
                    player.UnequipItem(item, true);
                }

                item.m_gridPos = cell2;
                // m_equipped is also cleared directly, so the item leaves its slot unmarked even
                // if the unequip did not clear the flag.
                item.m_equipped = false;
            }

            player.m_inventory.Changed();
        }

        // Unequipping an item in its own cell needs a free grid or bag cell to move it to; without one the
        // toggle is refused with a message.
        internal static bool AllowToggle(Player player, ItemDrop.ItemData item)
        {
            if (!IsLocal(player) || item == null || !player.IsItemEquiped(item) || !SlotInventory.InOwnCell(item))
            {
                return true;
            }

            Vector2i cell = SlotInventory.FreeGridCellPreferBag(player.m_inventory);
            if (cell.x >= 0)
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, "$jalvator_es_nospace");
            return false;
        }

        // Runs the repair pass when something was marked dirty, and otherwise once a second.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (Busy || !CanManage(player))
            {
                return;
            }

            if (!s_dirty && Time.time < s_nextPass)
            {
                return;
            }

            s_dirty = false;
            // Without a dirty mark, the repair pass runs at most once a second.
            s_nextPass = Time.time + 1f;
            try
            {
                if (Repair(player))
                {
                    player.m_inventory.Changed();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Slot pass failed: {e}");
            }

            // Cleared again, so a mark set during the pass does not cause another pass on the very
            // next frame.
            s_dirty = false;
        }

        private static bool Repair(Player player)
        {
            Inventory inventory = player.m_inventory;
            bool changed = false;

            // Both maps are keyed by this player's items. They are reset when the local player
            // object changes.
            if (s_refusedFor != player)
            {
                Refused.Clear();
                ReturnCells.Clear();
                s_refusedFor = player;
            }

            using (BusyScope busy = BusyScope.Enter())
            {
                Items.Clear();
                // A snapshot is taken because the passes below move and unequip items, which can
                // change the inventory's own list.
                Items.AddRange(inventory.m_inventory);

                foreach (ItemDrop.ItemData item in Items)
                {
                    changed |= SlotMemory.Restore(player, inventory, item);
                }
                changed |= SlotMemory.RestoreCells(player, inventory, Items);

                // Jewelry marked equipped outside a set cell is not worn.
                foreach (ItemDrop.ItemData item in Items)
                {
                    if (item.m_equipped && Jewelry.IsJewelry(item) && !SlotInventory.InOwnCell(item))
                    {
                        item.m_equipped = false;
                        changed = true;
                    }
                }

                // Equipped gear outside its cell goes into it.
                foreach (ItemDrop.ItemData item in Items)
                {
                    SlotKind kind = SlotLayout.HomeKind(item);
                    if (kind != SlotKind.None && !SlotInventory.InOwnCell(item) && player.IsItemEquiped(item) && !StaysInGrid(item, kind))
                    {
                        changed |= PlaceIntoSlot(inventory, item, kind);
                    }
                }

                // An item in a slot cell that does not accept it is taken off and moved out.
                foreach (ItemDrop.ItemData item in Items)
                {
                    SlotCell cell = SlotLayout.At(item.m_gridPos);
                    // Stash cells accept anything. Those items are only emptied later, by the
                    // stash pass.
                    if (cell == null || cell.Kind == SlotKind.Stash || SlotLayout.Accepts(cell, item))
                    {
                        continue;
                    }

                    if (player.IsItemEquiped(item))
                    {
                        player.UnequipItem(item);
                    }

                    // UnequipItem can leave the item equipped. The flag is cleared only when the
                    // player no longer counts it as equipped, so the two don't disagree.
                    if (!player.IsItemEquiped(item))
                    {
                        item.m_equipped = false;
                    }

                    if (SlotInventory.MoveToGridOrStash(inventory, item))
                    {
                        changed = true;
                    }
                }

                // An unequipped item in its own cell is put on, unless it is broken, was refused in this cell
                // before, or the player is attacking, dodging or swimming.
                foreach (SlotCell cell in SlotLayout.Equipment)
                {
                    ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, cell);
                    if (item == null || item.m_equipped || !SlotLayout.Accepts(cell, item) || player.IsItemEquiped(item) || player.IsEquipActionQueued(item))
                    {
                        continue;
                    }

                    if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                    {
                        continue;
                    }

                    Vector2i refusedAt;
                    // An item that EquipItem refused at this exact cell is not retried each pass.
                    // It is tried again only after it moves to another cell.
                    if (Refused.TryGetValue(item, out refusedAt) && refusedAt == item.m_gridPos)
                    {
                        continue;
                    }

                    if (player.InAttack() || player.InDodge())
                    {
                        continue;
                    }

                    if (player.IsSwimming() && !player.IsOnGround())
                    {
                        continue;
                    }

                    if (player.EquipItem(item))
                    {
                        Refused.Remove(item);
                    }
                    else
                    {
                        Refused[item] = item.m_gridPos;
                    }
                }

                // A worn keep-worn item goes back to the grid: to the cell it came from when that is free.
                foreach (SlotCell cell in SlotLayout.Equipment)
                {
                    ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, cell);
                    if (item == null || !StaysInGrid(item, cell.Kind) || !player.IsItemEquiped(item))
                    {
                        continue;
                    }

                    Vector2i back;
                    Vector2i target = ReturnCells.TryGetValue(item, out back) && SlotInventory.InGrid(inventory, back) && inventory.GetItemAt(back.x, back.y) == null
                        ? back
                        : SlotInventory.FreeGridCellPreferBag(inventory);
                    ReturnCells.Remove(item);
                    if (target.x >= 0)
                    {
                        item.m_gridPos = target;
                        changed = true;
                    }
                }

                // Caps the map's growth. Entries left over from items that never returned are
                // dropped all at once.
                if (ReturnCells.Count > 32)
                {
                    ReturnCells.Clear();
                }

                // Stash slots are emptied into the grid or bags while there is room.
                foreach (SlotCell cell in SlotLayout.Stash)
                {
                    ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, cell);
                    if (item == null)
                    {
                        continue;
                    }

                    Vector2i free = SlotInventory.FreeGridCellPreferBag(inventory);
                    if (free.x < 0)
                    {
                        // When there is no room for one item there is none for the rest, so the
                        // loop stops.
                        break;
                    }

                    item.m_gridPos = free;
                    changed = true;
                }

                Items.Clear();
            }

            return changed;
        }

        private static int s_busy;
        internal static int EquipDepth;
        private static Player s_refusedFor;

        private static bool s_dirty = true;

        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> Refused = new Dictionary<ItemDrop.ItemData, Vector2i>();
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> ReturnCells = new Dictionary<ItemDrop.ItemData, Vector2i>();

        private static float s_nextPass;
    }
}
