/*
 * Declares the mod's BepInEx settings as static entries and binds them in QuickSlots, Hud, Ammo,
 * Inventory, Panel and Jewelry sections. The fields stay null until Bind runs, so Bind has to come
 * before anything reads them. During Bind, stored quick slot keys from older formats are upgraded
 * once, with the persisted KeysVersion entry recording how far a file has been converted. SlotKey
 * and AltKeys give the current slot and Alt keys, and the slot 4-6 upgrade builds on both. The
 * three jewelry lists feed Jewelry.ReloadConfig, once at bind time and again on each change.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    // All settings, grouped by BepInEx section.
    internal static class ModConfig
    {
        /// <summary>
        /// Slot keys 1-6, read by zero-based ordinal through SlotKey; the defaults give slots 4-6
        /// the same letters as slots 1-3 plus LeftAlt.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Quick1;
        internal static ConfigEntry<KeyboardShortcut> Quick2;
        internal static ConfigEntry<KeyboardShortcut> Quick3;
        internal static ConfigEntry<KeyboardShortcut> Quick4;
        internal static ConfigEntry<KeyboardShortcut> Quick5;
        internal static ConfigEntry<KeyboardShortcut> Quick6;
        /// <summary>
        /// The whole AltModifier shortcut, its main key together with its modifiers, becomes the
        /// Alt key list that AltKeys returns.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> AltModifier;
        internal static ConfigEntry<bool> KeysWinOverVanilla;
        internal static ConfigEntry<bool> ShowKeyConflicts;
        /// <summary>
        /// Persisted format marker that MigrateKeys compares against; it is hidden from the
        /// configuration manager and always left at 3 once Bind has run.
        /// </summary>
        internal static ConfigEntry<int> KeysVersion;

        internal static ConfigEntry<bool> HudEnabled;
        internal static ConfigEntry<bool> ShowKeys;
        internal static ConfigEntry<bool> GamepadHotbar;
        internal static ConfigEntry<Vector2> HudOffset;
        internal static ConfigEntry<float> HudSpacing;
        internal static ConfigEntry<bool> CellLockIcons;
        internal static ConfigEntry<bool> AmmoOnHotbar;
        internal static ConfigEntry<bool> AutoEquipAmmo;

        internal static ConfigEntry<Vector2> PanelOffset;
        internal static ConfigEntry<bool> PanelCharacter;
        internal static ConfigEntry<bool> KeepWornInInventory;
        internal static ConfigEntry<bool> ShowOnKey;
        internal static ConfigEntry<KeyboardShortcut> PanelKey;

        /// <summary>
        /// Comma-separated prefab name lists, marked admin-only for the configuration manager and
        /// parsed by Jewelry.ReloadConfig.
        /// </summary>
        internal static ConfigEntry<string> Rings;
        internal static ConfigEntry<string> Earrings;
        internal static ConfigEntry<string> Amulets;

        internal static void Bind(ConfigFile config)
        {
            // Quick1 to Quick6, AltModifier and KeysVersion are all bound here, above MigrateKeys,
            // because the migration reads and writes every one of them.
            Quick1 = config.Bind("QuickSlots", "Key1", new KeyboardShortcut(KeyCode.Z), "Uses quick slot 1. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            Quick2 = config.Bind("QuickSlots", "Key2", new KeyboardShortcut(KeyCode.V), "Uses quick slot 2. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            Quick3 = config.Bind("QuickSlots", "Key3", new KeyboardShortcut(KeyCode.B), "Uses quick slot 3. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            Quick4 = config.Bind("QuickSlots", "Key4", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftAlt), "Uses quick slot 4. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            Quick5 = config.Bind("QuickSlots", "Key5", new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt), "Uses quick slot 5. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            Quick6 = config.Bind("QuickSlots", "Key6", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), "Uses quick slot 6. Any key, or a key with modifiers such as \"O + LeftAlt\"; empty: no key.");
            // The default LeftAlt matches the modifier that the slot 4-6 defaults carry, so the
            // HUD's 4-6 view appears on the same key those slots use.
            AltModifier = config.Bind("QuickSlots", "AltModifier", new KeyboardShortcut(KeyCode.LeftAlt), "While it is held the HUD shows quick slots 4-6 instead of 1-3. Empty or None: always 1-3.");
            // The default of 0 matters: a file without this entry is treated as the oldest format
            // and gets both migration steps.
            KeysVersion = config.Bind("QuickSlots", "KeysVersion", 0, new ConfigDescription(
                "Internal: the key format this file was last converted to. Do not change.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            KeysWinOverVanilla = config.Bind("QuickSlots", "KeysWinOverVanilla", false,
                "A quick slot key without modifiers that is also bound to a game action (vanilla: V auto-pickup, 1-8 the hotbar): false - the key does both, and the clash is shown under the hotbar; true - it does only the quick slot. A key with modifiers (Alt+1) never also does the game action.");
            // Runs after KeysWinOverVanilla is bound, because the format 3 step resets it, and
            // before anything reads the keys.
            MigrateKeys();
            ShowKeyConflicts = config.Bind("QuickSlots", "ShowKeyConflicts", true, "Show a note under the hotbar (while the inventory is closed) when a quick slot key or the equipment window key is also used by something else.");

            HudEnabled = config.Bind("Hud", "Enabled", true, "Show the quick slots next to the forsaken power.");
            HudOffset = config.Bind("Hud", "Offset", Vector2.zero, "Moves the HUD quick slots from their place right of the forsaken power (pixels, x right, y up).");
            ShowKeys = config.Bind("Hud", "ShowKeys", true, "Show each quick slot's key on its cell, on the HUD and in the equipment panel.");
            GamepadHotbar = config.Bind("Hud", "GamepadHotbar", true, "Controller: moving right past the hotbar's last slot, or left past its first, selects the HUD quick slots; left / right then move along them and the hotbar's use button uses the item.");
            // Limited to 0-64 by the acceptable range; the default is 8.
            HudSpacing = config.Bind("Hud", "Spacing", 8f, new ConfigDescription("Gap between the HUD quick slots.", new AcceptableValueRange<float>(0f, 64f)));
            AmmoOnHotbar = config.Bind("Ammo", "ShowOnHotbar", true, "Above a bow, crossbow or fishing rod on the hotbar (1-8): the ammo it shoots next and how many of it are left.");
            AutoEquipAmmo = config.Bind("Ammo", "AutoEquip", true, "When the worn arrows (bolts, bait) run out, put on the next of the same kind, else any other that fits the weapon.");
            CellLockIcons = config.Bind("Inventory", "CellLocks", true, "Show a padlock in the bottom left corner of every inventory cell. Click it to lock the cell: its item is then never moved into a chest by a button that empties the inventory - vanilla's \"stack similar\" and QuickStackStore's quick stack, store and sort.");

            PanelOffset = config.Bind("Panel", "Offset", Vector2.zero, "Moves the equipment panel from its place between the inventory and the crafting panel (pixels, x right, y up).");
            PanelCharacter = config.Bind("Panel", "ShowCharacter", true, "Draw your character, as it is dressed right now, behind the equipment slots.");
            KeepWornInInventory = config.Bind("Panel", "KeepWornInInventory", false, "Worn armour, cape, belt, trinket and arrows stay in their inventory cell, as without this mod, and the panel shows them in their slots as well - one item, shown in both places. Off: a worn item moves into its slot and leaves the inventory.");
            ShowOnKey = config.Bind("Panel", "ShowOnKey", false, "The equipment panel shows only after pressing Key: in the open inventory it shows / hides the panel, with the inventory closed it opens the inventory with the panel. Off: the panel shows whenever the inventory is open.");
            PanelKey = config.Bind("Panel", "Key", new KeyboardShortcut(KeyCode.U), "The key of the equipment panel when ShowOnKey is on. Any key, or a key with modifiers such as \"E + LeftAlt\".");

            Rings = config.Bind("Jewelry", "Rings", "", new ConfigDescription("Item prefab names worn in the ring slots, comma-separated.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Earrings = config.Bind("Jewelry", "Earrings", "", new ConfigDescription("Item prefab names worn in the earring slots, comma-separated.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Amulets = config.Bind("Jewelry", "Amulets", "", new ConfigDescription("Item prefab names worn in the amulet slot, comma-separated.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Jewelry lists are re-read as soon as any of the three settings changes.
            Rings.SettingChanged += (_, _) => Jewelry.ReloadConfig();
            Earrings.SettingChanged += (_, _) => Jewelry.ReloadConfig();
            Amulets.SettingChanged += (_, _) => Jewelry.ReloadConfig();
            // Read once at bind time, since SettingChanged only fires on later changes.
            Jewelry.ReloadConfig();
        }

        /// <summary>
        /// The setting is read on every call and nothing is cached, so a changed key is returned at
        /// once.
        /// </summary>
        internal static KeyboardShortcut SlotKey(int ordinal)
        {
            // Ordinals 0..5 map to slots 1..6; any other value gives an empty shortcut, which
            // means no key.
            switch (ordinal)
            {
                case 0: return Quick1.Value;
                case 1: return Quick2.Value;
                case 2: return Quick3.Value;
                case 3: return Quick4.Value;
                case 4: return Quick5.Value;
                case 5: return Quick6.Value;
                default: return KeyboardShortcut.Empty;
            }
        }

        /// <summary>
        /// Example: AltModifier "LeftAlt" gives [LeftAlt]; "O + LeftShift" gives [O, LeftShift],
        /// with the main key first.
        /// </summary>
        internal static KeyCode[] AltKeys()
        {
            List<KeyCode> keys = new List<KeyCode>();
            KeyboardShortcut alt = AltModifier.Value;
            // A None main key gives an empty array, so the caller adds no Alt keys at all.
            if (alt.MainKey != KeyCode.None) { keys.Add(alt.MainKey); keys.AddRange(alt.Modifiers); }
            return keys.ToArray();
        }

        private static void MigrateKeys()
        {
            // Steps run in order from the stored version, so a file at version 0 gets both steps.
            // The version is then set to 3 so they do not run again.
            if (KeysVersion.Value < 2) { MigrateSlotKeys(); }
            if (KeysVersion.Value < 3)
            {
                // Key format 3: KeysWinOverVanilla goes back to its default
                KeysWinOverVanilla.Value = false;
            }
            // Written even when no step ran, so a stored value above 3 is also brought back to 3.
            KeysVersion.Value = 3;
        }

        // Older files stored quick slots 4-6 without the Alt modifier. An empty entry gets
        // the matching key of slots 1-3 plus the Alt keys; a plain key that is not a mouse
        // button gets the Alt keys added. Entries that already have modifiers stay.
        private static void MigrateSlotKeys()
        {
            // Uses the AltModifier setting as it is now, plus its own modifiers.
            KeyCode[] alt = AltKeys();
            // Index ord pairs each slot 4-6 with its slot 1-3 counterpart: slots[ord] is Quick4 to
            // Quick6, and SlotKey(ord) is Quick1 to Quick3.
            ConfigEntry<KeyboardShortcut>[] slots = { Quick4, Quick5, Quick6 };
            for (int ord = 0; ord < 3; ord++)
            {
                KeyboardShortcut v = slots[ord].Value;
                // A fresh copy of the Alt keys for each slot, so the modifiers borrowed for one
                // slot do not carry over into the next.
                List<KeyCode> mods = new List<KeyCode>(alt);
                // Without Alt keys there is nothing to add, and slots 4-6 stay as they are.
                if (alt.Length == 0) { continue; }
                // MainKey None is how an empty entry shows up here.
                if (v.MainKey == KeyCode.None)
                {
                    // Slots 4-6 borrow the main key and modifiers of slots 1-3: ordinal 0 reads
                    // Quick1 for Quick4.
                    KeyboardShortcut def = SlotKey(ord);
                    // When the matching slot 1-3 is empty too, the slot 4-6 entry stays empty.
                    if (def.MainKey != KeyCode.None)
                    {
                        mods.AddRange(def.Modifiers);
                        // Example: Quick1 is Z, AltModifier is LeftAlt and Quick4 is empty, so
                        // Quick4 becomes Z + LeftAlt; the Alt keys come first, followed by any
                        // modifiers slot 1 had.
                        slots[ord].Value = new KeyboardShortcut(def.MainKey, mods.ToArray());
                    }
                }
                else if (v.Modifiers.Count() == 0
                    && (v.MainKey < KeyCode.Mouse0 || v.MainKey > KeyCode.Mouse6))
                {
                    // Example: Quick5 stored as plain V becomes V + LeftAlt, while Quick5 stored
                    // as Mouse3 falls inside Mouse0-Mouse6 and keeps its value.
                    slots[ord].Value = new KeyboardShortcut(v.MainKey, mods.ToArray());
                }
            }
        }
    }
}
