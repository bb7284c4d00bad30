/*
 * Turns key presses into pickup-list edits and item moves, and separately equips freshly picked-up
 * ammo. Tick screens out busy input states, then decides what the frame's keys mean in priority
 * order: gamepad Back, black key, white key, hotbar button, then quickslot shortcut. The target
 * item comes from a UI raycast under the pointer, or from the player's hover object when the
 * inventory is closed. The item is then either toggled on the list through ToggleListed or moved
 * through the game's own drag path in Move. Tick reads key-down state, so a press is seen only if
 * Tick runs on that frame.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using JALVATOR.PerfectUI.Windows;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI
{
    // Two inventory conveniences. The pickup-list keys add or remove the hovered item's prefab on the
    // active pickup list, from an inventory slot or from a hovered drop on the ground. The hotbar keys
    // send the hovered item to the matching hotbar cell; the quickslot keys send it to the matching
    // quickslot.
    internal static class InventoryKeys
    {
        /// <summary>
        /// Plugin GUIDs looked up in the Chainloader. Quickslot keys and the ammo patch act only
        /// while the first is loaded and the second is not (SlotsActive).
        /// </summary>
        private const string SlotsGuid = "jalvator.equipmentslots";
        private const string EaqsGuid = "randyknapp.mods.equipmentandquickslots";
        /// <summary>
        /// Inventory row the quickslots sit on, and how many quickslot shortcut entries are read. A
        /// quickslot press with index i moves the item to cell (i, 22).
        /// </summary>
        private const int QuickRow = 22;
        private const int QuickCount = 6;
        /// <summary>
        /// Cell of the ammo slot; the pickup patch only equips while this cell is empty.
        /// </summary>
        private const int AmmoX = 3;
        private const int AmmoY = 21;

        /// <summary>
        /// Plugin instance that _quickKeys was read from; a different instance forces a re-read of
        /// the config entries.
        /// </summary>
        private static BaseUnityPlugin _slotsPlugin;
        private static ConfigEntry<KeyboardShortcut>[] _quickKeys;
        /// <summary>
        /// Shared raycast buffer, cleared before each raycast in Hovered so no list is allocated
        /// per call.
        /// </summary>
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();
        /// <summary>
        /// The array index is the hotbar column: Hotbar1 maps to cell (0, 0) and Hotbar8 to (7, 0).
        /// </summary>
        private static readonly string[] HotbarButtons =
        { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };

        private static bool SlotsActive => Chainloader.PluginInfos.ContainsKey(SlotsGuid)
            && !Chainloader.PluginInfos.ContainsKey(EaqsGuid);

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Nothing happens while chat, console, a text field, a menu or the filter screen owns
            // the keys, so typing does not edit lists or move items.
            if (player == null || ZInput.instance == null || PickupFilterScreen.TakesKeys || TextFocused()) return;

            bool filter = ModConfig.PickupFilterOn.Value;
            // Back over a selected inventory slot toggles that item on the active list.
            if (filter && InventoryGui.IsVisible() && ModConfig.GamepadControls.Value && ZInput.IsGamepadActive()
                && !PadNav.Busy && ZInput.GetButtonDown("JoyBack"))
            {
                // Active group 0 is the container grid and 1 the player grid; any other group
                // yields no item and the Back press is still consumed.
                InventoryGui gui = InventoryGui.instance;
                InventoryGrid bag = gui.m_activeGroup == 0 ? gui.m_containerGrid
                    : gui.m_activeGroup == 1 ? gui.m_playerGrid : null;
                ItemDrop.ItemData stored = bag != null ? bag.GetGamepadSelectedItem() : null;
                if (stored != null) ToggleListed(PickupFilter.PrefabOf(stored), stored.m_shared.m_name, PickupFilter.White);
                return;
            }
            // If both list keys go down on the same frame, black wins, because white is only
            // checked when black is not pressed.
            bool black = filter && Pressed(ModConfig.PickupBlackKey.Value);
            bool white = !black && filter && Pressed(ModConfig.PickupWhiteKey.Value);
            bool slotsOpen = InventoryGui.IsVisible();
            int hotbar = -1, quickSlot = -1;
            // Hotbar and quickslot keys count only with the inventory open and no list key
            // pressed. A hotbar press masks the quickslot shortcuts on that frame.
            if (slotsOpen && !black && !white && ModConfig.HotbarKeys.Value)
            {
                hotbar = HotbarPressed();
                if (hotbar < 0) quickSlot = QuickPressed();
            }
            if (!black && !white && hotbar < 0 && quickSlot < 0) return;

            try
            {
                if (black || white)
                {
                    string prefab = null, name = null;
                    // With the inventory open, the item under the pointer is used. Otherwise it is
                    // the ground drop the player looks at, and only while the player takes input.
                    if (slotsOpen)
                    {
                        if (Hovered(out _, out ItemDrop.ItemData item, out _) && item != null)
                        {
                            prefab = PickupFilter.PrefabOf(item);
                            name = item.m_shared.m_name;
                        }
                    }
                    else if (player.TakeInput())
                    {
                        GameObject hover = player.GetHoverObject();
                        if (hover != null)
                        {
                            ItemDrop drop = hover.GetComponentInParent<ItemDrop>();
                            if (drop != null)
                            {
                                prefab = Utils.GetPrefabName(drop.gameObject);
                                // A drop without item data still toggles by prefab, and
                                // ToggleListed then shows the prefab name.
                                name = drop.m_itemData?.m_shared?.m_name;
                            }
                        }
                    }
                    if (prefab != null) ToggleListed(prefab, name, white);
                    return;
                }

                // Hovered succeeds on an empty cell too, so a null item is checked separately.
                if (!Hovered(out InventoryGrid from, out ItemDrop.ItemData moved, out _) || moved == null) return;
                InventoryGui gui = InventoryGui.instance;
                // Quickslot moves target the equipment slots grid when one exists, falling back to
                // the player grid; both show the player's inventory.
                if (hotbar >= 0) Move(gui, from, moved, gui.m_playerGrid, new Vector2i(hotbar, 0));
                else Move(gui, from, moved, SlotsGrid(gui, player) ?? gui.m_playerGrid, new Vector2i(quickSlot, QuickRow));
            }
            catch (System.Exception ex) { PerfectUIPlugin.Log.LogWarning("Inventory keys failed: " + ex.Message); }
        }

        // Pressing the key again on a listed item takes it off the list.
        private static void ToggleListed(string prefab, string name, bool white)
        {
            // A key for the list mode that is not active only shows a message. For example,
            // pressing the black key while the white list is active shows PickupBlackOff and
            // leaves the list unchanged.
            if (PickupFilter.White != white) { Center(Translations.Get(white ? Translations.Key.PickupWhiteOff : Translations.Key.PickupBlackOff)); return; }
            PickupFilter.Load(Player.m_localPlayer);
            // The state before the toggle picks the sign: an item that was listed gets "−"
            // (removed), otherwise "+" (added).
            bool was = PickupFilter.Contains(prefab);
            PickupFilter.Toggle(prefab);
            string verb = Translations.Get(white ? Translations.Key.PickupListWhite : Translations.Key.PickupListBlack);
            // The localized item name is preferred; without one the raw prefab name is shown.
            string shown = !string.IsNullOrEmpty(name) ? Localization.instance.Localize(name) : prefab;
            Center(verb + ": " + (was ? "− " : "+ ") + shown);
        }

        private static void Center(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        }

        private static int HotbarPressed()
        {
            // The first pressed button in array order wins, so only one hotbar cell is targeted
            // per frame.
            for (int i = 0; i < HotbarButtons.Length; i++) if (ZInput.GetButtonDown(HotbarButtons[i])) return i;
            return -1;
        }

        // Of the pressed quickslot shortcuts, the one with the most modifiers wins.
        private static int QuickPressed()
        {
            // Null when the slots plugin is inactive or absent, so no quickslot fires.
            ConfigEntry<KeyboardShortcut>[] keys = QuickKeys();
            if (keys == null) return -1;
            int pick = -1, most = -1;
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i] == null) continue;
                KeyboardShortcut key = keys[i].Value;
                int mods = 0;
                // Modifiers are exposed as an enumeration, so they are counted by iterating.
                foreach (KeyCode modifier in key.Modifiers) mods++;
                // Pressed ignores extra held keys, so Shift+1 also satisfies a plain 1 binding.
                // With Key1 = 1 and Key2 = Shift+1, pressing Shift+1 picks Key2, which has one
                // modifier against zero. On a tie, the strict > keeps the lower index.
                if (mods > most && Pressed(key)) { pick = i; most = mods; }
            }
            return pick;
        }

        private static ConfigEntry<KeyboardShortcut>[] QuickKeys()
        {
            if (!SlotsActive) return null;
            if (!Chainloader.PluginInfos.TryGetValue(SlotsGuid, out PluginInfo info) || info.Instance == null) return null;
            // The cache is reused only while it came from the same plugin instance.
            if (info.Instance == _slotsPlugin && _quickKeys != null) return _quickKeys;
            _slotsPlugin = info.Instance;
            _quickKeys = new ConfigEntry<KeyboardShortcut>[QuickCount];
            for (int i = 0; i < QuickCount; i++)
                info.Instance.Config.TryGetEntry("QuickSlots", "Key" + (i + 1), out _quickKeys[i]);
            return _quickKeys;
        }

        // Another grid showing the player's inventory: the equipment slots grid.
        private static InventoryGrid SlotsGrid(InventoryGui gui, Player player)
        {
            // Returns the first match in hierarchy order, or null when no grid other than the
            // player grid shows the player's inventory.
            foreach (InventoryGrid grid in gui.GetComponentsInChildren<InventoryGrid>())
                if (grid != gui.m_playerGrid && grid.GetInventory() == player.m_inventory) return grid;
            return null;
        }

        private static void Move(InventoryGui gui, InventoryGrid from, ItemDrop.ItemData item,
            InventoryGrid to, Vector2i pos)
        {
            Inventory fromInv = from.GetInventory(), toInv = to.GetInventory();
            // No move while a drag is already in progress, so a pointer drag in hand is not
            // replaced.
            if (gui.m_dragGo != null || fromInv == null || toInv == null) return;
            // Moving onto the cell the item already occupies would be a no-op drop, so it is
            // skipped.
            if (fromInv == toInv && item.m_gridPos == pos) return;

            // The drag route is the game's own: the same stack splits, swaps and switches weapons
            // a pointer drag onto that cell would.
            gui.SetupDragItem(item, fromInv, item.m_stack);
            // The whole stack is dropped on the target cell together with whatever already sits
            // there, as a click on that cell would.
            gui.OnSelectedItem(to, toInv.GetItemAt(pos.x, pos.y), pos, InventoryGrid.Modifier.Select);
            // If a drag is still set after the drop, it is cleared so no item stays attached to
            // the cursor.
            if (gui.m_dragGo != null) gui.SetupDragItem(null, null, 1);
        }

        private static bool Hovered(out InventoryGrid grid, out ItemDrop.ItemData item, out Vector2i pos)
        {
            grid = null; item = null; pos = default;
            EventSystem es = EventSystem.current;
            if (es == null) return false;
            PointerEventData data = new PointerEventData(es) { position = ZInput.pointerPosition };
            Hits.Clear();
            es.RaycastAll(data, Hits);
            // Only the topmost hit counts; a grid covered by another UI element is not reached.
            if (Hits.Count == 0 || Hits[0].gameObject == null) return false;
            grid = Hits[0].gameObject.GetComponentInParent<InventoryGrid>();
            // The cell comes from the grid's own hovered element, not from the raycast point.
            InventoryElement cell = grid != null ? grid.GetHoveredElement() : null;
            Inventory inv = grid != null ? grid.GetInventory() : null;
            if (cell == null || inv == null) return false;
            pos = grid.GetElementPos(cell);
            item = inv.GetItemAt(pos.x, pos.y);
            // Returns true even when the cell is empty; item is then null.
            return true;
        }

        private static bool TextFocused()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            // A focused TMP input field also counts as typing, even outside chat and console.
            GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMPro.TMP_InputField input = sel != null ? sel.GetComponent<TMPro.TMP_InputField>() : null;
            return input != null && input.isFocused;
        }

        // An unbound key, or one ZInput fails to read, never fires.
        private static bool Pressed(KeyboardShortcut key)
        {
            // A shortcut with no main key bound never fires.
            if (key.MainKey == KeyCode.None) return false;
            try
            {
                // The main key must go down on this frame, while modifiers only need to be held.
                if (!ZInput.GetKeyDown(key.MainKey, false)) return false;
                foreach (KeyCode modifier in key.Modifiers)
                    if (!ZInput.GetKey(modifier, false)) return false;
                return true;
            }
            catch { return false; }
        }

        // After picking up ammo while none is equipped and the ammo slot is empty, the largest pile
        // of that ammo is equipped so it lands in the ammo slot.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        private static class PickupPatch
        {
            /// <summary>
            /// Harmony passes __state from Prefix to Postfix. It holds the shared item name only
            /// for ammo and stays null for anything else.
            /// </summary>
            private static void Prefix(GameObject go, out string __state)
            {
                __state = null;
                if (go == null) return;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData item = drop?.m_itemData?.m_shared;
                if (item != null && item.m_itemType == ItemDrop.ItemData.ItemType.Ammo) __state = item.m_name;
            }

            private static void Postfix(Humanoid __instance, bool __result, string __state)
            {
                // Acts only after a successful pickup of ammo, with the option on.
                if (!__result || __state == null || !ModConfig.AmmoToSlot.Value) return;
                // Applies only to the local player, and only while the slots plugin is active.
                if (!(__instance is Player player) || player != Player.m_localPlayer || !SlotsActive) return;
                try
                {
                    Inventory inv = __instance.m_inventory;
                    // Leaves things alone when ammo is already equipped or the ammo cell is
                    // occupied.
                    if (__instance.m_ammoItem != null || inv.GetItemAt(AmmoX, AmmoY) != null) return;

                    // The largest pile inside the bag's own rows.
                    ItemDrop.ItemData pile = null;
                    // Items on rows at or beyond GetHeight lie outside the bag's rows and are
                    // skipped. For piles of 20 and 100 of the same arrows, the 100 is chosen; on
                    // equal stacks the strict > keeps the first found.
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        if (item.m_shared.m_name == __state && item.m_gridPos.y < inv.GetHeight()
                            && (pile == null || item.m_stack > pile.m_stack)) pile = item;
                    if (pile != null) player.EquipItem(pile, true);
                }
                catch (System.Exception ex) { PerfectUIPlugin.Log.LogWarning("Ammo to the ammo slot failed: " + ex.Message); }
            }
        }
    }
}
