using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace JALVATOR.PerfectUI
{
    // A status effect that comes from an equipped item (a weapon's effect, an armor set's
    // effect, a belt's) has ttl 0, so its icon stays in the HUD's list all the time the item
    // is worn. Each such effect gets a switch in the [EquipmentEffects] section, default on.
    // Hiding is one Harmony prefix that takes the switched-off effects out of the list
    // Hud.UpdateStatusEffects is handed.
    [HarmonyPatch]
    internal static class EquipmentEffects
    {
        internal const string Section = "EquipmentEffects";

        /// <summary>
        /// Entries is keyed by config key, Hashes maps each bound entry to its effect's name hash,
        /// and Hidden holds the hashes of switches that are off. Hide reads only Hidden.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> Entries = new Dictionary<string, ConfigEntry<bool>>();
        private static readonly Dictionary<ConfigEntry<bool>, int> Hashes = new Dictionary<ConfigEntry<bool>, int>();
        private static readonly HashSet<int> Hidden = new HashSet<int>();
        private static readonly ConfigDefinition OldSwitch = new ConfigDefinition("Hud", "UtilityEffects");
        private static ConfigFile _config;
        private static Dictionary<ConfigDefinition, string> _orphans;
        private static bool _beltOff;
        private static ObjectDB _scanned;
        private static int _scannedCount;
        private static bool _failed;

        internal static void Init(ConfigFile config)
        {
            _config = config;
            // Everything is reset, and _scanned is cleared so the next Tick scans again.
            Entries.Clear();
            Hashes.Clear();
            Hidden.Clear();
            _scanned = null;
            try
            {
                // OrphanedEntries is not public, so it is read by reflection. The old belt
                // switch's value is read here, before Tick binds the new entries; it is
                // removed from the orphans once the new switches are bound.
                _orphans = typeof(ConfigFile)
                    .GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(config) as Dictionary<ConfigDefinition, string>;
                if (_orphans != null && _orphans.TryGetValue(OldSwitch, out var raw))
                {
                    // Only a trimmed, case-insensitive "false" counts as off. Any other value, or
                    // none, leaves belts shown.
                    _beltOff = string.Equals(raw?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogWarning("Reading the old [Hud] UtilityEffects failed: " + e.Message);
            }
        }

        internal static void Tick()
        {
            var db = ObjectDB.instance;
            // Nothing happens until a config is set and the database holds items. Until then Tick
            // simply returns.
            if (_config == null || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            // The item list can grow after the first scan, so it is scanned again whenever
            // the database or its item count changes. Changes only.
            if (db == _scanned && db.m_items.Count == _scannedCount)
            {
                return;
            }
            // The scan is marked done before it runs. A failing scan is therefore not retried
            // until the database or its item count changes.
            _scanned = db;
            _scannedCount = db.m_items.Count;

            // Saving is held off while the switches are bound, so the file is written at
            // most once here.
            bool saveOn = _config.SaveOnConfigSet;
            // This is restored in the finally below, even when binding throws.
            _config.SaveOnConfigSet = false;
            bool bound = false;
            try
            {
                // Maps an asset name to (effect, names of the items that carry it, carried by a
                // belt).
                var found = new Dictionary<string, (StatusEffect, List<string>, bool)>();
                foreach (var item in db.m_items)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    var shared = drop != null ? drop.m_itemData.m_shared : null;
                    if (shared == null)
                    {
                        continue;
                    }
                    // Only the equip effect can mark a belt. Set effects never do.
                    Collect(found, shared.m_equipStatusEffect, Name(shared.m_name), shared.m_itemType == ItemDrop.ItemData.ItemType.Utility);
                    // Sets of a single piece are skipped.
                    if (shared.m_setStatusEffect != null && shared.m_setSize > 1)
                    {
                        Collect(found, shared.m_setStatusEffect, Name(shared.m_name));
                    }
                }
                // This order decides which name wins when two asset names give one key. For
                // example, "a=b" and "a_b" both give "a_b": the first in this order gets the
                // switch and the other is skipped.
                foreach (var kv in found.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    bound |= Bind(kv.Key, kv.Value.Item1, kv.Value.Item2, kv.Value.Item3);
                }
                if (bound && _orphans != null)
                {
                    // The old key stays in the file until at least one new switch is bound. After
                    // that it is no longer carried.
                    _orphans.Remove(OldSwitch);
                }
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogWarning("Making the [EquipmentEffects] switches failed: " + e.Message);
            }
            finally
            {
                _config.SaveOnConfigSet = saveOn;
                // The file is written only when a switch was bound.
                if (bound)
                {
                    _config.Save();
                }
            }
        }

        // Effects are gathered by asset name with the names of the items that carry them;
        // the belt flag is set if any item carrying the effect is a belt.
        private static void Collect(Dictionary<string, (StatusEffect, List<string>, bool)> found, StatusEffect se, string from, bool belt = false)
        {
            // Timed effects (ttl above 0), effects without an icon and unnamed assets get no
            // switch.
            if (se == null || se.m_icon == null || se.m_ttl > 0f || string.IsNullOrEmpty(se.name))
            {
                return;
            }
            if (!found.TryGetValue(se.name, out var e))
            {
                e = (se, new List<string>(), false);
            }
            // An empty item name adds nothing, and each item name is listed only once.
            if (from.Length > 0 && !e.Item2.Contains(from))
            {
                e.Item2.Add(from);
            }
            e.Item3 |= belt;
            // e is a copy of the tuple, so it is written back for the belt flag to stick. The list
            // is shared and needs no write-back.
            found[se.name] = e;
        }

        // True if this switch was bound now; already-present or empty keys say false.
        private static bool Bind(string asset, StatusEffect se, List<string> from, bool belt)
        {
            var key = KeyOf(asset);
            // Rescans reach here for effects that are already bound, and the key check keeps each
            // switch bound once. A name made only of blanks gives an empty key.
            if (key.Length == 0 || Entries.ContainsKey(key))
            {
                return false;
            }
            var definition = new ConfigDefinition(Section, key);
            // A switch with a value in the file keeps it; a new effect takes its default (on).
            bool known = _orphans != null && _orphans.ContainsKey(definition);
            var label = Name(se.m_name);
            // At most four names are shown: six items give "A, B, C, D and 2 more".
            var suffix = from.Count == 0 ? "" : " - from " + string.Join(", ", from.Take(4)) + (from.Count > 4 ? string.Format(" and {0} more", from.Count - 4) : "");
            var entry = _config.Bind(definition, true,
                new ConfigDescription((label.Length > 0 ? label : asset) + suffix +
                    ": listed with the status effects beside the minimap while it lasts. Off: not listed there; the effect keeps working and the journal still shows it."));
            // With the old belt switch off and no value of its own, a belt's effect starts hidden.
            if (!known && _beltOff && belt)
            {
                // This is set while saving is held off, so it writes nothing yet.
                entry.Value = false;
            }
            Entries[key] = entry;
            // Hiding goes by name hash, so one switch hides every effect with this name.
            Hashes[entry] = se.NameHash();
            entry.SettingChanged += (_, __) => Refresh(entry);
            // This applies the stored value once. Later changes come through SettingChanged.
            Refresh(entry);
            return true;
        }

        private static void Refresh(ConfigEntry<bool> entry)
        {
            if (!Hashes.TryGetValue(entry, out var hash))
            {
                return;
            }
            if (entry.Value)
            {
                Hidden.Remove(hash);
            }
            else
            {
                Hidden.Add(hash);
            }
        }

        private static string Name(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            // Before localization is ready, the raw token is used. Line breaks become spaces so
            // the name stays on one line.
            var text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return text.Replace("\n", " ").Replace("\r", " ").Trim();
        }

        // Asset names are chosen by whoever made the item, so characters that would break a
        // config key ('=', newline, tab, backslash, quote marks, brackets) become '_' here.
        private static string KeyOf(string name)
        {
            char[] chars = name.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if ("=\n\t\\\"'[]".IndexOf(chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            // The trim comes after replacing, so " [x] " gives "_x_".
            return new string(chars).Trim();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
        private static void Hide(List<StatusEffect> statusEffects)
        {
            // After one failure, hiding stays off. _failed is never cleared, not even by Init.
            if (_failed || Hidden.Count == 0 || statusEffects == null || statusEffects.Count == 0)
            {
                return;
            }
            try
            {
                // The loop runs backwards so RemoveAt never shifts an entry that has not been
                // visited yet.
                for (var i = statusEffects.Count - 1; i >= 0; i--)
                {
                    var se = statusEffects[i];
                    // A timed effect with the same name hash is kept; only ttl 0 effects are
                    // hidden.
                    if (se != null && se.m_ttl <= 0f && Hidden.Contains(se.NameHash()))
                    {
                        // This removes from the list object Hud.UpdateStatusEffects receives,
                        // before that method runs.
                        statusEffects.RemoveAt(i);
                    }
                }
            }
            catch (Exception e)
            {
                _failed = true;
                PerfectUIPlugin.Log.LogWarning("Hiding the equipment effects failed: " + e.Message);
            }
        }
    }
}
