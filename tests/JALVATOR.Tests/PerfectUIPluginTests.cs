/*
 * Tests the plug-in as a whole: unloading it, showing its texts in the game's language, stepping
 * aside for other mods, and a drag-sweep out of its cooking window. Each test starts the game
 * through Game.Start and snapshots the inventory and mouse position. Dispose then puts the shared
 * game state back (language, held keys, hover, build pieces, inventory, objects made) so the next
 * test starts clean. The unload test compares sorted scene snapshots taken before loading and
 * after unloading, with the same stretch of play run each time. It always reloads the plug-in so
 * the other tests find it loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using JALVATOR.PerfectUI;
using TMPro;
using UnityEngine;
using Xunit;

namespace JALVATOR.Tests
{
    // Part 001 as a whole: its texts in the game's language, unloading it, and its ways with the other mods (UIOverhaul,
    // ComfortMe, Mouse Tweaks).
    public class PerfectUIPluginTests : IDisposable
    {
        /// <summary>
        /// The plug-in id used to find, unload and reload the plug-in.
        /// </summary>
        private const string Guid = "jalvator.perfectui";
        /// <summary>
        /// Objects a test creates; Dispose destroys them all.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Items carried when the test began, so Dispose removes only what the test added.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _carried;
        /// <summary>
        /// Captured when the test object is built, so Dispose can put the pointer back after tests
        /// move it.
        /// </summary>
        private readonly Vector3 _mouse = Input.mousePosition;

        public PerfectUIPluginTests()
        {
            Game.Start();
            _carried = Me.GetInventory().GetAllItems().ToList();
        }

        public void Dispose()
        {
            Localization.instance.SetLanguage("English");
            // Releases every key the tests hold down, so no press carries into the next test.
            foreach (KeyCode key in new[] { KeyCode.E, KeyCode.LeftShift, KeyCode.Mouse0 }) Input.SetKey(key, false);
            Input.mousePosition = _mouse;
            Me.m_hovering = null;
            Me.m_buildPieces = null;
            InventoryGui.instance.Hide();
            // ToList fixes the set of added items before removing any, since RemoveItem changes
            // the list being enumerated.
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().Except(_carried).ToList()) Me.GetInventory().RemoveItem(item);
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            // Destroy only takes effect at the end of a frame, so one frame runs before the next
            // test starts.
            GameStandIn.Frame();
        }

        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// DestroyImmediate tears the plug-in component down at once, not at the end of the frame,
        /// so the scene can be read right after.
        /// </summary>
        private static void Unload() => UnityEngine.Object.DestroyImmediate(Game.Plugin(Guid));

        // As the chainloader loads it: the plug-in added to its manager object (Awake runs) and known as its instance.
        private static void Load() => typeof(PluginInfo).GetProperty("Instance").SetValue(Chainloader.PluginInfos[Guid], Chainloader.ManagerObject.AddComponent(typeof(PerfectUIPlugin)));

        // Every object of the scene with its components and what they show.
        private static List<string> Scene()
        {
            // Lines have the forms "path", "path : Type" and "path : Type.Property = value", which
            // makes any added, missing or changed object show up as a line of its own.
            var lines = new List<string>();
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                string path = go.name;
                // Builds the full hierarchy path by walking up the parents, e.g.
                // "Hud/root/Minimap".
                for (Transform t = go.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                lines.Add(path + (go.activeSelf ? "" : " (off)"));
                foreach (Component c in go.GetComponents<Component>())
                {
                    Type type = c.GetType();
                    lines.Add(path + " : " + type.Name);
                    // Only components from the assembly that defines GameObject have their
                    // properties read; for all others just the type name is listed.
                    if (type.Assembly != typeof(GameObject).Assembly) continue;
                    foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        // GetSetMethod() with no arguments returns only a public setter, so
                        // properties with non-public setters are skipped along with indexers and
                        // read-only ones.
                        if (!p.CanWrite || p.GetIndexParameters().Length > 0 || p.GetSetMethod() == null) continue;
                        object v;
                        // Some getters throw in this state; such properties are left out, not
                        // allowed to fail the snapshot.
                        try { v = p.GetValue(c); } catch { continue; }
                        // Collections are skipped and strings kept, since a string is also
                        // IEnumerable.
                        if (v is System.Collections.IEnumerable && !(v is string)) continue;
                        // Unity's overloaded == reports destroyed objects as null, so a reference
                        // to one is written as "null"; other references are written by name so the
                        // lines stay comparable.
                        lines.Add(path + " : " + type.Name + "." + p.Name + " = " + (v is UnityEngine.Object o ? (o == null ? "null" : o.name) : v));
                    }
                }
            }
            // Ordinal sorting makes the list independent of the order FindObjectsOfTypeAll returns
            // objects in.
            lines.Sort(StringComparer.Ordinal);
            return lines;
        }

        // A stretch of play: the HUD and the map, a message and a hit, the hammer menu, the inventory at a workbench with
        // the skills, journal and trophies windows.
        private static void Play(SkillsDialog skills)
        {
            // Each group of frames lets the HUD and the windows react before the next step.
            GameStandIn.Frame(3);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_added $item_wood");
            DamageText.instance.ShowText(HitData.DamageModifier.Normal, Me.transform.position, 5f);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            GameStandIn.Frame(3);
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            var hammer = new GameObject("hammer").AddComponent<PieceTable>();
            // The build menu is shown for this table, which is set as the player's build pieces
            // while it is open.
            Me.m_buildPieces = hammer;
            Hud.instance.m_buildUi.Show(hammer);
            GameStandIn.Frame(3);
            Hud.instance.m_buildUi.Hide();
            Me.m_buildPieces = null;
            CraftingStation station = GameStandIn.SpawnCraftingStation("piece_workbench");
            // Interacting with the workbench opens the inventory at the station, where the skills,
            // journal and trophies windows are then opened.
            station.Interact(Me, false, false);
            GameStandIn.Frame(3);
            skills.Setup(Me);
            InventoryGui.instance.m_textsDialog.Setup(Me);
            InventoryGui.instance.OnOpenTrophies();
            GameStandIn.Frame();
            InventoryGui.instance.OnCloseTrophies();
            InventoryGui.instance.m_textsDialog.OnClose();
            skills.OnClose();
            InventoryGui.instance.Hide();
            // Clears the station first, because the station object is destroyed just after.
            Me.m_currentStation = null;
            UnityEngine.Object.Destroy(station.gameObject);
            UnityEngine.Object.Destroy(hammer.gameObject);
            // Many frames pass so destroyed objects are gone and what was shown can run its course
            // before the caller reads the scene.
            GameStandIn.Frame(100);
        }

        private static T Panel<T>(string name) where T : Component
        {
            // A RectTransform is given at creation so the panel is a UI object from the start.
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new panel's local layout values when it is placed
            // under the GUI root.
            go.transform.SetParent(GameStandIn.Gui, false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void UnloadingRemovesWhatItAddedAndRestoresWhatItRestyled()
        {
            MessageHud messages = MessageHud.instance;
            try
            {
                // Starts with the plug-in unloaded, so the first snapshot shows the game without
                // it.
                Unload();
                // The centre message and the skills window of a new game session, as the game builds them.
                _made.Add(Panel<MessageHud>("MessageHud").gameObject);
                SkillsDialog skills = Panel<SkillsDialog>("Skills");
                _made.Add(skills.gameObject);
                // A quick slot of part 003 just over the large map, where part 001 moves it from.
                Transform slot = Hud.instance.m_rootObject.transform.Find("JALVATOR_QuickSlot1");
                Transform map = slot.parent.Find("Minimap");
                slot.SetSiblingIndex(map.GetSiblingIndex() + 1);
                int place = slot.GetSiblingIndex();
                // The same stretch of play runs without the plug-in and with it, so the two
                // snapshots differ only by what the plug-in leaves behind.
                Play(skills);
                List<string> before = Scene();
                Load();
                Play(skills);
                // With the plug-in loaded, the slot no longer sits where it was placed.
                Assert.NotEqual(place, slot.GetSiblingIndex());
                // Another part of the HUD puts it just over the map again (from before the map, that is the map's index), and
                // part 001 moves it under once more.
                slot.SetSiblingIndex(map.GetSiblingIndex());
                // One second of engine time lets the plug-in notice the slot's new place and move
                // it again.
                EngineLoop.Step(1f);
                Assert.NotEqual(place, slot.GetSiblingIndex());
                Unload();
                List<string> after = Scene();
                // After unloading, the slot is back at the index it had before the plug-in moved
                // it.
                Assert.Equal(place, slot.GetSiblingIndex());
                // On a mismatch, the failure message lists up to 40 differing lines, "+ " for
                // lines only after unloading and "- " for lines only before.
                Assert.True(before.SequenceEqual(after), string.Join("\n", after.Except(before).Select(l => "+ " + l).Concat(before.Except(after).Select(l => "- " + l)).Take(40)));
                Assert.Equal(Quaternion.identity, Hud.instance.m_crosshair.transform.localRotation);
                // No component from the plug-in's assembly may survive, and no object named with
                // its prefixes or "JALVATOR_Unloaded".
                Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Component>(), c => c.GetType().Assembly == typeof(PerfectUIPlugin).Assembly || c.name.StartsWith("JALVATOR_PerfectUI") || c.name == "JALVATOR_Unloaded");
            }
            finally
            {
                // Puts back the MessageHud the other tests use, whatever the panel made of the
                // static instance.
                MessageHud.instance = messages;
                // Reloads the plug-in if the test stopped while it was unloaded, so the other
                // tests find it loaded.
                if (Game.Plugin(Guid) == null) Load();
                GameStandIn.Frame();
            }
        }

        [Fact]
        public void TextsShowInTheGamesLanguageAndNoLanguageIsShort()
        {
            // Check returning null is taken as no language missing any of the plug-in's texts.
            Assert.Null(Translations.Check());
            Localization.instance.SetLanguage("German");
            GameStandIn.Frame();
            // One frame after the switch, the map weather label already shows the German text.
            Assert.Equal("Klar", Minimap.instance.m_smallRoot.transform.Find("JALVATOR_PerfectUI_MapWeather/Text").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void StepsAsideWhereUIOverhaulTakesAWindowOverAndWhileComfortMeIsOn()
        {
            // Part 001 looks a mod up again at most every 5 s (the mods may have been reloaded just now).
            EngineLoop.Step(5f);
            // The skills window of a new game session.
            SkillsDialog skills = Panel<SkillsDialog>("Skills");
            // Destroyed in Dispose like every other object the test makes.
            _made.Add(skills.gameObject);
            using (Game.Setting("jalvator.uioverhaul", "Inventory", "ReplaceSkills", "true"))
                skills.Setup(Me);
            // While that setting is on, Setup leaves the dialog with only its own frame: the
            // plug-in adds no window.
            Assert.Equal(new[] { "SkillsFrame" }, skills.transform.Cast<Transform>().Select(t => t.name));
            skills.Setup(Me);
            // With the setting back, the same Setup call builds the plug-in's skills window.
            Assert.NotNull(skills.transform.Find("JALVATOR_PerfectUI_Skills"));

            Me.m_buildPieces = new GameObject("hammer").AddComponent<PieceTable>();
            _made.Add(Me.m_buildPieces.gameObject);
            // The room comfort pin is read through the plug-in's pin root; its alpha shows whether
            // the pin is visible.
            CanvasGroup room = JALVATOR.PerfectUI.Pins.PinHost.Root.Find("JALVATOR_PerfectUI_RoomComfort").GetComponent<CanvasGroup>();
            using (Game.Setting("modauthor.comfortme", "General", "Enabled", "true"))
            {
                GameStandIn.Frame();
                // While that mod is enabled the pin is hidden, and it shows again one frame after
                // the setting is put back.
                Assert.Equal(0f, room.alpha);
            }
            GameStandIn.Frame();
            Assert.Equal(1f, room.alpha);
        }

        [Fact]
        public void MouseTweaksSweepTakesWhatItCrossesOutOfTheCookingWindow()
        {
            var go = new GameObject("piece_cookingstation");
            // The object stays inactive while its components are added, so their Awake runs only
            // on activation, when ZNetView is already there for the station.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            CookingStation station = go.AddComponent<CookingStation>();
            go.transform.position = Me.transform.position + Vector3.forward;
            go.SetActive(true);
            _made.Add(go);
            // Fills two slots with finished meat for the sweep to take.
            for (int i = 0; i < 2; i++) station.SetSlot(i, "CookedMeat", 30f, CookingStation.Status.Done, false, 0L);
            // The count before the sweep; the test expects exactly two more afterwards.
            int meat = Me.GetInventory().CountItems("$item_boar_meat_cooked");
            Me.m_hovering = go;
            Input.SetKey(KeyCode.E, true);
            // Holding the use key over the hovered station for 30 frames opens the plug-in's
            // cooking window.
            GameStandIn.Frame(30);
            Input.SetKey(KeyCode.E, false);
            // Finds the cooking window wherever it sits under the inventory GUI.
            Transform cells = InventoryGui.instance.transform.GetComponentsInChildren<Transform>().First(t => t.name == "JALVATOR_PerfectUI_Cooking").Find("Cells");

            // Mouse Tweaks' Move & Drop key and the left button held while the mouse crosses both cells.
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.Mouse0, true);
            foreach (string cell in new[] { "Slot0", "Slot1" })
            {
                var rect = (RectTransform)cells.Find(cell);
                // Moves the pointer to each cell's centre in world space, one frame per cell,
                // while the button and key stay held.
                Input.mousePosition = rect.TransformPoint(rect.rect.center);
                GameStandIn.Frame();
            }
            station.GetSlot(0, out string first, out _, out _, out _);
            station.GetSlot(1, out string second, out _, out _, out _);
            // Both slots end empty, and the inventory gains the two pieces of meat.
            Assert.Equal(("", ""), (first, second));
            Assert.Equal(meat + 2, Me.GetInventory().CountItems("$item_boar_meat_cooked"));
        }
    }
}
