/*
 * Drives the armor and item stand panels end to end. A stand is spawned through GameStandIn, the
 * local player hovers its helmet switch and presses E, and the checks then read several places:
 * the inventory window's container grid, the stand's attached item hashes, the stand's ZDO and the
 * player's inventory. xUnit builds a new instance for every test, so the constructor calls
 * Game.Start before each one and Dispose runs after it. The local player, InventoryGui and
 * Localization are shared singletons. What a test changes in them is reset in Dispose or, for the
 * language, in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JALVATOR.Tests
{
    // Part 002: armor and item stands opened as panels, through the stands' switches and the inventory window.
    public class ArmorStandTests : IDisposable
    {
        /// <summary>
        /// Long kept on a stand's ZDO that names the session holding it open. Writing 2 makes
        /// another session the holder, the local session ID means it was opened here, and 0 means
        /// it was let go.
        /// </summary>
        private const string LockKey = "jalvator.advancedarmorstand.openedby";
        /// <summary>
        /// Objects of the pieces a test spawned. They are destroyed in Dispose so that a stand or
        /// ward from one test is not in the scene of the next.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();

        public ArmorStandTests() => Game.Start();

        /// <summary>
        /// The hover and the open window are dropped and a frame is run before the player's gear
        /// and items are cleared. The last frame follows the destroys, since Unity carries out
        /// Object.Destroy only at the end of a frame.
        /// </summary>
        public void Dispose()
        {
            Me.m_hovering = null;
            InventoryGui.instance.Hide();
            GameStandIn.Frame();
            Me.UnequipAllItems();
            Me.GetInventory().RemoveAll();
            foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
            GameStandIn.Frame();
        }

        private static Player Me => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        private static InventoryGrid Grid => Gui.m_containerGrid;
        /// <summary>
        /// Inventory of the container the window has open. With none open, m_currentContainer is
        /// null and this throws, so tests read it only after a panel has opened.
        /// </summary>
        private static Inventory Panel => Gui.m_currentContainer.GetInventory();
        /// <summary>
        /// Stable hash of a prefab name. It is the value a stand slot reports through
        /// GetAttachedItem and the value the item stand keeps under ZDOVars.s_item.
        /// </summary>
        private static int Hash(string prefab) => prefab.GetStableHashCode();

        /// <summary>
        /// Records the piece's object for Dispose and hands the piece back, so this can wrap a
        /// spawn call inline.
        /// </summary>
        private T Spawn<T>(T piece) where T : Component
        {
            _spawned.Add(piece.gameObject);
            return piece;
        }

        /// <summary>
        /// Returns the very object added to the player's inventory, so tests can find it again by
        /// reference with Assert.Same or ContainsItem.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = GameStandIn.CreateItem(prefab, stack);
            Me.GetInventory().AddItem(item);
            return item;
        }

        // The player hovers the stand's helmet slot and presses Use.
        private ArmorStand OpenStand(ArmorStand stand = null)
        {
            // Without a stand argument, a fresh one is spawned and tracked for Dispose.
            stand = stand ?? Spawn(GameStandIn.SpawnArmorStand());
            Me.m_hovering = stand.m_slots[4].m_switch.gameObject;
            // E is bound to Use in ZInput's s_buttons table.
            Game.Press(KeyCode.E);
            return stand;
        }

        /// <summary>
        /// Transform.Find gives null for a missing child, so a button that is not there fails here
        /// with NullReferenceException rather than with an assertion.
        /// </summary>
        private static GameObject Button(string name) => Gui.m_container.Find("JALVATOR_AdvancedArmorStand_" + name).gameObject;

        private static void Click(string name)
        {
            // UnityEvent.Invoke runs the listeners whether or not the button is shown, so this
            // check is what makes a hidden button fail the test.
            Assert.True(Button(name).activeSelf);
            Button(name).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            GameStandIn.Frame();
        }

        [Fact]
        public void SwitchOpensTheStandAsAPanelUnlessWardedOrHeldByAnother()
        {
            ArmorStand held = Spawn(GameStandIn.SpawnArmorStand());
            // Another session both owns the stand and holds the lock, so the open is refused with
            // the in-use message.
            held.m_nview.GetZDO().SetOwner(2L);
            held.m_nview.GetZDO().Set(LockKey, 2L);
            OpenStand(held);
            Assert.Null(Gui.m_currentContainer);
            Assert.Equal("[msg_inuse]", MessageHud.instance.m_shown.Last());

            // A ward owned by session 2 must keep the next, fresh stand from opening for the local
            // player.
            PrivateArea ward = Spawn(GameStandIn.SpawnWard(Vector3.zero, 2L));
            OpenStand();
            Assert.Null(Gui.m_currentContainer);
            // The ward is removed before the third case so that it plays no part in whether that
            // stand opens.
            UnityEngine.Object.Destroy(ward.gameObject);

            // Owned by another player who is not using it: ownership is asked for and handed over.
            ArmorStand stand = Spawn(GameStandIn.SpawnArmorStand());
            stand.m_nview.GetZDO().SetOwner(2L);
            OpenStand(stand);
            // 3 by 3 is the armor stand panel, and after opening, the lock names the local
            // session.
            Assert.Equal(new[] { 3, 3 }, new[] { Panel.GetWidth(), Panel.GetHeight() });
            Assert.Equal(ZDOMan.GetSessionID(), stand.m_nview.GetZDO().GetLong(LockKey));
        }

        [Fact]
        public void CellsFollowTheLayoutRefuseWrongItemsAndMoveATwoHanderToTheWeaponCell()
        {
            OpenStand();
            // Topics read row by row, so the element index is y * 3 + x. That makes (1, 1) Chest,
            // (2, 1) Shield, (0, 1) Weapon and (1, 0) Helmet.
            Assert.Equal(new[] { "Ammo", "Helmet", "Cape", "Weapon", "Chest", "Shield", "Trinket", "Legs", "Utility" },
                Grid.m_elements.Select(e => e.m_tooltip.m_topic));
            ItemDrop.ItemData helmet = Give("HelmetBronze"), atgeir = Give("AtgeirBronze");

            // A helmet dropped on the Chest cell is refused and stays where it was in the player's
            // inventory.
            Assert.False(Grid.DropItem(Me.GetInventory(), helmet, 1, new Vector2i(1, 1)));
            // The atgeir dropped on the Shield cell is taken, but it ends up in the Weapon cell
            // (0, 1).
            Assert.True(Grid.DropItem(Me.GetInventory(), atgeir, 1, new Vector2i(2, 1)));

            Assert.Same(helmet, Me.GetInventory().GetItemAt(helmet.m_gridPos.x, helmet.m_gridPos.y));
            Assert.Same(atgeir, Panel.GetItemAt(0, 1));
        }

        [Fact]
        public void GridAndStandFollowEachOther()
        {
            ArmorStand stand = OpenStand();
            // A drop into the Weapon cell (0, 1) reaches stand slot 0 once a frame has run.
            Grid.DropItem(Me.GetInventory(), Give("SwordIron"), 1, new Vector2i(0, 1));
            GameStandIn.Frame();
            Assert.Equal(Hash("SwordIron"), stand.GetAttachedItem(0));

            // The other direction: an item set on stand slot 4 appears in the Helmet cell (1, 0)
            // after a frame.
            stand.SetVisualItem(4, GameStandIn.CreateItem("HelmetBronze"));
            GameStandIn.Frame();
            Assert.Equal("$item_helmet_bronze", Panel.GetItemAt(1, 0).m_shared.m_name);
        }

        [Fact]
        public void RightClickKeepsAKindOutOfTheExchange()
        {
            ArmorStand stand = Spawn(GameStandIn.SpawnArmorStand());
            stand.SetVisualItem(4, GameStandIn.CreateItem("HelmetBronze"));
            OpenStand(stand);
            // With a helmet on the stand there is something to equip, so Equip is offered.
            Assert.True(Button("Equip").activeSelf);

            // Right-clicking the Helmet cell (1, 0) excludes helmets. Equip disappears, the cell
            // shows its Excluded marker and no helmet is put on.
            Game.Click(Game.Cell(Grid, 1, 0), PointerEventData.InputButton.Right);

            Assert.False(Button("Equip").activeSelf);
            Assert.True(Grid.m_elements[1].transform.Find("JALVATOR_AdvancedArmorStand_Excluded").gameObject.activeSelf);
            Assert.Null(Me.m_helmetItem);
        }

        [Fact]
        public void HangSwapAndEquipTradeGearWithThePlayer()
        {
            ItemDrop.ItemData bronze = Give("HelmetBronze"), leather = Give("HelmetLeather");
            Me.EquipItem(bronze);
            ArmorStand stand = OpenStand();

            // Hang moves the worn bronze helmet onto stand slot 4 and takes it off the player.
            Click("Hang");
            Assert.Equal(Hash("HelmetBronze"), stand.GetAttachedItem(4));
            Assert.Null(Me.m_helmetItem);

            Me.EquipItem(leather);
            GameStandIn.Frame();
            // Swap trades the worn leather helmet for the bronze one on the stand.
            Click("Swap");
            Assert.Equal(Hash("HelmetLeather"), stand.GetAttachedItem(4));
            Assert.Equal("$item_helmet_bronze", Me.m_helmetItem.m_shared.m_name);

            Me.UnequipItem(Me.m_helmetItem);
            GameStandIn.Frame();
            // Equip, with nothing worn, takes the leather helmet off the stand. 0 is what an empty
            // slot reports.
            Click("Equip");
            Assert.Equal(0, stand.GetAttachedItem(4));
            Assert.Equal("$item_helmet_leather", Me.m_helmetItem.m_shared.m_name);
        }

        [Fact]
        public void TakeAllEmptiesTheStandWhileStackAllIsBlocked()
        {
            ArmorStand stand = Spawn(GameStandIn.SpawnArmorStand());
            // Slot 2 is the Ammo cell (0, 0). The stand holds 20 arrows and the player 30.
            stand.SetVisualItem(2, GameStandIn.CreateItem("ArrowWood", 20));
            Give("ArrowWood", 30);
            OpenStand(stand);

            // StackAll must not pull the player's arrows onto the stand, so the cell still holds
            // 20.
            Gui.OnStackAll();
            GameStandIn.Frame();
            Assert.Equal(20, Panel.GetItemAt(0, 0).m_stack);

            // TakeAll empties slot 2 into the player's inventory, giving 20 + 30 = 50 arrows.
            Click("TakeAll");
            Assert.Equal(0, stand.GetAttachedItem(2));
            Assert.Equal(50, Me.GetInventory().CountItems("$item_arrow_wood"));
        }

        [Fact]
        public void HotbarUseOnAnOpenStandPlacesThroughThePanel()
        {
            ItemDrop.ItemData sword = Give("SwordIron");
            ArmorStand stand = OpenStand();

            // Hotbar key 1 with the sword in the first cell, while the stand's slot is hovered.
            Game.Press(KeyCode.Alpha1);

            // Alpha1 is Hotbar1 in ZInput's s_buttons. The sword goes through the panel onto stand
            // slot 0 and into the Weapon cell, and it leaves the player's inventory.
            Assert.Equal(Hash("SwordIron"), stand.GetAttachedItem(0));
            Assert.Equal("$item_sword_iron", Panel.GetItemAt(0, 1).m_shared.m_name);
            Assert.False(Me.GetInventory().ContainsItem(sword));
        }

        [Fact]
        public void HoverNamesTheKeysAndAltUseChangesThePose()
        {
            ArmorStand stand = Spawn(GameStandIn.SpawnArmorStand());
            string hover = stand.m_slots[4].m_switch.GetHoverText();
            Assert.Contains("] Open", hover);
            Assert.Contains("] Change pose", hover);

            Me.m_hovering = stand.m_slots[4].m_switch.gameObject;
            // Left Shift is AltPlace in ZInput's s_buttons, so Use pressed with it held is the
            // alternate use. The key is let go at once so that later presses are plain.
            Input.SetKey(KeyCode.LeftShift, true);
            Game.Press(KeyCode.E);
            Input.SetKey(KeyCode.LeftShift, false);
            // One alternate use moves the pose to 1 and opens no panel.
            Assert.Equal(1, stand.m_pose);
            Assert.Null(Gui.m_currentContainer);
        }

        [Fact]
        public void TrinketIsKeptButNotDrawn()
        {
            ArmorStand stand = OpenStand();
            // Cell (0, 2) is the Trinket cell. The trinket is stored in stand slot 3, but the
            // slot's visual name stays empty, so nothing is drawn.
            Grid.DropItem(Me.GetInventory(), Give("TrinketBronzeHealth"), 1, new Vector2i(0, 2));
            GameStandIn.Frame();

            Assert.Equal(Hash("TrinketBronzeHealth"), stand.GetAttachedItem(3));
            Assert.Equal("", stand.m_slots[3].m_visualName);
        }

        [Fact]
        public void ItemStandOpensAsOneCellAndClosesWhenAnArmorStandOpens()
        {
            ItemStand itemStand = Spawn(GameStandIn.SpawnItemStand());
            // The sword is placed with UseItem first, and the stand then opens as a panel of one
            // cell showing it.
            Assert.True(itemStand.UseItem(Me, Give("SwordIron")));
            Assert.True(itemStand.Interact(Me, false, false));
            GameStandIn.Frame();
            Assert.Single(Grid.m_elements);
            Assert.Equal("$item_sword_iron", Panel.GetItemAt(0, 0).m_shared.m_name);

            // Opening an armor stand lets go of the item stand, so the item stand's lock falls
            // back to 0.
            Spawn(GameStandIn.SpawnArmorStand()).m_slots[4].m_switch.Interact(Me, false, false);
            Assert.Equal(0L, itemStand.m_nview.GetZDO().GetLong(LockKey));
        }

        [Fact]
        public void ItemStandTakesAnItemWithoutAttachPointAsAModelCopy()
        {
            ItemStand itemStand = Spawn(GameStandIn.SpawnItemStand());
            itemStand.Interact(Me, false, false);
            GameStandIn.Frame();

            // Five wood are dropped but the stand takes only one, leaving 5 - 1 = 4 with the
            // player.
            Assert.True(Grid.DropItem(Me.GetInventory(), Give("Wood", 5), 5, new Vector2i(0, 0)));
            GameStandIn.Frame();

            Assert.Equal(Hash("Wood"), itemStand.m_nview.GetZDO().GetInt(ZDOVars.s_item));
            Assert.Equal(4, Me.GetInventory().CountItems("$item_wood"));
            // The visual is a made copy named JALVATOR_AdvancedArmorStand_ItemModel that carries
            // the Wood mesh.
            Assert.Equal("JALVATOR_AdvancedArmorStand_ItemModel", itemStand.m_visualItem.name);
            Assert.Equal("Wood", itemStand.m_visualItem.GetComponentInChildren<MeshFilter>().sharedMesh.name);
        }

        [Fact]
        public void TextsFollowTheLanguage()
        {
            ArmorStand stand = Spawn(GameStandIn.SpawnArmorStand());
            Localization.instance.SetLanguage("Russian");
            try
            {
                Assert.Contains("] Открыть", stand.m_slots[4].m_switch.GetHoverText());
            }
            finally
            {
                // The language is set back in finally even when the assert fails.
                // Localization.instance outlives the test, and other tests match English texts
                // such as "] Open".
                Localization.instance.SetLanguage("English");
            }
        }
    }
}
