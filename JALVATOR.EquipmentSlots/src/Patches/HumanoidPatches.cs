/*
 * Harmony patches on Humanoid and Player that handle the player's jewelry inside the mod's slot
 * cells instead of the game's equipment code, and report equips and unequips of the local player
 * to EquipSync. The EquipItem prefix, postfix and finalizer share EquipSync.EquipDepth: the prefix
 * raises it on every call and the finalizer lowers it even when the call throws, so the postfix
 * can tell the outermost call from a nested one. UnequipAllItems and UnequipDeathDropItems are
 * each bracketed by EquipSync.Enter in a prefix and Exit in a finalizer. Further postfixes make
 * jewelry count as equipable, worn and armoured, and DropInvalidItems is replaced for slot
 * inventories.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JALVATOR.EquipmentSlots.Patches
{
    [HarmonyPatch]
    internal static class HumanoidPatches
    {
        /// <summary>
        /// Scratch list reused by UnequipAllItemsPostfix: Jewelry.CollectWorn fills it, the loop
        /// unequips from it, and it is cleared at the end.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPrefix]
        private static bool EquipItemPrefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // Released again in EquipItemDone.
            EquipSync.EquipDepth++;
            // Jewelry equipped on a Player never reaches the game's EquipItem; returning false
            // skips it, and EquipJewelry's outcome becomes the call's result.
            if (Plugin.Active && item != null && __instance is Player player && Jewelry.IsJewelry(item))
            {
                __result = EquipJewelry(player, item, triggerEquipEffects);
                return false;
            }
            return true;
        }

        /// Reports a successful top-level equip of the local player.
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPostfix]
        private static void EquipItemPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // The prefix has already counted this call, so a depth of 1 means no other EquipItem
            // is running. For example, an outer call raises the depth to 1 and an equip inside it
            // raises it to 2, so the inner postfix sees 2 and reports nothing.
            if (__result && EquipSync.EquipDepth == 1 && EquipSync.IsLocal(__instance))
            {
                EquipSync.OnEquipped((Player)__instance, item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyFinalizer]
        private static void EquipItemDone()
        {
            // Math.Max keeps the counter at zero or above.
            EquipSync.EquipDepth = Math.Max(0, EquipSync.EquipDepth - 1);
        }

        /// <summary>
        /// Fails when the item is not in the player's inventory. An item that is already equipped
        /// and in its own cell only refreshes the equipment. During one of the mod's own moves
        /// (Busy) the item is only marked. Otherwise the item is placed into its slot first, and
        /// only then marked, set up, given effects and reported through Changed.
        /// </summary>
        private static bool EquipJewelry(Player player, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            var inv = player.m_inventory;
            if (!inv.ContainsItem(item))
            {
                return false;
            }
            if (item.m_equipped && SlotInventory.InOwnCell(item))
            {
                player.SetupEquipment();
                return true;
            }
            var kind = Jewelry.KindOf(item);
            if (EquipSync.Busy && !SlotInventory.InOwnCell(item))
            {
                // A move made by the mod itself: only mark the item as equipped.
                item.m_equipped = true;
                return true;
            }
            if (!SlotInventory.InOwnCell(item))
            {
                // Busy stays set while PlaceIntoSlot runs, so an equip of an item outside its own
                // cell that is reached during the placement takes the mark-only branch above.
                using (EquipSync.BusyScope.Enter())
                {
                    // When the placement fails, m_equipped is left as it was and the equip reports
                    // failure.
                    if (!EquipSync.PlaceIntoSlot(inv, item, kind))
                    {
                        return false;
                    }
                }
            }
            item.m_equipped = true;
            player.SetupEquipment();
            if (triggerEquipEffects)
            {
                player.TriggerEquipEffect(item);
            }
            // Changed on the local player's inventory also marks EquipSync dirty, through
            // InventoryPatches.Changed.
            inv.Changed(false, false);
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        [HarmonyPrefix]
        private static bool UnequipItemPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Unequipping jewelry only clears m_equipped and refreshes the equipment, so the item
            // stays in its cell. The game's UnequipItem is skipped even when the item was not
            // equipped.
            if (Plugin.Active && item != null && __instance is Player player && Jewelry.IsJewelry(item))
            {
                if (item.m_equipped)
                {
                    item.m_equipped = false;
                    player.SetupEquipment();
                }
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        [HarmonyPostfix]
        private static void UnequipItemPostfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // This runs for jewelry as well, because a postfix still runs when the prefix has
            // skipped the original.
            if (Plugin.Active && EquipSync.IsLocal(__instance))
            {
                EquipSync.OnUnequipped((Player)__instance, item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
        [HarmonyPrefix]
        private static void UnequipAllItemsPrefix()
        {
            // Paired with EquipSync.Exit in UnequipAllItemsDone.
            EquipSync.Enter();
        }

        /// The game's own takedown leaves the jewelry worn: take it off here.
        [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
        [HarmonyPostfix]
        private static void UnequipAllItemsPostfix(Humanoid __instance)
        {
            if (!Plugin.Active || !(__instance is Player player) || player.m_inventory == null)
            {
                return;
            }
            Jewelry.CollectWorn(player, Worn);
            foreach (var jewel in Worn)
            {
                // This goes through UnequipItemPrefix above, which clears m_equipped for each
                // jewel.
                player.UnequipItem(jewel, false);
            }
            Worn.Clear();
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
        [HarmonyFinalizer]
        private static void UnequipAllItemsDone()
        {
            EquipSync.Exit();
        }

        [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
        [HarmonyPrefix]
        private static void UnequipDeathDropItemsPrefix()
        {
            // Paired with EquipSync.Exit in UnequipDeathDropItemsDone.
            EquipSync.Enter();
        }

        [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
        [HarmonyFinalizer]
        private static void UnequipDeathDropItemsDone()
        {
            EquipSync.Exit();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
        [HarmonyPostfix]
        private static void IsItemEquiped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // This can only turn false into true. Jewelry counts as equipped only when it is
            // flagged and Jewelry.IsWorn confirms it.
            if (!__result && item != null && item.m_equipped && Plugin.Active && __instance is Player && Jewelry.IsWorn(__instance, item))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsEquipable))]
        [HarmonyPostfix]
        private static void IsEquipable(ItemDrop.ItemData __instance, ref bool __result)
        {
            if (!__result && Plugin.Active && Jewelry.IsJewelry(__instance))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        [HarmonyPostfix]
        private static void UpdateEquipmentStatusEffects(Humanoid __instance)
        {
            if (Plugin.Active && __instance is Player)
            {
                Jewelry.SyncStatusEffects(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "GetBodyArmor")]
        [HarmonyPostfix]
        private static void GetBodyArmor(Player __instance, ref float __result)
        {
            if (Plugin.Active)
            {
                // Jewelry armour is added on top of the value the game computes.
                __result += Jewelry.Armor(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "ToggleEquipped")]
        [HarmonyPrefix]
        private static bool ToggleEquipped(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Plugin.Active || EquipSync.AllowToggle(__instance, item))
            {
                return true;
            }
            // When EquipSync.AllowToggle refuses, the toggle is skipped and still reported as
            // handled.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        [HarmonyPrefix]
        private static bool DropInvalidItems(Humanoid __instance)
        {
            var inv = __instance.m_inventory;
            // Inventories of non-players and inventories that are not slot inventories keep the
            // game's own handling.
            if (!(__instance is Player) || !SlotInventory.IsSlotInventory(inv))
            {
                return true;
            }
            var drop = new List<ItemDrop.ItemData>();
            var seen = new HashSet<Vector2i>();
            foreach (var item in inv.m_inventory)
            {
                var inBag = SlotInventory.InGrid(inv, item.m_gridPos) || SlotLayout.At(item.m_gridPos) != null;
                // An item is queued when it lies neither in the grid nor on a slot cell, or when
                // an earlier item already holds its position. For example, with two items at
                // (2,1), the first one wins and the second is queued.
                if (!inBag || !seen.Add(item.m_gridPos))
                {
                    drop.Add(item);
                }
            }
            // A copy is iterated because items that find a place are removed from drop inside the
            // loop.
            foreach (var item in drop.ToArray())
            {
                var pos = item.m_gridPos;
                // The item is parked far off the grid while MoveToGridOrStash looks for a place
                // for it. If no place is found, its old position comes back.
                item.m_gridPos = new Vector2i(-1000, -1000);
                if (SlotInventory.MoveToGridOrStash(inv, item))
                {
                    drop.Remove(item);
                }
                else
                {
                    item.m_gridPos = pos;
                }
            }
            if (drop.Count > 0)
            {
                Plugin.Log.LogWarning($"Dropping {drop.Count} item(s) that fit nowhere in the inventory.");
                foreach (var item in drop)
                {
                    __instance.DropItem(inv, item, item.m_stack);
                }
            }
            // For a player's slot inventory the game's DropInvalidItems never runs.
            return false;
        }
    }
}
