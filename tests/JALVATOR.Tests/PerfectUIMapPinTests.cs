/*
 * Drives the map additions and the HUD pins through the game's own windows, clicks, keys and
 * environment, then reads them back by their JALVATOR_ object names and Pinned's state. Anything a
 * test changes is recorded for Dispose: added items in _added, restorers for overwritten values in
 * _undo, and the crafting station in _station. Dispose also unpins every recipe, skill and trophy,
 * and releases LeftAlt. It returns the map to small mode and the first environment, then runs 30
 * frames so the map animation settles. PinTheKnife and UseOnADeer are setup steps shared by
 * several tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALVATOR.PerfectUI;
using JALVATOR.PerfectUI.Pins;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Part 001: the map's jobs (clock, weather, ruler, open animation, pin names, trophy zone, quick slots under the
    // map) and the pins on the HUD (recipes, skills, the tracked trophy, the creature plate).
    public class PerfectUIMapPinTests : IDisposable
    {
        private static Minimap Map => Minimap.instance;
        private static Player Me => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        private static Transform Pins => Hud.instance.m_rootObject.transform.Find("JALVATOR_PerfectUI_Pins");
        /// <summary>
        /// Items added through Add are recorded here, so Dispose can take them out of the inventory
        /// again.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _added = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Each entry puts back a value a test overwrote. Dispose runs them in the order they were
        /// added.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        private CraftingStation _station;

        public PerfectUIMapPinTests() => Game.Start();

        public void Dispose()
        {
            Gui.Hide();
            // Clears the player's station before its object is destroyed, so the player does not
            // keep a destroyed station.
            Me.m_currentStation = null;
            if (_station != null) UnityEngine.Object.Destroy(_station.gameObject);
            foreach (ItemDrop.ItemData item in _added) Me.GetInventory().RemoveItem(item);
            foreach (Action undo in _undo) undo();
            // ToArray copies the pins first, because Unpin changes the collection being looped
            // over.
            foreach (Pinned.RecipePin pin in Pinned.RecipePins.ToArray()) Pinned.Unpin(pin);
            // Toggling the trophy that is tracked now turns tracking off.
            if (Pinned.Trophy != null) Pinned.ToggleTrophy(Pinned.Trophy);
            foreach (Skills.SkillType skill in Pinned.SkillPins.ToArray()) Pinned.Toggle(skill);
            Input.SetKey(KeyCode.LeftAlt, false);
            Map.SetMapMode(Minimap.MapMode.Small);
            EnvMan.instance.m_currentEnv = EnvMan.instance.m_environments[0];
            // Thirty frames let the map's shrink animation finish and the pins update before the
            // next test.
            GameStandIn.Frame(30);
        }

        private static string Text(Transform root, string path) => root.Find(path).GetComponent<TMP_Text>().text;

        private ItemDrop.ItemData Add(string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = GameStandIn.CreateItem(prefab, stack);
            Me.GetInventory().AddItem(item);
            _added.Add(item);
            return item;
        }

        // At a workbench with the flint knife's recipe chosen, its pin button clicked.
        private Transform PinTheKnife()
        {
            // HashSet.Add returns true only when the recipe was new. The undo is registered only
            // then, so a recipe the player already knew is left in place.
            if (Me.m_knownRecipes.Add("$item_knife_flint")) _undo.Add(() => Me.m_knownRecipes.Remove("$item_knife_flint"));
            _station = GameStandIn.SpawnCraftingStation("piece_workbench");
            // Interacting with the workbench opens the crafting window, and the frame after lets
            // its recipe list fill.
            _station.Interact(Me, false, false);
            GameStandIn.Frame();
            Click(Gui.m_availableRecipes.First(r => Text(r.InterfaceElement.transform, "name") == "Flint knife").InterfaceElement.GetComponent<Button>());
            // Clicks the pin button placed next to the chosen recipe's name.
            Click(Gui.m_recipeName.transform.parent.Find("JALVATOR_PerfectUI_PinRecipe"));
            return Gui.m_crafting.parent.Find("Recipes/Recipe");
        }

        [Fact]
        public void SmallMapShowsTheDayAndTheTimeOfDay()
        {
            double was = EnvMan.instance.m_totalSeconds;
            _undo.Add(() => EnvMan.instance.m_totalSeconds = was);
            // That is 4200 seconds. At 1200 seconds a day this is day 3, and the remaining 600
            // seconds, half a day, read as 12:00.
            EnvMan.instance.m_totalSeconds = 3 * 1200 + 600;
            GameStandIn.Frame(2);
            Assert.Equal("Day 3  <color=#E9A53C>12:00</color>", Text(Map.m_smallRoot.transform, "JALVATOR_PerfectUI_MapClock/Text"));
        }

        [Fact]
        public void SmallMapShowsTheWeatherAndHidesItIndoors()
        {
            Transform label = Map.m_smallRoot.transform.Find("JALVATOR_PerfectUI_MapWeather");
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "ThunderStorm" };
            GameStandIn.Frame();
            Assert.True(label.gameObject.activeSelf);
            // Thunderstorm weather shows the translated thunder label.
            Assert.Equal(Translations.Get(Translations.Key.WeatherThunder), Text(label, "Text"));

            // A crypt environment counts as indoors, so the weather label is hidden.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Crypt" };
            GameStandIn.Frame();
            Assert.False(label.gameObject.activeSelf);
        }

        [Fact]
        public void RulerKeyOnTheLargeMapMeasuresFromThePlayerToTheMouse()
        {
            Map.SetMapMode(Minimap.MapMode.Large);
            // Twenty frames let the large map finish opening before the mouse position is read
            // against it.
            GameStandIn.Frame(20);
            var image = (RectTransform)Map.m_mapImageLarge.transform;
            // 20 pixels right of the map's middle, where the player stands: 20 of its 800 pixels over 16384 m.
            Input.mousePosition = image.TransformPoint(image.rect.center + new Vector2(20f, 0f));
            Input.SetKey(KeyCode.LeftAlt, true);
            GameStandIn.Frame();
            Transform ruler = image.Find("JALVATOR_PerfectUI_MapRuler");
            Assert.True(ruler.Find("Line").gameObject.activeSelf);
            // 20 / 800 × 16384 m is 409.6 m, shown rounded to 410.
            Assert.Equal(string.Format(Translations.Get(Translations.Key.UnitM), 410), Text(ruler, "Distance/Text"));

            Input.SetKey(KeyCode.LeftAlt, false);
            GameStandIn.Frame();
            // Releasing LeftAlt hides the ruler line on the next frame.
            Assert.False(ruler.Find("Line").gameObject.activeSelf);
        }

        [Fact]
        public void LargeMapGrowsOutOfTheSmallOneAndShrinksBack()
        {
            var large = (RectTransform)Map.m_largeRoot.transform;
            Map.SetMapMode(Minimap.MapMode.Large);
            GameStandIn.Frame();
            // One frame in, the large map is partly grown, between 0.2 and 0.99 of its size.
            // Fifteen more frames bring it to full size.
            Assert.InRange(large.localScale.x, 0.2f, 0.99f);
            GameStandIn.Frame(15);
            Assert.Equal(Vector3.one, large.localScale);

            Map.SetMapMode(Minimap.MapMode.Small);
            GameStandIn.Frame();
            // While shrinking back, the large map stays active and the small one stays hidden
            // until the animation ends.
            Assert.True(large.gameObject.activeSelf);
            Assert.False(Map.m_smallRoot.activeSelf);
            GameStandIn.Frame(15);
            Assert.False(large.gameObject.activeSelf);
            Assert.True(Map.m_smallRoot.activeSelf);
        }

        [Fact]
        public void PinNameTypedIsKeptWhenTheMapClosesWithoutEnter()
        {
            Map.SetMapMode(Minimap.MapMode.Large);
            Minimap.PinData pin = Map.AddPin(new Vector3(100f, 0f, 100f), Minimap.PinType.Icon0, "", true, false);
            Map.ShowPinNameInput(pin);
            Map.m_nameInput.text = "Copper";
            Map.SetMapMode(Minimap.MapMode.Small);
            // The pin is taken off the map's list before the assert, so it does not carry over
            // into later tests.
            Map.m_pins.Remove(pin);
            Assert.Equal("Copper", pin.m_name);
        }

        [Fact]
        public void QuickSlotsSitUnderTheLargeMap()
        {
            Map.SetMapMode(Minimap.MapMode.Large);
            // Thirty-one frames let the large map finish opening before the quick slots are
            // checked.
            GameStandIn.Frame(31);
            Transform hud = Hud.instance.m_rootObject.transform;
            for (int i = 1; i <= 3; i++)
                Assert.InRange(hud.Find("JALVATOR_QuickSlot" + i).GetSiblingIndex(), 0, Map.transform.GetSiblingIndex() - 1);
        }

        [Fact]
        public void PinnedRecipeShowsHaveAndNeedOnItsCardUntilItIsCrafted()
        {
            Add("Wood", 3);
            Add("Stone", 1);
            Transform card = PinTheKnife();
            Assert.True(card.gameObject.activeInHierarchy);
            Assert.Equal("Flint knife", Text(card, "Name"));
            // Each amount reads as carried over needed: 3 wood carried, and 1 stone carried
            // against 4 needed.
            Assert.Equal(new[] { "3/2", "1/4" }, new[] { Text(card, "Amount0"), Text(card, "Amount1") });

            // Three more stones make four, which is enough to craft.
            Add("Stone", 3);
            GameStandIn.Frame();
            Click(Gui.m_craftButton);
            // 130 frames give the craft time to finish. The crafted knife is then recorded so
            // Dispose removes it.
            GameStandIn.Frame(130);
            _added.Add(Me.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == "$item_knife_flint"));
            Assert.False(card.gameObject.activeInHierarchy);
        }

        [Fact]
        public void RightClickOnAPinnedRecipesCardUnpinsIt()
        {
            Transform card = PinTheKnife();
            Assert.True(card.gameObject.activeInHierarchy);
            // A right click on the card unpins the recipe at once.
            Click(card, PointerEventData.InputButton.Right);
            Assert.False(card.gameObject.activeInHierarchy);
        }

        [Fact]
        public void RightClickOnATrophyTracksItWithItsCardUnderTheStaminaBar()
        {
            ItemDrop.ItemData trophy = Add("TrophyDeer");
            Gui.Show(null);
            GameStandIn.Frame();
            Click(Gui.m_playerGrid.GetElement(trophy.m_gridPos.x, trophy.m_gridPos.y, Me.GetInventory().GetWidth()), PointerEventData.InputButton.Right);
            Transform card = Pins.Find("Trophy");
            Assert.True(card.gameObject.activeSelf);
            Assert.Equal("Deer", Text(card, "Name"));
            // Tracking by right click must leave the trophy in the inventory, not use it up.
            Assert.Contains(trophy, Me.GetInventory().GetAllItems());
        }

        // Use pressed while looking at a deer.
        private static void UseOnADeer()
        {
            Character deer = GameStandIn.SpawnCreature("Deer", new Vector3(0f, 0f, 20f));
            Me.m_hoveringCreature = deer;
            // E is held for exactly one frame, as a single press of use would be.
            Input.SetKey(KeyCode.E, true);
            GameStandIn.Frame();
            Input.SetKey(KeyCode.E, false);
            Me.m_hoveringCreature = null;
            // The deer is destroyed right after the use, so only the tracked trophy remains from
            // it.
            UnityEngine.Object.Destroy(deer.gameObject);
            GameStandIn.Frame();
        }

        [Fact]
        public void UseOnACreatureTracksTheTrophyItDrops()
        {
            UseOnADeer();
            // Using a deer tracks the prefab name of the trophy it drops.
            Assert.Equal("TrophyDeer", Pinned.Trophy);
            Assert.True(Pins.Find("Trophy").gameObject.activeSelf);
        }

        [Fact]
        public void TrackedTrophysBiomeIsTintedWhereTheMapIsExplored()
        {
            // The map's middle pixel is the meadows around the world's centre; its corner is ocean.
            foreach (int x in new[] { 0, 128 }) Map.Explore(x, x);
            // m_explored is stored row by row, so pixel (x,x) is at x times the texture size plus
            // x.
            _undo.Add(() => { foreach (int x in new[] { 0, 128 }) Map.m_explored[x * Map.m_textureSize + x] = false; });
            UseOnADeer();
            Map.SetMapMode(Minimap.MapMode.Large);
            // Twenty-five frames let the large map open and the tint texture be built.
            GameStandIn.Frame(25);
            RawImage zone = Map.m_mapImageLarge.transform.Find("JALVATOR_PerfectUI_TrophyZone").GetComponent<RawImage>();
            var tint = (Texture2D)zone.texture;
            Assert.True(zone.enabled);
            // Only the middle pixel is tinted. The unexplored pixel six to its left and the
            // explored ocean corner stay clear.
            Assert.Equal(new[] { true, false, false }, new[] { tint.GetPixel(256, 256).a > 0f, tint.GetPixel(250, 256).a > 0f, tint.GetPixel(0, 0).a > 0f });
        }

        [Fact]
        public void SkillPinnedInTheSkillsWindowShowsAboveThePowerUntilRightClicked()
        {
            Skills.Skill skill = Me.GetSkills().GetSkill(Skills.SkillType.Swords);
            float was = skill.m_level;
            _undo.Add(() => skill.m_level = was);
            // Level 20 is set here so the card's level text can be checked. _undo restores the old
            // value afterwards.
            skill.m_level = 20f;
            Gui.Show(null);
            Gui.m_skillsDialog.Setup(Me);
            GameStandIn.Frame();
            string swords = Localization.instance.Localize("$skill_swords");
            // Right-clicks the row holding the localized Swords name to pin that skill.
            Click(Gui.m_skillsDialog.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Name" && t.text == swords).transform.parent, PointerEventData.InputButton.Right);
            Gui.m_skillsDialog.OnClose();
            GameStandIn.Frame();
            var card = (RectTransform)Pins.Find("Skills/Skill");
            Assert.True(card.gameObject.activeInHierarchy);
            Assert.Equal(swords, Text(card, "Name"));
            Assert.EndsWith("> 20", Text(card, "Level"));

            Input.mousePosition = card.TransformPoint(card.rect.center);
            // The right mouse button is held for one frame over the card and then released, as a
            // click would be read by polling.
            Input.SetKey(KeyCode.Mouse1, true);
            GameStandIn.Frame();
            Input.SetKey(KeyCode.Mouse1, false);
            GameStandIn.Frame();
            Assert.False(card.gameObject.activeInHierarchy);
        }

        [Fact]
        public void CrouchingAndAimingAtACreatureShowsItsPlate()
        {
            Character deer = GameStandIn.SpawnCreature("Deer", new Vector3(0f, 0f, 20f));
            Me.m_crouching = true;
            Me.m_hoveringCreature = deer;
            GameStandIn.Frame(80);
            Transform plate = Hud.instance.m_rootObject.transform.Find("JALVATOR_PerfectUI_CreaturePlate");
            // Values are read before the crouch and hover are cleared, so that state is undone
            // even when an assert below fails.
            float shown = plate.GetComponent<CanvasGroup>().alpha;
            string name = Text(plate, "Name"), trophy = Text(plate, "TrophyName");
            Me.m_crouching = false;
            Me.m_hoveringCreature = null;
            UnityEngine.Object.Destroy(deer.gameObject);
            GameStandIn.Frame(10);
            Assert.Equal(1f, shown);
            Assert.Equal(("Deer", "Deer trophy"), (name, trophy));
            // Ten frames after the crouch ends and the deer is gone, the plate has faded to fully
            // clear.
            Assert.Equal(0f, plate.GetComponent<CanvasGroup>().alpha);
        }
    }
}
