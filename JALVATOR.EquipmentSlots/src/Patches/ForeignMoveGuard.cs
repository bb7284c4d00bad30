using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots.Patches
{
    /// <summary>
    /// Keeps a slot card or a locked card in the player's inventory while another
    /// inventory tries to move it, unless it is the item the player is moving.
    /// </summary>
    [HarmonyPatch]
    internal static class ForeignMoveGuard
    {
        /// The item being moved by the current drop or select, and the item in the
        /// target cell. Calls may nest, so each level saves and restores them.
        private static ItemDrop.ItemData s_handItem;
        /// <summary>
        /// The swap item counts as in hand too, so the item displaced by a drop onto an occupied
        /// cell is not refused.
        /// </summary>
        private static ItemDrop.ItemData s_swapItem;
        /// <summary>
        /// Zero or less means no drop or select is running, and every move of a kept item is
        /// refused.
        /// </summary>
        private static int s_handDepth;

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void DropItemStart(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, out Hand __state)
        {
            // Saving the outer level's values lets a nested drop or select restore them on the way
            // out.
            __state = new Hand { Item = s_handItem, Swap = s_swapItem };
            s_handItem = item;
            s_swapItem = __instance?.m_inventory?.GetItemAt(pos.x, pos.y);
            s_handDepth++;
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyFinalizer]
        private static void DropItemEnd(Hand __state)
        {
            // A finalizer runs even when the drop throws, so the depth and hand items never stay
            // stale.
            s_handItem = __state.Item;
            s_swapItem = __state.Swap;
            s_handDepth--;
        }

        /// A click on a cell selects the item there, or the item passed in.
        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void SelectStart(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, out Hand __state)
        {
            __state = new Hand { Item = s_handItem, Swap = s_swapItem };
            // With no item passed, the item under the clicked cell is the one in hand.
            s_handItem = item ?? grid?.GetInventory()?.GetItemAt(pos.x, pos.y);
            // A select has no target cell, so no second item is exempt.
            s_swapItem = null;
            s_handDepth++;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        [HarmonyFinalizer]
        private static void SelectEnd(Hand __state)
        {
            s_handItem = __state.Item;
            s_swapItem = __state.Swap;
            s_handDepth--;
        }

        /// A kept item is not moved, and the move reports failure.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool MoveAt(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Kept(__instance, fromInventory, item))
            {
                return true;
            }
            // Returning false skips the game's move; the caller sees the move as failed.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Move(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // This overload reports no result, so the move is only skipped.
            return !Kept(__instance, fromInventory, item);
        }

        private static bool Kept(Inventory to, Inventory from, ItemDrop.ItemData item)
        {
            // Only moves out of a registered slot inventory into a different inventory are
            // guarded; an item the source no longer holds is let through.
            if (!Plugin.Active || item == null || from == null || from == to || !SlotInventory.IsSlotInventory(from) || !from.ContainsItem(item))
            {
                return false;
            }
            var pos = item.m_gridPos;
            // Outside the slot rows only locked cards are kept.
            if (pos.y < SlotLayout.FirstRow || pos.y > SlotLayout.LastRow)
            {
                if (!Locks.IsLocked(pos))
                {
                    return false;
                }
            }
            var gui = InventoryGui.instance;
            // An item in hand, the displaced item or the item being dragged in the GUI may still
            // leave.
            return s_handDepth <= 0
                || (item != s_handItem && item != s_swapItem && (gui == null || item != gui.m_dragItem));
        }

        private struct Hand
        {
            internal ItemDrop.ItemData Item;
            internal ItemDrop.ItemData Swap;
        }
    }
}
