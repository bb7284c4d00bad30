using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /* -- Controller navigation of the equipment panel ------------------- */

    [HarmonyPatch]
    internal static class GamepadPanel
    {
        /// <summary>
        /// Index into the panel's cells, and in SelectCursor into the grid's elements. It is kept
        /// between visits and clamped on each entry.
        /// </summary>
        internal static int Cursor;
        private const float ScrollHoldDelay = 0.3f;
        /// <summary>
        /// One push scrolls one step. After 0.3 s held, it scrolls about 4 steps a second, scaled
        /// by the unscaled frame time.
        /// </summary>
        private const float ScrollHoldRate = 4f;
        private static bool s_reading;
        private static bool s_wasFree;
        private static float s_scrollHeld;

        internal static bool Active
        {
            get
            {
                return SlotPanel.Grid != null && SlotPanel.Grid.m_uiGroup != null
                    && SlotPanel.Grid.m_uiGroup.m_userActive
                    && InventoryGui.IsVisible();
            }
        }

        /* Whether the panel should have the cursor at all. It must not while
         * the game has a dialog open. */
        private static int s_modalFrame = -10;
        private static bool Free()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!Active || gui == null) return false;
            if (DialogOpen(gui) || !SlotPanel.Grid.m_uiGroup.IsActive)
            {
                // Stamped on every frame a dialog is up: one last seen on frame 100 keeps the
                // panel off until frame 102. The starting value of -10 leaves it free from frame
                // 0.
                s_modalFrame = Time.frameCount;
                return false;
            }
            // Hold off for a frame after any dialog has gone.
            return Time.frameCount - s_modalFrame > 1;
        }

        private static int s_dialogFrame = -1;
        private static bool s_dialogOpen;

        private static bool DialogOpen(InventoryGui gui)
        {
            // Asked several times a frame; the answer is worked out once.
            if (s_dialogFrame == Time.frameCount) return s_dialogOpen;
            s_dialogFrame = Time.frameCount;
            s_dialogOpen = (gui.m_splitDialog != null && gui.m_splitDialog.IsActive)
                || Open(gui.m_variantDialog) || Open(gui.m_skillsDialog)
                || Open(gui.m_textsDialog) || Open(gui.m_achievementsPanel)
                || (gui.m_trophiesPanel != null && gui.m_trophiesPanel.activeSelf)
                || UnifiedPopup.IsVisible() || Console.IsVisible();
            // Any other active split dialog directly under the inventory.
            Transform t = gui.transform;
            for (int i = 0; !s_dialogOpen && i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                s_dialogOpen = c.gameObject.activeSelf
                    && c.GetComponent<SplitDialog>() != null;
            }
            return s_dialogOpen;
        }

        private static bool Open(Component component)
        {
            return component != null && component.gameObject.activeSelf;
        }

        /* -- Entering and leaving the panel (patched) ------------------ */

        /* The game moves between groups with the tab buttons. Stepping from
         * the player grid onto the next group lands on the panel instead,
         * and stepping back from there returns to the player grid. */
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetActiveGroup),
            new Type[] { typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        private static bool SetActiveGroup(InventoryGui __instance, ref int index)
        {
            // Returning true lets the game's own SetActiveGroup run unchanged; returning false
            // skips it.
            if (!Plugin.Active || SlotPanel.Grid == null || SlotPanel.Grid.m_uiGroup == null
                || __instance.m_playerGrid == null)
                return true;
            try
            {
                UIGroupHandler handler = SlotPanel.Grid.m_uiGroup;
                // Index of the player grid's group, or -1 if it is missing, in which case nothing
                // steps onto the panel.
                int mine = System.Array.IndexOf(__instance.m_uiGroups, __instance.m_playerGrid.m_uiGroup);
                bool pressedRight = ZInput.GetButtonDown("JoyTabRight");
                bool pressedLeft = ZInput.GetButtonDown("JoyTabLeft");

                /* Leaving the panel lets the game take over exactly as it
                 * would have done. */
                if (handler.m_userActive)
                {
                    handler.SetActive(false);
                    if (pressedLeft && index < mine)
                        index = mine; // LB takes it back where it was left
                    return true;
                }

                // Only RB from the player grid to the group right after it, or LB from that group
                // back, lands on the panel.
                bool stepping = (pressedRight && __instance.m_activeGroup == mine && index == mine + 1)
                    || (pressedLeft && __instance.m_activeGroup == mine + 1 && index == mine);
                if (mine < 0 || !stepping || !SlotPanel.IsShown() || !ZInput.IsGamepadActive())
                    return true;

                foreach (UIGroupHandler group in __instance.m_uiGroups)
                    if (group != null) group.SetActive(false);
                // The game's active group stays the player grid's, so tab steps taken from the
                // panel are reckoned from the player grid's place.
                __instance.m_activeGroup = mine;
                handler.SetActive(true);
                Cursor = Mathf.Clamp(Cursor, 0, Mathf.Max(0, SlotPanel.CellCount - 1));
                SelectCursor();
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Controller step onto the equipment panel failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Paired by index with DirectionButtons; up is (0, -1) and down (0, 1). Keep both arrays
        /// in the same order.
        /// </summary>
        private static readonly Vector2[] Directions = new Vector2[]
        {
            Vector2.left, Vector2.right, new Vector2(0f, -1f), new Vector2(0f, 1f)
        };
        private static readonly string[][] DirectionButtons = new string[][]
        {
            new string[] { "JoyDPadLeft", "JoyLStickLeft" },
            new string[] { "JoyDPadRight", "JoyLStickRight" },
            new string[] { "JoyDPadUp", "JoyLStickUp" },
            new string[] { "JoyDPadDown", "JoyLStickDown" },
        };

        /* Whether a pad button belongs to the panel while it has the cursor,
         * so the game does not act on it as well. The panel's own reads are
         * never held back. */
        internal static bool Takes(string name)
        {
            // True means the game should not see this button. Only a stick's named directions are
            // taken, not the bare stick name; Y, the shoulders and the triggers always pass.
            if (s_reading || name == null || !name.StartsWith("Joy", StringComparison.Ordinal))
                return false;
            if (!Free()) return false;
            // B is held only while the look picker is open.
            if (name == "JoyButtonB")
                return LookPicker.Index >= 0;

            if (name.StartsWith("JoyDPad", StringComparison.Ordinal)
                || (name.StartsWith("JoyLStick", StringComparison.Ordinal) && name.Length > "JoyLStick".Length)
                || (name.StartsWith("JoyRStick", StringComparison.Ordinal) && name.Length > "JoyRStick".Length)
                || name == "JoyButtonA"
                || name == "JoyButtonX") return true;
            return false;
        }

        internal static void Update(InventoryGui gui)
        {
            if (!Active) return;
            /* Holding the game back would catch this method's own reads, so
             * their true value has to be let through here. */
            s_reading = true;
            // The finally clears the flag even if a read throws; otherwise Takes would let every
            // button through from then on.
            try { ReadButtons(gui); }
            finally { s_reading = false; }
        }

        private static void ReadButtons(InventoryGui gui)
        {
            if (!ZInput.IsGamepadActive() || !SlotPanel.IsShown())
            {
                // Without a pad, or with the panel hidden, focus goes back to the player grid.
                Leave(gui);
                return;
            }
            bool free = Free() && ZInput.IsExclusiveGamepadActive();
            if (free && !s_wasFree) SelectCursor();
            s_wasFree = free;
            if (!free) return;

            // While the look picker is open it takes the pad.
            if (LookPicker.Index >= 0) { LookPicker.PadUpdate(); return; }

            // Right stick left and right step between the panel's tabs.
            if (ZInput.GetButtonDown("JoyRStickLeft"))
                SlotPanel.StepTab(-1);
            else if (ZInput.GetButtonDown("JoyRStickRight"))
                SlotPanel.StepTab(1);

            /* Right stick up and down scroll the info view: one step on the
             * push, then a steady scroll while it is held. */
            int held = ZInput.GetButton("JoyRStickUp") ? 1 : (ZInput.GetButton("JoyRStickDown") ? -1 : 0);
            // Up wins when both are held; letting go resets the hold timer.
            if (held == 0)
                s_scrollHeld = 0f;
            else if (ZInput.GetButtonDown(held > 0 ? "JoyRStickUp" : "JoyRStickDown"))
            {
                s_scrollHeld = 0f;
                InfoView.Scroll(held);
            }
            else
            {
                s_scrollHeld += Time.unscaledDeltaTime;
                if (s_scrollHeld > ScrollHoldDelay)
                    InfoView.Scroll(held * Time.unscaledDeltaTime * ScrollHoldRate);
            }

            int count = SlotPanel.CellCount;
            if (count == 0) return;
            Cursor = Mathf.Clamp(Cursor, 0, count - 1);

            for (int d = 0; d < Directions.Length; d++)
            {
                string[] buttons = DirectionButtons[d];
                if (!ZInput.GetButtonDown(buttons[0]) && !ZInput.GetButtonDown(buttons[1])) continue;
                int next = Nearest(Cursor, Directions[d], count);
                if (next < 0) break; // a wall: hold still rather than wrapping
                Cursor = next;
                SelectCursor();
                // One move a frame. With several directions pressed, the first in left, right, up,
                // down order wins.
                break;
            }

            InventoryGrid grid = SlotPanel.Grid;
            SlotCell cell = SlotPanel.CellAt(Cursor);
            if (cell == null) return;
            ItemDrop.ItemData item = grid.m_inventory != null
                ? grid.m_inventory.GetItemAt(cell.Pos.x, cell.Pos.y) : null;
            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                // LT wins over RT: LT splits, RT alone moves, and neither selects.
                InventoryGrid.Modifier how = ZInput.GetButton("JoyLTrigger")
                    ? InventoryGrid.Modifier.Split
                    : (ZInput.GetButton("JoyRTrigger") ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select);
                if (grid.m_onSelected != null)
                    grid.m_onSelected(grid, item, cell.Pos, how);
                return;
            }
            if (ZInput.GetButtonDown("JoyButtonX"))
            {
                if (ZInput.GetButton("JoyLTrigger") && grid.m_onSelected != null)
                    grid.m_onSelected(grid, item, cell.Pos, InventoryGrid.Modifier.Drop);
                else if (!ZInput.GetButton("JoyLTrigger") && grid.m_onRightClick != null)
                    grid.m_onRightClick(grid, item, cell.Pos);
            }
        }

        internal static void Leave(InventoryGui gui)
        {
            if (!Active) return;
            SlotPanel.Grid.m_uiGroup.SetActive(false);
            if (gui != null && gui.m_playerGrid != null)
                gui.SetActiveGroup(gui.m_playerGrid.m_uiGroup, false);
        }

        /* The nearest cell that way. Only cells ahead of the cursor count,
         * and distance across the direction weighs double, so a cell in
         * line with the cursor wins over one off to the side. */
        private static int Nearest(int from, Vector2 direction, int count)
        {
            Vector2 origin = SlotPanel.CellPlace(from);
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                if (i == from) continue;
                Vector2 delta = SlotPanel.CellPlace(i) - origin;
                float ahead = Vector2.Dot(delta, direction);
                if (ahead < 1f) continue; // behind or beside
                // Directions are unit vectors, so this cross product is the distance off the line.
                float across = Mathf.Abs(delta.x * direction.y - delta.y * direction.x);
                // Going right, a cell at (40, 10) scores 40 + 2 * 10 = 60 and beats one at (30,
                // 30), which scores 90. The method returns -1 if no cell is ahead.
                float score = ahead + across * 2f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            return best;
        }

        private static void SelectCursor()
        {
            InventoryGrid grid = SlotPanel.Grid;
            if (grid == null || Cursor < 0 || Cursor >= grid.m_elements.Count) return;
            if (grid.m_elements[Cursor] == null) return;
            Selectable selectable = grid.m_elements[Cursor].GetComponent<Selectable>();
            if (selectable != null) selectable.Select();
        }
    }
}
