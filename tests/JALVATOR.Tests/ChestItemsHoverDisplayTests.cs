/*
 * Runs the chest hover panel end to end. Each test spawns a chest, cart or armor stand, points the
 * local player's m_hovering at it and runs GameStandIn.Frame so the HUD rebuilds the panel. It
 * then reads the panel back by its child names: Title, Grid/SlotN and the Icon, Count, Quality and
 * Durability children of each slot. The constructor restarts the game for every test, and setting
 * changes are made inside disposed Game.Setting scopes so the next test sees the defaults again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JALVATOR.Tests
{
    // Part 004: the hover preview, driven by the game stand-in's Hud.UpdateCrosshair each frame.
    public class ChestItemsHoverDisplayTests : IDisposable
    {
        /// <summary>
        /// Config section key through which Game.Setting and Game.Read reach this plug-in's
        /// settings.
        /// </summary>
        private const string Guid = "jalvator.valheim.chestitemshoverdisplay";

        public ChestItemsHoverDisplayTests() => Game.Start();

        public void Dispose()
        {
            // Clearing the hover has no effect until a frame runs, so the frame lets the HUD
            // update hide the panel before the next test.
            Player.m_localPlayer.m_hovering = null;
            GameStandIn.Frame();
        }

        /// <summary>
        /// Looked up by path on every read, so it is null until the panel has been built; Shown
        /// checks for null before reading activeSelf.
        /// </summary>
        private static Transform Panel => Hud.instance.m_rootObject.transform.Find("JALVATOR_HoverInventoryPanel/Panel");
        private static bool Shown => Panel != null && Panel.gameObject.activeSelf;
        private static string Title => Panel.Find("Title").GetComponent<TextMeshProUGUI>().text;
        /// <summary>
        /// Slots are named Slot0, Slot1 and so on in display order, so Slot(i) is the i-th item
        /// shown, not an inventory coordinate.
        /// </summary>
        private static Transform Slot(int i) => Panel.Find("Grid/Slot" + i);
        private static string Text(int slot, string name) => Slot(slot).Find(name).GetComponent<TextMeshProUGUI>().text;
        private static float CellSize => Panel.Find("Grid").GetComponent<GridLayoutGroup>().cellSize.x;
        /// <summary>
        /// Reads the sprite names of the first n slots, which is how the tests check item order; it
        /// throws if fewer than n slots exist.
        /// </summary>
        private static string[] Icons(int n) => Enumerable.Range(0, n).Select(i => Slot(i).Find("Icon").GetComponent<Image>().sprite.name).ToArray();

        private static void Hover(Component target)
        {
            Player.m_localPlayer.m_hovering = target.gameObject;
            GameStandIn.Frame();
        }

        /// <summary>
        /// The default 5 by 2 chest has 10 cells, which gives the 10 in the title's 3/10.
        /// </summary>
        private static Container ChestWithWood(int width = 5, int height = 2)
        {
            Container chest = GameStandIn.SpawnChest(width: width, height: height);
            chest.GetInventory().AddItem(GameStandIn.CreateItem("Wood", 12));
            return chest;
        }

        [Fact]
        public void HoveredChestShowsItsItemsAndHidesWhenEmpty()
        {
            Container chest = ChestWithWood();
            ItemDrop.ItemData sword = GameStandIn.CreateItem("SwordIron", 1, 2);
            // At half durability the bar's anchorMax.x should be 0.5; the helmet at zero
            // durability is the case the pulse loop checks.
            sword.m_durability = sword.GetMaxDurability() / 2f;
            ItemDrop.ItemData helmet = GameStandIn.CreateItem("HelmetBronze", 1, 3);
            helmet.m_durability = 0f;
            chest.GetInventory().AddItem(sword);
            chest.GetInventory().AddItem(helmet);

            Hover(chest);

            Assert.True(Shown);
            Assert.Equal("Chest  <color=#B4B4B4>3/10</color>", Title);
            Assert.Equal(new[] { "Wood", "SwordIron", "HelmetBronze" }, Icons(3));
            Assert.Equal("x12", Text(0, "Count"));
            Assert.Equal("3", Text(2, "Quality"));
            // Wood has no durability, so its bar stays hidden.
            Assert.False(Slot(0).Find("Durability").gameObject.activeSelf);
            Assert.Equal(0.5f, ((RectTransform)Slot(1).Find("Durability")).anchorMax.x, 3);
            // Over 40 frames the zero-durability bar should alternate between red and fully
            // transparent; collecting the colours into a set checks that exactly those two appear,
            // whatever the blink timing.
            var pulse = new HashSet<Color>();
            for (int i = 0; i < 40; i++)
            {
                GameStandIn.Frame();
                pulse.Add(Slot(2).Find("Durability").GetComponent<Image>().color);
            }
            Assert.Equal(new HashSet<Color> { Color.red, new Color(0f, 0f, 0f, 0f) }, pulse);

            // Once the chest is emptied, one frame is enough to hide the panel while the chest is
            // still hovered.
            chest.GetInventory().RemoveAll();
            GameStandIn.Frame();
            Assert.False(Shown);
        }

        [Fact]
        public void CartChestIsShownUnderTheCartsName()
        {
            Vagon cart = GameStandIn.SpawnCart();
            cart.m_container.GetInventory().AddItem(GameStandIn.CreateItem("Stone", 5));

            Hover(cart);

            Assert.True(Shown);
            // The title takes the cart's name rather than the container's, and 18 is the size of
            // the cart's container.
            Assert.Equal("Cart  <color=#B4B4B4>1/18</color>", Title);
            Assert.Equal("x5", Text(0, "Count"));
        }

        [Fact]
        public void ArmorStandShowsOneRowBySlotAndRepaintsOnChange()
        {
            ArmorStand stand = GameStandIn.SpawnArmorStand();
            stand.SetVisualItem(0, GameStandIn.CreateItem("SwordIron"));
            stand.SetVisualItem(4, GameStandIn.CreateItem("HelmetBronze", 1, 2));

            // The stand has 9 slots, and the title counts only the filled ones.
            Hover(stand);

            Assert.Equal("Armor stand  <color=#B4B4B4>2/9</color>", Title);
            // The helmet from slot 4 is listed before the sword from slot 0, so the display order
            // is not the stand's slot index.
            Assert.Equal(new[] { "HelmetBronze", "SwordIron" }, Icons(2));
            Assert.Equal("2", Text(0, "Quality"));

            // No new hover is needed: one frame repaints the panel, and the chest piece from slot
            // 5 lands between the helmet and the sword.
            stand.SetVisualItem(5, GameStandIn.CreateItem("ArmorBronzeChest"));
            GameStandIn.Frame();
            Assert.Equal(new[] { "HelmetBronze", "ArmorBronzeChest", "SwordIron" }, Icons(3));
        }

        [Fact]
        public void PrivateChestOfAnotherPlayerIsNotShown()
        {
            Container chest = ChestWithWood();
            chest.m_privacy = Container.PrivacySetting.Private;
            // The creator is set to an id other than the local player's, so the chest counts as
            // another player's private chest.
            chest.m_nview.GetZDO().Set("creator", 2L);

            Hover(chest);
            Assert.False(Shown);

            using (Game.Setting(Guid, "Display", "RespectPrivateChests", "false"))
            {
                // The setting change takes effect on the next frame while the hover is unchanged.
                GameStandIn.Frame();
                Assert.True(Shown);
            }
        }

        [Fact]
        public void HoldKeyShowsThePanelOnlyWhileHeld()
        {
            Container chest = ChestWithWood();
            using (Game.Setting(Guid, "Display", "HoldKeyToShow", "LeftAlt"))
            {
                Hover(chest);
                // With a hold key configured, hovering alone shows nothing until the key is down,
                // and the panel hides again on the first frame after it is released.
                Assert.False(Shown);
                Input.SetKey(KeyCode.LeftAlt, true);
                GameStandIn.Frame();
                Assert.True(Shown);
                Input.SetKey(KeyCode.LeftAlt, false);
                GameStandIn.Frame();
                Assert.False(Shown);
            }
        }

        [Fact]
        public void PositionDistanceAndSizeSettingsPlaceThePanel()
        {
            // A 10-wide chest makes the cell-size arithmetic below depend on ten columns.
            Hover(ChestWithWood(10, 2));
            using (Game.Setting(Guid, "Display", "Position", "Left"))
            using (Game.Setting(Guid, "Display", "Distance", "200"))
            {
                GameStandIn.Frame();
                var rect = (RectTransform)Panel;
                // Left placement pivots on the panel's right edge, so a Distance of 200 puts it
                // 200 pixels left of the anchor.
                Assert.Equal(new Vector2(1f, 0.5f), rect.pivot);
                Assert.Equal(new Vector2(-200f, 0f), rect.anchoredPosition);
            }
            using (Game.Setting(Guid, "Display", "CellSize", "30"))
            {
                GameStandIn.Frame();
                Assert.Equal(30f, CellSize);
            }
            // A fifth of 1920 pixels leaves (384 - 12 - 9 * 2) / 10 = 35 pixels for each of ten cells.
            using (Game.Setting(Guid, "Display", "MaxScreenPercent", "20"))
            {
                GameStandIn.Frame();
                Assert.Equal(35f, CellSize);
            }
        }

        [Fact]
        public void OldVerticalOffsetIsMigratedToPositionAndDistance()
        {
            // Reads the config as Game.Start left it: the VerticalOffset key is gone, and Position
            // and Distance hold the values checked here.
            Assert.Null(Game.Read(Guid, "Display", "VerticalOffset"));
            Assert.Equal("Above", Game.Read(Guid, "Display", "Position"));
            Assert.Equal("120", Game.Read(Guid, "Display", "Distance"));
        }
    }
}
