/*
 * Binds the mod's settings to a BepInEx ConfigFile and exposes them as static members that the
 * rest of the program reads. Bind must run once before anything is read. Crafting settings are
 * wrapped so that one master Crafting switch can turn them all off without losing their stored
 * values. Several window switches also turn off when the plugin under UIOverhaulGuid already
 * restyles that window, and the Comfort row turns off when the plugin under ComfortMeGuid is
 * active. Those plugins are found by GUID through a cache that retries at most every five seconds,
 * and some setting changes at once refresh or remove the part of the UI they control.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// All state is static and lives for the whole process. Bind fills every entry and wrapper
    /// field below, so reading a property or a wrapper's Value before Bind has run throws a
    /// NullReferenceException.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Find looks up this GUID, and UIOverhaulHas reads that plugin's own ConfigFile. A section
        /// or key that plugin does not have counts as on there.
        /// </summary>
        private const string UIOverhaulGuid = "jalvator.uioverhaul";
        /// <summary>
        /// GUID of the plugin whose active state switches the Comfort row off through ComfortMeOn.
        /// </summary>
        private const string ComfortMeGuid = "examplemaker.comfortme";

        /// <summary>
        /// True only when the local Comfort entry is on and ComfortMeOn is false. With the entry on
        /// and that plugin found, its component enabled and its General/Enabled on or absent, this
        /// gives false. Every read can reach Find, which is cached and throttled.
        /// </summary>
        internal static bool Comfort =>
            _comfort.Value && !ComfortMeOn();

        /// <summary>
        /// Members typed as a plain ConfigEntry are read exactly as stored. Only the CraftingSwitch
        /// and CraftingOrder members below depend on the Crafting master switch.
        /// </summary>
        internal static ConfigEntry<bool> PickupFilterOn;
        internal static ConfigEntry<bool> AmmoToSlot;
        internal static ConfigEntry<HuntSort> TrophyHuntOrder;
        internal static ConfigEntry<bool> HotbarKeys;
        internal static ConfigEntry<KeyboardShortcut> PickupBlackKey;
        internal static ConfigEntry<KeyboardShortcut> PickupWhiteKey;

        /// <summary>
        /// Read-only view of one crafting entry. Callers reach the entry only through Value, so the
        /// master switch is applied on every read. SettingChanged is subscribed on the underlying
        /// entry in Bind, because the wrapper does not expose it.
        /// </summary>
        internal sealed class CraftingSwitch
        {
            private readonly ConfigEntry<bool> _entry;

            internal CraftingSwitch(ConfigEntry<bool> entry) { _entry = entry; }

            internal bool Value
            {
                // True only while both the master Crafting entry and this entry are on. Switching
                // the master off hides the feature while its own stored value stays untouched.
                // _crafting is read on each call, so a master change shows at once without
                // rebuilding the wrapper.
                get { return ModConfig._crafting.Value && _entry.Value; }
            }
        }

        /// <summary>
        /// The same wrapping for the recipe order. A stored Name reads as Name while Crafting is on
        /// and as Vanilla while it is off, and the stored value is kept for when Crafting comes
        /// back on.
        /// </summary>
        internal sealed class CraftingOrder
        {
            private readonly ConfigEntry<RecipeSort> _entry;

            internal CraftingOrder(ConfigEntry<RecipeSort> entry) { _entry = entry; }

            internal RecipeSort Value
            {
                get { return ModConfig._crafting.Value ? _entry.Value : RecipeSort.Vanilla; }
            }
        }

        /// <summary>
        /// These four switches are private so that callers go through Skills, Trophies,
        /// Achievements and Journal, which also check the plugin under UIOverhaulGuid.
        /// </summary>
        private static ConfigEntry<bool> _skills;
        private static ConfigEntry<bool> _trophies;
        private static ConfigEntry<bool> _achievements;
        private static ConfigEntry<bool> _journal;

        internal static ConfigEntry<bool> DayNightLighting;

        internal static ConfigEntry<bool> ShowSpoilers;

        /// <summary>
        /// The master switch read by every CraftingSwitch and CraftingOrder. It is private, so
        /// outside code only meets it through those wrappers.
        /// </summary>
        private static ConfigEntry<bool> _crafting;
        internal static CraftingSwitch ShowGroups;
        internal static CraftingSwitch ShowGroupCounts;
        internal static CraftingSwitch AutoRepair;
        internal static CraftingOrder RecipesSort;
        internal static CraftingSwitch Search;
        internal static CraftingSwitch CategoryColumn;
        internal static CraftingSwitch OnlyAvailableButton;
        internal static CraftingSwitch CraftAmountField;
        internal static CraftingSwitch CraftableCounts;
        internal static CraftingSwitch CraftingNewMarks;
        internal static CraftingSwitch UpgradeDifferences;
        internal static CraftingSwitch GamepadControls;
        internal static CraftingSwitch PinRecipes;
        internal static CraftingSwitch FoodSortButtons;
        /// <summary>
        /// FoodSort is a plain entry and is not gated by the master switch. Its changes still call
        /// RefreshCrafting from Bind.
        /// </summary>
        internal static ConfigEntry<FoodSortBy> FoodSort;

        // Pins: which parts of the pin display are on
        internal static ConfigEntry<bool> PinSkills;
        internal static ConfigEntry<bool> PinBuilds;
        internal static ConfigEntry<bool> PinTrophy;
        internal static ConfigEntry<bool> PinsHideAtHelm;
        internal static ConfigEntry<bool> TrophyZoneOnMap;
        internal static ConfigEntry<bool> RightClickUnpin;
        internal static ConfigEntry<bool> TrackByRightClick;
        internal static ConfigEntry<bool> TrackByUse;

        internal static ConfigEntry<bool> CreaturePlate;
        internal static ConfigEntry<FoodDisplay> CreatureFood;
        internal static ConfigEntry<float> CreaturePlateRange;
        internal static ConfigEntry<float> CreatureAimSeconds;
        internal static ConfigEntry<float> CreatureAimTolerance;

        internal static ConfigEntry<float> SkillOffsetX;
        internal static ConfigEntry<float> SkillOffsetY;
        internal static ConfigEntry<float> TrophyOffsetX;
        internal static ConfigEntry<float> TrophyOffsetY;

        internal static ConfigEntry<bool> BuildNewMarks;
        internal static ConfigEntry<MarkClear> BuildNewMarksClear;
        /// <summary>
        /// Private so that readers go through Comfort, which adds the ComfortMeGuid check.
        /// </summary>
        private static ConfigEntry<bool> _comfort;
        internal static ConfigEntry<bool> ComfortChips;
        internal static ConfigEntry<bool> ComfortGlow;
        internal static ConfigEntry<bool> RoomPanel;

        internal static ConfigEntry<bool> KeepMessageLog;
        internal static ConfigEntry<bool> SkillsOneColumn;
        internal static ConfigEntry<int> MessageLogSize;
        internal static ConfigEntry<float> CrosshairRotation;
        internal static ConfigEntry<bool> CenterMessages;
        internal static ConfigEntry<bool> CenterIcon;
        internal static ConfigEntry<bool> SkillUpInCenter;
        internal static ConfigEntry<bool> SkillUpLevelSlam;
        internal static ConfigEntry<bool> SkillUpWaitForCalm;
        internal static ConfigEntry<bool> NotEnoughText;
        internal static ConfigEntry<float> SkillUpIconSeconds;
        internal static ConfigEntry<float> SkillUpSeconds;
        internal static ConfigEntry<float> SkillUpCalmRange;
        internal static ConfigEntry<bool> PickupList;
        internal static ConfigEntry<bool> PickupNewItems;
        internal static ConfigEntry<bool> PickupOtherMessages;
        internal static ConfigEntry<bool> PickupTimerLine;
        internal static ConfigEntry<bool> PickupTotal;
        internal static ConfigEntry<bool> TeleportEffect;
        internal static ConfigEntry<bool> PortalView;
        internal static ConfigEntry<bool> EffectSkillGain;
        internal static ConfigEntry<int> PickupRows;
        internal static ConfigEntry<int> NewItemRows;
        internal static ConfigEntry<float> PickupSeconds;
        internal static ConfigEntry<float> NewItemSeconds;
        internal static ConfigEntry<bool> Compass;
        internal static ConfigEntry<bool> CompassPins;
        internal static ConfigEntry<bool> CompassHideInMenus;
        internal static ConfigEntry<float> CompassPinRange;
        internal static ConfigEntry<float> CompassDegrees;
        internal static ConfigEntry<bool> MapClock;
        internal static ConfigEntry<bool> MapWeather;
        internal static ConfigEntry<bool> MapClockDay;
        internal static ConfigEntry<bool> MapClockTime;
        internal static ConfigEntry<bool> MapClock24h;
        internal static ConfigEntry<bool> MapOpenAnimation;
        internal static ConfigEntry<bool> KeepPinName;
        internal static ConfigEntry<bool> MapCursorDistance;
        internal static ConfigEntry<KeyboardShortcut> MapRulerKey;
        internal static ConfigEntry<float> MapOpenSeconds;
        internal static ConfigEntry<bool> QuickSlotsUnderMap;
        internal static ConfigEntry<bool> AmmoUnderCell;
        internal static ConfigEntry<bool> ClearButtons;
        internal static ConfigEntry<bool> KeepFocusOnLayoutSwitch;

        // what a creature's food shows as
        internal enum FoodDisplay
        {
            Icons,  // the food's pictures
            Text    // the food's names
        }

        // how the trophy hunt's full list is arranged
        internal enum HuntSort
        {
            Name,   // one list by the trophy's item name
            Biome   // the biome headings, as the tabs
        }

        /// <summary>
        /// When the new-piece dot on a build piece goes away. BuildNewMarksClear holds the choice.
        /// </summary>
        internal enum MarkClear
        {
            OnHover,  // as soon as the pointer is over the piece
            OnSelect  // only when a piece is chosen
        }

        /// <summary>
        /// The order in which food recipes are sorted, held in FoodSort.
        /// </summary>
        internal enum FoodSortBy
        {
            None,     // as the game's list
            Health,   // most health first
            Stamina,  // most stamina first
            Eitr      // most eitr first
        }

        /// <summary>
        /// Recipe order, read through CraftingOrder, which gives Vanilla whenever the master switch
        /// is off.
        /// </summary>
        internal enum RecipeSort
        {
            Learnt,   // as the character learnt them
            Vanilla,  // the game's order
            Name      // alphabetical
        }

        /// <summary>
        /// Both operands go through CraftingSwitch, so counts need Crafting, ShowGroups and
        /// ShowGroupCounts all on. With ShowGroups off this is false even when ShowGroupCounts is
        /// stored as true.
        /// </summary>
        internal static bool GroupCounts
        {
            get { return ShowGroups.Value && ShowGroupCounts.Value; }
        }

        /// <summary>
        /// On when the local ReplaceSkills entry is on and UIOverhaulHas finds the same key on in
        /// the other plugin's Inventory section. Trophies and Achievements below follow the same
        /// pattern with their own keys.
        /// </summary>
        internal static bool Skills
        {
            get { return _skills.Value && !UIOverhaulHas("ReplaceSkills"); }
        }

        internal static bool Trophies
        {
            get { return _trophies.Value && !UIOverhaulHas("ReplaceTrophies"); }
        }

        internal static bool Achievements
        {
            get { return _achievements.Value && !UIOverhaulHas("ReplaceAchievements"); }
        }

        internal static bool Journal
        {
            get
            {
                // False only when the local entry is off, or when the other plugin has both
                // restyle keys on. For example, RestyleInventoryWindow on and RestyleCompendium
                // off gives !true || !false = true, so the journal is still replaced. With the
                // plugin not found, both checks are false and only the local entry counts.
                return _journal.Value &&
                    (!UIOverhaulHas("RestyleInventoryWindow") || !UIOverhaulHas("RestyleCompendium"));
            }
        }

        /// <summary>
        /// Call this once with the plugin's ConfigFile before anything else here is read. A second
        /// call would attach every change handler again. The section and key strings identify each
        /// value in the saved file, so renaming one starts that setting over from its default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _skills = config.Bind("Windows", "ReplaceSkills", true, "The skills window as cards with a summary. Takes effect the next time the window is opened in a new game session.");
            _trophies = config.Bind("Windows", "ReplaceTrophies", true, "The trophies window by biome. Takes effect the next time the window is opened in a new game session.");
            _achievements = config.Bind("Windows", "ReplaceAchievements", true, "The achievements window as tiles, the details by biome. Takes effect the next time the window is opened in a new game session.");
            _journal = config.Bind("Windows", "ReplaceJournal", true, "The journal (the raven in the inventory) as tabs: effects with their time left, messages, knowledge with search, statistics with pictures. Takes effect the next time the window is opened in a new game session.");
            DayNightLighting = config.Bind("Windows", "DayNightLighting", true, "The windows' wood and frames follow the time of day like the game's own panels.");
            ShowSpoilers = config.Bind("Windows", "ShowSpoilers", false, "The achievements and trophies windows show what is not earned / collected yet (names, pictures, texts) instead of \"???\". Also the check box at the foot of both windows.");
            // A spoiler change affects both screens, so any change refreshes both.
            ShowSpoilers.SettingChanged += delegate { Windows.AchievementsScreen.Refresh(); Windows.TrophiesScreen.Refresh(); };
            TrophyHuntOrder = config.Bind("Windows", "TrophyHuntOrder", HuntSort.Name, "The trophy hunt's list: Name = one list by the trophy's name, Biome = by biome under headings that fold. Also the \"By biome\" check box right of the hunt's search field.");
            TrophyHuntOrder.SettingChanged += delegate { Windows.TrophyHuntScreen.Refresh(); };
            PickupFilterOn = config.Bind("Pickup", "Filter", true, "The pickup filter: a funnel button between the achievements and PvP in the inventory opens a black or white list of items, and auto-pickup takes only what it allows (kept per character). Off: auto-pickup as in the game, no button.");
            PickupBlackKey = config.Bind("Pickup", "BlacklistKey", new KeyboardShortcut(KeyCode.Delete), "Puts the item under the mouse in the inventory or a chest (or the one on the ground you look at) on the pickup filter's blacklist, or takes it off. Only while the blacklist is the active one.");
            PickupWhiteKey = config.Bind("Pickup", "WhitelistKey", new KeyboardShortcut(KeyCode.Insert), "The same for the whitelist. Only while the whitelist is the active one.");
            AmmoToSlot = config.Bind("Pickup", "AmmoToSlot", true, "With JALVATOR.EquipmentSlots: picked-up arrows / bolts go into its ammo slot and are worn when the slot is empty.");
            HotbarKeys = config.Bind("Inventory", "HotbarKeys", true, "Point at an item in the inventory or a chest and press a hotbar key (1-8) to put it in that hotbar cell - an item already there swaps places with it. With JALVATOR.EquipmentSlots its quick slot keys do the same for the quick slots.");
            // Bound before the wrappers are made. Its own change handler is added in the loop
            // below, together with the other crafting switches.
            _crafting = config.Bind("Crafting", "Enabled", true, "Everything the mod adds at a crafting station at once - search, categories, groups, recipe order, amount field, counts, new-recipe dots, Upgrade differences, gamepad, auto-repair and pinned recipes. Off: the game's own crafting window; the settings below keep their values for when it is switched on again.");
            // The crafting entries stay in locals. Outside code only sees them through the
            // wrappers made below, so the master switch applies to every read.
            ConfigEntry<bool> showGroups = config.Bind("Crafting", "ShowGroups", true, "Recipes at a station are listed under headings (swords, axes, helmets...) that fold. Off: one plain list in the same order.");
            ConfigEntry<bool> showGroupCounts = config.Bind("Crafting", "ShowGroupCounts", true, "Each heading shows how many recipes it holds. Only with ShowGroups on.");
            ConfigEntry<bool> autoRepair = config.Bind("Crafting", "AutoRepair", false, "Opening a station repairs at once everything it can repair, and its repair button is hidden. Off: the game's repair button.");
            ConfigEntry<RecipeSort> recipesSort = config.Bind("Crafting", "RecipeOrder", RecipeSort.Learnt, "Order of the recipes at a station, inside each heading. Learnt: as the character learnt them, the newest last. Vanilla: the game's order (what you can make first). Name: alphabetical. With ShowGroups off, Vanilla and Name ignore the headings' grouping too.");
            ConfigEntry<bool> search = config.Bind("Crafting", "Search", true, "The search field right of the Craft / Upgrade tabs (finds by name and by ingredient).");
            ConfigEntry<bool> categoryColumn = config.Bind("Crafting", "Categories", true, "The column of category icons beside the crafting window.");
            ConfigEntry<bool> onlyAvailableButton = config.Bind("Crafting", "OnlyAvailable", true, "The button at the start of the tab row that shows only what can be made now.");
            ConfigEntry<bool> craftAmountField = config.Bind("Crafting", "AmountField", true, "The amount field beside the Craft button (how many to make; Max, +/-).");
            ConfigEntry<bool> craftableCounts = config.Bind("Crafting", "CraftableCounts", true, "How many each recipe can make with what you carry, at the end of its row.");
            ConfigEntry<bool> craftingNewMarks = config.Bind("Crafting", "NewMarks", true, "The dot on recipes you have not looked at yet (and on their category and heading).");
            ConfigEntry<bool> upgradeDifferences = config.Bind("Crafting", "UpgradeDifferences", true, "On the Upgrade tab, the item's values show what the next quality changes.");
            ConfigEntry<bool> gamepadControls = config.Bind("Crafting", "Gamepad", true, "Gamepad: right stick for the search, the categories and the only-available button.");
            ConfigEntry<bool> foodSortButtons = config.Bind("Crafting", "FoodSortButtons", true, "At a station that makes food: three buttons right of the search field sort the food by its health, stamina or eitr, the most first.");
            FoodSort = config.Bind("Crafting", "FoodSort", FoodSortBy.None, "How the food is sorted at a station (set by those buttons): None = as the other recipes, or by Health, Stamina or Eitr.");
            // Bound under the Pins section but wrapped like the crafting entries, so pinned
            // recipes also go off with the master Crafting switch.
            ConfigEntry<bool> pinRecipes = config.Bind("Pins", "Recipes", true, "Pinned recipes: the pin button at a station and the pinned cards under the minimap / the crafting window.");
            ShowGroups = new CraftingSwitch(showGroups);
            ShowGroupCounts = new CraftingSwitch(showGroupCounts);
            AutoRepair = new CraftingSwitch(autoRepair);
            RecipesSort = new CraftingOrder(recipesSort);
            Search = new CraftingSwitch(search);
            CategoryColumn = new CraftingSwitch(categoryColumn);
            OnlyAvailableButton = new CraftingSwitch(onlyAvailableButton);
            CraftAmountField = new CraftingSwitch(craftAmountField);
            CraftableCounts = new CraftingSwitch(craftableCounts);
            CraftingNewMarks = new CraftingSwitch(craftingNewMarks);
            UpgradeDifferences = new CraftingSwitch(upgradeDifferences);
            GamepadControls = new CraftingSwitch(gamepadControls);
            PinRecipes = new CraftingSwitch(pinRecipes);
            FoodSortButtons = new CraftingSwitch(foodSortButtons);
            // FoodSort and recipesSort are enum entries and cannot join the bool array below, so
            // each gets its own handler calling RefreshCrafting.
            FoodSort.SettingChanged += delegate { RefreshCrafting(); };
            recipesSort.SettingChanged += delegate { RefreshCrafting(); };
            // Every entry listed here redraws the crafting panel when it changes. RefreshCrafting
            // itself does nothing unless the inventory GUI is shown.
            foreach (ConfigEntry<bool> entry in new ConfigEntry<bool>[] { _crafting, showGroups, showGroupCounts, autoRepair, search, categoryColumn, onlyAvailableButton, craftAmountField, craftableCounts, craftingNewMarks, upgradeDifferences, foodSortButtons })
                entry.SettingChanged += delegate { RefreshCrafting(); };
            PinSkills = config.Bind("Pins", "Skills", true, "Pinned skills shown above the forsaken power.");
            PinBuilds = config.Bind("Pins", "Builds", true, "Marks on the hammer menu's pieces. The calculator (lower left): left click sets how many to build, right click takes it out - the pieces and their total materials in the menu's Calculator tab, a placed piece counts down. The pin (bottom right): the piece pinned on the screen with its materials, with the pinned recipes, until it is unpinned.");
            PinTrophy = config.Bind("Pins", "Trophy", true, "The tracked trophy (trophy hunt) shown under the stamina bar.");
            PinsHideAtHelm = config.Bind("Pins", "HideAtHelm", true, "Everything pinned (recipes, build pieces, skills, the trophy) hidden while you steer a ship.");
            // One range shared by the four offset entries. BepInEx clamps values outside it, so an
            // offset of 5000 is stored as 3000.
            AcceptableValueRange<float> offsetRange = new AcceptableValueRange<float>(-3000f, 3000f);
            SkillOffsetX = config.Bind("Pins", "SkillOffsetX", 0f, new ConfigDescription("Moves the pinned skill card sideways from its place above the forsaken power, in screen pixels at 1080p (+ right, - left).", offsetRange));
            SkillOffsetY = config.Bind("Pins", "SkillOffsetY", 0f, new ConfigDescription("Moves the pinned skill card up or down from its place above the forsaken power, in screen pixels at 1080p (+ up, - down).", offsetRange));
            TrophyOffsetX = config.Bind("Pins", "TrophyOffsetX", 0f, new ConfigDescription("Moves the tracked trophy's card sideways from its place under the stamina bar, in screen pixels at 1080p (+ right, - left).", offsetRange));
            TrophyOffsetY = config.Bind("Pins", "TrophyOffsetY", 0f, new ConfigDescription("Moves the tracked trophy's card up or down from its place under the stamina bar, in screen pixels at 1080p (+ up, - down).", offsetRange));
            TrophyZoneOnMap = config.Bind("Pins", "TrophyZoneOnMap", true, "The tracked trophy's biomes tinted on the maps (in the explored area).");
            RightClickUnpin = config.Bind("Pins", "RightClickUnpin", true, "A right click unpins: a pinned skill or the tracked trophy with the inventory open, a pinned recipe / piece under the crafting window, or under the minimap while the hammer's menu is open.");
            TrackByRightClick = config.Bind("Pins", "TrackTrophyByRightClick", true, "A right click on a trophy in the inventory, a chest, the trophies window or anywhere items are listed tracks it in the trophy hunt (again: stops). In the trophies window only the trophies it shows: the collected ones, or every one with spoilers on.");
            TrackByUse = config.Bind("Pins", "TrackTrophyByUse", true, "Use (E) while aiming at a creature tracks the trophy it drops in the trophy hunt (again: stops).");
            CreaturePlate = config.Bind("Hud", "CreaturePlate", true, "Crouching and aiming at a creature: after a ring over its head has filled, a small plate over it with its name, stars, health, distance, trophy, kills left and drop chance, until you stand up.");
            CreatureFood = config.Bind("Hud", "CreatureFood", FoodDisplay.Icons, "What a creature that can be tamed eats, on its plate: Icons (the food's pictures) or Text (their names).");
            CreatureAimSeconds = config.Bind("Hud", "CreatureAimSeconds", 1f, new ConfigDescription("Seconds the crosshair has to stay on (then near) a creature - the ring over its head fills - before its plate shows.", new AcceptableValueRange<float>(0f, 5f)));
            CreatureAimTolerance = config.Bind("Hud", "CreatureAimTolerance", 45f, new ConfigDescription("Once the ring has started, the crosshair only has to stay within this many pixels of the creature (at 1080 lines; scaled to the screen).", new AcceptableValueRange<float>(0f, 400f)));
            CreaturePlateRange = config.Bind("Hud", "CreatureRange", 200f, new ConfigDescription("How far away (metres) a creature is still found for the plate and for tracking with Use.", new AcceptableValueRange<float>(50f, 500f)));
            // Kept in the private field and read through Comfort. ComfortChips, ComfortGlow and
            // RoomPanel are plain entries read as stored.
            _comfort = config.Bind("Build", "Comfort", true, "Hammer menu: a Comfort row in Categories with every piece that gives comfort. Off while ComfortMe is on, and with it the three settings below.");
            ComfortChips = config.Bind("Build", "ComfortChips", true, "A +N chip on each comfort piece (green raises the comfort where you stand, grey equal, red lower, amber already here but unlit).");
            ComfortGlow = config.Bind("Build", "ComfortGlow", true, "Hovering a comfort piece lights up the pieces of its group.");
            RoomPanel = config.Bind("Build", "RoomPanel", true, "The comfort of the room you stand in, beside the minimap while a build tool is out.");
            BuildNewMarks = config.Bind("Build", "NewMarks", true, "The dot on pieces you have not chosen yet; a double click on All marks every one seen.");
            BuildNewMarksClear = config.Bind("Build", "NewMarksClear", MarkClear.OnHover, "When a piece's dot goes: OnHover - as soon as the pointer is over the piece; OnSelect - only when you choose the piece.");
            KeepMessageLog = config.Bind("Windows", "KeepMessageLog", true, "The journal's messages are kept with the character (the game forgets them in every world session).");
            // An integer range, so the kept message count stays between 10 and 500, with 50 as the
            // default.
            MessageLogSize = config.Bind("Windows", "MessageLogSize", 50, new ConfigDescription("How many messages the journal keeps.", new AcceptableValueRange<int>(10, 500)));
            SkillsOneColumn = config.Bind("Windows", "SkillsOneColumn", false, "The skills window lists the skills one under another in a single column instead of two. Also the check box at the foot of the window.");
            SkillsOneColumn.SettingChanged += delegate { Windows.SkillsScreen.Refresh(); };
            CenterMessages = config.Bind("Hud", "CenterMessages", true, "The message in the middle of the screen (a new day, rested, a boss's words...) in the mod's font, parchment white with a braid above, instead of the game's yellow text. Takes effect at the next start.");
            CenterIcon = config.Bind("Hud", "CenterMessageIcon", true, "A message in the middle that comes with an icon (a skill's) shows it above the text, in a gem.");
            SkillUpInCenter = config.Bind("Hud", "SkillUpInCenter", true, "Every skill level-up shows in the middle of the screen (the game puts most of them in the top left corner).");
            SkillUpLevelSlam = config.Bind("Hud", "SkillUpLevelSlam", true, "A skill-up's new level strikes into the skill's gem and takes the icon's place. Off: the level stands in the line.");
            SkillUpIconSeconds = config.Bind("Hud", "SkillUpIconSeconds", 1.1f, new ConfigDescription("Seconds the skill's icon shows alone before the level strikes in.", new AcceptableValueRange<float>(0f, 4f)));
            SkillUpSeconds = config.Bind("Hud", "SkillUpSeconds", 3.2f, new ConfigDescription("Seconds a skill-up stays at full strength before it fades.", new AcceptableValueRange<float>(1f, 10f)));
            SkillUpWaitForCalm = config.Bind("Hud", "SkillUpWaitForCalm", true, "While a hostile creature nearby is alerted (you are in a fight), skill-ups wait and show one after another once everything around has calmed down.");
            SkillUpCalmRange = config.Bind("Hud", "SkillUpCalmRange", 40f, new ConfigDescription("Metres around you in which an alerted hostile creature holds the skill-ups back.", new AcceptableValueRange<float>(5f, 150f)));
            NotEnoughText = config.Bind("Hud", "NotEnoughText", true, "\"Not enough: <item>\" in the middle of the screen instead of the game's \"You have no more: <item>\" (out of arrows, fuel, ore...).");
            PickupList = config.Bind("Hud", "PickupList", true, "What you pick up as a list in the top left corner (icon, name, amount; more of the same item adds to its row) instead of the game's single line there.");
            PickupRows = config.Bind("Hud", "PickupRows", 10, new ConfigDescription("How many pickup rows at most.", new AcceptableValueRange<int>(1, 20)));
            PickupSeconds = config.Bind("Hud", "PickupSeconds", 5f, new ConfigDescription("Seconds a pickup row stays after its last pickup.", new AcceptableValueRange<float>(1f, 30f)));
            PickupNewItems = config.Bind("Hud", "PickupNewItems", true, "\"New item / recipe / piece\" as larger rows above the pickups instead of the game's big cards.");
            NewItemRows = config.Bind("Hud", "NewItemRows", 5, new ConfigDescription("How many \"new\" rows at most.", new AcceptableValueRange<int>(1, 10)));
            NewItemSeconds = config.Bind("Hud", "NewItemSeconds", 7f, new ConfigDescription("Seconds a \"new\" row stays.", new AcceptableValueRange<float>(1f, 30f)));
            PickupOtherMessages = config.Bind("Hud", "PickupOtherMessages", true, "The corner's other messages (an item removed, a station filled, other mods') join the list instead of the game's line.");
            PickupTimerLine = config.Bind("Hud", "PickupTimerLine", true, "A thin line under each row showing the time it has left.");
            CrosshairRotation = config.Bind("Hud", "CrosshairRotation", 45f, new ConfigDescription("The crosshair turned by this many degrees (0 = as the game draws it).", new AcceptableValueRange<float>(-180f, 180f)));
            TeleportEffect = config.Bind("Hud", "TeleportEffect", true, "Portals: while the world loads the swirl slowly zooms in; on arrival its middle opens onto the new place while the rings grow off the screen. Off: the game's fade.");
            PortalView = config.Bind("Hud", "PortalView", true, "A linked portal shows a picture of the place on its other side while it glows, from both sides (taken when a portal is built, kept with the portal for every player with the mod).");
            // Only switching off acts here, by calling Remove. Switching on again calls nothing in
            // this handler. The type is named with its namespace because, inside ModConfig, the
            // bare name PortalView means this field.
            PortalView.SettingChanged += delegate { if (!PortalView.Value) JALVATOR.PerfectUI.PortalView.Remove(); };
            EffectSkillGain = config.Bind("Hud", "EffectSkillGain", true, "An effect's description also lists the extra skill experience it gives (Rested: +50%), which the game leaves out.");
            PickupTotal = config.Bind("Hud", "PickupTotal", true, "After a pickup's \"+N\", how many of the item the inventory holds now, in brackets.");
            Compass = config.Bind("Hud", "Compass", true, "A compass strip along the top of the screen (as in JALVATOR.UIOverhaul, which keeps its own where it shows one).");
            // Same pattern as PortalView: off calls Remove on the Compass type, and the namespace
            // qualifier avoids the field of the same name.
            Compass.SettingChanged += delegate { if (!Compass.Value) JALVATOR.PerfectUI.Compass.Remove(); };
            CompassDegrees = config.Bind("Hud", "CompassDegrees", 180f, new ConfigDescription("Degrees shown across the compass strip.", new AcceptableValueRange<float>(60f, 360f)));
            CompassHideInMenus = config.Bind("Hud", "CompassHideInMenus", true, "The compass hides while the inventory or the large map is open.");
            CompassPins = config.Bind("Hud", "CompassPins", true, "Map pins nearby show on the compass at their direction.");
            CompassPinRange = config.Bind("Hud", "CompassPinRange", 500f, new ConfigDescription("Map pins up to this many metres away show on the compass.", new AcceptableValueRange<float>(10f, 5000f)));
            MapClock = config.Bind("Hud", "MapClock", true, "The day and the time of day on the small map.");
            MapCursorDistance = config.Bind("Hud", "MapCursorDistance", true, "On the large map, while MapRulerKey is held: a ruler from your character to the point under the mouse and the distance over the pointer.");
            MapRulerKey = config.Bind("Hud", "MapRulerKey", new KeyboardShortcut(KeyCode.LeftAlt), "Hold it on the large map to measure from your character to the mouse (see MapCursorDistance).");
            // Same pattern for MapClock and, below, MapWeather: off removes the element, on calls
            // nothing here.
            MapClock.SettingChanged += delegate { if (!MapClock.Value) JALVATOR.PerfectUI.MapClock.Remove(); };
            MapWeather = config.Bind("Hud", "MapWeather", true, "The weather in the top left corner of the small map.");
            MapWeather.SettingChanged += delegate { if (!MapWeather.Value) JALVATOR.PerfectUI.MapWeather.Remove(); };
            MapClockDay = config.Bind("Hud", "MapClockDay", true, "The map's clock shows the day.");
            MapClockTime = config.Bind("Hud", "MapClockTime", true, "The map's clock shows the time of day.");
            MapClock24h = config.Bind("Hud", "MapClock24h", true, "24-hour time. Off: 12-hour with AM / PM.");
            // The three clock-format entries share one handler that refreshes the clock instead of
            // removing it, because these change only how the clock reads.
            foreach (ConfigEntry<bool> entry in new[] { MapClockDay, MapClockTime, MapClock24h })
                entry.SettingChanged += delegate { JALVATOR.PerfectUI.MapClock.Refresh(); };
            MapOpenAnimation = config.Bind("Hud", "MapOpenAnimation", true, "The large map grows out of the small one when it opens and shrinks back into it when it closes.");
            MapOpenSeconds = config.Bind("Hud", "MapOpenSeconds", 0.17f, new ConfigDescription("Seconds the map's opening / closing takes.", new AcceptableValueRange<float>(0.05f, 1f)));
            KeepPinName = config.Bind("Hud", "KeepPinName", true, "A map pin's name typed and then a click elsewhere keeps the name (the game drops it unless you press Enter).");
            QuickSlotsUnderMap = config.Bind("Hud", "QuickSlotsUnderMap", true, "With JALVATOR.EquipmentSlots: its quick slots are drawn under the large map (not on top of it) when the map is open.");
            AmmoUnderCell = config.Bind("Hud", "AmmoUnderCell", true, "With JALVATOR.EquipmentSlots: its ammo strip on the hotbar shows under the weapon's cell instead of above it (where the compass runs). Only while a compass is shown; with the compass off the strip stays above.");
            ClearButtons = config.Bind("Fields", "ClearButton", true, "A cross at the right end of the game's text fields (pin names, searches, signs...) that empties it. Takes effect for fields shown from now on.");
            KeepFocusOnLayoutSwitch = config.Bind("Fields", "KeepFocusOnLayoutSwitch", true, "A text field keeps the typing focus when the keyboard language is switched (the game drops it).");
            // StationSettings binds its own entries into the same ConfigFile, after all of the
            // above.
            StationSettings.Bind(config);
        }

        /// <summary>
        /// Both conditions must hold before UpdateCraftingPanel(false) is called. A setting changed
        /// while no inventory GUI exists, or while it is hidden, leaves the panel alone.
        /// </summary>
        internal static void RefreshCrafting()
        {
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.UpdateCraftingPanel(false);
        }

        /// <summary>
        /// True only when the plugin is found and its General/Enabled, Screens/RestyleInventory and
        /// Inventory/&lt;key&gt; entries are all on. Because On treats a missing entry as on, a
        /// found plugin without any of these keys gives true. A plugin not found, including during
        /// the five-second wait after a failed search, gives false.
        /// </summary>
        private static bool UIOverhaulHas(string key)
        {
            BaseUnityPlugin plugin = Find(UIOverhaulGuid);
            if (plugin == null)
                return false;
            ConfigFile config = plugin.Config;
            return On(config, "General", "Enabled") && On(config, "Screens", "RestyleInventory") && On(config, "Inventory", key);
        }

        /// <summary>
        /// Also requires the component itself to be enabled. Unlike UIOverhaulHas, a disabled
        /// component gives false even when its General/Enabled entry is on or absent.
        /// </summary>
        private static bool ComfortMeOn()
        {
            BaseUnityPlugin plugin = Find(ComfortMeGuid);
            return plugin != null && plugin.enabled && On(plugin.Config, "General", "Enabled");
        }

        /// <summary>
        /// Found caches each located plugin by GUID. LookedAt records, in unscaled seconds, when
        /// each GUID was last searched for.
        /// </summary>
        private static readonly Dictionary<string, BaseUnityPlugin> Found = new Dictionary<string, BaseUnityPlugin>();
        private static readonly Dictionary<string, float> LookedAt = new Dictionary<string, float>();

        /// <summary>
        /// Returns the cached plugin while it still exists as a Unity object. Otherwise it searches
        /// at most once per five seconds per GUID: first in the BepInEx Chainloader's PluginInfos,
        /// then among all BaseUnityPlugin components matched by their metadata GUID. It returns
        /// null when neither search finds the plugin.
        /// </summary>
        private static BaseUnityPlugin Find(string guid)
        {
            BaseUnityPlugin plugin;
            // Unity's overloaded null check also rejects a destroyed object, so a cached plugin
            // that was destroyed falls through to a new search.
            if (Found.TryGetValue(guid, out plugin) && plugin != null)
                return plugin;
            // looked for again at most every 5 s - the plugin may load after this mod
            float when;
            // For example, a search at 10.0 s that finds nothing makes a call at 12.0 s return
            // null at once, while a call at 15.0 s or later searches again. Unscaled time keeps
            // the wait running while the game's time scale is changed or paused.
            if (LookedAt.TryGetValue(guid, out when) && Time.unscaledTime < when + 5f)
                return null;
            // Stamped before searching, so a failed search also starts the wait. A successful one
            // is afterwards served from Found without reaching this line.
            LookedAt[guid] = Time.unscaledTime;
            PluginInfo info;
            // An info entry whose Instance is still null is passed over in favour of the scene
            // scan. The assignment stores the plugin in Found and returns it in one step.
            if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info.Instance != null)
                return Found[guid] = info.Instance;
            // FindObjectsInactive.Include also finds plugins on inactive objects. With
            // FindObjectsSortMode.None the order is not defined, so if two components carried the
            // same GUID, either could be returned.
            foreach (BaseUnityPlugin candidate in UnityEngine.Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (candidate != null && MetadataHelper.GetMetadata(candidate)?.GUID == guid)
                    return Found[guid] = candidate;
            return null;
        }

        /// <summary>
        /// A missing entry reads as on: when TryGetEntry returns false, the short-circuit gives
        /// true. Only an entry that exists and is set to false returns false.
        /// </summary>
        private static bool On(ConfigFile config, string section, string key)
        {
            ConfigEntry<bool> entry;
            return !config.TryGetEntry(section, key, out entry) || entry.Value;
        }
    }
}
