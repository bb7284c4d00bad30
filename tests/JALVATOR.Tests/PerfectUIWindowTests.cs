/*
 * Tests the plug-in's windows over the game's skills, trophies, trophy hunt, achievements, journal
 * and pickup filter screens. The windows are opened through the game's own calls and worked with
 * simulated clicks, drags, key presses and gamepad buttons. Helpers send pointer events straight
 * to a transform and read the texts of active rows, so no raycasting or layout is needed except
 * where a drag uses positions. Dispose closes every window and clears all the player, profile,
 * filter and clock state the tests change, including the plug-in's saved order and fold keys in
 * the player's custom data.
 */
using System;
using System.Linq;
using JALVATOR.PerfectUI;
using JALVATOR.PerfectUI.Pins;
using JALVATOR.PerfectUI.Windows;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace JALVATOR.Tests
{
    // Part 001: the windows the plug-in puts over the game's own (skills, trophies, trophy hunt, achievements, journal,
    // pickup filter), opened the way the game opens them and worked with clicks, drags, keys and the gamepad.
    public class PerfectUIWindowTests : IDisposable
    {
        private const string Guid = "jalvator.perfectui";
        private static Player P => Player.m_localPlayer;
        private static InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// The world clock at the start, restored in Dispose after the time-of-day test moves it.
        /// </summary>
        private readonly double _clock;

        public PerfectUIWindowTests()
        {
            Game.Start();
            _clock = EnvMan.instance.m_totalSeconds;
        }

        public void Dispose()
        {
            // Turns gamepad mode off so the other tests use pointer input.
            ZInput.s_gamepadActive = false;
            PickupFilterScreen.Close();
            PickupFilter.Clear();
            PickupFilter.SetWhite(false);
            Gui.m_skillsDialog.OnClose();
            Gui.m_textsDialog.OnClose();
            Gui.m_achievementsPanel.OnCloseAchievementDetails();
            Gui.OnCloseAchievements();
            Gui.OnCloseTrophies();
            Gui.Hide();
            // Unpins whatever trophy and the Run skill the tests pinned, since toggling again
            // removes the pin.
            if (Pinned.Trophy != null) Pinned.ToggleTrophy(Pinned.Trophy);
            if (Pinned.IsPinned(Skills.SkillType.Run)) Pinned.Toggle(Skills.SkillType.Run);
            P.m_skills.m_skillData.Clear();
            P.m_trophies.Clear();
            P.GetSEMan().m_statusEffects.RemoveAll(se => se.m_name == "$se_rested");
            // Removes the skill order and trophy and hunt folds the windows keep under the
            // plug-in's keys in the player's custom data, so no test inherits them.
            foreach (string key in new[] { "skillorder", "trophyfolds", "huntfolds" }) P.m_customData.Remove("jalvator.perfectui." + key);
            PlayerProfile.PlayerStats stats = global::Game.instance.GetPlayerProfile().m_playerStats[0];
            stats.m_enemyStats[0].Remove("$enemy_deer");
            stats.m_enemyStats[0].Remove("$enemy_boar");
            stats.m_stats.Remove(PlayerStatType.Jumps);
            P.m_knownTexts.Remove("Beds");
            P.m_knownTexts.Remove("Fire");
            EnvMan.instance.m_totalSeconds = _clock;
            GameStandIn.Frame();
        }

        /// <summary>
        /// Sends a single click straight to the target's click handler, with no raycast, so the
        /// click lands even if the object is covered or not laid out.
        /// </summary>
        private static void Click(Transform target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => ExecuteEvents.Execute(target.gameObject, new PointerEventData(EventSystem.current) { button = button, clickCount = 1 }, ExecuteEvents.pointerClickHandler);

        private static string Text(Transform t, string path) => t.Find(path).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Reads the text at the given path in each active row only; hidden rows such as
        /// filtered-out entries are skipped.
        /// </summary>
        private static string[] Texts(Transform list, string path) => list.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => Text(t, path)).ToArray();
        private static string[] Lines(Transform list) => list.Cast<Transform>().Where(t => t.gameObject.activeSelf)
            .Select(t => string.Join(" ", t.GetComponentsInChildren<TMP_Text>().Select(x => x.text))).ToArray();
        /// <summary>
        /// The confirmation window the plug-in opens before a spoiler switch or a clear.
        /// </summary>
        private static Transform Ask => GameStandIn.Gui.Find(WindowKit.AskName);

        private static void Press(string button)
        {
            // The key bound to the named game button.
            KeyCode key = ZInput.s_buttons[button];
            Input.SetKey(key, true);
            // The key is held for one frame and released for one more, so the button registers one
            // press and one release.
            GameStandIn.Frame();
            Input.SetKey(key, false);
            GameStandIn.Frame();
        }

        [Fact]
        public void SkillsWindowShowsCardsPinsAndKeepsTheOrderDraggedTo()
        {
            P.m_skills.m_skillData.Clear();
            // Only these two skills are learnt: Swords at level 20 and Run at 5.
            P.m_skills.GetSkill(Skills.SkillType.Swords).m_level = 20;
            P.m_skills.GetSkill(Skills.SkillType.Run).m_level = 5;
            Gui.m_skillsDialog.Setup(P);
            Transform root = Gui.m_skillsDialog.transform.Find("JALVATOR_PerfectUI_Skills"), list = root.Find("Area/List");
            Transform swords = list.GetChild(0), run = list.GetChild(1);

            Assert.Equal(new[] { "Swords", "Run" }, Texts(list, "Name").Take(2));
            // The other 21 skills of the 23 are unlearnt and show only as "???", matching "2 / 23"
            // in the summary.
            Assert.Equal(Enumerable.Repeat("???", 21), Texts(list, "Name").Skip(2));
            Assert.Equal("Learnt  <color=#EEE4D2>2 / 23</color>", Text(root, "Summary/Learnt"));
            // A right click selects the card, filling the info panel, and pins the skill.
            Click(run, PointerEventData.InputButton.Right);
            Assert.Equal(("Run", "Run faster, tire slower."), (Text(root, "Info/Name"), Text(root, "Info/Text")));
            Assert.True(run.Find("Pinned").gameObject.activeSelf);

            // The canvas lays the cards out before the player drags one onto another.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)list);
            var drag = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = run.position };
            ExecuteEvents.Execute(run.gameObject, drag, ExecuteEvents.beginDragHandler);
            drag.position = swords.position;
            ExecuteEvents.Execute(run.gameObject, drag, ExecuteEvents.dragHandler);
            // Dragging Run onto Swords goes through the begin, drag and end handlers with the
            // positions of the two cards.
            ExecuteEvents.Execute(run.gameObject, drag, ExecuteEvents.endDragHandler);
            // Setting the dialog up again shows that the new order is kept, since it is read back
            // from the player's saved order.
            Gui.m_skillsDialog.Setup(P);
            Assert.Equal(new[] { "Run", "Swords" }, Texts(list, "Name").Take(2));
        }

        [Fact]
        public void TrophiesWindowFoldsBiomesShowsLoreTracksAndSwitchesSpoilers()
        {
            // Spoilers start off, so trophies not yet found show as "???".
            using (Game.Setting(Guid, "Windows", "ShowSpoilers", "false"))
            {
                P.m_trophies.Add("TrophyDeer");
                Gui.Show(null);
                Gui.OnOpenTrophies();
                Transform root = Gui.m_trophiesPanel.transform.Find("JALVATOR_PerfectUI_Trophies"), list = root.Find("Area/List");
                // The second biome, which starts folded.
                Transform forest = list.GetChild(1);

                Assert.Equal(new[] { "Meadows", "Black Forest" }, Texts(list, "Heading/Name"));
                // Meadows has one of its three trophies (the deer added above); Black Forest has
                // none of its one.
                Assert.Equal(new[] { "1 / 3", "0 / 1" }, Texts(list, "Heading/Count"));
                Assert.Equal(new[] { "???", "Deer", "???" }, Texts(list.GetChild(0).Find("Tiles"), "Name"));
                Assert.False(forest.Find("Tiles").gameObject.activeSelf);
                Click(forest.Find("Heading"));
                Assert.True(forest.Find("Tiles").gameObject.activeSelf);
                Gui.OnCloseTrophies();
                Gui.OnOpenTrophies();
                // Reopening the window keeps the biome unfolded, since folds are saved with the
                // player.
                Assert.True(list.GetChild(1).Find("Tiles").gameObject.activeSelf);

                Transform deer = list.GetChild(0).Find("Tiles").GetChild(1);
                Click(deer);
                Assert.Equal(("Deer", "The deer's antlers, shed in the meadows."), (Text(root, "Info/Name"), Text(root, "Info/Text")));
                Click(deer, PointerEventData.InputButton.Right);
                Assert.True(deer.Find("Pinned").gameObject.activeSelf);
                Assert.Equal("TrophyDeer", Pinned.Trophy);

                // Switching spoilers first opens the confirmation window and changes nothing until
                // it is answered.
                Click(root.Find("Spoilers"));
                Assert.Equal(new[] { "???", "Deer", "???" }, Texts(list.GetChild(0).Find("Tiles"), "Name"));
                Click(Ask.Find("Window/Yes"));
                // After the confirmation, all Meadows trophies show their names.
                Assert.Equal(new[] { "Boar", "Deer", "Eikthyr" }, Texts(list.GetChild(0).Find("Tiles"), "Name"));
            }
        }

        [Fact]
        public void TrophyHuntListsDroppersAndOddsSearchesGroupsByBiomeAndTracks()
        {
            // Sorts the hunt list by trophy name.
            using (Game.Setting(Guid, "Windows", "TrophyHuntOrder", "Name"))
            {
                Gui.Show(null);
                Gui.OnOpenTrophies();
                Click(Gui.m_trophiesPanel.transform.Find("JALVATOR_PerfectUI_Trophies/Hunt"));
                Transform hunt = Gui.m_trophiesPanel.transform.Find("JALVATOR_PerfectUI_TrophyHunt"), list = hunt.Find("Area/List");

                Assert.Equal(new[] { "Boar", "Deer", "Greydwarf" }, Texts(list, "Name"));
                Assert.Equal(new[] { "Dropped by: Boar", "Dropped by: Deer", "Dropped by: Greydwarf" }, Texts(list, "Who"));
                Assert.Equal(new[] { "Drop chance: 15%", "Drop chance: 50%", "Drop chance: 5%" }, Texts(list, "Odds"));
                // Setting the search text filters at once, and "grey" matches Greydwarf regardless
                // of case.
                hunt.Find("JALVATOR_PerfectUI_HuntSearch").GetComponent<TMP_InputField>().text = "grey";
                Assert.Equal(new[] { "Greydwarf" }, Texts(list, "Name"));
                // Grouping by biome leaves only the heading of the biome whose rows match the
                // search.
                Click(hunt.Find("ByBiome"));
                Assert.Equal(new[] { "Black Forest" }, Texts(list, "Heading/Name"));
                Click(list.GetChild(1).Find("Rows/Trophy"));
                // With no kill yet, the info text gives the odds with a hint to kill one to start
                // the count.
                Assert.Equal("Dropped by: Greydwarf\n<color=#E9A53C>Drop chance: 5%   ·   Kill one to start the count</color>", Text(hunt, "Info/Text"));
                // The info button tracks the selected trophy by pinning it.
                Click(hunt.Find("Info/Button"));
                Assert.Equal("TrophyGreydwarf", Pinned.Trophy);
                Assert.Equal("Tracking: <color=#EEE4D2>Greydwarf</color>   ·   <color=#EEE4D2>Drop chance: 5%</color>", Text(hunt, "Summary/Tracking"));
            }
        }

        [Fact]
        public void AchievementsWindowListsByDifficultyAndDetailsGroupKillsByBiome()
        {
            PlayerProfile.PlayerStats stats = global::Game.instance.GetPlayerProfile().m_playerStats[0];
            // Kill counts in the profile's enemy stats: two deer and one boar.
            stats.m_enemyStats[0]["$enemy_deer"] = 2f;
            stats.m_enemyStats[0]["$enemy_boar"] = 1f;
            Gui.Show(null);
            Gui.OnOpenAchievements();
            Transform root = Gui.m_achievementsPanel.transform.Find("JALVATOR_PerfectUI_Achievements"), list = root.Find("Area/List");

            // Entries are listed by difficulty; the second is secret and has no "More" marker.
            Assert.Equal(new[] { "Meadow hunter", "Secret" }, Texts(list, "Name"));
            Assert.False(list.GetChild(1).Find("More").gameObject.activeSelf);
            Click(list.GetChild(0));
            // One frame lets the details panel open before it is read.
            GameStandIn.Frame();
            Transform details = Gui.m_achievementsPanel.m_achievementDetails.transform;
            Assert.Equal("Meadow hunter", Text(details, "JALVATOR_Details/Name"));
            // The details group the kills under their biome: the heading counts one of its two
            // entries met, the deer entry shows 2 of 2, and the other entry stays hidden with only
            // its needed count.
            Assert.Equal(new[] { "Meadows 1 / 2", "Deer 2 / 2", "??? ? / 3" }, Lines(Gui.m_achievementsPanel.m_achievementDetailsListRoot));
        }

        [Fact]
        public void JournalShowsEffectsTimeMessagesSearchableKnowledgeAndStatistics()
        {
            // A rested effect 90 s into its 600 s, so 510 s remain, which the journal shows as
            // "8:30".
            var rested = ScriptableObject.CreateInstance<SE_Stats>();
            rested.name = "Rested";
            rested.m_name = "$se_rested";
            rested.m_ttl = 600f;
            rested.m_time = 90f;
            P.GetSEMan().AddStatusEffect(rested);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "The wind howls");
            P.m_knownTexts["Beds"] = "Sleep in a bed to skip the night.";
            P.m_knownTexts["Fire"] = "A fire keeps you warm.";
            global::Game.instance.IncrementPlayerStat(PlayerStatType.Jumps, 3f);
            Gui.m_textsDialog.Setup(P);
            Transform root = Gui.m_textsDialog.transform.Find("JALVATOR_PerfectUI_Journal"), list = root.Find("Area/List");

            Assert.Equal(("Rested", "8:30"), (Text(list.GetChild(0), "Head/Name"), Text(list.GetChild(0), "Head/Value")));
            // Each tab button replaces what the list shows; the first row then holds the latest
            // top-left message.
            Click(root.Find("Messages"));
            Assert.Equal("The wind howls", Text(list.GetChild(0), "Head/Name"));
            Click(root.Find("Knowledge"));
            // The knowledge search keeps only entries whose text matches "bed", i.e. "Beds".
            root.Find("JALVATOR_PerfectUI_JournalSearch").GetComponent<TMP_InputField>().text = "bed";
            Assert.Equal(new[] { "Beds" }, Texts(list, "Head/Name"));
            Click(root.Find("Stats"));
            Assert.Equal("Statistics", Lines(list)[0]);
            // The statistics tab starts with its heading and lists the three jumps recorded above.
            Assert.Contains("Jumps 3", Lines(list));
        }

        [Fact]
        public void PickupFilterWindowSwitchesModeSearchesTogglesAndClearsAfterAsking()
        {
            Gui.Show(null);
            GameStandIn.Frame();
            // The pickup filter button sits next to the game's PvP toggle in the inventory.
            Click(Gui.m_pvp.transform.parent.Find("JALVATOR_PerfectUI_PickupFilter"));
            Transform window = Gui.transform.Find("JALVATOR_PerfectUI_PickupFilter/Window");

            Click(window.Find("White"));
            // The White button both turns the filter on and puts it in white-list mode.
            Assert.True(PickupFilter.On && PickupFilter.White);
            window.Find("JALVATOR_PerfectUI_PickupSearch").GetComponent<TMP_InputField>().text = "resin";
            Assert.Equal(new[] { "Resin" }, Texts(window.Find("Area/List"), "Name"));
            Click(window.Find("Area/List/Item"));
            // Clicking the item's row adds it to the filter.
            Assert.True(PickupFilter.Contains("Resin"));
            Click(window.Find("Clear"));
            // Clear first asks for confirmation; the filter keeps its item until Yes is clicked.
            Assert.True(PickupFilter.Contains("Resin"));
            Click(Ask.Find("Window/Yes"));
            Assert.Equal(0, PickupFilter.Count);
        }

        [Fact]
        public void GamepadMovesFocusPressesWithAAndClosesWithB()
        {
            ZInput.s_gamepadActive = true;
            Gui.Show(null);
            Gui.m_textsDialog.Setup(P);
            Transform root = Gui.m_textsDialog.transform.Find("JALVATOR_PerfectUI_Journal");
            GameStandIn.Frame();

            // Focus moves right from the first tab, and A presses the focused button, opening the
            // messages tab.
            Press("JoyDPadRight");
            Press("JoyButtonA");
            Assert.Equal("Messages", Text(root, "Title"));
            Press("JoyButtonB");
            // B closes the topmost window only: first the journal, then skills, then trophies.
            Assert.False(Gui.m_textsDialog.gameObject.activeSelf);
            Gui.m_skillsDialog.Setup(P);
            Press("JoyButtonB");
            Gui.OnOpenTrophies();
            Press("JoyButtonB");
            // After the three presses, all windows are closed but the inventory stays open.
            Assert.True(!Gui.m_skillsDialog.gameObject.activeSelf && !Gui.m_trophiesPanel.activeSelf && InventoryGui.IsVisible());
        }

        [Fact]
        public void WindowsMaterialsFollowTheTimeOfDay()
        {
            // 10.5 day lengths puts the clock halfway through a day.
            EnvMan.instance.m_totalSeconds = EnvMan.instance.m_dayLengthSec * 10.5;
            Gui.m_skillsDialog.Setup(P);
            Material material = Gui.m_skillsDialog.transform.Find("JALVATOR_PerfectUI_Skills").GetComponent<Image>().material;
            GameStandIn.Frame();
            // The window uses a material of the plug-in's own, whose colour one frame later is
            // white at this time.
            Assert.StartsWith("JALVATOR.PerfectUI.lit_", material.name);
            Assert.Equal(Color.white, material.color);
            // At a whole number of days the colour changes to a tint, read after one more frame.
            EnvMan.instance.m_totalSeconds = EnvMan.instance.m_dayLengthSec * 11.0;
            GameStandIn.Frame();
            Assert.Equal(new Color(0.87f, 0.95f, 1.1f, 1f), material.color);
        }
    }
}
