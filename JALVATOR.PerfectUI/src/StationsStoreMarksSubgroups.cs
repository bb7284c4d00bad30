/*
 * Per-station switches, "new item" dots in the trader's store, and recipe subgroups for the
 * crafting list. StationSettings keeps two on/off config entries per crafting station and answers
 * for whichever station the local player is using. StoreMarks remembers, in the player's custom
 * data, which traders were visited and which items were seen, and dots store rows whose item is
 * unseen. Subgroups turns a recipe into a sortable group number and heading from its category and
 * item data.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Vector2 = UnityEngine.Vector2;
using UnityEngine.UI;
using System.Collections.Generic;

namespace JALVATOR.PerfectUI {
    internal static class StationSettings {
        private const string Section = "Stations";

        /// <summary>
        /// Vanilla stations are bound up front so their entries show under readable names; any
        /// other station is bound lazily, labelled by its prefab name.
        /// </summary>
        private static readonly (string Prefab, string Name)[] Vanilla = {
            ("piece_workbench",     "Workbench"),
            ("forge",               "Forge"),
            ("piece_stonecutter",   "Stonecutter"),
            ("piece_artisanstation","Artisan table"),
            ("blackforge",          "Black forge"),
            ("piece_magetable",     "Galdr table"),
            ("piece_cauldron",      "Cauldron"),
            ("piece_MeadCauldron",  "Mead ketill"),
            ("piece_preptable",     "Food preparation table"),
        };

        /// <summary>
        /// Cache keyed by station prefab name. It holds the config entry pair so each station is
        /// bound once per Bind call.
        /// </summary>
        private static readonly Dictionary<string, (ConfigEntry<bool> Categories, ConfigEntry<bool> Groups)> Entries =
            new();
        private static ConfigFile _config;

        /// <summary>
        /// Bind must run before Categories or Groups can return anything but true. Until then Get
        /// returns an empty pair.
        /// </summary>
        internal static void Bind(ConfigFile config) {
            _config = config;
            Entries.Clear();
            foreach (var (prefab, name) in Vanilla) Get(prefab, name);
        }

        /// <summary>
        /// True when no station is in use, when the entry is missing (null is not false), or when
        /// the entry is on. Only an entry set to false turns the column off.
        /// </summary>
        internal static bool Categories => Current() is not { } p || Get(p, null).Categories?.Value != false;

        internal static bool Groups => Current() is not { } p || Get(p, null).Groups?.Value != false;

        private static string Current() {
            var station = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            return station != null ? Utils.GetPrefabName(station.gameObject) : null;
        }

        /// <summary>
        /// A cache hit returns the stored pair. With no config yet it returns the default pair of
        /// nulls and caches nothing, so a later call after Bind still binds.
        /// </summary>
        private static (ConfigEntry<bool> Categories, ConfigEntry<bool> Groups) Get(string prefab, string name) {
            if (Entries.TryGetValue(prefab, out var found) || _config == null) return found;
            var label = name ?? prefab;
            var categories = _config.Bind(Section, prefab + " Categories", true,
                label + ": the column of category icons beside the crafting window (with [Crafting] Categories on).");
            var groups = _config.Bind(Section, prefab + " Groups", true,
                label + ": the recipes under group headings that fold (with [Crafting] ShowGroups on).");
            // A toggle redraws the crafting window at once instead of waiting for it to reopen.
            categories.SettingChanged += (_, _) => ModConfig.RefreshCrafting();
            groups.SettingChanged += (_, _) => ModConfig.RefreshCrafting();
            return Entries[prefab] = (categories, groups);
        }
    }

    [HarmonyPatch]
    internal static class StoreMarks {
        /// <summary>
        /// Both sets are stored as newline-joined strings under these custom data keys, so they
        /// persist with the character.
        /// </summary>
        private const string SeenKey = "jalvator.perfectui.storeseen";
        private const string TradersKey = "jalvator.perfectui.storetraders";
        private const string DotName = "JALVATOR_PerfectUI_New";

        private static readonly HashSet<string> Seen = new();
        private static readonly HashSet<string> Traders = new();
        private static Player _player;
        private static bool _failed;

        /// <summary>
        /// The prefab name is the key; the display name is used only when the prefab is missing.
        /// </summary>
        private static string KeyOf(Trader.TradeItem item) =>
            item == null ? null : item.m_prefab != null ? item.m_prefab.name : item.m_name;

        private static string TraderKey(Trader trader) =>
            trader == null ? null : Utils.GetPrefabName(trader.gameObject);

        private static void Load(Player player) {
            // Reloading happens only when the local player object changes, so switching characters
            // swaps in that character's sets.
            if (_player == player) return;
            _player = player;
            Seen.Clear();
            Traders.Clear();
            if (player.m_customData.TryGetValue(SeenKey, out var saved) && !string.IsNullOrEmpty(saved))
                foreach (var key in saved.Split('\n')) Seen.Add(key);
            if (player.m_customData.TryGetValue(TradersKey, out var visited) && !string.IsNullOrEmpty(visited))
                foreach (var key in visited.Split('\n')) Traders.Add(key);
        }

        private static void Save(Player player) {
            player.m_customData[SeenKey] = string.Join("\n", Seen);
            player.m_customData[TradersKey] = string.Join("\n", Traders);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
        private static void Fill(StoreGui __instance) {
            if (_failed || !ModConfig.StoreNewMarks.Value) return;
            try {
                var player = Player.m_localPlayer;
                var trader = __instance.m_trader;
                if (player == null || trader == null) return;
                Load(player);

                List<Trader.TradeItem> items = trader.GetAvailableItems();
                var visiting = TraderKey(trader);
                // On the first visit to a trader, all of its current stock is marked seen and
                // saved, so only items added later get a dot.
                if (visiting != null && Traders.Add(visiting)) {
                    foreach (var item in items) {
                        var key = KeyOf(item);
                        if (key != null) Seen.Add(key);
                    }
                    Save(player);
                }

                // Rows and items are paired by index, up to the shorter list. For example, 8 rows
                // and 10 items dot only the first 8.
                int rows = __instance.m_itemList.Count < items.Count ? __instance.m_itemList.Count : items.Count;
                for (int i = 0; i < rows; i++) {
                    var key = KeyOf(items[i]);
                    Dot(__instance.m_itemList[i], key != null && !Seen.Contains(key));
                }
            }
            catch (Exception e) { Fail(e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.OnSelectedItem))]
        private static void Clicked(StoreGui __instance) => SeenSelected(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateRecipeGamepadInput))]
        private static void Pad(StoreGui __instance) {
            if (__instance.m_selectedItem != null && ZInput.IsGamepadActive()) SeenSelected(__instance);
        }

        /// <summary>
        /// This is a prefix so the selected item is still set when it is marked, before the
        /// purchase runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
        private static void Bought(StoreGui __instance) => SeenSelected(__instance);

        private static void SeenSelected(StoreGui gui) {
            if (_failed || !ModConfig.StoreNewMarks.Value) return;
            try {
                var player = Player.m_localPlayer;
                if (player == null || gui.m_trader == null) return;
                var key = KeyOf(gui.m_selectedItem);
                if (key == null) return;
                Load(player);
                // An item already seen needs no save and no redraw.
                if (!Seen.Add(key)) return;
                Save(player);
                // The dot is removed only on the selected row; other rows keep theirs until the
                // next FillList.
                int index = gui.GetSelectedItemIndex();
                if (index >= 0 && index < gui.m_itemList.Count) Dot(gui.m_itemList[index], false);
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// An existing dot is found by its name, so repeated calls neither stack dots nor fail when
        /// there is nothing to remove.
        /// </summary>
        private static void Dot(UnityEngine.GameObject element, bool on) {
            if (element == null) return;
            var existing = element.transform.Find(DotName);
            if (!on) {
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                return;
            }
            if (existing != null) return;
            var dot = new UnityEngine.GameObject(DotName, typeof(UnityEngine.RectTransform), typeof(Image));
            dot.layer = element.layer;
            var rect = (UnityEngine.RectTransform)dot.transform;
            rect.SetParent(element.transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Anchored to the row's top-left corner, the centre of the 9 by 9 dot sits 5 right and
            // 6 down.
            rect.anchoredPosition = new Vector2(5f, -6f);
            rect.sizeDelta = new Vector2(9f, 9f);
            var image = dot.GetComponent<Image>();
            image.sprite = Look.Sprites.Circle;
            image.color = RowMarks.NewColor;
            // With raycastTarget off, clicks pass through the dot to the row.
            image.raycastTarget = false;
        }

        /// <summary>
        /// After one exception, every hook returns early for the rest of the session.
        /// </summary>
        private static void Fail(Exception e) {
            _failed = true;
            PerfectUIPlugin.Log.LogWarning("Trader new-item marks failed, switched off for this session: " + e.Message);
        }
    }

    internal static class Subgroups {
        internal struct Group {
            internal int Order;
            internal string Name;
        }

        private static string T(Translations.Key key) => Translations.Get(key);

        /// <summary>
        /// Order is the category value times 100 plus a rank within it. For example, category value
        /// 3 with Axes (rank 2) gives 302, so subgroups sort inside their category. Categories
        /// without a case keep rank 0, and their heading is the category name.
        /// </summary>
        internal static Group Of(Recipe recipe) {
            var category = Categories.Of(recipe);
            var shared = recipe.m_item.m_itemData.m_shared;
            int order = 0;
            string name = null;
            switch (category) {
                case Category.Weapons:
                    (order, name) = shared.m_skillType switch {
                        Skills.SkillType.Swords => (1, T(Translations.Key.Swords)),
                        Skills.SkillType.Axes => (2, T(Translations.Key.Axes)),
                        Skills.SkillType.Clubs => (3, T(Translations.Key.Clubs)),
                        Skills.SkillType.Knives => (4, T(Translations.Key.Knives)),
                        Skills.SkillType.Spears => (5, T(Translations.Key.Spears)),
                        Skills.SkillType.Polearms => (6, T(Translations.Key.Polearms)),
                        Skills.SkillType.Unarmed => (7, T(Translations.Key.Fists)),
                        Skills.SkillType.Bows => (8, T(Translations.Key.Bows)),
                        Skills.SkillType.Crossbows => (9, T(Translations.Key.Crossbows)),
                        Skills.SkillType.ElementalMagic => (10, T(Translations.Key.ElementalMagic)),
                        Skills.SkillType.BloodMagic => (11, T(Translations.Key.BloodMagic)),
                        _ => (12, T(Translations.Key.OtherWeapons)),
                    };
                    break;
                case Category.Shields: {
                    var itemName = recipe.m_item.name;
                    // "Tower" is checked first, so a name containing both words counts as a tower
                    // shield. A name with neither word is a round shield.
                    if (itemName.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0) (order, name) = (3, T(Translations.Key.TowerShields));
                    else if (itemName.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0) (order, name) = (1, T(Translations.Key.Bucklers));
                    else (order, name) = (2, T(Translations.Key.RoundShields));
                    break;
                }
                case Category.Armor:
                    (order, name) = shared.m_itemType switch {
                        ItemDrop.ItemData.ItemType.Helmet => (1, T(Translations.Key.Helmets)),
                        ItemDrop.ItemData.ItemType.Chest => (2, T(Translations.Key.ChestArmor)),
                        ItemDrop.ItemData.ItemType.Legs => (3, T(Translations.Key.LegArmor)),
                        ItemDrop.ItemData.ItemType.Shoulder => (4, T(Translations.Key.Capes)),
                        _ => (5, T(Translations.Key.Gloves)),
                    };
                    break;
                case Category.Utility:
                    (order, name) = shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                        ? (2, T(Translations.Key.Trinkets))
                        : (1, T(Translations.Key.Belts));
                    break;
                case Category.Ammo:
                    (order, name) = shared.m_ammoType switch {
                        "$ammo_arrows" => (1, T(Translations.Key.Arrows)),
                        "$ammo_bolts" => (2, T(Translations.Key.Bolts)),
                        _ => (3, T(Translations.Key.SiegeAmmo)),
                    };
                    break;
                case Category.Tools:
                    (order, name) = shared.m_skillType switch {
                        Skills.SkillType.Pickaxes => (1, T(Translations.Key.Pickaxes)),
                        _ when shared.m_itemType == ItemDrop.ItemData.ItemType.Tool => (2, T(Translations.Key.Building)),
                        _ when shared.m_itemType == ItemDrop.ItemData.ItemType.Torch => (3, T(Translations.Key.Torches)),
                        _ => (4, T(Translations.Key.Fishing)),
                    };
                    break;
                case Category.Food:
                    (order, name) = shared.m_foodEitr >= shared.m_food && shared.m_foodEitr >= shared.m_foodStamina
                        ? (3, T(Translations.Key.FoodEitr))
                        : shared.m_foodStamina > shared.m_food ? (2, T(Translations.Key.FoodStamina)) : (1, T(Translations.Key.FoodHealth));
                    break;
            }
            return new Group { Order = (int)category * 100 + order, Name = name ?? Categories.Name(category) };
        }
    }
}
