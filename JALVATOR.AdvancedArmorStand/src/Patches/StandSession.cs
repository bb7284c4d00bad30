/*
 * Harmony patches that tie vanilla's armor stand and container code to the stand session. Stands
 * get one shared hover text, and their slots draw nothing for items they cannot show. Using an
 * item on a stand goes into the session when one is open there, or is refused while another player
 * holds the stand's lock. The session's chest is a Container listed in StandSession.Containers:
 * each container prefix checks that set and skips vanilla's load, save, change tracking, destroy,
 * drop and stack-all for it, while take-all is routed to the session. Drags into or out of the
 * session's inventory are checked against the cells before InventoryGrid.DropItem moves anything.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand.Patches
{
    // Vanilla's interaction, then the session
    [HarmonyPatch(typeof(ArmorStand))]
    internal static class ArmorStandPatches
    {
        // Every slot switch and the pose switch show the stand's own hover text
        [HarmonyPostfix, HarmonyPatch(nameof(ArmorStand.Awake))]
        private static void AwakePostfix(ArmorStand __instance)
        {
            // A stand without a view or ZDO is skipped, so its switches keep vanilla's hover.
            if (__instance.m_nview == null || __instance.m_nview.GetZDO() == null) return;

            ArmorStand stand = __instance;
            // One delegate is shared by every switch and captures this stand.
            Switch.TooltipCallback hover = () => StandHover.Get(stand);
            foreach (ArmorStand.ArmorStandSlot slot in stand.m_slots)
            {
                if (slot.m_switch != null) slot.m_switch.m_onHover = hover;
            }
            if (stand.m_changePoseSwitch != null) stand.m_changePoseSwitch.m_onHover = hover;
        }

        // Items the stand cannot show stay in storage, but their slot is drawn empty
        [HarmonyPrefix, HarmonyPatch(nameof(ArmorStand.SetVisualItem))]
        private static void SetVisualItemPrefix(ref int itemHash)
        {
            // A hash of 0 already means the slot is empty.
            if (itemHash == 0 || ObjectDB.instance == null) return;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            // Zeroing the hash only changes what vanilla draws; this prefix does not touch the
            // hash stored in the ZDO.
            if (StandLayout.IsStorageOnlyType(type) || !StandSlots.HasVisual(prefab, type))
                itemHash = 0;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UseItem))]
        private static bool UseItemPrefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Returning true in these early exits lets vanilla handle the use unchanged.
                if (item == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return true;

                // Only the local player's use is handled here
                if (!(user is Player player) || player != Player.m_localPlayer)
                    return true;

                // With the session open on this stand, the held item goes into the session
                if (StandSession.IsOpenOn(__instance))
                {
                    // Whether or not placement succeeded, __result is true and vanilla is skipped,
                    // so the item never also goes through vanilla's attach.
                    if (!StandSession.Current.PlaceFromPlayer(player, item, -1)) player.Message(MessageHud.MessageType.Center, "$piece_armorstand_cantattach");
                    __result = true;
                    return false;
                }

                // Another player's lock blocks the use outright, with the in-use message.
                if (StandLock.IsHeldByOther(__instance.m_nview.GetZDO()))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    __result = true;
                    return false;
                }

                return true;
            }
            catch (System.Exception e)
            {
                AdvancedArmorStandPlugin.Log.LogError($"ArmorStand.UseItem prefix failed: {e}");
                return true;
            }
        }
    }

    // The session is virtual; the container's own persistence and remote drawers must never see it
    [HarmonyPatch(typeof(Container))]
    internal static class ContainerPatches
    {
        /// <summary>
        /// The membership test shared by every container prefix below.
        /// </summary>
        private static bool IsSession(Container container) => StandSession.Containers.Contains(container);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.Awake))]
        private static bool AwakePrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.Load))]
        private static bool LoadPrefix(Container __instance, ref bool __result)
        {
            if (!IsSession(__instance)) return true;
            __result = false;       // A session is never loaded
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Container.Save))]
        private static bool SavePrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.CheckForChanges))]
        private static bool CheckForChangesPrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.OnDestroyed))]
        private static bool OnDestroyedPrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.DropAllItems), typeof(GameObject))]
        private static bool DropAllItemsPrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.DropAllItems), new System.Type[0])]
        private static bool DropAllItemsNoArgsPrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.SetInUse))]
        private static bool SetInUsePrefix(Container __instance, bool inUse)
        {
            // For a session container only the m_inUse flag changes; vanilla's body does not run.
            if (!IsSession(__instance)) return true;
            __instance.m_inUse = inUse;     // Just the field
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Container.StackAll))]
        private static bool StackAllPrefix(Container __instance) => !IsSession(__instance);

        [HarmonyPrefix, HarmonyPatch(nameof(Container.TakeAll), new System.Type[0])]
        private static bool TakeAllPrefix(Container __instance, ref bool __result)
        {
            if (!IsSession(__instance)) return true;
            // __result reports success even when no session is current and nothing was taken.
            StandSession.Current?.TakeAll();
            __result = true;
            return false;
        }
    }

    // The inventory screen's stack-all does nothing on the session's chest, and take-all goes through the session
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    internal static class InventoryGuiStackAllPatch
    {
        /// <summary>
        /// Returns false when the open container is a session chest, so vanilla's stack-all is
        /// skipped.
        /// </summary>
        private static bool Prefix(InventoryGui __instance) => __instance.m_currentContainer == null || !StandSession.Containers.Contains(__instance.m_currentContainer);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    internal static class InventoryGuiTakeAllPatch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Take-all on a session chest goes to the session, and vanilla's is skipped.
            if (__instance.m_currentContainer == null || !StandSession.Containers.Contains(__instance.m_currentContainer)) return true;
            StandSession.Current?.TakeAll();
            return false;
        }
    }

    // A drag into or out of the session is checked against the cells before vanilla moves anything, including the item
    // that a swap would send back into the session.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class InventoryGridDropItemPatch
    {
        /// <summary>
        /// pos is passed by ref, so the offhand redirect below changes where vanilla drops the
        /// item.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, ref Vector2i pos, ref bool __result)
        {
            try
            {
                StandSession session = StandSession.Current;
                if (session == null || item == null) return true;

                Inventory session_inv = session.Inventory;
                Inventory target = __instance.m_inventory;
                if (target != session_inv && fromInventory != session_inv) return true;       // Not touching the session at all

                bool allowed = true;

                // A two-handed weapon dropped on the offhand cell lands in the weapon cell instead
                if (target == session_inv && item.IsTwoHanded() && session.SlotAt(pos) == session.CellOf(CellKind.Offhand))
                {
                    int weapon_cell = session.CellOf(CellKind.Weapon);
                    // When there is no Weapon cell, pos stays on the Offhand, and CanPlace decides
                    // there.
                    if (weapon_cell >= 0) pos = session.PosOf(weapon_cell);
                }

                if (target == session_inv)
                    allowed = session.CanPlace(session.SlotAt(pos), item);

                // When dragging out of the session onto an occupied cell, a swap would send the
                // occupant back into the dragged item's old cell, so that cell must accept it too.
                // The check at_target != item excludes dropping an item onto itself.
                ItemDrop.ItemData at_target = target.GetItemAt(pos.x, pos.y);
                if (allowed && fromInventory == session_inv && at_target != null && at_target != item && WouldSwap(at_target, item, amount))
                    allowed = session.CanPlace(session.SlotAt(item.m_gridPos), at_target);

                if (allowed) return true;

                __result = false;       // Nothing is placed
                return false;
            }
            catch (System.Exception e)
            {
                AdvancedArmorStandPlugin.Log.LogError($"InventoryGrid.DropItem prefix failed: {e}");
                return true;
            }
        }

        // Whether dropping onto an occupied cell swaps the two items
        private static bool WouldSwap(ItemDrop.ItemData atTarget, ItemDrop.ItemData dragged, int amount)
        {
            // Matching items merge instead of swapping. For example, 20 wood onto 10 wood has the
            // same name and a stack size above 1, so there is no swap, while a sword dropped on an
            // axe differs by name and swaps. Different quality also swaps, but only for items that
            // have more than one quality level.
            bool swap = atTarget.m_shared.m_name != dragged.m_shared.m_name
                      || (dragged.m_shared.m_maxQuality > 1 && atTarget.m_quality != dragged.m_quality)
                      || atTarget.m_shared.m_maxStackSize == 1;
            // A partial drag never swaps. For example, 5 taken from a stack of 20 gives false.
            return swap && dragged.m_stack == amount;
        }
    }
}
