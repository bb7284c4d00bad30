/*
 * Checks how the equipment slots and the chest hover panel behave when the other mods, found by
 * guid, are present. Most tests turn one of those mods on through Game.Setting and then act
 * through Give, Open, Press and frames. The tests that need a different mod set call WithMods,
 * which reloads every plug-in around the check and reloads the usual set afterwards. Dispose
 * resets the inventory, the hover, the favourites and every chest spawned through Chest so the
 * next test starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static JALVATOR.Tests.Game;

namespace JALVATOR.Tests
{
    // Parts 003 and 004 beside the other mods they look up by guid: the stand-ins under stubs/Mods, loaded with the
    // plug-ins (inert until a test sets them up), or loaded for one test by reloading the plug-ins.
    public class ModIntegrationTests : IDisposable
    {
        /// <summary>
        /// Config section keys and guids of the plug-ins involved; Rarity is also the custom-data
        /// key that marks an item as magic.
        /// </summary>
        private const string Slots = "jalvator.equipmentslots";
        private const string Archery = "ishid4.mods.betterarchery";
        private const string BetterUi = "zenox.betterui";
        private const string MultiUtility = "aedenthorn.EquipMultipleUtilityItems";
        private const string Rarity = "EpicLoot.Rarity";
        /// <summary>
        /// File stems of the Mods.*.dll plug-ins loaded by default; WithMods can move them aside.
        /// </summary>
        private static readonly string[] LoadedMods = { "BetterArchery", "BetterUI", "EpicLoot", "LocalCraftFromStorage", "MultiUtility", "QuickStackStore" };

        public ModIntegrationTests() => Game.Start();

        public void Dispose()
        {
            InventoryGui.instance.Hide();
            Player.m_localPlayer.m_hovering = null;
            Me.UnequipAllItems();
            Bag.RemoveAll();
            Me.m_customData.Clear();
            // Favorites is static on the plug-in, so it would carry over between tests unless
            // cleared here.
            QuickStackStore.QuickStackStorePlugin.Favorites.Clear();
            foreach (Container chest in s_chests) UnityEngine.Object.Destroy(chest.gameObject);
            s_chests.Clear();
            GameStandIn.Frame(2);
        }

        /// <summary>
        /// Static so that chests from Chest survive until Dispose destroys them.
        /// </summary>
        private static readonly List<Container> s_chests = new List<Container>();

        private static Player Me => Player.m_localPlayer;
        private static Inventory Bag => Me.GetInventory();
        /// <summary>
        /// The ?. returns null when the panel was never built, which
        /// EquipmentAndQuickSlotsKeepsPart003SwitchedOff checks.
        /// </summary>
        private static InventoryGrid Cells => InventoryGui.instance.m_player.Find("JALVATOR_EquipmentSlots/Cells")?.GetComponent<InventoryGrid>();
        private static Transform HudRoot => Hud.instance.m_rootObject.transform;

        private static Container Chest(params ItemDrop.ItemData[] items)
        {
            Container chest = GameStandIn.SpawnChest();
            s_chests.Add(chest);
            foreach (ItemDrop.ItemData item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        /// <summary>
        /// Each call toggles the lock on the cell at (x,y), so the tests call it twice to lock and
        /// then unlock.
        /// </summary>
        private static void Lock(int x, int y) =>
            Cell(InventoryGui.instance.m_playerGrid, x, y).transform.Find("JALVATOR_Lock").GetComponent<Button>().onClick.Invoke();

        // Reloads every plug-in with the given stand-ins added to the plugins folder and the named ones taken out, runs
        // the check, and reloads the usual set.
        private static void WithMods(string[] add, string[] remove, Action check)
        {
            // Removed plug-in files wait in this folder so the finally block can move them back.
            string aside = Path.Combine(Paths.GameRootPath, "aside");
            Directory.CreateDirectory(aside);
            Reload(() =>
            {
                // Added plug-ins are copied from extra-mods beside the test assembly, overwriting
                // any copy already in the plugins folder.
                foreach (string mod in add) File.Copy(Path.Combine(AppContext.BaseDirectory, "extra-mods", $"Mods.{mod}.dll"), Path.Combine(Paths.PluginPath, $"Mods.{mod}.dll"), true);
                foreach (string mod in remove) File.Move(Path.Combine(Paths.PluginPath, $"Mods.{mod}.dll"), Path.Combine(aside, $"Mods.{mod}.dll"), true);
            });
            try { check(); }
            finally
            {
                Reload(() =>
                {
                    // Restoring deletes the copied files and moves the set-aside ones back, so the
                    // second reload sees the usual set.
                    foreach (string mod in add) File.Delete(Path.Combine(Paths.PluginPath, $"Mods.{mod}.dll"));
                    foreach (string mod in remove) File.Move(Path.Combine(aside, $"Mods.{mod}.dll"), Path.Combine(Paths.PluginPath, $"Mods.{mod}.dll"), true);
                });
            }
        }

        private static void Reload(Action files)
        {
            // The chainloader's manager object is destroyed before the files change, so the
            // currently loaded plug-ins are taken down before the new set is started.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            files();
            // The chainloader keeps the assemblies it has loaded, so the parts' integrations would start where the last
            // load left them; they start afresh, as in a new game.
            foreach (Type type in new[] { typeof(EquipmentSlots.Plugin), typeof(ChestItemsHoverDisplay.Plugin) }.SelectMany(t => t.Assembly.GetTypes())
                .Where(t => t.Name.EndsWith("Host") || t == typeof(EquipmentSlots.Plugin)))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsInitOnly && !f.IsLiteral))
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            Chainloader.Start();
            // One frame lets the freshly started plug-ins run their first update before the check.
            GameStandIn.Frame();
        }

        [Fact]
        public void BetterArcheryQuiverIsHostedOnRow23()
        {
            using (Game.Setting(Archery, "Quiver", "Enable Quiver", "true"))
            {
                // With a quiver enabled, BetterArchery reports the equipment slots as present and
                // puts its quiver row on row 23.
                Assert.Equal(1, BetterArchery.BetterArchery.eaqsPresent);
                Assert.Equal(23, BetterArchery.BetterArchery.QuiverRowIndex);
                Assert.True(Me.EquipItem(Give(BetterArchery.BetterArchery.QuiverPrefab, 0, 0)));
                Open();
                Assert.NotNull(Cell(Cells, 2, 23));
                ItemDrop.ItemData arrows = Give("ArrowWood", 1, 0, 20);
                Me.EquipItem(arrows);
                // Arrows equipped with the quiver worn go to the quiver's first cell at (0,23).
                Assert.Equal(new Vector2i(0, 23), arrows.m_gridPos);
                BetterArchery.BetterArchery.QuiverRowIndex = 2;
                // The row is set to 2 and OnSpawned runs, which puts it back to 23.
                Me.OnSpawned();
                Assert.Equal(23, BetterArchery.BetterArchery.QuiverRowIndex);
            }
        }

        [Fact]
        public void BetterUiLeavesTheQuickSlotsAloneAndFollowsTheirHandle()
        {
            var betterUi = (BetterUI.BetterUI)Game.Plugin(BetterUi);
            var handle = (RectTransform)HudRoot.Find("JALVATOR_QuickSlots");
            Vector2 start = handle.anchoredPosition;
            GameStandIn.Frame();
            // BetterUI records an offset for the whole quick slot handle but none for the
            // individual slots.
            Assert.Contains("Custom:JALVATOR_QuickSlots", betterUi.barOffsets.Keys);
            Assert.DoesNotContain("Custom:JALVATOR_QuickSlot1", betterUi.barOffsets.Keys);

            using (Game.Setting(BetterUi, "HUD", "Moved elements", "JALVATOR_QuickSlots=10,5"))
            using (Game.Setting(Slots, "Hud", "Offset", "{\"x\":20,\"y\":0}"))
            {
                GameStandIn.Frame(2);
                // The BetterUI move of (10,5) and the plug-in's own offset of (20,0) add up to
                // (30,5) from the start position.
                Assert.Equal(start + new Vector2(30f, 5f), handle.anchoredPosition);
            }
        }

        [Fact]
        public void BetterUiStarsAndDurabilityColoursAreShownInThePanel()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 0, 0);
            helmet.m_quality = 3;
            helmet.m_durability = helmet.GetMaxDurability() / 2f;
            Me.EquipItem(helmet);
            using (Game.Setting(BetterUi, "Items", "Quality stars", "true"))
            using (Game.Setting(BetterUi, "Items", "Durability colours", "true"))
            {
                Open();

                InventoryElement cell = Cell(Cells, 0, 20);
                // Quality 3 becomes three stars, and half durability gives the bar colour (0.5,
                // 0.5, 0).
                Assert.Equal("<size=14>★★★</size>", cell.m_quality.text);
                Assert.Equal(BetterUI.BetterUI.StarColor, cell.m_quality.color);
                Assert.Equal(new Color(0.5f, 0.5f, 0f), cell.m_durability.m_barImage.color);
            }
        }

        [Fact]
        public void EpicLootMagicItemsWearTheirBackgroundInTheSlots()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 0, 0);
            helmet.m_customData[Rarity] = "Epic";
            Me.EquipItem(helmet);
            Me.EquipItem(Give("CapeDeerHide", 1, 0));
            Give("SwordIron", 0, 22).m_customData[Rarity] = "Rare";
            Open();

            InventoryElement magic = Cell(Cells, 0, 20), plain = Cell(Cells, 3, 20);
            // The magic background replaces the equipped marker on the magic helmet, while the
            // plain cape keeps its marker.
            Assert.False(magic.m_equiped.enabled);
            Assert.True(plain.m_equiped.enabled);
            Image background = magic.transform.Find("JALVATOR_MagicItem").GetComponent<Image>();
            Assert.True(background.gameObject.activeSelf);
            Assert.Same(EpicLoot.EpicLoot.GetMagicItemBgSprite(), background.sprite);
            Assert.Equal(new Color(0.7f, 0.3f, 1f), background.color);
            // The background sits directly below the icon among its siblings, so it draws behind
            // it.
            Assert.Equal(magic.m_icon.transform.GetSiblingIndex() - 1, background.transform.GetSiblingIndex());
            Assert.False(plain.transform.Find("JALVATOR_MagicItem")?.gameObject.activeSelf ?? false);
            // The Rare sword on the quick slot row gets EpicLoot's own background on the HUD quick
            // slot.
            Assert.True(HudRoot.Find("JALVATOR_QuickSlot1/Icon/EpicLoot_MagicBackground").gameObject.activeSelf);
        }

        [Fact]
        public void StoreNearbyLeavesTheSlotRowsAndLockedCells()
        {
            Chest(GameStandIn.CreateItem("Wood"));
            Give("Wood", 2, 1, 10);
            ItemDrop.ItemData quick = Give("Wood", 1, 22, 10), locked = Give("Wood", 3, 2, 10);
            Open();
            Lock(3, 2);

            // The deposit sends the unlocked wood at (2,1) to the chest; the second Lock call
            // unlocks (3,2) again.
            new LocalCraftFromStoragePrime.DepositOperation(Me).Run();
            Lock(3, 2);

            Assert.Equal(new[] { quick, locked }, Bag.GetAllItems());
        }

        [Fact]
        public void MultiUtilityOpensABeltCellPerExtraItem()
        {
            Open();
            // Without the setting there is no extra belt cell at (4,21).
            Assert.Null(Cell(Cells, 4, 21));

            using (Game.Setting(MultiUtility, "General", "MaxEquippedItems", "3"))
            {
                GameStandIn.Frame();
                // With three items allowed, cells (4,21) and (5,21) open and (6,21) does not.
                Assert.NotNull(Cell(Cells, 5, 21));
                Assert.Null(Cell(Cells, 6, 21));
                // Two belts put on from the hotbar's keys stay worn together through the equip passes.
                ItemDrop.ItemData first = Give("BeltStrength", 0, 0), second = Give("BeltStrength", 1, 0);
                Press(KeyCode.Alpha1);
                Press(KeyCode.Alpha2, 3);
                Assert.True(first.m_equipped && second.m_equipped);
                using (Game.Setting(MultiUtility, "General", "Enabled", "false"))
                {
                    GameStandIn.Frame();
                    // Turning the mod off inside the scope closes the extra belt cells again.
                    Assert.Null(Cell(Cells, 4, 21));
                }
            }
        }

        [Fact]
        public void QuickStackStoreLeavesTheSlotsAndItsBordersStillDraw()
        {
            Container chest = Chest(GameStandIn.CreateItem("Wood"), GameStandIn.CreateItem("ArrowWood", 100), GameStandIn.CreateItem("ArrowWood", 100));
            ItemDrop.ItemData quick = Give("Wood", 1, 22, 10), quiver = Give("ArrowWood", 0, 22, 10), ammo = Give("ArrowWood", 3, 21, 10);
            Give("Wood", 2, 1, 10);
            ItemDrop.ItemData favourite = Give("Stone", 1, 1);
            QuickStackStore.QuickStackStorePlugin.Favorites.Add(favourite);

            // QuickStack sends the wood at (2,1) to the chest, which then holds 11 wood. Restock
            // then tops the quick slot up from 10 to 21 and the quick slot arrows from 10 to 100.
            // The ammo at (3,21) stays at 10, and the favourite stone is kept.
            QuickStackStore.QuickStackStorePlugin.QuickStack(Me, chest);
            QuickStackStore.QuickStackStorePlugin.Restock(Me, chest);
            Open();

            Assert.Equal(new[] { quick, quiver, ammo, favourite }, Bag.GetAllItems());
            Assert.Equal(new[] { 21, 100, 10 }, new[] { quick.m_stack, quiver.m_stack, ammo.m_stack });
            // QuickStackStore's border is drawn on bag cell (1,1).
            Assert.True(Cell(InventoryGui.instance.m_playerGrid, 1, 1).transform.Find("QuickStackStore_Border").gameObject.activeSelf);
        }

        [Fact]
        public void EquipmentAndQuickSlotsKeepsPart003SwitchedOff()
        {
            // Without BetterUI, whose soft dependency could order Equipment and Quick Slots first by chance.
            WithMods(new[] { "EquipmentAndQuickSlots" }, new[] { "BetterUI" }, () =>
            {
                // No method is patched under the equipment slots guid.
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Slots));
                ItemDrop.ItemData helmet = Give("HelmetBronze", 2, 1);
                Me.EquipItem(helmet);
                Open();

                Assert.Null(Cells);
                // The panel is not built, and the equipped helmet stays at its bag position (2,1).
                Assert.Equal(new Vector2i(2, 1), helmet.m_gridPos);
            });
        }

        [Fact]
        public void EpicLootMagicItemWearsItsRarityInTheChestPreview()
        {
            ItemDrop.ItemData sword = GameStandIn.CreateItem("SwordIron");
            sword.m_customData[Rarity] = "Legendary";
            Me.m_hovering = Chest(GameStandIn.CreateItem("Wood", 12), sword).gameObject;
            GameStandIn.Frame();

            Transform grid = HudRoot.Find("JALVATOR_HoverInventoryPanel/Panel/Grid");
            // Slot1 holds the sword, because the wood was added to the chest first.
            Image magic = grid.Find("Slot1/MagicBackground").GetComponent<Image>();
            Assert.True(magic.gameObject.activeSelf);
            Assert.Same(EpicLoot.EpicLoot.GetMagicItemBgSprite(), magic.sprite);
            // The Legendary rarity gives the colour (1, 0.8, 0.2), and the background sits before
            // the icon among its siblings so it draws behind it.
            Assert.Equal(new Color(1f, 0.8f, 0.2f), magic.color);
            Assert.True(magic.transform.GetSiblingIndex() < grid.Find("Slot1/Icon").GetSiblingIndex());
            Assert.False(grid.Find("Slot0/MagicBackground").gameObject.activeSelf);
        }

        [Fact]
        public void PartsAreUnchangedWithoutTheOtherMods()
        {
            // Every default mod is moved aside, so only the two plug-ins under test load.
            WithMods(new string[0], LoadedMods, () =>
            {
                ItemDrop.ItemData helmet = Give("HelmetBronze", 0, 0);
                helmet.m_quality = 3;
                helmet.m_customData[Rarity] = "Epic";
                Me.EquipItem(helmet);
                Open();

                InventoryElement cell = Cell(Cells, 0, 20);
                // Without those mods the cell keeps the equipped marker and the plain quality
                // number, and has no magic background. There is also no quiver cell at (0,23) and
                // no extra belt cell at (4,21).
                Assert.True(cell.m_equiped.enabled);
                Assert.Null(cell.transform.Find("JALVATOR_MagicItem"));
                Assert.Equal("3", cell.m_quality.text);
                Assert.Null(Cell(Cells, 0, 23));
                Assert.Null(Cell(Cells, 4, 21));

                InventoryGui.instance.Hide();
                // A clone of the helmet goes into the chest, so the bag's item is not moved out of
                // the player's inventory.
                Me.m_hovering = Chest(helmet.Clone()).gameObject;
                GameStandIn.Frame();
                Assert.False(HudRoot.Find("JALVATOR_HoverInventoryPanel/Panel/Grid/Slot0/MagicBackground").gameObject.activeSelf);
            });
        }
    }
}
