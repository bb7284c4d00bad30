/*
 * Harmony patches on Inventory that change how an inventory accepted by
 * SlotInventory.IsSlotInventory treats its grid and the slot cells. Positional adds into the slot
 * region are decided by SlotLayout.Accepts. Capacity queries count only grid items against width ×
 * height. A plain add that lands in a quick or stash cell is moved into the bag. Grave layout and
 * take-back go to SlotMemory, and their exceptions are logged rather than rethrown. StackAll keeps
 * slot and locked cards out of the list between its prefix and finalizer, and every Changed on the
 * local player's inventory marks EquipSync dirty.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots.Patches
{
    [HarmonyPatch]
    internal static class InventoryPatches
    {
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool skipValidPositionCheck, ref bool __result)
        {
            // The original runs untouched when the caller already skips the check, for other
            // inventories, and for positions outside the slot region.
            if (skipValidPositionCheck || !SlotInventory.IsSlotInventory(__instance) || !SlotLayout.InRegion(new Vector2i(x, y)))
            {
                return true;
            }
            var cell = SlotLayout.At(x, y);
            // A region position with no layout cell, or a cell that refuses the item, fails
            // without running the original.
            if (cell == null || !SlotLayout.Accepts(cell, item))
            {
                __result = false;
                return false;
            }
            // An accepted slot position is passed on with the check turned off, so the original
            // places the item at (x, y) without its own position test.
            skipValidPositionCheck = true;
            return true;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.TopFirst))]
        [HarmonyPrefix]
        private static bool TopFirst(ItemDrop.ItemData item, ref bool __result)
        {
            // Jewelry always reports false to TopFirst, and the original is skipped.
            if (!Plugin.Active || !Jewelry.IsJewelry(item))
            {
                return true;
            }
            __result = false;
            return false;
        }

        /// A new item that lands in a quick or stash cell is moved to a free bag cell,
        /// or removed again when the bag is full.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static void AddLooseItem(Inventory __instance, ItemDrop.ItemData item, out bool __state)
        {
            // True only for an item not yet in this inventory, so adds that merge into existing
            // stacks or re-add a held item are left alone.
            __state = item != null && SlotInventory.IsSlotInventory(__instance) && !__instance.ContainsItem(item);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix]
        private static void AddLooseItemDone(Inventory __instance, ItemDrop.ItemData item, bool __state, ref bool __result)
        {
            if (!__state || !__result || !__instance.ContainsItem(item))
            {
                return;
            }
            var cell = SlotLayout.At(item.m_gridPos);
            // Only items that land in quick or stash cells are moved; items in other cells stay
            // where they are.
            if (cell == null || (cell.Kind != SlotKind.Quick && cell.Kind != SlotKind.Stash))
            {
                return;
            }
            var spot = SlotInventory.FreeGridCell(__instance, __instance.TopFirst(item));
            // A negative x means FreeGridCell found no free grid cell. The item is then removed
            // from the list directly, and the add reports failure.
            if (spot.x >= 0)
            {
                item.m_gridPos = spot;
            }
            else
            {
                __instance.m_inventory.Remove(item);
                __result = false;
            }
            __instance.Changed(false, false);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        [HarmonyPrefix]
        private static bool GetEmptySlots(Inventory __instance, ref int __result)
        {
            if (!SlotInventory.IsSlotInventory(__instance))
            {
                return true;
            }
            // Slot-cell items are neither free nor used here. For example, an 8×4 grid holding 30
            // grid items reports 2 empty slots.
            __result = __instance.m_width * __instance.m_height - SlotInventory.GridItemCount(__instance);
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        [HarmonyPrefix]
        private static bool HaveEmptySlot(Inventory __instance, ref bool __result)
        {
            if (!SlotInventory.IsSlotInventory(__instance))
            {
                return true;
            }
            __result = SlotInventory.GridItemCount(__instance) < __instance.m_width * __instance.m_height;
            return false;
        }

        /// Free stack space plus the free grid cells, each holding a full stack.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPrefix]
        private static bool CanAddItem(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!SlotInventory.IsSlotInventory(__instance))
            {
                return true;
            }
            // A stack of zero or less means the item's own stack size.
            if (stack <= 0)
            {
                stack = item.m_stack;
            }
            var perStack = item.m_shared.m_maxStackSize;
            var free = __instance.m_width * __instance.m_height - SlotInventory.GridItemCount(__instance);
            // For example, with a max stack of 50, 20 free units in existing stacks and 2 free
            // cells, up to 20 + 2 × 50 = 120 units fit, so a stack of 120 passes and 121 fails.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + free * perStack >= stack;
            return false;
        }

        /// Lets a named item that the slot cell accepts be added there by raising the
        /// inventory height for the duration of the call.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        private static void AddNamedItemAt(Inventory __instance, string name, Vector2i position, out int __state)
        {
            // -1 tells the finalizer that the height was not changed.
            __state = -1;
            // Only an empty cell inside the slot region is handled.
            if (!SlotInventory.IsSlotInventory(__instance) || !SlotLayout.InRegion(position) || __instance.GetItemAt(position.x, position.y) != null)
            {
                return;
            }
            var cell = SlotLayout.At(position);
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (cell == null || drop == null)
            {
                return;
            }
            // Accepts is tested on a clone of the prefab's item data that carries the prefab as
            // its m_dropPrefab, so the prefab's own data is not touched.
            var probe = drop.m_itemData.Clone();
            probe.m_dropPrefab = prefab;
            if (!SlotLayout.Accepts(cell, probe))
            {
                return;
            }
            __state = __instance.m_height;
            // The old height is saved in __state, and the height is raised to 32 rows only for
            // this call; AddNamedItemAtDone restores it even when the add throws.
            __instance.m_height = 32;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        [HarmonyFinalizer]
        private static void AddNamedItemAtDone(Inventory __instance, int __state)
        {
            if (__state >= 0)
            {
                __instance.m_height = __state;
            }
        }

        /// Lays out the grave made from the player's inventory.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
        [HarmonyPostfix]
        private static void MoveInventoryToGrave(Inventory __instance, Inventory original)
        {
            if (!SlotInventory.IsSlotInventory(original))
            {
                return;
            }
            try
            {
                // The player ID falls back to 0 when no Game instance exists.
                var playerId = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
                SlotMemory.CompactGrave(__instance, playerId);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Laying out the grave failed: {e}");
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPrefix]
        private static void MoveAll(Inventory __instance, Inventory fromInventory)
        {
            if (!SlotInventory.IsSlotInventory(__instance))
            {
                return;
            }
            try
            {
                // This runs before the original MoveAll, so SlotMemory sees the grave's items
                // before the game moves them.
                SlotMemory.TakeBack(__instance, fromInventory);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Taking the grave back failed: {e}");
            }
        }

        /// Slot cards and locked cards are held out of StackAll and put back afterwards.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyPrefix]
        private static void StackAll(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            if (!SlotInventory.IsSlotInventory(fromInventory))
            {
                return;
            }
            var list = fromInventory.m_inventory;
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (SlotLayout.InRegion(list[i].m_gridPos) || Locks.IsLocked(list[i].m_gridPos))
                {
                    if (__state == null)
                    {
                        __state = new List<ItemDrop.ItemData>();
                    }
                    __state.Add(list[i]);
                    list.RemoveAt(i);
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
        [HarmonyFinalizer]
        private static void StackAllDone(Inventory fromInventory, List<ItemDrop.ItemData> __state)
        {
            if (__state != null)
            {
                // The held cards are appended with their m_gridPos unchanged. This runs as a
                // finalizer, so they return even when StackAll throws.
                fromInventory.m_inventory.AddRange(__state);
                fromInventory.Changed(false, false);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        [HarmonyPostfix]
        private static void Changed(Inventory __instance)
        {
            var player = Player.m_localPlayer;
            // Only the local player's inventory marks EquipSync dirty.
            if (player != null && player.m_inventory == __instance)
            {
                EquipSync.MarkDirty();
            }
        }
    }
}
