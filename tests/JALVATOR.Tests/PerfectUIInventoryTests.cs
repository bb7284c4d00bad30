/*
 * Exercises the inventory, text-field, gameplay and save features from the outside, using pointer
 * events, held keys, dropped items and the game's own save calls. It then checks grid positions,
 * marker objects, tooltip text, flags and written bytes. xUnit builds a new instance per test and
 * Become replaces Player.m_localPlayer, so the static s_me keeps the first local player across
 * instances and Dispose puts it back. Items dropped through Drop and players made through Become
 * are recorded in _spawned and destroyed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JALVATOR.PerfectUI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Part 001: the inventory jobs (pickup filter, inventory keys, linked items, loaded weapons), the text fields' jobs
    // and the gameplay and save jobs, through the inventory window, the keys, the ground and the game's saves.
    public class PerfectUIInventoryTests : IDisposable
    {
        private const string Guid = "jalvator.perfectui";
        /// <summary>
        /// Static so that it outlives each per-test instance. The ?? keeps the first player ever
        /// seen, even after a test has made another character local.
        /// </summary>
        private static Player s_me;
        private readonly List<GameObject> _spawned = new List<GameObject>();

        public PerfectUIInventoryTests()
        {
            Game.Start();
            s_me = s_me ?? Player.m_localPlayer;
        }

        public void Dispose()
        {
            // Closes every window, the tooltip and the UI selection first, so no open dialog still
            // refers to items that are removed below.
            Gui.Hide();
            TextInput.instance.Hide();
            Menu.instance.Hide();
            UITooltip.HideTooltip();
            EventSystem.current.SetSelectedGameObject(null);
            foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
            // Restores the original player before the other clean-up steps, so they act on it and
            // not on a character Become made.
            Player.m_localPlayer = s_me;
            Me.m_actionQueue.Clear();
            Me.UnequipAllItems();
            Me.GetInventory().RemoveAll();
            Me.m_inShelter = false;
            Me.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested);
            // Two frames let the game catch up on the unequipping and the removed status effects.
            GameStandIn.Frame(2);
        }

        private static Player Me => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// Reads the text of the tooltip that is currently shown; tests read it right after
        /// pointing at a cell.
        /// </summary>
        private static string Tooltip => UITooltip.m_tooltip.transform.Find("Text").GetComponent<TMP_Text>().text;

        private ItemDrop Drop(string prefab, int stack = 1)
        {
            // The item is dropped at the local player's feet, so a pickup can take it on the next
            // frame unless the filter stops it.
            ItemDrop drop = ItemDrop.DropItem(GameStandIn.CreateItem(prefab), stack, Me.transform.position, Quaternion.identity);
            _spawned.Add(drop.gameObject);
            return drop;
        }

        // Another character comes into the world, with its saved pickup list.
        private Player Become(string savedFilter)
        {
            Player player = GameStandIn.SpawnPlayer("Other", 2L);
            _spawned.Add(player.gameObject);
            // Stores the filter text under the key the pickup filter reads from the character's
            // custom data, before the character is made local.
            player.m_customData["jalvator.perfectui.pickupfilter"] = savedFilter;
            Player.m_localPlayer = player;
            return player;
        }

        // The pointer moves onto an inventory cell, as the mouse does.
        private static void Point(InventoryElement cell)
        {
            var rect = (RectTransform)cell.transform;
            // Moves the mouse to the cell's centre in world space, then sends pointer-enter. Both
            // are needed because hover and tooltip code may read either one.
            Input.mousePosition = rect.TransformPoint(rect.rect.center);
            ExecuteEvents.Execute(cell.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        }

        private static void Click(GameObject target) =>
            ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);

        private sealed class Sign : TextReceiver
        {
            /// <summary>
            /// Starts as Home, so the clear-button test can tell an emptied field from one that was
            /// never filled.
            /// </summary>
            public string Text = "Home";
            public string GetText() => Text;
            public void SetText(string text) => Text = text;
        }

        [Fact]
        public void PickupFilterLeavesBlockedItemsMarkedAndTakesOnlyAllowedOnesInAllowMode()
        {
            // With B|Wood, the wood stays on the ground with its cell marked, while the stone is
            // picked up.
            Become("B|Wood");
            Give("Wood", 2, 1, 5);
            ItemDrop wood = Drop("Wood"), stone = Drop("Stone");
            Open();

            // Unity's null comparison is true for a picked-up drop, because the drop's object has
            // been destroyed.
            Assert.True(wood != null && stone == null);
            InventoryElement cell = Cell(Gui.m_playerGrid, 2, 1);
            Assert.True(cell.transform.Find("JALVATOR_PerfectUI_Blacklisted").gameObject.activeSelf);
            Point(cell);
            Assert.Contains("On the pickup blacklist (Delete: take off)", Tooltip);

            // With W|Wood the rule turns around: wood is taken, and the freshly dropped stone
            // stays.
            Become("W|Wood");
            stone = Drop("Stone");
            GameStandIn.Frame();
            Assert.True(wood == null && stone != null);
        }

        [Fact]
        public void InventoryKeysListTheHoveredItemAndMoveItToTheHotbarAndAQuickSlotAndAmmoGoesToItsSlot()
        {
            ItemDrop.ItemData wood = Give("Wood", 1, 0, 5), hammer = Give("Hammer", 4, 0);
            Open();
            Point(Cell(Gui.m_playerGrid, 1, 0));
            // Delete on the hovered item adds it to the pickup filter, and a second press takes it
            // off again.
            Press(KeyCode.Delete);
            Assert.True(PickupFilter.Contains("Wood"));
            Press(KeyCode.Delete);
            Assert.False(PickupFilter.Contains("Wood"));

            // Alpha5 moves the hovered wood into hotbar slot five, cell (4,0). The hammer already
            // there changes places with it and goes to (1,0).
            Press(KeyCode.Alpha5);
            Assert.Equal((new Vector2i(4, 0), new Vector2i(1, 0)), (wood.m_gridPos, hammer.m_gridPos));
            Point(Cell(Gui.m_playerGrid, 4, 0));
            // Z on the hotbar cell sends the wood to cell (0,22).
            Press(KeyCode.Z);
            Assert.Equal(new Vector2i(0, 22), wood.m_gridPos);

            Gui.Hide();
            // With the inventory closed, picked-up arrows go straight to cell (3,21).
            Drop("ArrowWood", 20);
            GameStandIn.Frame();
            Assert.Equal(new Vector2i(3, 21), Me.GetAmmoItem()?.m_gridPos);
        }

        [Fact]
        public void LinkedWeaponAndShieldAreFramedAndEquippedTogether()
        {
            ItemDrop.ItemData sword = Give("SwordIron", 0, 1), shield = Give("ShieldWood", 1, 1);
            Open();
            Click(Cell(Gui.m_playerGrid, 0, 1).gameObject);
            // A shift-click on the second item after a plain click on the first links the two.
            Input.SetKey(KeyCode.LeftShift, true);
            Click(Cell(Gui.m_playerGrid, 1, 1).gameObject);
            Input.SetKey(KeyCode.LeftShift, false);
            GameStandIn.Frame();
            Assert.True(Cell(Gui.m_playerGrid, 1, 1).transform.Find("JALVATOR_PerfectUI_LinkFrame").gameObject.activeSelf);

            Me.UseItem(null, sword, true);
            // Using the sword alone must also equip the linked shield.
            Assert.True(Me.IsItemEquiped(shield));
        }

        [Fact]
        public void ReloadingWeaponStaysLoadedWhenPutAwayAndTakenOutAgain()
        {
            using (Game.Setting(Guid, "Gameplay", "KeepWeaponsLoaded", "true"))
            {
                ItemDrop.ItemData crossbow = Give("CrossbowArbalest", 0, 0);
                Me.EquipItem(crossbow);
                // 150 frames give the crossbow time to finish reloading before it is put away.
                GameStandIn.Frame(150);
                Assert.Same(crossbow, Me.m_weaponLoaded);
                Me.UnequipItem(crossbow);
                GameStandIn.Frame();
                Me.EquipItem(crossbow);
                GameStandIn.Frame();
                // The same crossbow must still be the loaded weapon after it is put away and
                // equipped again, with no new reload.
                Assert.Same(crossbow, Me.m_weaponLoaded);
            }
        }

        [Fact]
        public void ClearButtonEmptiesAGameTextField()
        {
            TextInput.instance.RequestText(new Sign(), "$piece_sign_input", 50);
            GameStandIn.Frame();
            TMP_InputField field = TextInput.instance.m_inputField;
            Click(field.transform.Find("JALVATOR_PerfectUI_Clear").gameObject);
            Assert.Equal("", field.text);
            // The field must be both emptied and focused, so typing can carry on at once.
            Assert.True(field.isFocused);
        }

        [Fact]
        public void TextFieldKeepsTheFocusWhenTheKeyboardLayoutIsSwitched()
        {
            TextInput.instance.RequestText(new Sign(), "$piece_sign_input", 50);
            // Sends a configuration change on the keyboard, as a layout switch would, while the
            // field is open.
            ZInput.instance.OnDeviceChanged(Keyboard.current, InputDeviceChange.ConfigurationChanged);
            Assert.True(TextInput.instance.m_inputField.isFocused);
        }

        [Fact]
        public void RestedComesAsSoonAsThePlayerIsResting()
        {
            using (Game.Setting(Guid, "Gameplay", "RestedWithoutWaiting", "true"))
            {
                // A GameObject named fire_pit with an EffectArea, placed at the player, together
                // with the shelter flag, counts as resting.
                var fire = new GameObject("fire_pit", typeof(EffectArea));
                _spawned.Add(fire);
                fire.transform.position = Me.transform.position;
                Me.m_inShelter = true;
                GameStandIn.Frame(2);
                Assert.True(Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));
            }
        }

        [Fact]
        public void AssetUnloadWaitsForThePauseMenu()
        {
            // The last resource collection is set 21 minutes in the past.
            DateTime due = DateTime.Now.AddMinutes(-21);
            global::Game.instance.m_lastCollectResources = due;
            // Sixty frames must pass without a collection while the game is not paused, so the
            // timestamp stays unchanged.
            GameStandIn.Frame(60);
            Assert.Equal(due, global::Game.instance.m_lastCollectResources);
            Menu.instance.Show();
            GameStandIn.Frame(30);
            // Once the pause menu is open, the held-back unload runs within 30 frames and replaces
            // the timestamp.
            Assert.NotEqual(due, global::Game.instance.m_lastCollectResources);
        }

        [Fact]
        public void BackgroundSaveWritesTheSameCharacterFileOffTheMainThread()
        {
            Give("Wood", 1, 1, 7);
            Minimap.instance.Explore(3, 4);
            PlayerProfile profile = global::Game.instance.GetPlayerProfile();
            // The process id keeps the file name apart from saves by other test processes running
            // at the same time.
            profile.m_filename = "player" + Environment.ProcessId;
            global::Game.instance.SavePlayerProfile(false, false);
            // The ordinary save's bytes are kept as the expected file, and the file is then
            // deleted so the background save has to write it again.
            byte[] own = File.ReadAllBytes(profile.GetPath());
            File.Delete(profile.GetPath());
            DateTime saved = profile.m_lastSaveLoad;
            using (Game.Setting(Guid, "Performance", "BackgroundSave", "true"))
            {
                global::Game.instance.SavePlayerProfile(false, false);
                // Right after the call the save time is unchanged, which shows the write did not
                // finish on the calling thread.
                Assert.Equal(saved, profile.m_lastSaveLoad);
                // Waits up to 400 rounds of 5 ms plus one frame, about two seconds, for the
                // background save to record a new save time.
                for (int i = 0; i < 400 && profile.m_lastSaveLoad == saved; i++) { Thread.Sleep(5); GameStandIn.Frame(); }
            }
            // If the background save never writes the file, ReadAllBytes throws
            // FileNotFoundException.
            Assert.Equal(own, File.ReadAllBytes(profile.GetPath()));
            File.Delete(profile.GetPath());
        }

        [Fact]
        public void FastSavesCopyOnlyTheSavedObjectsAndWriteTheSameWorldAndMap()
        {
            var home = new ZDO { m_position = new Vector3(100f, 0f, 100f) };
            home.Set("text", "Home");
            // Objects that are not persistent, like an arrow in flight, must stay out of the
            // copied save data.
            var arrow = new ZDO { Persistent = false };
            arrow.Set("text", "in flight");
            // The count is read once, when the loop starts, so it adds three times as many
            // non-persistent objects as there were. With 10 existing objects it adds 30, even if
            // each new one joins the index.
            for (int i = 3 * ZDOMan.instance.m_objectsByID.Count; i > 0; i--) new ZDO { Persistent = false }.Set("health", 1f);
            Minimap.instance.Explore(2, 6);
            // An ordinary save of world and map gives the expected bytes for the fast saves below.
            ZNet.instance.SaveWorld(true);
            byte[] world = ZNet.instance.m_world.m_savedData, map = Minimap.instance.GetMapData();
            using (Game.Setting(Guid, "Performance", "FastWorldSave", "true"))
            using (Game.Setting(Guid, "Performance", "FastMapSave", "true"))
            {
                ZNet.instance.SaveWorld(true);
                Assert.Equal(world, ZNet.instance.m_world.m_savedData);
                // Only the persistent home object's strings are copied for saving, not the
                // arrow's.
                Assert.True(ZDOExtraData.s_saveStrings.ContainsKey(home.m_uid) && !ZDOExtraData.s_saveStrings.ContainsKey(arrow.m_uid));
                Assert.Equal(map, Minimap.instance.GetMapData());
            }
        }
    }
}
