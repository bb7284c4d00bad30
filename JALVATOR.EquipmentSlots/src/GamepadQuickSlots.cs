/*
 * Extends the gamepad hotbar into the quick-slot row through a Harmony prefix on HotkeyBar.Update.
 * Selected is -1 while the hotbar owns the selection and a row index while the quick-slot row
 * does; moving past either end of the hotbar enters the row, and moving past either end of the row
 * goes back to the hotbar. The presses consumed each frame are recorded with the frame number,
 * which Takes reads. A postfix on UpdateIcons hides the hotbar's own highlight while the row is
 * selected.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Gamepad access to the quick slots. Moving right past the hotbar's last
    /// slot, or left past its first, selects the quick-slot row; Left/Right
    /// then move along it and Use uses the selected item. Presses taken here
    /// are reported through Takes.
    /// </summary>
    [HarmonyPatch]
    internal static class GamepadQuickSlots
    {
        /// <summary>
        /// Index into the quick-slot row, or -1 when the hotbar holds the selection.
        /// </summary>
        internal static int Selected { get; private set; } = -1;
        /// <summary>
        /// Frame in which the three take flags were last written; Takes answers only for that
        /// frame.
        /// </summary>
        private static int s_takenFrame = -1;
        private static bool s_takeLeft;
        private static bool s_takeRight;
        private static bool s_takeUse;

        private const string Left = "JoyHotbarLeft";
        private const string Right = "JoyHotbarRight";
        private const string Use = "JoyHotbarUse";

        internal static void Reset()
        {
            Selected = -1;
        }

        [HarmonyPatch(typeof(HotkeyBar), "Update")]
        [HarmonyPrefix]
        private static void Step(HotkeyBar __instance)
        {
            Player player;
            bool left, right, use;
            int count;
            bool takeLeft = false, takeRight = false, takeUse = false;

            // With the feature off the row selection is dropped.
            if (!Plugin.Active || !ModConfig.GamepadHotbar.Value || !ModConfig.HudEnabled.Value)
            {
                Selected = -1;
                return;
            }

            try
            {
                player = Player.m_localPlayer;

                // While JoyAltKeys is held the buttons are left to the game.
                if (player == null || !HotbarTakesInput() || ZInput.GetButton("JoyAltKeys"))
                {
                    return;
                }

                left = ZInput.GetButtonDown(Left);
                right = ZInput.GetButtonDown(Right);
                use = ZInput.GetButtonDown(Use);

                if (!left && !right && !use)
                {
                    return;
                }

                // Index of the last whole hotbar slot. Example: 9 elements give count 8, so Right
                // with m_selected at 8 enters the row at 0.
                count = __instance.m_elements.Count - 1; // whole slots

                if (Selected >= 0)
                {
                    if (right)
                    {
                        takeRight = true;
                        Selected++;

                        // Moving right past the last quick slot returns to hotbar slot 0.
                        if (Selected >= SlotLayout.QuickCount)
                        {
                            Selected = -1;
                            __instance.m_selected = 0;
                        }
                    }
                    else if (left)
                    {
                        takeLeft = true;

                        // Moving left past the first quick slot leaves Selected at -1 and selects
                        // the hotbar's last slot, never below 0.
                        if (--Selected < 0)
                        {
                            __instance.m_selected = Mathf.Max(0, count);
                        }
                    }

                    // Use acts on the quick slot still selected after any move in the same frame.
                    if (use && Selected >= 0)
                    {
                        takeUse = true;

                        SlotCell cell = SlotLayout.QuickCell(Selected);
                        ItemDrop.ItemData item = player.m_inventory.GetItemAt(cell.Pos.x, cell.Pos.y);

                        if (item != null)
                        {
                            player.UseItem(null, item, false);
                        }
                    }
                }
                else
                {
                    // From the hotbar the row is entered only at its ends: right from the last
                    // slot or left from the first.
                    if (right && __instance.m_selected >= count)
                    {
                        takeRight = true;
                        Selected = 0;
                    }
                    else if (left && __instance.m_selected <= 0)
                    {
                        takeLeft = true;
                        Selected = 5;
                    }
                }

                // Flags are written even when false, so presses this frame that were not taken
                // read as not taken.
                s_takenFrame = Time.frameCount;
                s_takeLeft = takeLeft;
                s_takeRight = takeRight;
                s_takeUse = takeUse;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Controller quick slots failed: " + ex.Message);
                Selected = -1;
            }
        }

        /// <summary>
        /// Whether this frame's press of the named button was taken by the
        /// quick-slot row.
        /// </summary>
        internal static bool Takes(string name)
        {
            // Outside the recorded frame, and during fixed time steps, no press counts as taken.
            if (s_takenFrame != Time.frameCount || Time.inFixedTimeStep)
            {
                return false;
            }

            if ((s_takeLeft && name == Left) || (s_takeRight && name == Right) || (s_takeUse && name == Use))
            {
                return true;
            }

            return false;
        }

        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        [HarmonyPostfix]
        private static void HideHotbarSelection(HotkeyBar __instance)
        {
            if (Selected < 0 || !Plugin.Active)
            {
                return;
            }

            // While the quick-slot row is selected, the hotbar shows no
            // selection of its own.
            foreach (HotkeyBar.ElementData element in __instance.m_elements)
            {
                if (element?.m_selection != null && element.m_selection.activeSelf)
                {
                    element.m_selection.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The quick-slot row takes no input while a menu, the map, the chat or
        /// another panel is open.
        /// </summary>
        private static bool HotbarTakesInput()
        {
            // True only when no inventory, menu, free-fly camera, map, build menu, store, console,
            // focused chat, barber screen or radial menu is showing.
            return !InventoryGui.IsVisible() && !Menu.IsVisible() && !GameCamera.InFreeFly()
                && !Minimap.IsOpen() && !Hud.IsPieceSelectionVisible() && !StoreGui.IsVisible()
                && !(Console.IsVisible()) && !(Chat.instance != null && Chat.instance.HasFocus())
                && !PlayerCustomizaton.IsBarberGuiVisible() && !Hud.InRadial();
        }
    }
}
