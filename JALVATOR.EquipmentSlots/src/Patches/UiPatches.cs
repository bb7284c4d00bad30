/*
 * Harmony patches on Valheim's inventory GUI, tooltip, hotbar, HUD and input let the equipment
 * panel act as its own grid while its items sit in an ordinary inventory. For the panel grid, the
 * drawing, index-to-position and element-lookup prefixes hand the work to SlotPanel; every other
 * grid runs the stock method. DropItem only refuses moves that break the slot rules and leaves
 * every other move to the game. OnSelectedItem is wrapped by a prefix and a finalizer: they record
 * the drag in a DragState and bracket the stock call with EquipSync.Enter and Exit, so equipping
 * after a drop runs once the call has left. Drawing errors are logged and swallowed rather than
 * passed on to the game's update.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots.Patches
{
    /// <summary>
    /// The panel reads and writes the normal inventory underneath, so every
    /// outside reader of that inventory has to be told. These patches cover
    /// drawing, the drag rules and the look of the character.
    /// </summary>
    [HarmonyPatch]
    internal static class UiPatches
    {
        /// <summary>
        /// Set at the first hotbar ammo failure, so that error is logged once instead of on every
        /// icon update.
        /// </summary>
        private static bool s_ammoFailed;

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPrefix]
        private static bool UpdateGui(InventoryGrid __instance, Player player, ItemDrop.ItemData dragItem)
        {
            if (!SlotPanel.IsPanelGrid(__instance))
            {
                return true;
            }

            // A failure is logged and false is still returned below, so the stock drawing never
            // runs on the panel grid.
            try
            {
                SlotPanel.Render(__instance, player, dragItem);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drawing the equipment panel failed: {e}");
            }

            return false;
        }

        /// <summary>
        /// This postfix runs on every grid after either the stock drawing or the panel drawing.
        /// Equip progress is drawn on all grids, and cell locks only on the player's own grid.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        [HarmonyPostfix]
        private static void UpdateGuiDone(InventoryGrid __instance, Player player)
        {
            if (!Plugin.Active || player == null)
            {
                return;
            }

            try
            {
                EquipProgress.Draw(__instance, player);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drawing the equip progress failed: {e}");
            }

            try
            {
                // The player's own inventory grid; the panel grid is refreshed by the panel.
                if (!SlotPanel.IsPanelGrid(__instance) && __instance.m_inventory == player.m_inventory)
                {
                    CellLocks.Refresh(__instance, player);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drawing the cell locks failed: {e}");
            }
        }

        /// <summary>
        /// For the panel grid, SlotPanel answers both the index-to-position lookup and the (x,
        /// y)-to-element lookup. Returning false skips the stock method, so __result is the only
        /// answer.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetPositionFromIndex))]
        [HarmonyPrefix]
        private static bool GetPositionFromIndex(InventoryGrid __instance, int i, ref Vector2i __result)
        {
            if (!SlotPanel.IsPanelGrid(__instance))
            {
                return true;
            }

            __result = SlotPanel.PositionOf(i);
            return false;
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetElement))]
        [HarmonyPrefix]
        private static bool GetElement(InventoryGrid __instance, int x, int y, ref InventoryElement __result)
        {
            if (!SlotPanel.IsPanelGrid(__instance))
            {
                return true;
            }

            __result = SlotPanel.ElementAt(__instance, x, y);
            return false;
        }

        /// <summary>
        /// This patch only refuses moves. Returning true leaves the move to the stock DropItem;
        /// returning false with __result false refuses it, and nothing moves.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        [HarmonyPrefix]
        private static bool DropItem(InventoryGrid __instance, Inventory fromInventory,
            ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory target = __instance.m_inventory;

            // Only the rules of the panel change. Everything else keeps the stock answer.
            SlotCell targetCell = SlotInventory.IsSlotInventory(target) ? SlotLayout.At(pos) : null;
            // fromCell is the panel cell the item leaves, found from its current grid position; it
            // is null when the source is not the slot inventory.
            SlotCell fromCell = SlotInventory.IsSlotInventory(fromInventory) ? SlotLayout.At(item.m_gridPos) : null;

            // A drop outside the slot region from a source that is not the panel does not involve
            // the panel. For example, moving between two backpack cells returns true here at once.
            bool toPanel = SlotInventory.IsSlotInventory(target) && SlotLayout.InRegion(pos);
            if (!toPanel && fromCell == null)
            {
                return true;
            }

            ItemDrop.ItemData onCell = target.GetItemAt(pos.x, pos.y);
            // Dropping an item back onto its own cell is left to the stock code.
            if (onCell == item)
            {
                return true;
            }

            bool accepts = !toPanel || SlotLayout.Accepts(targetCell, item);
            // swap is true when the target item would be exchanged rather than stacked: it has a
            // different name, a different quality of a multi-quality item, or it cannot stack. It
            // also needs the whole dragged stack to be dropped. Dropping all 20 of 20 arrows onto
            // a different arrow type is a swap; dropping 10 of 20 is not.
            bool swap = onCell != null
                && (onCell.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && onCell.m_quality != item.m_quality)
                    || onCell.m_shared.m_maxStackSize == 1)
                && item.m_stack == amount;

            // On a swap the displaced item goes into the source panel cell, so that cell must
            // accept it too. For example, a helmet dragged from the helmet cell onto a sword in
            // the backpack puts the sword into the helmet cell, so Accepts(helmet cell, sword)
            // decides.
            if (accepts && swap && fromCell != null)
            {
                accepts = SlotLayout.Accepts(fromCell, onCell);
            }

            if (accepts)
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Tooltips under the inventory GUI get their own Canvas with overrideSorting on, ordered
        /// 50 above the owning canvas, so they draw over the panel.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.AnchorTooltip))]
        [HarmonyPostfix]
        private static void TooltipAbovePanel()
        {
            GameObject tooltip = UITooltip.m_tooltip;
            InventoryGui gui = InventoryGui.instance;
            if (!Plugin.Active || tooltip == null || gui == null || tooltip.transform.parent == null
                || !tooltip.transform.parent.IsChildOf(gui.transform))
            {
                return;
            }

            Canvas owningCanvas = tooltip.transform.parent.GetComponentInParent<Canvas>();
            // The higher of the owning canvas and its root is used: owning order 3 with root order
            // 10 gives 60, and no owning canvas gives 50.
            int order = owningCanvas != null ? Math.Max(owningCanvas.sortingOrder, owningCanvas.rootCanvas.sortingOrder) + 50 : 50;
            Canvas overlay = tooltip.GetComponent<Canvas>();
            if (overlay == null)
            {
                overlay = tooltip.AddComponent<Canvas>();
            }

            overlay.overrideSorting = true;
            overlay.sortingLayerID = owningCanvas != null ? owningCanvas.sortingLayerID : 0;
            if (overlay.sortingOrder != order)
            {
                overlay.sortingOrder = order;
            }
        }

        /// <summary>
        /// The panel is built after each InventoryGui Awake, and only when the plugin is active.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        private static void GuiAwake(InventoryGui __instance)
        {
            if (!Plugin.Active)
            {
                return;
            }

            SlotPanel.Create(__instance);
        }

        /// <summary>
        /// In look mode, a right-click on an item in the local player's own grid, with nothing
        /// dragged, takes that item's look. If TakeLookOf returns false or throws, the stock
        /// right-click runs instead.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        [HarmonyPrefix]
        private static bool OnRightClickItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!Plugin.Active || !SlotPanel.LookMode || item == null || grid != __instance.m_playerGrid
                || __instance.m_dragGo != null || Player.m_localPlayer == null
                || grid.m_inventory != Player.m_localPlayer.m_inventory)
            {
                return true;
            }

            try
            {
                return !Appearance.TakeLookOf(Player.m_localPlayer, item);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Taking the look of an item failed: {e}");
                return true;
            }
        }

        /// <summary>
        /// __state records the drag as it stood before the stock call: whether an item is being
        /// dropped, the target grid and cell, and the source inventory and cell. SourcePos is (-1,
        /// -1) when nothing is dragged.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyPrefix]
        private static void OnSelectedItemPrefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos,
            out EquipSync.DragState __state)
        {
            __state = new EquipSync.DragState
            {
                Dropping = __instance.m_dragGo != null && __instance.m_dragItem != null,
                TargetInventory = grid != null ? grid.GetInventory() : null,
                TargetPos = pos,
                SourceInventory = __instance.m_dragInventory,
                SourcePos = __instance.m_dragItem != null ? __instance.m_dragItem.m_gridPos : new Vector2i(-1, -1)
            };

            EquipSync.Enter();
        }

        /// <summary>
        /// A finalizer runs even when the stock method or another patch throws, so Exit always
        /// pairs with the Enter from the prefix.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
        [HarmonyFinalizer]
        private static void OnSelectedItemDone(EquipSync.DragState __state)
        {
            // Exit comes first, so the Busy check sees EquipSync after this call has left.
            // AfterDrop runs only when that check finds it not busy.
            EquipSync.Exit();

            if (!EquipSync.Busy && Plugin.Active)
            {
                try
                {
                    EquipSync.AfterDrop(__state);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Equip after drop failed: {e}");
                }
            }
        }

        /// <summary>
        /// When the panel grid's UI group would be made active, the player grid's group is
        /// activated instead.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup",
            new Type[] { typeof(UIGroupHandler), typeof(bool) })]
        [HarmonyPrefix]
        private static void SetActiveGroup(InventoryGui __instance, ref UIGroupHandler group)
        {
            if (SlotPanel.Grid != null && group == SlotPanel.Grid.m_uiGroup && __instance.m_playerGrid != null)
            {
                group = __instance.m_playerGrid.m_uiGroup;
            }
        }

        /// <summary>
        /// Ammo drawing errors are logged once through s_ammoFailed, then swallowed on every later
        /// update.
        /// </summary>
        [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.UpdateIcons))]
        [HarmonyPostfix]
        private static void HotbarIcons(HotkeyBar __instance, Player player)
        {
            if (!Plugin.Active)
            {
                return;
            }

            try
            {
                HotbarAmmo.Update(__instance, player);
            }
            catch (Exception e)
            {
                if (!s_ammoFailed)
                {
                    s_ammoFailed = true;
                    Plugin.Log.LogError($"Drawing the ammo on the hotbar failed: {e}");
                }
            }
        }

        /// <summary>
        /// The quick bar is built after each Hud Awake, and only when the plugin is active.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        private static void HudAwake(Hud __instance)
        {
            if (!Plugin.Active)
            {
                return;
            }

            QuickBar.Create(__instance);
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.jotunn.jotunn")]
        private static void GetButtonDown(string name, ref bool __result)
        {
            // Runs last and after Jotunn so that a button taken by a quick slot, the panel or the
            // controller's quick-slot row reads as not pressed to every other reader.
            if (__result && Plugin.Active && (QuickSlots.TakesButton(name) || GamepadPanel.Takes(name) || GamepadQuickSlots.Takes(name)))
            {
                __result = false;
            }
        }
    }
}
