/*
 * Reads and stores every setting of the mod through BepInEx, and answers whether each feature is
 * on. Bind must run once before anything reads these members, because every entry and every
 * wrapper stays null until then. Crafting features are read through small wrappers that combine
 * their own entry with the crafting master switch on every read, so switching the master off hides
 * them without losing their values. A few window switches also ask another plugin's config at read
 * time through Find and UIOverhaulHas, which cache what they find and look again for a missing
 * plugin at most every 5 seconds. Handlers attached in Bind refresh or remove the matching
 * on-screen parts when a value changes while the game runs.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.PerfectUI;

/// <summary>Settings: which of our windows replace the game's, and how the windows look.</summary>
internal static class ModConfig
{
    /// <summary>
    /// Bound in Bind with Name as the default. A change refreshes the trophy hunt screen at once
    /// through the handler attached there.
    /// </summary>
    internal static ConfigEntry<HuntSort> TrophyHuntOrder;
    /// <summary>
    /// Off switches off the funnel button and the filtering, as its description says; the two list
    /// keys below only act on the list that is active at the time.
    /// </summary>
    internal static ConfigEntry<bool> PickupFilterOn;
    internal static ConfigEntry<bool> AmmoToSlot;
    internal static ConfigEntry<bool> HotbarKeys;
    internal static ConfigEntry<bool> LinkItems;
    /// <summary>
    /// KeyboardShortcut entries default to single keys set in Bind. LinkKey and WeaknessKey default
    /// to LeftShift and LeftAlt, and MapRulerKey also defaults to LeftAlt.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> LinkKey;
    internal static ConfigEntry<KeyboardShortcut> PickupBlackKey;
    internal static ConfigEntry<KeyboardShortcut> PickupWhiteKey;
    /// <summary>
    /// Clamped by BepInEx to -180..180 degrees, with 45 as the default and 0 meaning no turn.
    /// </summary>
    internal static ConfigEntry<float> CrosshairRotation;
    internal static ConfigEntry<bool> TeleportEffect;
    internal static ConfigEntry<bool> PortalView;
    internal static ConfigEntry<bool> EffectSkillGain;
    /// <summary>
    /// OnHover is the default. The choice only tells when a build piece's dot is cleared, not
    /// whether dots are shown; BuildNewMarks decides that.
    /// </summary>
    internal static ConfigEntry<MarkClear> BuildNewMarksClear;
    internal static ConfigEntry<FoodDisplay> CreatureFood;
    /// <summary>
    /// GUIDs that Find looks up, as keys in the chainloader's plugin table and as the GUID in a
    /// plugin's metadata.
    /// </summary>
    private const string UIOverhaulGuid = "jalvator.uioverhaul";
    private const string ComfortMeGuid = "modauthor.comfortme";
    /// <summary>
    /// Raw switches, private on purpose: outside code reads them only through Comfort, Skills,
    /// Trophies, Achievements and Journal, which also check the other plugins.
    /// </summary>
    private static ConfigEntry<bool> _skills, _trophies, _achievements, _journal, _comfort;
    /// <summary>
    /// Bound in the Windows section, on by default.
    /// </summary>
    internal static ConfigEntry<bool> DayNightLighting;
    /// <summary>
    /// A change refreshes both the achievements and the trophies screens at once, through the
    /// handler attached in Bind.
    /// </summary>
    internal static ConfigEntry<bool> ShowSpoilers;

    // Crafting: what the mod changes at a crafting station.
    private static ConfigEntry<bool> _crafting;
    /// <summary>
    /// Filled in Bind from local entries. The raw entries stay inside the wrappers, so no caller
    /// can read a crafting feature without the master switch applied.
    /// </summary>
    internal static CraftingSwitch ShowGroups, ShowGroupCounts, AutoRepair;
    /// <summary>
    /// Same idea as the switches, but it yields a RecipeSort and falls back to Vanilla while the
    /// master switch is off.
    /// </summary>
    internal static CraftingOrder RecipesSort;
    internal static CraftingSwitch Search, CategoryColumn, OnlyAvailableButton,
        CraftAmountField, CraftableCounts, CraftingNewMarks, UpgradeDifferences, GamepadControls, PinRecipes,
        FoodSortButtons;
    /// <summary>
    /// Not wrapped: reads return the stored value even with the crafting master switch off, so
    /// callers decide themselves whether it applies.
    /// </summary>
    internal static ConfigEntry<FoodSortBy> FoodSort;

    /// <summary>
    /// Wraps one crafting entry. Value is true only while both the master switch and its own entry
    /// are on. For example, master false and entry true gives false, and turning master back on
    /// gives true again with nothing rewritten. It reads the static _crafting on every call, so it
    /// must not be read before Bind has run.
    /// </summary>
    internal sealed class CraftingSwitch
    {
        private readonly ConfigEntry<bool> _entry;
        internal CraftingSwitch(ConfigEntry<bool> entry) { _entry = entry; }
        internal bool Value => _crafting.Value && _entry.Value;
    }

    /// <summary>
    /// Wraps the recipe-order entry. With the master switch on it returns the stored order, for
    /// example Name; with it off it returns Vanilla whatever is stored.
    /// </summary>
    internal sealed class CraftingOrder
    {
        private readonly ConfigEntry<RecipeSort> _entry;
        internal CraftingOrder(ConfigEntry<RecipeSort> entry) { _entry = entry; }
        internal RecipeSort Value => _crafting.Value ? _entry.Value : RecipeSort.Vanilla;
    }
    /// <summary>
    /// Learnt is the default bound in Bind. CraftingOrder returns Vanilla whenever the crafting
    /// master switch is off.
    /// </summary>
    internal enum RecipeSort { Learnt, Vanilla, Name }

    /// <summary>
    /// None is the default and, by its description, leaves food in the same order as the other
    /// recipes. The other three each sort by that one value, the most first.
    /// </summary>
    internal enum FoodSortBy
    {
        None,
        Health,
        Stamina,
        Eitr,
    }
    /// <summary>
    /// Used by CreatureFood to choose between food pictures and food names on a creature's plate.
    /// </summary>
    internal enum FoodDisplay { Icons, Text }
    /// <summary>
    /// Values of TrophyHuntOrder.
    /// </summary>
    internal enum HuntSort { Name, Biome }
    /// <summary>
    /// Values of BuildNewMarksClear.
    /// </summary>
    internal enum MarkClear { OnHover, OnSelect }
    /// <summary>
    /// Each pin kind has its own switch. PinRecipes is separate and goes through the crafting
    /// wrapper.
    /// </summary>
    internal static ConfigEntry<bool> PinSkills, PinBuilds, PinTrophy;
    /// <summary>
    /// Covers everything pinned at once, on top of each kind's own switch.
    /// </summary>
    internal static ConfigEntry<bool> PinsHideAtHelm;
    /// <summary>
    /// On by default; the tint is limited to the explored area, as its description says.
    /// </summary>
    internal static ConfigEntry<bool> TrophyZoneOnMap;
    /// <summary>
    /// Three independent switches, all on by default.
    /// </summary>
    internal static ConfigEntry<bool> RightClickUnpin, TrackByRightClick, TrackByUse;
    /// <summary>
    /// CreaturePlate, EnemyBars, Weaknesses and DamageNumbersFollow are independent switches, all
    /// on by default.
    /// </summary>
    internal static ConfigEntry<bool> CreaturePlate, EnemyBars, Weaknesses, DamageNumbersFollow;
    /// <summary>
    /// Each is clamped by BepInEx to its range. Plate range 50..500 metres, default 200. Aim time
    /// 0..5 seconds, default 1. Aim tolerance 0..400 pixels, default 45. Bar time 0..60 seconds,
    /// default 2.
    /// </summary>
    internal static ConfigEntry<float> CreaturePlateRange, CreatureAimSeconds, CreatureAimTolerance, EnemyBarSeconds;
    /// <summary>
    /// All four share one -3000..3000 range bound in Bind and default to 0, which leaves the card
    /// at its usual place.
    /// </summary>
    internal static ConfigEntry<float> SkillOffsetX, SkillOffsetY, TrophyOffsetX, TrophyOffsetY;

    /// <summary>Dots on pieces you have not chosen yet.</summary>
    internal static ConfigEntry<bool> BuildNewMarks;

    /// <summary>"Not enough: <item>" in the middle of the screen instead of the game's "You have no more: <item>".</summary>
    internal static ConfigEntry<bool> NotEnoughText;

    /// <summary>
    /// Bound in the Build section with the Comfort switch. Their descriptions say they go off along
    /// with it while ComfortMe is on, but that joining is not done here.
    /// </summary>
    internal static ConfigEntry<bool> ComfortChips, ComfortGlow, RoomPanel;
    /// <summary>
    /// Kept in the Trader section under the key NewMarks; the Build and Crafting sections each have
    /// their own NewMarks key.
    /// </summary>
    internal static ConfigEntry<bool> StoreNewMarks;

    /// <summary>
    /// Works together with MessageLogSize, which limits how many messages are kept.
    /// </summary>
    internal static ConfigEntry<bool> KeepMessageLog;

    /// <summary>One column of skills instead of two.</summary>
    internal static ConfigEntry<bool> SkillsOneColumn;
    /// <summary>
    /// Clamped to 10..500, with 50 as the default.
    /// </summary>
    internal static ConfigEntry<int> MessageLogSize;
    /// <summary>
    /// By its description, CenterMessages takes effect only at the next start, while CenterIcon
    /// needs no restart.
    /// </summary>
    internal static ConfigEntry<bool> CenterMessages, CenterIcon;
    /// <summary>
    /// Three separate switches for skill-ups. SkillUpCalmRange only matters while
    /// SkillUpWaitForCalm is on.
    /// </summary>
    internal static ConfigEntry<bool> SkillUpInCenter, SkillUpLevelSlam, SkillUpWaitForCalm;
    /// <summary>
    /// PickupList is the main switch of the corner list. The switches below describe parts of that
    /// list.
    /// </summary>
    internal static ConfigEntry<bool> PickupList;
    internal static ConfigEntry<bool> PickupNewItems;
    internal static ConfigEntry<bool> PickupOtherMessages;
    internal static ConfigEntry<bool> PickupTimerLine;
    internal static ConfigEntry<bool> PickupTotal;
    /// <summary>
    /// Row limits clamped to 1..20 for pickups (default 10) and 1..10 for "new" rows (default 5).
    /// </summary>
    internal static ConfigEntry<int> PickupRows, NewItemRows;
    /// <summary>
    /// Lifetimes clamped to 1..30 seconds, with defaults of 5 for pickups and 7 for "new" rows.
    /// </summary>
    internal static ConfigEntry<float> PickupSeconds, NewItemSeconds;
    /// <summary>
    /// Switching Compass off removes the strip at once, through the handler attached in Bind.
    /// </summary>
    internal static ConfigEntry<bool> Compass, CompassPins, CompassHideInMenus;
    /// <summary>
    /// Pin range is clamped to 10..5000 metres (default 500). The strip's width is clamped to
    /// 60..360 degrees (default 180).
    /// </summary>
    internal static ConfigEntry<float> CompassPinRange, CompassDegrees;
    /// <summary>
    /// MapClock and MapWeather remove their parts when switched off. Changing any of the clock's
    /// three parts refreshes the clock.
    /// </summary>
    internal static ConfigEntry<bool> MapClock, MapWeather, MapClockDay, MapClockTime, MapClock24h;
    /// <summary>
    /// Its length is MapOpenSeconds, clamped to 0.05..1 seconds with 0.17 as the default.
    /// </summary>
    internal static ConfigEntry<bool> MapOpenAnimation;
    internal static ConfigEntry<bool> KeepPinName;
    internal static ConfigEntry<bool> MapCursorDistance;
    /// <summary>
    /// Defaults to LeftAlt, the same key as WeaknessKey. The two are only told apart by where they
    /// are used: the large map or creatures' bars.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> MapRulerKey;
    internal static ConfigEntry<KeyboardShortcut> WeaknessKey;
    /// <summary>
    /// SkillUpIconSeconds is clamped to 0..4 (default 1.1). SkillUpSeconds is clamped to 1..10
    /// (default 3.2). SkillUpCalmRange is clamped to 5..150 metres (default 40).
    /// </summary>
    internal static ConfigEntry<float> MapOpenSeconds, SkillUpIconSeconds, SkillUpSeconds, SkillUpCalmRange;
    /// <summary>
    /// By their descriptions, these three only matter together with the EquipmentSlots plugin.
    /// </summary>
    internal static ConfigEntry<bool> QuickSlotsUnderMap;
    internal static ConfigEntry<bool> AmmoUnderCell;
    /// <summary>
    /// Only matters while AmmoUnderCell is on.
    /// </summary>
    internal static ConfigEntry<bool> AmmoUnderCellWithoutCompass;
    /// <summary>
    /// These two Gameplay switches are off by default, so the game's own behaviour stays until a
    /// player opts in.
    /// </summary>
    internal static ConfigEntry<bool> RestedWithoutWaiting;
    internal static ConfigEntry<bool> CookingWindow;
    /// <summary>
    /// Clamped to 0.15..2 seconds with 0.4 as the default; a shorter press of Use acts as in the
    /// game.
    /// </summary>
    internal static ConfigEntry<float> CookingHoldSeconds;
    internal static ConfigEntry<bool> KeepWeaponsLoaded;
    /// <summary>
    /// The three save switches are off by default, while HideAssetUnload below is on by default.
    /// </summary>
    internal static ConfigEntry<bool> FastWorldSave;
    internal static ConfigEntry<bool> FastMapSave;
    internal static ConfigEntry<bool> BackgroundSave;
    internal static ConfigEntry<bool> HideAssetUnload;
    /// <summary>
    /// By its description, this affects only fields shown after the change.
    /// </summary>
    internal static ConfigEntry<bool> ClearButtons;
    internal static ConfigEntry<bool> KeepFocusOnLayoutSwitch;

    /// <summary>Ours, and ComfortMe off.</summary>
    internal static bool Comfort => _comfort.Value && !ComfortMeOn();

    /// <summary>The group counts: their own setting and the headings'.</summary>
    internal static bool GroupCounts => ShowGroups.Value && ShowGroupCounts.Value;

    /// <summary>Ours, and not when UIOverhaul replaces the same window. Each window is declined on its own.</summary>
    internal static bool Skills => _skills.Value && !UIOverhaulHas("ReplaceSkills");
    /// <summary>
    /// Each read calls UIOverhaulHas, which calls Find. After the first lookup a found plugin comes
    /// from the cache, and a miss is searched again at most every 5 seconds. The replacement goes
    /// to that plugin only when its general, inventory-restyle and per-window flags are all on.
    /// </summary>
    internal static bool Trophies => _trophies.Value && !UIOverhaulHas("ReplaceTrophies");
    /// <summary>
    /// Same rule as Trophies, with the ReplaceAchievements key.
    /// </summary>
    internal static bool Achievements => _achievements.Value && !UIOverhaulHas("ReplaceAchievements");

    /// <summary>Ours, unless UIOverhaul restyles both the inventory window and the compendium.</summary>
    internal static bool Journal => _journal.Value &&
        (!UIOverhaulHas("RestyleInventoryWindow") || !UIOverhaulHas("RestyleCompendium"));

    /// <summary>
    /// Binds every entry into the given config file and attaches the change handlers. Call it once
    /// before reading any member: a second call would attach every handler again, so each change
    /// would run its refresh twice. The crafting wrappers are built only after all their entries
    /// are bound, and their handlers are attached after that. StationSettings binds last into the
    /// same file.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // By their descriptions, these four window switches take effect when the window is opened
        // again in a new game session, so they have no handlers here.
        _skills = config.Bind("Windows", "ReplaceSkills", true,
            "The skills window as cards with a summary. Takes effect the next time the window is opened in a new game session.");
        _trophies = config.Bind("Windows", "ReplaceTrophies", true,
            "The trophies window by biome. Takes effect the next time the window is opened in a new game session.");
        _achievements = config.Bind("Windows", "ReplaceAchievements", true,
            "The achievements window as tiles, the details by biome. Takes effect the next time the window is opened in a new game session.");
        _journal = config.Bind("Windows", "ReplaceJournal", true,
            "The journal (the raven in the inventory) as tabs: effects with their time left, messages, knowledge with search, statistics with pictures. Takes effect the next time the window is opened in a new game session.");
        DayNightLighting = config.Bind("Windows", "DayNightLighting", true,
            "The windows' wood and frames follow the time of day like the game's own panels.");
        ShowSpoilers = config.Bind("Windows", "ShowSpoilers", false,
            "The achievements and trophies windows show what is not earned / collected yet (names, pictures, texts) instead of \"???\". Also the check box at the foot of both windows.");
        // Refreshes both screens because the same setting drives the spoiler check box in each
        // window.
        ShowSpoilers.SettingChanged += (_, _) => { Windows.AchievementsScreen.Refresh(); Windows.TrophiesScreen.Refresh(); };
        TrophyHuntOrder = config.Bind("Windows", "TrophyHuntOrder", HuntSort.Name,
            "The trophy hunt's list: Name = one list by the trophy's name, Biome = by biome under headings that fold. Also the \"By biome\" check box right of the hunt's search field.");
        // Refreshes only the trophy hunt screen.
        TrophyHuntOrder.SettingChanged += (_, _) => Windows.TrophyHuntScreen.Refresh();
        PickupFilterOn = config.Bind("Pickup", "Filter", true,
            "The pickup filter: a funnel button between the achievements and PvP in the inventory opens a black or white list of items, and auto-pickup takes only what it allows (kept per character). Off: auto-pickup as in the game, no button.");
        // Default keys: Delete for the blacklist and Insert for the whitelist.
        PickupBlackKey = config.Bind("Pickup", "BlacklistKey", new KeyboardShortcut(KeyCode.Delete),
            "Puts the item under the mouse in the inventory or a chest (or the one on the ground you look at) on the pickup filter's blacklist, or takes it off. Only while the blacklist is the active one.");
        PickupWhiteKey = config.Bind("Pickup", "WhitelistKey", new KeyboardShortcut(KeyCode.Insert),
            "The same for the whitelist. Only while the whitelist is the active one.");
        AmmoToSlot = config.Bind("Pickup", "AmmoToSlot", true,
            "With JALVATOR.EquipmentSlots: picked-up arrows / bolts go into its ammo slot and are worn when the slot is empty.");
        // By its description, keys 1-8 point at hotbar cells and an item already in the cell swaps
        // places.
        HotbarKeys = config.Bind("Inventory", "HotbarKeys", true,
            "Point at an item in the inventory or a chest and press a hotbar key (1-8) to put it in that hotbar cell - an item already there swaps places with it. With JALVATOR.EquipmentSlots its quick slot keys do the same for the quick slots.");
        LinkItems = config.Bind("Inventory", "LinkItems", true,
            "Link a one-handed weapon and a shield: pick one up in the inventory, hold LinkKey - the items it can be linked to light up - and drop it on one. Both get a frame of the same colour, and equipping either equips both. Doing it again on the same pair unlinks it.");
        // Hold it while dropping a picked-up item to link or unlink the pair.
        LinkKey = config.Bind("Inventory", "LinkKey", new KeyboardShortcut(KeyCode.LeftShift),
            "Hold it while dropping a picked-up weapon on a shield (or a shield on a weapon) to link or unlink them.");
        // Master switch of everything at a crafting station. Every CraftingSwitch and
        // CraftingOrder reads it on each access. It is also in the handler list below, so toggling
        // it redraws an open crafting panel.
        _crafting = config.Bind("Crafting", "Enabled", true,
            "Everything the mod adds at a crafting station at once - search, categories, groups, recipe order, amount field, counts, new-recipe dots, Upgrade differences, gamepad, auto-repair and pinned recipes. Off: the game's own crafting window; the settings below keep their values for when it is switched on again.");
        // Locals, not fields: each one ends up only inside its wrapper below, so any gated read
        // has to go through that wrapper.
        var groupsEntry = config.Bind("Crafting", "ShowGroups", true,
            "Recipes at a station are listed under headings (swords, axes, helmets...) that fold. Off: one plain list in the same order.");
        var groupCountsEntry = config.Bind("Crafting", "ShowGroupCounts", true,
            "Each heading shows how many recipes it holds. Only with ShowGroups on.");
        var autoRepairEntry = config.Bind("Crafting", "AutoRepair", false,
            "Opening a station repairs at once everything it can repair, and its repair button is hidden. Off: the game's repair button.");
        // Learnt by default. CraftingOrder turns this into Vanilla while the master switch is off.
        var recipesSortEntry = config.Bind("Crafting", "RecipeOrder", RecipeSort.Learnt,
            "Order of the recipes at a station, inside each heading. Learnt: as the character learnt them, the newest last. Vanilla: the game's order (what you can make first). Name: alphabetical. With ShowGroups off, Vanilla and Name ignore the headings' grouping too.");
        var searchEntry = config.Bind("Crafting", "Search", true,
            "The search field right of the Craft / Upgrade tabs (finds by name and by ingredient).");
        var categoryColumnEntry = config.Bind("Crafting", "Categories", true,
            "The column of category icons beside the crafting window.");
        var onlyAvailableEntry = config.Bind("Crafting", "OnlyAvailable", true,
            "The button at the start of the tab row that shows only what can be made now.");
        var amountFieldEntry = config.Bind("Crafting", "AmountField", true,
            "The amount field beside the Craft button (how many to make; Max, +/-).");
        var craftableCountsEntry = config.Bind("Crafting", "CraftableCounts", true,
            "How many each recipe can make with what you carry, at the end of its row.");
        var newMarksEntry = config.Bind("Crafting", "NewMarks", true,
            "The dot on recipes you have not looked at yet (and on their category and heading).");
        var upgradeDiffEntry = config.Bind("Crafting", "UpgradeDifferences", true,
            "On the Upgrade tab, the item's values show what the next quality changes.");
        var gamepadEntry = config.Bind("Crafting", "Gamepad", true,
            "Gamepad: right stick for the search, the categories and the only-available button.");
        var foodSortButtonsEntry = config.Bind("Crafting", "FoodSortButtons", true,
            "At a station that makes food: three buttons right of the search field sort the food by its health, stamina or eitr, the most first.");
        // Kept as a public field and read ungated, unlike the other crafting settings.
        FoodSort = config.Bind("Crafting", "FoodSort", FoodSortBy.None,
            "How the food is sorted at a station (set by those buttons): None = as the other recipes, or by Health, Stamina or Eitr.");
        // Bound in the Pins section, but wrapped as a crafting switch below, so the crafting
        // master switch turns pinned recipes off as well.
        var pinsEntry = config.Bind("Pins", "Recipes", true,
            "Pinned recipes: the pin button at a station and the pinned cards under the minimap / the crafting window.");
        // Target-typed new builds each wrapper around its entry. The order here does not matter,
        // because wrappers read their entries only when Value is asked for.
        ShowGroups = new(groupsEntry);
        ShowGroupCounts = new(groupCountsEntry);
        AutoRepair = new(autoRepairEntry);
        RecipesSort = new(recipesSortEntry);
        Search = new(searchEntry);
        CategoryColumn = new(categoryColumnEntry);
        OnlyAvailableButton = new(onlyAvailableEntry);
        CraftAmountField = new(amountFieldEntry);
        CraftableCounts = new(craftableCountsEntry);
        CraftingNewMarks = new(newMarksEntry);
        UpgradeDifferences = new(upgradeDiffEntry);
        GamepadControls = new(gamepadEntry);
        PinRecipes = new(pinsEntry);
        FoodSortButtons = new(foodSortButtonsEntry);
        // Each of these handlers calls RefreshCrafting, which does nothing unless the inventory
        // window is open.
        FoodSort.SettingChanged += (_, _) => RefreshCrafting();
        recipesSortEntry.SettingChanged += (_, _) => RefreshCrafting();
        // One shared handler is attached to each entry in the array, so changing any of them
        // redraws an open crafting panel once.
        foreach (var entry in new[] { _crafting, groupsEntry, groupCountsEntry, autoRepairEntry,
                     searchEntry, categoryColumnEntry, onlyAvailableEntry, amountFieldEntry,
                     craftableCountsEntry, newMarksEntry, upgradeDiffEntry, foodSortButtonsEntry })
            entry.SettingChanged += (_, _) => RefreshCrafting();
        // The four pin kinds and HideAtHelm have no change handlers here.
        PinSkills = config.Bind("Pins", "Skills", true, "Pinned skills shown above the forsaken power.");
        PinBuilds = config.Bind("Pins", "Builds", true,
            "Marks on the hammer menu's pieces. The calculator (lower left): left click sets how many to build, right click takes it out - the pieces and their total materials in the menu's Calculator tab, a placed piece counts down. The pin (bottom right): the piece pinned on the screen with its materials, with the pinned recipes, until it is unpinned.");
        PinTrophy = config.Bind("Pins", "Trophy", true, "The tracked trophy (trophy hunt) shown under the stamina bar.");
        PinsHideAtHelm = config.Bind("Pins", "HideAtHelm", true,
            "Everything pinned (recipes, build pieces, skills, the trophy) hidden while you steer a ship.");
        // A single range object shared by all four offsets. BepInEx clamps a value outside it, so
        // an offset of 5000 becomes 3000.
        var pinOffsetRange = new AcceptableValueRange<float>(-3000f, 3000f);
        SkillOffsetX = config.Bind("Pins", "SkillOffsetX", 0f, new ConfigDescription(
            "Moves the pinned skill card sideways from its place above the forsaken power, in screen pixels at 1080p (+ right, - left).", pinOffsetRange));
        SkillOffsetY = config.Bind("Pins", "SkillOffsetY", 0f, new ConfigDescription(
            "Moves the pinned skill card up or down from its place above the forsaken power, in screen pixels at 1080p (+ up, - down).", pinOffsetRange));
        TrophyOffsetX = config.Bind("Pins", "TrophyOffsetX", 0f, new ConfigDescription(
            "Moves the tracked trophy's card sideways from its place under the stamina bar, in screen pixels at 1080p (+ right, - left).", pinOffsetRange));
        TrophyOffsetY = config.Bind("Pins", "TrophyOffsetY", 0f, new ConfigDescription(
            "Moves the tracked trophy's card up or down from its place under the stamina bar, in screen pixels at 1080p (+ up, - down).", pinOffsetRange));
        TrophyZoneOnMap = config.Bind("Pins", "TrophyZoneOnMap", true,
            "The tracked trophy's biomes tinted on the maps (in the explored area).");
        RightClickUnpin = config.Bind("Pins", "RightClickUnpin", true,
            "A right click unpins: a pinned skill or the tracked trophy with the inventory open, a pinned recipe / piece under the crafting window, or under the minimap while the hammer's menu is open.");
        TrackByRightClick = config.Bind("Pins", "TrackTrophyByRightClick", true,
            "A right click on a trophy in the inventory, a chest, the trophies window or anywhere items are listed tracks it in the trophy hunt (again: stops). In the trophies window only the trophies it shows: the collected ones, or every one with spoilers on.");
        TrackByUse = config.Bind("Pins", "TrackTrophyByUse", true,
            "Use (E) while aiming at a creature tracks the trophy it drops in the trophy hunt (again: stops).");
        CreaturePlate = config.Bind("Hud", "CreaturePlate", true,
            "Crouching and aiming at a creature: after a ring over its head has filled, a small plate over it with its name, stars, health, distance, trophy, kills left and drop chance, until you stand up.");
        DamageNumbersFollow = config.Bind("Hud", "DamageNumbersFollow", true,
            "Damage and heal numbers stay with the character or creature they belong to and fly off beside it, instead of staying where it was hit while it runs on. Off: as in the game.");
        EnemyBars = config.Bind("Hud", "EnemyBars", true,
            "The name and health bar over creatures and the boss bar drawn in this mod's look (players and mounts keep the game's).");
        // Clamped to 0..60 seconds.
        EnemyBarSeconds = config.Bind("Hud", "EnemyBarSeconds", 2f, new ConfigDescription(
            "With EnemyBars on: seconds a creature's bar stays after the crosshair leaves it (the game keeps it 60). An enemy you have aimed at keeps its bar while it is alerted or fighting.",
            new AcceptableValueRange<float>(0f, 60f)));
        // Shown only while WeaknessKey is held; with EnemyBars off the lines go under the game's
        // bars, as its description says.
        Weaknesses = config.Bind("Hud", "Weaknesses", true,
            "While WeaknessKey is held, under each creature's health bar (ours or, with EnemyBars off, the game's): how it takes each damage type - weak, resistant, immune, normal - with the multiplier.");
        WeaknessKey = config.Bind("Hud", "WeaknessKey", new KeyboardShortcut(KeyCode.LeftAlt),
            "Hold it to see the creatures' weaknesses and resistances under their health bars (see Weaknesses).");
        CreatureFood = config.Bind("Hud", "CreatureFood", FoodDisplay.Icons,
            "What a creature that can be tamed eats, on its plate: Icons (the food's pictures) or Text (their names).");
        // Clamped to 0..5; at 0 the ring has no time to fill before the plate shows.
        CreatureAimSeconds = config.Bind("Hud", "CreatureAimSeconds", 1f, new ConfigDescription(
            "Seconds the crosshair has to stay on (then near) a creature - the ring over its head fills - before its plate shows.",
            new AcceptableValueRange<float>(0f, 5f)));
        // Clamped to 0..400 pixels. By its description it is measured at 1080 lines and scaled to
        // the screen height.
        CreatureAimTolerance = config.Bind("Hud", "CreatureAimTolerance", 45f, new ConfigDescription(
            "Once the ring has started, the crosshair only has to stay within this many pixels of the creature (at 1080 lines; scaled to the screen).",
            new AcceptableValueRange<float>(0f, 400f)));
        // Clamped to 50..500 metres. The same range is used for tracking a trophy with Use, as its
        // description says.
        CreaturePlateRange = config.Bind("Hud", "CreatureRange", 200f, new ConfigDescription(
            "How far away (metres) a creature is still found for the plate and for tracking with Use.",
            new AcceptableValueRange<float>(50f, 500f)));
        // Stored in the private _comfort and read through Comfort, which also turns false while
        // ComfortMe is on.
        _comfort = config.Bind("Build", "Comfort", true, "Hammer menu: a Comfort row in Categories with every piece that gives comfort. Off while ComfortMe is on, and with it the three settings below.");
        ComfortChips = config.Bind("Build", "ComfortChips", true, "A +N chip on each comfort piece (green raises the comfort where you stand, grey equal, red lower, amber already here but unlit).");
        ComfortGlow = config.Bind("Build", "ComfortGlow", true, "Hovering a comfort piece lights up the pieces of its group.");
        RoomPanel = config.Bind("Build", "RoomPanel", true, "The comfort of the room you stand in, beside the minimap while a build tool is out.");
        BuildNewMarks = config.Bind("Build", "NewMarks", true,
            "The dot on pieces you have not chosen yet; a double click on All marks every one seen.");
        // Trader section, separate from the Build NewMarks entry bound just above with the same
        // key name.
        StoreNewMarks = config.Bind("Trader", "NewMarks", true,
            "A dot on a trader's goods you have not looked at yet - what a trader starts selling as the world goes on; it goes when you choose the good. The first time you open a trader with this mod, what it sells then is not new.");
        // Build section, alongside BuildNewMarks.
        BuildNewMarksClear = config.Bind("Build", "NewMarksClear", MarkClear.OnHover,
            "When a piece's dot goes: OnHover - as soon as the pointer is over the piece; OnSelect - only when you choose the piece.");
        KeepMessageLog = config.Bind("Windows", "KeepMessageLog", true,
            "The journal's messages are kept with the character (the game forgets them in every world session).");
        // Clamped to 10..500, default 50.
        MessageLogSize = config.Bind("Windows", "MessageLogSize", 50, new ConfigDescription(
            "How many messages the journal keeps.", new AcceptableValueRange<int>(10, 500)));
        SkillsOneColumn = config.Bind("Windows", "SkillsOneColumn", false,
            "The skills window lists the skills one under another in a single column instead of two. Also the check box at the foot of the window.");
        // Redraws the skills screen at once, because the setting is also a check box at the foot
        // of that window.
        SkillsOneColumn.SettingChanged += (_, _) => Windows.SkillsScreen.Refresh();
        CenterMessages = config.Bind("Hud", "CenterMessages", true,
            "The message in the middle of the screen (a new day, rested, a boss's words...) in the mod's font, parchment white with a braid above, instead of the game's yellow text. Takes effect at the next start.");
        CenterIcon = config.Bind("Hud", "CenterMessageIcon", true,
            "A message in the middle that comes with an icon (a skill's) shows it above the text, in a gem.");
        SkillUpInCenter = config.Bind("Hud", "SkillUpInCenter", true,
            "Every skill level-up shows in the middle of the screen (the game puts most of them in the top left corner).");
        SkillUpLevelSlam = config.Bind("Hud", "SkillUpLevelSlam", true,
            "A skill-up's new level strikes into the skill's gem and takes the icon's place. Off: the level stands in the line.");
        // Clamped to 0..4 seconds, default 1.1.
        SkillUpIconSeconds = config.Bind("Hud", "SkillUpIconSeconds", 1.1f, new ConfigDescription(
            "Seconds the skill's icon shows alone before the level strikes in.", new AcceptableValueRange<float>(0f, 4f)));
        // Clamped to 1..10 seconds, default 3.2.
        SkillUpSeconds = config.Bind("Hud", "SkillUpSeconds", 3.2f, new ConfigDescription(
            "Seconds a skill-up stays at full strength before it fades.", new AcceptableValueRange<float>(1f, 10f)));
        SkillUpWaitForCalm = config.Bind("Hud", "SkillUpWaitForCalm", true,
            "While a hostile creature nearby is alerted (you are in a fight), skill-ups wait and show one after another once everything around has calmed down.");
        // Clamped to 5..150 metres, default 40.
        SkillUpCalmRange = config.Bind("Hud", "SkillUpCalmRange", 40f, new ConfigDescription(
            "Metres around you in which an alerted hostile creature holds the skill-ups back.", new AcceptableValueRange<float>(5f, 150f)));
        NotEnoughText = config.Bind("Hud", "NotEnoughText", true,
            "\"Not enough: <item>\" in the middle of the screen instead of the game's \"You have no more: <item>\" (out of arrows, fuel, ore...).");
        PickupList = config.Bind("Hud", "PickupList", true,
            "What you pick up as a list in the top left corner (icon, name, amount; more of the same item adds to its row) instead of the game's single line there.");
        // Clamped to 1..20 rows, default 10.
        PickupRows = config.Bind("Hud", "PickupRows", 10,
            new ConfigDescription("How many pickup rows at most.", new AcceptableValueRange<int>(1, 20)));
        // Clamped to 1..30 seconds, default 5.
        PickupSeconds = config.Bind("Hud", "PickupSeconds", 5f,
            new ConfigDescription("Seconds a pickup row stays after its last pickup.", new AcceptableValueRange<float>(1f, 30f)));
        PickupNewItems = config.Bind("Hud", "PickupNewItems", true,
            "\"New item / recipe / piece\" as larger rows above the pickups instead of the game's big cards.");
        // Clamped to 1..10 rows, default 5.
        NewItemRows = config.Bind("Hud", "NewItemRows", 5,
            new ConfigDescription("How many \"new\" rows at most.", new AcceptableValueRange<int>(1, 10)));
        // Clamped to 1..30 seconds, default 7.
        NewItemSeconds = config.Bind("Hud", "NewItemSeconds", 7f,
            new ConfigDescription("Seconds a \"new\" row stays.", new AcceptableValueRange<float>(1f, 30f)));
        PickupOtherMessages = config.Bind("Hud", "PickupOtherMessages", true,
            "The corner's other messages (an item removed, a station filled, other mods') join the list instead of the game's line.");
        PickupTimerLine = config.Bind("Hud", "PickupTimerLine", true,
            "A thin line under each row showing the time it has left.");
        // Clamped to -180..180 degrees. The default of 45 turns the crosshair; 0 leaves it as the
        // game draws it.
        CrosshairRotation = config.Bind("Hud", "CrosshairRotation", 45f,
            new ConfigDescription("The crosshair turned by this many degrees (0 = as the game draws it).",
            new AcceptableValueRange<float>(-180f, 180f)));
        TeleportEffect = config.Bind("Hud", "TeleportEffect", true,
            "Portals: while the world loads the swirl slowly zooms in; on arrival its middle opens onto the new place while the rings grow off the screen. Off: the game's fade.");
        PortalView = config.Bind("Hud", "PortalView", true,
            "A linked portal shows a picture of the place on its other side while it glows, from both sides, as it looks at the game's time now (taken when a portal is built and on stepping in / out, kept with the portal for every player with the mod).");
        // Acts only when switched off, by removing the pictures. Switching back on does nothing
        // here. global:: is needed because inside this class PortalView means the field of the
        // same name, not the type. The same holds for Compass, MapClock and MapWeather below.
        PortalView.SettingChanged += (_, _) => { if (!PortalView.Value) global::JALVATOR.PerfectUI.PortalView.Remove(); };
        EffectSkillGain = config.Bind("Hud", "EffectSkillGain", true,
            "An effect's description also lists the extra skill experience it gives (Rested: +50%), which the game leaves out.");
        PickupTotal = config.Bind("Hud", "PickupTotal", true,
            "After a pickup's \"+N\", how many of the item the inventory holds now, in brackets.");
        Compass = config.Bind("Hud", "Compass", true,
            "A compass strip along the top of the screen (as in JALVATOR.UIOverhaul, which keeps its own where it shows one).");
        // Removes the strip when switched off; switching it on again does nothing here.
        Compass.SettingChanged += (_, _) => { if (!Compass.Value) global::JALVATOR.PerfectUI.Compass.Remove(); };
        // Clamped to 60..360 degrees.
        CompassDegrees = config.Bind("Hud", "CompassDegrees", 180f,
            new ConfigDescription("Degrees shown across the compass strip.", new AcceptableValueRange<float>(60f, 360f)));
        CompassHideInMenus = config.Bind("Hud", "CompassHideInMenus", true,
            "The compass hides while the inventory or the large map is open.");
        CompassPins = config.Bind("Hud", "CompassPins", true,
            "Map pins nearby show on the compass at their direction.");
        // Clamped to 10..5000 metres.
        CompassPinRange = config.Bind("Hud", "CompassPinRange", 500f,
            new ConfigDescription("Map pins up to this many metres away show on the compass.",
                new AcceptableValueRange<float>(10f, 5000f)));
        MapClock = config.Bind("Hud", "MapClock", true,
            "The day and the time of day on the small map.");
        MapCursorDistance = config.Bind("Hud", "MapCursorDistance", true,
            "On the large map, while MapRulerKey is held: a ruler from your character to the point under the mouse and the distance over the pointer.");
        MapRulerKey = config.Bind("Hud", "MapRulerKey", new KeyboardShortcut(KeyCode.LeftAlt),
            "Hold it on the large map to measure from your character to the mouse (see MapCursorDistance).");
        // Attached after MapCursorDistance and MapRulerKey are bound. The order does not matter,
        // since a handler only runs on a later change.
        MapClock.SettingChanged += (_, _) => { if (!MapClock.Value) global::JALVATOR.PerfectUI.MapClock.Remove(); };
        MapWeather = config.Bind("Hud", "MapWeather", true,
            "The weather in the top left corner of the small map.");
        // Removes the weather display when switched off.
        MapWeather.SettingChanged += (_, _) => { if (!MapWeather.Value) global::JALVATOR.PerfectUI.MapWeather.Remove(); };
        MapClockDay = config.Bind("Hud", "MapClockDay", true, "The map's clock shows the day.");
        MapClockTime = config.Bind("Hud", "MapClockTime", true, "The map's clock shows the time of day.");
        MapClock24h = config.Bind("Hud", "MapClock24h", true, "24-hour time. Off: 12-hour with AM / PM.");
        // Each of the three clock parts refreshes the clock on any change, whether turned on or
        // off, unlike the remove-only handlers above.
        foreach (var part in new[] { MapClockDay, MapClockTime, MapClock24h })
            part.SettingChanged += (_, _) => global::JALVATOR.PerfectUI.MapClock.Refresh();
        MapOpenAnimation = config.Bind("Hud", "MapOpenAnimation", true,
            "The large map grows out of the small one when it opens and shrinks back into it when it closes.");
        // Clamped to 0.05..1 seconds, default 0.17.
        MapOpenSeconds = config.Bind("Hud", "MapOpenSeconds", 0.17f,
            new ConfigDescription("Seconds the map's opening / closing takes.", new AcceptableValueRange<float>(0.05f, 1f)));
        KeepPinName = config.Bind("Hud", "KeepPinName", true,
            "A map pin's name typed and then a click elsewhere keeps the name (the game drops it unless you press Enter).");
        // These three only matter together with the EquipmentSlots plugin, as their descriptions
        // say.
        QuickSlotsUnderMap = config.Bind("Hud", "QuickSlotsUnderMap", true,
            "With JALVATOR.EquipmentSlots: its quick slots are drawn under the large map (not on top of it) when the map is open.");
        AmmoUnderCell = config.Bind("Hud", "AmmoUnderCell", true,
            "With JALVATOR.EquipmentSlots: its ammo strip on the hotbar shows under the weapon's cell instead of above it (where the compass runs). Only while a compass is shown, unless AmmoUnderCellWithoutCompass is on.");
        AmmoUnderCellWithoutCompass = config.Bind("Hud", "AmmoUnderCellWithoutCompass", false,
            "With AmmoUnderCell on: the ammo strip stays under the weapon's cell also when no compass is shown. Off: with the compass off it goes back above the cell.");
        RestedWithoutWaiting = config.Bind("Gameplay", "RestedWithoutWaiting", false,
            "On: Rested comes as soon as you are Resting (in shelter by a fire), without the game's wait. Off: as in the game.");
        KeepWeaponsLoaded = config.Bind("Gameplay", "KeepWeaponsLoaded", false,
            "On: a weapon that has to be reloaded (crossbows, the grappling hook) stays loaded when you put it away and is still loaded when you take it out again - also after logging out. Off: as in the game, it has to be reloaded every time.");
        // All three save switches default to off. Their descriptions say the saved data is the
        // same either way.
        FastWorldSave = config.Bind("Performance", "FastWorldSave", false,
            "World save in single player or when you host the world: copy only the data of the objects being written. The game first copies the data of every object in the world, which freezes the game for a moment on a big world at every save. The saved files are identical. Off: as in the game.");
        FastMapSave = config.Bind("Performance", "FastMapSave", false,
            "Write the explored map into the character save in one block instead of 8 million single writes - the game freezes for a moment there at every save (on a server, at every world save). The saved data is identical. Off: as in the game.");
        BackgroundSave = config.Bind("Performance", "BackgroundSave", false,
            "Write the character save (with the explored map) on a thread of its own, as the game already does with the world save - the game no longer stops for a moment at every save. The saved file is the same; logging out and quitting save the game's way. Off: as in the game.");
        // On by default, unlike the other Performance switches.
        HideAssetUnload = config.Bind("Performance", "HideAssetUnload", true,
            "The game frees unused memory (\"Unloading unused assets\") once an hour wherever you are, and the game stops for a moment while it does - Unity cannot do this in the background. On: it waits for the next loading screen (portal, dungeon door) or the pause menu, where nobody sees it; after two more hours an open inventory or map will do. Sleeping and respawning do it as in the game. Off: as in the game.");
        CookingWindow = config.Bind("Cooking", "Window", true,
            "Hold the Use key on a cooking station, iron cooking station or stone oven: a window with one cell per spot opens instead of putting the first food in; drop food from the inventory on a cell (or right click it) to cook it. A short press does what the game does.");
        // Clamped to 0.15..2 seconds.
        CookingHoldSeconds = config.Bind("Cooking", "HoldSeconds", 0.4f, new ConfigDescription(
            "How long the Use key is held before the window opens.", new AcceptableValueRange<float>(0.15f, 2f)));
        // By its description, this applies only to fields shown after the change.
        ClearButtons = config.Bind("Fields", "ClearButton", true,
            "A cross at the right end of the game's text fields (pin names, searches, signs...) that empties it. Takes effect for fields shown from now on.");
        KeepFocusOnLayoutSwitch = config.Bind("Fields", "KeepFocusOnLayoutSwitch", true,
            "A text field keeps the typing focus when the keyboard language is switched (the game drops it).");
        // Binds the station settings into the same file, after everything above.
        StationSettings.Bind(config);
    }

    /// <summary>
    /// Redraws the crafting panel only when the inventory window exists and is visible. Otherwise a
    /// change is simply picked up the next time the panel is drawn.
    /// </summary>
    internal static void RefreshCrafting()
    {
        // The null check comes first, so IsVisible and the update never run before the inventory
        // window exists.
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
            InventoryGui.instance.UpdateCraftingPanel(false);
    }

    /// <summary>
    /// GUIDs of plugins already found. A destroyed plugin stays in the map but fails Unity's null
    /// check in Find, which then looks for it again.
    /// </summary>
    private static readonly Dictionary<string, BaseUnityPlugin> Found = new();
    /// <summary>
    /// Time of the last search for each GUID, in unscaled time so pausing or a changed time scale
    /// does not stretch the 5-second wait.
    /// </summary>
    private static readonly Dictionary<string, float> LookedAt = new();

    /// <summary>
    /// True only when the plugin is found and its general Enabled, its Screens RestyleInventory and
    /// the given Inventory key are all on. Any of these missing from its config counts as on,
    /// through On. With no such plugin the answer is false, so our window is used.
    /// </summary>
    private static bool UIOverhaulHas(string key)
    {
        var mod = Find(UIOverhaulGuid);
        // Not found: the other plugin replaces nothing.
        if (mod == null)
            return false;
        var config = mod.Config;
        // The && chain stops at the first flag that is off.
        return On(config, "General", "Enabled") && On(config, "Screens", "RestyleInventory") && On(config, "Inventory", key);
    }

    /// <summary>
    /// Needs the plugin found, its component enabled and its General Enabled entry on, or absent.
    /// Comfort is true only when this is false.
    /// </summary>
    private static bool ComfortMeOn()
    {
        var mod = Find(ComfortMeGuid);
        return mod != null && mod.enabled && On(mod.Config, "General", "Enabled");
    }

    /// <summary>
    /// Another mod by its GUID: first among the loaded plugins, then among the plugin objects in the scene (inactive ones too).
    /// A miss is looked for again at most every 5 seconds.
    /// </summary>
    private static BaseUnityPlugin Find(string guid)
    {
        // Cache hit. The != null test uses Unity's overloaded equality, so a destroyed plugin
        // counts as a miss here.
        if (Found.TryGetValue(guid, out var plugin) && plugin != null)
            return plugin;
        // Throttle example: a search at 10.0 s finds nothing, so a call at 12.0 s returns null
        // without searching, and one at 15.0 s searches again because 15.0 is not below 15.0.
        if (LookedAt.TryGetValue(guid, out var lastLook) && Time.unscaledTime < lastLook + 5f)
            return null;
        // Stamped before searching, so a search that succeeds also starts the 5-second wait. A
        // cached plugin destroyed within that window reads as missing until the wait ends.
        LookedAt[guid] = Time.unscaledTime;
        // The chainloader table is tried first because it is a dictionary lookup; an entry without
        // an instance falls through to the scene search.
        if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null)
            return Found[guid] = info.Instance;
        // The slower path: scans every plugin component in the scene, inactive ones included, and
        // matches the GUID from its metadata. The ?. covers a component without metadata. The
        // throttle above exists to keep this scan rare.
        foreach (var found in Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (found != null && MetadataHelper.GetMetadata(found)?.GUID == guid)
                return Found[guid] = found;
        // Nothing matched. LookedAt already holds this time, so the next 5 seconds return null at
        // once.
        return null;
    }

    /// <summary>
    /// A missing entry counts as on. Only an entry that is present and false turns a feature of the
    /// other plugin off, so a config that lacks a key behaves as if the key were set to true.
    /// </summary>
    private static bool On(ConfigFile config, string section, string key) =>
        !config.TryGetEntry(section, key, out ConfigEntry<bool> entry) || entry.Value;
}
