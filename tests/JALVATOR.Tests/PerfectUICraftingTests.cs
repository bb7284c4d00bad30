/*
 * Checks the PerfectUI additions to the crafting panel by opening a spawned workbench or cauldron
 * and reading the recipe rows, headings, category buttons and markers added under the panel. The
 * constructor starts the game, saves the player's known recipes and inventory, and teaches a fixed
 * set of recipes. Dispose restores the recipe set, removes every item the test added, destroys the
 * station and hides the GUI. Settings change through Game.Setting inside using blocks, so each
 * change holds only for that block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Part 001: the crafting window's jobs, at a workbench or a cauldron the player uses, with recipes the player knows
    // and items carried.
    public class PerfectUICraftingTests : IDisposable
    {
        /// <summary>
        /// First argument to Game.Setting when a test changes a setting.
        /// </summary>
        private const string Guid = "jalvator.perfectui";
        /// <summary>
        /// Item prefabs whose recipes every test knows; their order is the learning order that the
        /// heading test expects.
        /// </summary>
        private static readonly string[] Known = { "KnifeFlint", "SpearFlint", "ShieldWood", "HelmetBronze", "HelmetLeather", "ArmorBronzeChest", "Torch", "DeerStew", "QueensJam" };
        /// <summary>
        /// Items held before the test; Dispose removes any item object not in this list.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _before;
        /// <summary>
        /// A copy of the known recipes; Dispose puts it back in place of the player's set, so Learn
        /// calls do not carry into later tests.
        /// </summary>
        private readonly HashSet<string> _known;
        /// <summary>
        /// Created by the first Use and reused by later calls, so the prefab argument matters only
        /// on the first call of a test.
        /// </summary>
        private CraftingStation _station;

        public PerfectUICraftingTests()
        {
            Game.Start();
            _known = new HashSet<string>(Player.m_localPlayer.m_knownRecipes);
            foreach (string prefab in Known) Learn(prefab);
            _before = Inventory.GetAllItems().ToList();
        }

        public void Dispose()
        {
            // Switches back from the upgrade tab before hiding, so the next test opens on the
            // craft tab.
            if (Gui.InUpradeTab()) Gui.OnTabCraftPressed();
            Gui.Hide();
            // Gamepad mode goes off because one test turns it on.
            ZInput.s_gamepadActive = false;
            Player.m_localPlayer.m_currentStation = null;
            Player.m_localPlayer.m_knownRecipes = _known;
            if (_station != null) UnityEngine.Object.Destroy(_station.gameObject);
            // ToList copies the items, so removing does not change the list being enumerated.
            foreach (ItemDrop.ItemData item in Inventory.GetAllItems().ToList()) if (!_before.Contains(item)) Inventory.RemoveItem(item);
            GameStandIn.Frame();
        }

        private static InventoryGui Gui => InventoryGui.instance;
        private static Inventory Inventory => Player.m_localPlayer.GetInventory();
        /// <summary>
        /// Recipes are identified by the text of the row's name child.
        /// </summary>
        private static string Name(InventoryGui.RecipeDataPair row) => row.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text;
        /// <summary>
        /// Only active rows count, so rows hidden by search, filters or folded headings are left
        /// out.
        /// </summary>
        private static string[] Rows => Gui.m_availableRecipes.Where(r => r.InterfaceElement.activeSelf).Select(Name).ToArray();
        private static GameObject Row(string name) => Gui.m_availableRecipes.First(r => Name(r) == name).InterfaceElement;
        private static Transform Mark(GameObject row, string mark) => row.transform.Find("JALVATOR_PerfectUI_" + mark);
        private static Transform Ui(string path) => Gui.m_crafting.Find("JALVATOR_PerfectUI/JALVATOR_PerfectUI_" + path);
        private static Transform Category(string name) => Gui.m_crafting.Find("JALVATOR_PerfectUI_ColumnHolder/JALVATOR_PerfectUI_Categories/JALVATOR_Category_" + name + "/Button");
        private static bool CategoryNew(string name) => Category(name).Find("JALVATOR_New").gameObject.activeSelf;
        private static TMP_InputField Search => Ui("SearchClip/JALVATOR_PerfectUI_Search").GetComponent<TMP_InputField>();
        private static Transform Amount => Gui.m_craftButton.transform.parent.Find("JALVATOR_PerfectUI_Amount");
        /// <summary>
        /// Active heading rows that the grouping puts among the recipe rows, in list order.
        /// </summary>
        private static Transform[] Headers => Gui.m_recipeListRoot.Cast<Transform>().Where(t => t.name == "JALVATOR_PerfectUI_Group" && t.gameObject.activeSelf).ToArray();
        private static string[] HeaderNames => Headers.Select(h => h.Find("Name").GetComponent<TMP_Text>().text).ToArray();

        /// <summary>
        /// Known recipes are keyed by the item's shared name, not by the prefab name, so the prefab
        /// is looked up to get it.
        /// </summary>
        private static void Learn(string prefab) => Player.m_localPlayer.m_knownRecipes.Add(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        private static ItemDrop.ItemData Add(string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = GameStandIn.CreateItem(prefab, stack);
            Inventory.AddItem(item);
            return item;
        }

        // The player uses the station (again), which shows the inventory with its crafting panel.
        private void Use(string prefab)
        {
            if (_station == null) _station = GameStandIn.SpawnCraftingStation(prefab);
            // Interacting again refreshes the panel, which is how tests make newly learnt recipes
            // appear.
            _station.Interact(Player.m_localPlayer, false, false);
            GameStandIn.Frame();
        }

        [Fact]
        public void SearchFindsRecipesByNameAndByIngredient()
        {
            Use("piece_workbench");
            // A term that matches no recipe name still finds recipes that use it as an ingredient,
            // while a name match narrows to that recipe alone.
            Search.text = "resin";
            Assert.Equal(new[] { "Wood shield", "Bronze helmet", "Bronze plate cuirass", "Torch" }, Rows);
            Search.text = "bronze helmet";
            Assert.Equal(new[] { "Bronze helmet" }, Rows);
        }

        [Fact]
        public void CategoryColumnFiltersAndDoubleClickOnAllMarksAllSeen()
        {
            Use("piece_workbench");
            // The Hammer is learnt between two visits, so on the second visit it is new and the
            // All category carries the new mark.
            Learn("Hammer");
            Use("piece_workbench");
            Click(Category("Armor"));
            Assert.Equal(new[] { "Bronze helmet", "Leather helmet", "Bronze plate cuirass" }, Rows);
            Assert.True(CategoryNew("All"));

            // A double click on All shows every recipe and clears every new mark at once.
            Click(Category("All"), clicks: 2);
            Assert.Contains("Hammer", Rows);
            Assert.False(CategoryNew("All"));
            Assert.DoesNotContain(Gui.m_availableRecipes, r => Mark(r.InterfaceElement, "New") != null);
        }

        [Fact]
        public void FoodSortButtonsReorderTheCauldronsFood()
        {
            using (Game.Setting(Guid, "Crafting", "FoodSort", "None"))
            {
                Use("piece_cauldron");
                Assert.Equal(new[] { "Deer stew", "Queens jam" }, Rows);
                // With sorting off the two foods keep their listed order, and the stamina button
                // reverses it.
                Click(Ui("FoodSort_Stamina"));
                Assert.Equal(new[] { "Queens jam", "Deer stew" }, Rows);
            }
        }

        [Fact]
        public void StationSwitchesTurnTheColumnAndGroupsOffAtThatStation()
        {
            using (Game.Setting(Guid, "Stations", "piece_workbench Categories", "false"))
            using (Game.Setting(Guid, "Stations", "piece_workbench Groups", "false"))
            {
                Use("piece_workbench");
                // The category button's grandparent is the column holding all categories, and that
                // column is hidden.
                Assert.False(Category("All").parent.parent.gameObject.activeSelf);
                Assert.Empty(Headers);
            }
        }

        [Fact]
        public void RecipesAreGroupedInLearntOrderUnderHeadingsThatFold()
        {
            Use("piece_workbench");
            Assert.Equal(new[] { "Knives", "Spears", "Round shields", "Helmets", "Chest armor" }, HeaderNames.Take(5));
            Assert.Equal(new[] { "Bronze helmet", "Leather helmet" }, Rows.Where(r => r.EndsWith("helmet")));

            // Index 3 is the Helmets heading in learnt order; one click folds its rows away and a
            // second unfolds them.
            Transform helmets = Headers[3];
            Click(helmets.GetComponent<UnityEngine.UI.Button>());
            Assert.DoesNotContain("Bronze helmet", Rows);
            Click(helmets.GetComponent<UnityEngine.UI.Button>());
            Assert.Contains("Bronze helmet", Rows);
        }

        [Fact]
        public void AmountFieldCraftsThatMany()
        {
            // After three knives, 4 of the 10 wood remain, so each knife takes 2 wood.
            Add("Wood", 10);
            Add("Stone", 40);
            Use("piece_workbench");
            Click(Row("Flint knife").GetComponent<UnityEngine.UI.Button>());
            // Two clicks on plus raise the amount from 1 to 3.
            Click(Amount.Find("Plus"));
            Click(Amount.Find("Plus"));
            Assert.Equal("3", Amount.Find("Field").GetComponent<TMP_InputField>().text);

            Click(Gui.m_craftButton);
            GameStandIn.Frame(130);
            Assert.Equal(3, Inventory.CountItems("$item_knife_flint"));
            Assert.Equal(4, Inventory.CountItems("$item_wood"));
        }

        [Fact]
        public void AutoRepairRepairsOnOpeningAndHidesTheButton()
        {
            using (Game.Setting(Guid, "Crafting", "AutoRepair", "true"))
            {
                ItemDrop.ItemData helmet = Add("HelmetBronze");
                // Damaged to 20 so that the repair on opening shows.
                helmet.m_durability = 20f;
                Use("piece_workbench");
                Assert.Equal(helmet.GetMaxDurability(), helmet.m_durability);
                Assert.False(Gui.m_repairButton.gameObject.activeSelf);
            }
        }

        [Fact]
        public void OnlyAvailableSwitchListsWhatCanBeMadeNow()
        {
            // 2 wood and 4 stone leave the flint knife as the only recipe that can be made now.
            Add("Wood", 2);
            Add("Stone", 4);
            Use("piece_workbench");
            Click(Ui("OnlyAvailable"));
            Assert.Equal(new[] { "Flint knife" }, Rows);
            Click(Ui("OnlyAvailable"));
            Assert.Contains("Torch", Rows);
        }

        [Fact]
        public void NewRecipeIsMarkedUntilSelected()
        {
            Use("piece_workbench");
            // Learning the arrow between two visits makes it new; selecting it removes its row
            // mark, and the Ammo mark is gone on the next visit.
            Learn("ArrowWood");
            Use("piece_workbench");
            GameObject arrows = Row("Wood arrow");
            Assert.NotNull(Mark(arrows, "New"));
            Assert.True(CategoryNew("Ammo"));

            Click(arrows.GetComponent<UnityEngine.UI.Button>());
            Assert.Null(Mark(arrows, "New"));
            Use("piece_workbench");
            Assert.False(CategoryNew("Ammo"));
        }

        [Fact]
        public void RowsShowCraftableCountsAndTheSortedFoodStat()
        {
            using (Game.Setting(Guid, "Crafting", "FoodSort", "Health"))
            {
                Add("Raspberry", 17);
                Use("piece_cauldron");
                GameObject jam = Row("Queens jam");
                // The jam row shows how many can be made from 17 raspberries and, with health
                // sorting on, its health value.
                Assert.Equal("x2", Mark(jam, "Count").GetComponent<TMP_Text>().text);
                Assert.Equal("14", Mark(jam, "FoodStat").GetComponent<TMP_Text>().text);
            }
        }

        [Fact]
        public void UpgradeTabShowsWhatTheNextQualityChanges()
        {
            Add("HelmetBronze");
            Use("piece_workbench");
            Click(Gui.m_tabUpgrade);
            // The +2 row upgrades the held helmet, and its description shows the next quality's
            // value with the increase in its own colour.
            Click(Row("Bronze helmet +2").GetComponent<UnityEngine.UI.Button>());
            Assert.Contains("250</color>  <color=#7FD7FF>+50</color>", Gui.m_recipeDecription.text);
        }

        [Fact]
        public void OutOfMessageSaysNotEnough()
        {
            // The game's out-of message key is shown with the PerfectUI wording.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_outof $item_arrow_wood");
            Assert.Equal("Not enough: Wood arrow", MessageHud.instance.m_messageCenterText.text);
        }

        [Fact]
        public void GamepadStickCyclesCategoriesAndDPadStepsTheAmount()
        {
            Use("piece_workbench");
            ZInput.s_gamepadActive = true;
            // Starting from group 3, button 1 moves to a category that lists only the two flint
            // weapons, and button 13 raises the amount from 1 to 2.
            Gui.SetActiveGroup(3, false);
            Press(KeyCode.Joystick1Button1);
            Assert.Equal(new[] { "Flint knife", "Flint spear" }, Rows);
            Press(KeyCode.JoystickButton13);
            Assert.Equal("2", Amount.Find("Field").GetComponent<TMP_InputField>().text);
        }
    }
}
