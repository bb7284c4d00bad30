/*
 * Drives the equipment panel the way a player would, through Open, Click, Drag, Press and Give
 * from Game, then runs GameStandIn.Frame so the plug-in's per-frame work happens before the checks
 * on the inventory, the player and the UI. Slot items live in the player's own inventory below the
 * bag rows. As the positions asserted here show, worn gear is on row 20, belt and ammo on 21,
 * quick slots on 22, looks on 23 and the stash on 24. Dispose puts the UI, input flags, equipment,
 * inventory and custom data back so each test starts from the Equipment tab with an empty bag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALVATOR.EquipmentSlots;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Part 003: the equipment panel, slots, quick slots and their helpers, through the inventory window, the HUD, the
    // keys and the game's inventory calls.
    public class EquipmentSlotsTests : IDisposable
    {
        /// <summary>
        /// Config section key used by Game.Setting for this plug-in's settings.
        /// </summary>
        private const string Guid = "jalvator.equipmentslots";

        public EquipmentSlotsTests() => Game.Start();

        public void Dispose()
        {
            // Switches back to the Equipment tab so the next test starts on it; Tab returns null
            // when the button is absent, hence the check.
            if (Panel != null && Tab("TabEquipment") != null) Tab("TabEquipment").onClick.Invoke();
            Gui.Hide();
            UITooltip.HideTooltip();
            ZInput.s_gamepadActive = false;
            Me.m_actionQueue.Clear();
            // Items are unequipped through the player before the inventory is emptied, so no worn
            // item is left pointing at a removed entry.
            Me.UnequipAllItems();
            Me.GetInventory().RemoveAll();
            Me.m_customData.Clear();
            Me.m_foods.Clear();
            // Two frames let the plug-in's per-frame handling of this reset run before the next
            // test begins.
            GameStandIn.Frame(2);
        }

        private static Player Me => Player.m_localPlayer;
        private static Inventory Bag => Me.GetInventory();
        private static InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// The panel hangs under the inventory window's player area; Cells is its InventoryGrid,
        /// which Cell(Cells, x, y) reads by inventory coordinates.
        /// </summary>
        private static Transform Panel => Gui.m_player.Find("JALVATOR_EquipmentSlots");
        private static InventoryGrid Cells => Panel.Find("Cells").GetComponent<InventoryGrid>();
        private static Button Tab(string name) => Panel.Find("Bkg/" + name)?.GetComponent<Button>();
        /// <summary>
        /// The quick slot widgets are looked up under the parent of the gamepad HUD root.
        /// </summary>
        private static Transform HudRoot => Hud.instance.m_gpRoot.parent;
        private static HotkeyBar Hotbar => Hud.instance.GetComponentInChildren<HotkeyBar>();

        /// <summary>
        /// Fills every empty bag cell with Stone. Width and height come from the bag, so the slot
        /// rows beyond its height stay untouched, which SlotRowsAreNoFreeSpace relies on.
        /// </summary>
        private static void FillBag()
        {
            for (int y = 0; y < Bag.GetHeight(); y++)
                for (int x = 0; x < Bag.GetWidth(); x++)
                    if (Bag.GetItemAt(x, y) == null) Give("Stone", x, y);
        }

        [Fact]
        public void PanelHangsInTheInventoryWithItsThreeTabs()
        {
            Open();

            Assert.True(Panel.gameObject.activeInHierarchy);
            // The active tab's button is not interactable.
            Assert.False(Tab("TabEquipment").interactable);
            Assert.NotNull(Cell(Cells, 0, 20));
            Tab("TabInfo").onClick.Invoke();
            GameStandIn.Frame();
            Assert.True(Panel.Find("JALVATOR_Info").gameObject.activeSelf);
            // The Info tab hides the equipment cells; the Appearance tab shows the look cells on
            // row 23 while the row 20 cells stay hidden.
            Assert.Null(Cell(Cells, 0, 20));
            Tab("TabAppearance").onClick.Invoke();
            GameStandIn.Frame();
            Assert.NotNull(Cell(Cells, 4, 23));
            Assert.Null(Cell(Cells, 0, 20));
        }

        [Fact]
        public void PanelKeyOpensTheInventoryWithThePanelAndTogglesIt()
        {
            using (Game.Setting(Guid, "Panel", "ShowOnKey", "true"))
            {
                Press(KeyCode.U);
                Assert.True(InventoryGui.IsVisible());
                Assert.True(Panel.gameObject.activeSelf);
                // With ShowOnKey set, the first press opens the inventory with the panel, and the
                // second press hides only the panel.
                Press(KeyCode.U);
                Assert.True(InventoryGui.IsVisible());
                Assert.False(Panel.gameObject.activeSelf);
            }
        }

        [Fact]
        public void ItemDraggedOntoItsSlotIsPutOnAWrongSlotRefusesItAndARightClickTakesItOff()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 2, 1);
            Open();

            Click(Cell(Gui.m_playerGrid, 2, 1));
            // Cell (1,20) is the wrong slot for a helmet: the item stays on the cursor and keeps
            // its bag position.
            Click(Cell(Cells, 1, 20));
            Assert.Same(helmet, Gui.m_dragItem);
            Assert.Equal(new Vector2i(2, 1), helmet.m_gridPos);
            Click(Cell(Cells, 0, 20));
            Assert.Null(Gui.m_dragItem);
            Assert.Equal(new Vector2i(0, 20), helmet.m_gridPos);
            // Dropping the helmet on its slot moves it to (0,20) and queues an equip action; the
            // 70 frames let that action finish.
            Assert.True(Me.IsEquipActionQueued(helmet));
            GameStandIn.Frame(70);
            Assert.Same(helmet, Me.m_helmetItem);

            Click(Cell(Cells, 0, 20), PointerEventData.InputButton.Right);
            Assert.Null(Me.m_helmetItem);
            // A right click takes the helmet off and returns it to a bag row between 0 and 3.
            Assert.InRange(helmet.m_gridPos.y, 0, 3);
        }

        [Fact]
        public void SlotRowsAreNoFreeSpace()
        {
            Give("SwordIron", 0, 22);
            FillBag();
            Bag.RemoveItem(Bag.GetItemAt(7, 3));

            // The sword on the quick slot row is not counted, so the single freed cell at (7,3) is
            // the only empty slot, and the bag can still accept a new item.
            Assert.Equal(1, Bag.GetEmptySlots());
            Assert.True(Bag.HaveEmptySlot());
            Assert.True(Bag.CanAddItem(GameStandIn.CreateItem("Wood")));
        }

        [Fact]
        public void ItemThatLosesItsSlotGoesToTheStashAndBackWhenThereIsRoom()
        {
            ItemDrop.ItemData ruby;
            // The Rings setting makes Ruby count as jewelry only inside this scope, so equipping
            // it sends it to the ring cell at (7,20).
            using (Game.Setting(Guid, "Jewelry", "Rings", "Ruby"))
            {
                ruby = Give("Ruby", 0, 0);
                Assert.True(Me.EquipItem(ruby));
                Assert.Equal(new Vector2i(7, 20), ruby.m_gridPos);
                FillBag();
            }
            GameStandIn.Frame(65);
            // Once the scope ends the ruby has no slot; the bag is full, so within 65 frames it is
            // unequipped and moved to the stash at (0,24).
            Assert.Equal(new Vector2i(0, 24), ruby.m_gridPos);
            Assert.False(ruby.m_equipped);

            // Freeing (5,2) gives the stash pass room, and the ruby moves into that cell.
            Bag.RemoveItem(Bag.GetItemAt(5, 2));
            GameStandIn.Frame(65);
            Assert.Equal(new Vector2i(5, 2), ruby.m_gridPos);
        }

        [Fact]
        public void SlotsAreKeptThroughTheGrave()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 1, 1);
            ItemDrop.ItemData sword = Give("SwordIron", 3, 2);
            Me.EquipItem(helmet);
            Assert.Equal(new Vector2i(0, 20), helmet.m_gridPos);

            // The grave is 8 by 4, and every moved item lands on a row below 4, so the slot row
            // items fit in it.
            var grave = new Inventory("Grave", null, 8, 4);
            grave.MoveInventoryToGrave(Bag);
            Assert.Equal(0, Bag.NrOfItems());
            Assert.True(grave.GetAllItems().All(i => i.m_gridPos.y < 4));
            Bag.MoveAll(grave);

            // Moving everything back restores the helmet to its slot at (0,20) and the sword to
            // (3,2), and no custom-data keys are left on any item.
            Assert.Equal("HelmetBronze", Bag.GetItemAt(0, 20)?.m_dropPrefab.name);
            Assert.Equal("SwordIron", Bag.GetItemAt(3, 2)?.m_dropPrefab.name);
            Assert.Empty(Bag.GetAllItems().SelectMany(i => i.m_customData.Keys));
        }

        [Fact]
        public void OlderSlotModsItemsFindTheirSlotsOnLoad()
        {
            ItemDrop.ItemData helmet = GameStandIn.CreateItem("HelmetBronze");
            helmet.m_gridPos = new Vector2i(0, 5);
            helmet.m_equipped = true;
            helmet.m_customData["eaqs_slot"] = "Helmet";
            ItemDrop.ItemData meat = GameStandIn.CreateItem("CookedMeat", 5);
            meat.m_gridPos = new Vector2i(1, 5);
            meat.m_customData["eaqs_slot"] = "Quick2";
            // Items are added straight to m_inventory at row 5 with eaqs_slot keys, skipping the
            // game's add checks, and then saved.
            Bag.m_inventory.AddRange(new[] { helmet, meat });
            var saved = new ZPackage();
            Me.Save(saved);

            // Loading from a fresh package runs the load path: the helmet is placed at (0,20) and
            // worn, Quick2 lands at (1,22), and the eaqs_slot keys are removed.
            Me.Load(new ZPackage(saved.GetArray()));

            ItemDrop.ItemData worn = Bag.GetItemAt(0, 20);
            Assert.Equal("HelmetBronze", worn?.m_dropPrefab.name);
            Assert.Same(worn, Me.m_helmetItem);
            Assert.Equal(5, Bag.GetItemAt(1, 22)?.m_stack);
            Assert.Empty(Bag.GetAllItems().SelectMany(i => i.m_customData.Keys));
        }

        [Fact]
        public void RegisteredRingIsWornInItsSlotAndCountsItsArmour()
        {
            // An unknown kind is refused, while " Ring " is accepted despite its padding and
            // capitalisation.
            Assert.False(EquipmentSlotsApi.RegisterJewelry("GoldRing", "bracelet"));
            Assert.True(EquipmentSlotsApi.RegisterJewelry("GoldRing", " Ring "));
            ItemDrop.ItemData ring = Give("GoldRing", 4, 3);
            float armour = Me.GetBodyArmor();

            Me.UseItem(null, ring);

            Assert.Equal(new Vector2i(7, 20), ring.m_gridPos);
            Assert.True(Me.IsItemEquiped(ring));
            // The worn ring adds 3 to the body armor.
            Assert.Equal(armour + 3f, Me.GetBodyArmor());
            // The list starts with a null entry and ends holding only the ring, so GetWornJewelry
            // clears the list before filling it.
            var worn = new List<ItemDrop.ItemData> { null };
            EquipmentSlotsApi.GetWornJewelry(Me, worn);
            Assert.Equal(new[] { ring }, worn);
        }

        [Fact]
        public void QuickSlotKeysUseTheirItems()
        {
            ItemDrop.ItemData meat = Give("CookedMeat", 0, 22, 5);
            ItemDrop.ItemData sword = Give("SwordIron", 3, 22);

            // Z uses the quick slot at (0,22): the meat goes from 5 to 4 and no weapon is drawn.
            Press(KeyCode.Z);
            Assert.Equal(4, meat.m_stack);
            Assert.Null(Me.GetCurrentWeapon());
            Input.SetKey(KeyCode.LeftAlt, true);
            // With LeftAlt held, the same key uses the item at (3,22) instead, so the sword is
            // equipped and the meat is left at 4.
            Press(KeyCode.Z);
            Input.SetKey(KeyCode.LeftAlt, false);
            Assert.Same(sword, Me.GetCurrentWeapon());
            Assert.Equal(4, meat.m_stack);
        }

        [Fact]
        public void HudQuickBarShowsTheQuickSlotsWithTheirKeys()
        {
            ItemDrop.ItemData meat = Give("CookedMeat", 0, 22, 5);
            GameStandIn.Frame();

            Transform first = HudRoot.Find("JALVATOR_QuickSlot1");
            Assert.True(first.gameObject.activeSelf);
            Assert.Same(meat.GetIcon(), first.Find("Icon").GetComponent<Image>().sprite);
            // The stack count is shown in TimeText and the key binding in Name.
            Assert.Equal("5", first.Find("TimeText").GetComponent<TMP_Text>().text);
            Assert.Equal("Z", first.Find("Name").GetComponent<TMP_Text>().text);
            Input.SetKey(KeyCode.LeftAlt, true);
            GameStandIn.Frame();
            Input.SetKey(KeyCode.LeftAlt, false);
            // The frame ran while Alt was held, so the label shows the Alt binding; that binding's
            // cell holds no item here, so the icon is disabled.
            Assert.Equal("Alt+Z", first.Find("Name").GetComponent<TMP_Text>().text);
            Assert.False(first.Find("Icon").GetComponent<Image>().enabled);
            using (Game.Setting(Guid, "Hud", "ShowKeys", "false"))
            {
                GameStandIn.Frame();
                // With ShowKeys off, the key label is blank.
                Assert.Equal("", first.Find("Name").GetComponent<TMP_Text>().text);
            }
        }

        [Fact]
        public void GamepadStepsFromTheHotbarOntoTheQuickSlots()
        {
            ZInput.s_gamepadActive = true;
            ItemDrop.ItemData meat = Give("CookedMeat", 7, 0, 5);
            ItemDrop.ItemData sword = Give("SwordIron", 0, 22);
            GameStandIn.Frame();
            // The hotbar selection is set to 7 so the test can check that it is restored on
            // leaving the quick slots.
            Hotbar.m_selected = 7;

            // The first press moves the pad cursor onto the first quick slot. The next press uses
            // it, equipping the sword at (0,22) and leaving the meat stack untouched. The last
            // press leaves the quick slots and restores selection 7.
            Press(KeyCode.JoystickButton13);
            Assert.True(HudRoot.Find("JALVATOR_QuickSlot1/JALVATOR_PadCursor").gameObject.activeSelf);
            Press(KeyCode.JoystickButton15);
            Assert.Same(sword, Me.GetCurrentWeapon());
            Assert.Equal(5, meat.m_stack);
            Press(KeyCode.JoystickButton12);
            Assert.False(HudRoot.Find("JALVATOR_QuickSlot1/JALVATOR_PadCursor").gameObject.activeSelf);
            Assert.Equal(7, Hotbar.m_selected);
        }

        [Fact]
        public void GamepadMovesThroughThePanelAndItsLookPicker()
        {
            ZInput.s_gamepadActive = true;
            Open();
            // These presses give the panel's grid the focus, move the selection to the look cell
            // at (4,23), open the look picker and then close it. Closing the picker leaves the
            // inventory window open.
            Press(KeyCode.JoystickButton5);
            Assert.True(Cells.m_uiGroup.IsActive);
            Assert.True(Cell(Cells, 0, 20).m_selected.activeSelf);

            Press(KeyCode.JoystickButton15);
            Assert.False(Cell(Cells, 0, 20).m_selected.activeSelf);
            Press(KeyCode.JoystickButton14);
            Press(KeyCode.Joystick1Button1);
            Assert.True(Cell(Cells, 4, 23).m_selected.activeSelf);
            Press(KeyCode.JoystickButton0);
            Assert.True(Panel.Find("LookPicker").gameObject.activeSelf);
            Press(KeyCode.JoystickButton1);
            Assert.False(Panel.Find("LookPicker").gameObject.activeSelf);
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void NextArrowsArePutOnWhenTheLastOneIsShot()
        {
            ItemDrop.ItemData bow = Give("Bow", 0, 0);
            ItemDrop.ItemData last = Give("ArrowWood", 1, 1);
            ItemDrop.ItemData next = Give("ArrowWood", 2, 1, 10);
            Me.EquipItem(bow);
            Me.EquipItem(last);

            // The equipped stack holds a single arrow, so this shot empties it.
            Assert.True(new Attack { m_character = Me, m_weapon = bow }.UseAmmo(out ItemDrop.ItemData shot));
            Assert.Same(last, shot);
            GameStandIn.Frame();
            // On the next frame the other wood arrow stack is equipped and moved to the ammo cell
            // at (3,21).
            Assert.Same(next, Me.GetAmmoItem());
            Assert.Equal(new Vector2i(3, 21), next.m_gridPos);
        }

        [Fact]
        public void HotbarShowsTheAmmoABowShoots()
        {
            Give("Bow", 0, 0);
            ItemDrop.ItemData arrows = Give("ArrowWood", 2, 2, 30);
            Give("ArrowWood", 3, 2, 12);
            GameStandIn.Frame();

            Transform strip = Hotbar.m_elements[0].m_go.transform.Find("JALVATOR_Ammo");
            Assert.True(strip.gameObject.activeSelf);
            // The strip on the bow's hotbar element sums every matching stack, 30 + 12 = 42, and
            // shows the first stack's icon; the second hotbar element has no active strip.
            Assert.Equal("42", strip.Find("Box/Count").GetComponent<TMP_Text>().text);
            Assert.Same(arrows.GetIcon(), strip.Find("Box/Icon").GetComponent<Image>().sprite);
            Assert.False(Hotbar.m_elements[1].m_go.transform.Find("JALVATOR_Ammo")?.gameObject.activeSelf ?? false);
        }

        [Fact]
        public void LockedCellIsHeldOutOfStackAll()
        {
            Container chest = GameStandIn.SpawnChest();
            chest.GetInventory().AddItem(GameStandIn.CreateItem("Wood", 1));
            ItemDrop.ItemData kept = Give("Wood", 1, 1, 10);
            Give("Wood", 2, 1, 5);
            Open();
            Button padlock = Cell(Gui.m_playerGrid, 1, 1).transform.Find("JALVATOR_Lock").GetComponent<Button>();

            // The padlock toggles the lock on cell (1,1): lock, StackAll, unlock.
            padlock.onClick.Invoke();
            chest.StackAll();
            padlock.onClick.Invoke();

            Assert.Equal(new[] { kept }, Bag.GetAllItems());
            // The 5 unlocked wood from (2,1) go to the chest, giving 1 + 5 = 6, while the locked
            // 10 stay in the bag.
            Assert.Equal(6, chest.GetInventory().CountItems("$item_wood"));
            // SpawnChest objects are not removed by Dispose, so this test destroys its own chest.
            UnityEngine.Object.Destroy(chest.gameObject);
        }

        [Fact]
        public void OtherInventoriesCannotTakeSlotItems()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 0, 0);
            Me.EquipItem(helmet);
            var chest = new Inventory("Chest", null, 5, 2);

            // Both the positioned and the plain overload of MoveItemToThis leave the equipped
            // helmet in its slot.
            Assert.False(chest.MoveItemToThis(Bag, helmet, 1, 0, 0));
            chest.MoveItemToThis(Bag, helmet);

            Assert.Equal(0, chest.NrOfItems());
            Assert.Same(helmet, Bag.GetItemAt(0, 20));
        }

        [Fact]
        public void ChosenLookIsWornOverTheArmour()
        {
            ItemDrop.ItemData bronze = Give("HelmetBronze", 0, 0);
            Give("HelmetLeather", 1, 0);
            Give("CapeDeerHide", 2, 0);
            Me.EquipItem(bronze);
            Open();
            Tab("TabAppearance").onClick.Invoke();
            GameStandIn.Frame();

            // In the Appearance tab a right click on the leather helmet picks it as the look, and
            // dragging the cape onto (7,23) sets the shoulder look.
            Click(Cell(Gui.m_playerGrid, 1, 0), PointerEventData.InputButton.Right);
            Drag(Cell(Gui.m_playerGrid, 2, 0), Cell(Cells, 7, 23));

            // The visible helmet is the leather one while the worn item stays the bronze helmet,
            // and the look cell (4,23) shows the leather icon.
            Assert.Equal("HelmetLeather".GetStableHashCode(), Me.m_visEquipment.m_helmetItem);
            Assert.Same(bronze, Me.m_helmetItem);
            Assert.Same(ObjectDB.instance.GetItemPrefab("HelmetLeather").GetComponent<ItemDrop>().m_itemData.GetIcon(), Cell(Cells, 4, 23).m_icon.sprite);
            Assert.Equal("CapeDeerHide".GetStableHashCode(), Me.m_visEquipment.m_shoulderItem);
            Assert.Null(Gui.m_dragItem);
        }

        [Fact]
        public void InfoTabShowsTheCharactersFigures()
        {
            Me.EquipItem(Give("HelmetBronze", 0, 0));
            Open();
            Tab("TabInfo").onClick.Invoke();
            GameStandIn.Frame();

            // Rows are keyed by their localized label text, so the lookups below must go through
            // Localization.
            var rows = Panel.Find("JALVATOR_Info/Viewport/Content").GetComponentsInChildren<Transform>()
                .Where(t => t.name == "Row")
                .ToDictionary(t => t.Find("Label").GetComponent<TMP_Text>().text, t => t.Find("Value").GetComponent<TMP_Text>().text);
            Assert.Equal("25 / 25", rows[Localization.instance.Localize("$se_health")]);
            // The bronze helmet gives the armor figure of 8 shown here.
            Assert.Equal("8", rows[Localization.instance.Localize("$item_armor")]);
        }

        [Fact]
        public void CharacterPreviewShowsTheModelAsDressed()
        {
            Me.EquipItem(Give("HelmetBronze", 0, 0));
            Open();
            GameStandIn.Frame();

            RawImage preview = Panel.Find("Character").GetComponent<RawImage>();
            Assert.True(preview.enabled);
            Assert.IsType<RenderTexture>(preview.texture);
            // The preview is rendered to a RenderTexture from a separate object whose model has
            // VisEquipment but no Player, dressed to match the worn helmet.
            Transform model = GameObject.Find("JALVATOR_EquipmentSlots_Preview").transform.Find("Character");
            Assert.Null(model.GetComponent<Player>());
            Assert.Equal("HelmetBronze".GetStableHashCode(), model.GetComponent<VisEquipment>().m_helmetItem);
        }

        [Fact]
        public void EquipProgressRingFillsOnTheCellWhileTheHelmetGoesOn()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 1, 1);
            Open();
            Me.QueueEquipAction(helmet);
            // After 30 of the equip's frames the ring on the source cell and its holder are both
            // about half full.
            GameStandIn.Frame(30);

            Transform holder = Cell(Gui.m_playerGrid, 1, 1).transform.Find("JALVATOR_EquipProgress");
            Image fill = holder.Find("Track/Fill").GetComponent<Image>();
            Assert.InRange(fill.fillAmount, 0.45f, 0.55f);
            Assert.InRange(holder.GetComponent<Image>().fillAmount, 0.45f, 0.55f);
            Texture2D ring = fill.sprite.texture;
            // Transparent at the centre and opaque near the edge, so the fill sprite is a ring;
            // the track sprite is hollow in the same way.
            Assert.Equal(0, ((Color32)ring.GetPixel(32, 32)).a);
            Assert.Equal(255, ((Color32)ring.GetPixel(58, 32)).a);
            Assert.Equal(0, ((Color32)holder.Find("Track").GetComponent<Image>().sprite.texture.GetPixel(32, 32)).a);
            GameStandIn.Frame(40);
            // Another 40 frames finish the equip, and the progress holder is hidden.
            Assert.False(holder.gameObject.activeSelf);
        }

        [Fact]
        public void ClashingQuickSlotKeyIsNotedUnderTheHotbar()
        {
            GameStandIn.Frame();
            TMP_Text note = Hotbar.transform.parent.Find("JALVATOR_QuickSlotKeyConflicts").GetComponent<TMP_Text>();
            Assert.True(note.gameObject.activeSelf);
            // With the default bindings, quick slot 2's V clashes with AutoPickup, and the note
            // names the clash.
            Assert.Contains("Quick slot 2 (V) is also bound to: AutoPickup", note.text);

            using (Game.Setting(Guid, "QuickSlots", "Key2", "N"))
            {
                // After rebinding to N, 125 frames run before the check, giving the note time to
                // refresh.
                GameStandIn.Frame(125);
                Assert.False(note.gameObject.activeSelf && note.text.Contains("Quick slot 2"));
            }
        }

        [Fact]
        public void PanelTooltipIsDrawnAboveThePanel()
        {
            Me.EquipItem(Give("HelmetBronze", 0, 0));
            Open();

            Cell(Cells, 0, 20).GetComponent<UITooltip>().OnPointerEnter(new PointerEventData(null));

            Canvas overlay = UITooltip.m_tooltip.GetComponent<Canvas>();
            Assert.True(overlay.overrideSorting);
            // The tooltip canvas overrides sorting at 50 above the inventory canvas, so it draws
            // over the panel.
            Assert.Equal(Gui.GetComponent<Canvas>().sortingOrder + 50, overlay.sortingOrder);
        }

        [Fact]
        public void TextsFollowTheGamesLanguage()
        {
            Assert.Equal("Equipment", Localization.instance.Localize("$jalvator_es_title"));
            Localization.instance.SetLanguage("Russian");
            // finally switches back to English even when the assert fails, so later tests still
            // see English texts.
            try { Assert.Equal("Экипировка", Localization.instance.Localize("$jalvator_es_title")); }
            finally { Localization.instance.SetLanguage("English"); }
        }
    }
}
