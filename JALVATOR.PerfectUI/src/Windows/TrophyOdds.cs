/*
 * Builds lookup tables from the current ZNetScene that map each trophy prefab name to its drop
 * chances, the creature prefabs and name tokens that drop it, and whether only bosses drop it.
 * Every public query calls Build first, so the tables are rebuilt lazily whenever the scene
 * instance changes. Get combines the cached chances with the live pseudo-drop counters and the
 * global no-protection key to report a best chance and a kill count. Line turns that result into a
 * localized display string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace JALVATOR.PerfectUI.Windows
{
    /// <summary>
    /// How creatures get a trophy. Every creature drop entry is looked up by that drop's prefab name, so a trophy maps to
    /// every chance sharing that name. Pseudo protection only covers chances of at most 0.3, and its counters are keyed by
    /// the trophy's hash plus the chance.
    /// </summary>
    internal static class TrophyOdds
    {
        private const float PseudoMax = 0.3f;

        /// <summary>
        /// Trophy prefab name to its distinct drop chances; duplicates are dropped only when the
        /// float values compare exactly equal.
        /// </summary>
        private static readonly Dictionary<string, List<float>> Chances = new Dictionary<string, List<float>>();
        /// <summary>
        /// Trophy prefab name to the creatures' unlocalized name tokens; Creatures localizes them
        /// when it is called, not here.
        /// </summary>
        private static readonly Dictionary<string, List<string>> Droppers = new Dictionary<string, List<string>>();
        /// <summary>
        /// Trophy prefab name to the names of the creature prefabs that drop it, in scene prefab
        /// order.
        /// </summary>
        private static readonly Dictionary<string, List<string>> DropperPrefabs = new Dictionary<string, List<string>>();
        /// <summary>
        /// True only while every creature seen dropping the trophy is a boss.
        /// </summary>
        private static readonly Dictionary<string, bool> BossOnly = new Dictionary<string, bool>();
        /// <summary>
        /// Scene the tables were built from; while it and ZNetScene.instance are both null, the
        /// tables stay empty.
        /// </summary>
        private static ZNetScene _of;

        internal static List<string> Prefabs(string trophy)
        {
            Build();
            // Returns the cached list itself, so changes a caller makes to it show up in later
            // calls until the next rebuild.
            return trophy != null && DropperPrefabs.TryGetValue(trophy, out var p) ? p : new List<string>();
        }

        internal static bool Drops(string trophy)
        {
            Build();
            return trophy != null && Chances.ContainsKey(trophy);
        }

        internal static bool IsBoss(string trophy)
        {
            Build();
            return trophy != null && BossOnly.TryGetValue(trophy, out var boss) && boss;
        }

        /// <summary>Creatures whose name still resolves in this game.</summary>
        private static bool InGame(Character creature)
        {
            var name = creature != null ? creature.m_name : null;
            // Only "$"-prefixed tokens count, so creatures with a literal name or no name never
            // reach the tables.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("$"))
            {
                return false;
            }
            var localized = Localization.instance.Localize(name);
            return !string.IsNullOrEmpty(localized) && !localized.StartsWith("[");
        }

        /// <summary>Everything sharing this drop name, localized and deduped by display name. Cached per ZNetScene.</summary>
        internal static string Creatures(string trophy)
        {
            Build();
            if (trophy == null || !Droppers.TryGetValue(trophy, out var names))
            {
                return "";
            }
            var shown = new List<string>(names.Count);
            foreach (var name in names)
            {
                var label = Localization.instance.Localize(name);
                // Two creatures whose tokens localize to the same label, such as "Troll", are
                // listed once, at the position of the first.
                if (!string.IsNullOrEmpty(label) && !label.StartsWith("[") && !shown.Contains(label))
                {
                    shown.Add(label);
                }
            }
            return string.Join(", ", shown);
        }

        internal static void Get(string trophy, out float chance, out int left)
        {
            chance = 0f;
            left = 0;
            Build();
            if (trophy == null || !Chances.TryGetValue(trophy, out var chances))
            {
                return;
            }
            // Protection is assumed to be on when there is no ZoneSystem instance.
            var protectionOn = ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMonsterDropProtection);
            var key = trophy.GetStableHashCode();
            var nearest = int.MaxValue;
            var tracked = false;
            var pseudoSubject = false;

            foreach (var c in chances)
            {
                // Reports the highest chance among all entries, including ones above PseudoMax.
                chance = Mathf.Max(chance, c);
                if (!protectionOn || c > PseudoMax)
                {
                    continue;
                }
                pseudoSubject = true;
                // Counter key is the trophy hash plus the chance in thousandths, so a chance of
                // 0.1 reads the key hash+100.
                if (CharacterDrop.s_pseudoCounter.TryGetValue(key + (int)(c * 1000f), out var count))
                {
                    tracked = true;
                    // Keeps the smallest counter and raises 0 to 1. For example, chances {0.1,
                    // 0.5} with a counter of 0 at hash+100 give chance 0.5 and left 1.
                    nearest = Mathf.Min(nearest, Mathf.Max(1, count));
                }
            }
            // -1: protected, but no counter is being tracked for this trophy yet.
            left = tracked ? nearest : pseudoSubject ? -1 : 0;
        }

        internal static string Percent(float chance)
        {
            // 0.1 gives "10" and 0.025 gives "2.5"; there is at most one decimal and no percent
            // sign.
            return (chance * 100f).ToString("0.#", CultureInfo.InvariantCulture);
        }

        internal static string Line(string trophy)
        {
            Get(trophy, out var chance, out var left);
            if (chance <= 0f)
            {
                return "";
            }
            // A left of -1 or 0 falls back to the percent text, so the count is shown only when a
            // counter exists.
            return left > 0
                ? Translations.Get(Translations.Key.TrophyLeft).Replace("{0}", left.ToString(CultureInfo.InvariantCulture))
                : Translations.Get(Translations.Key.TrophyChance).Replace("{0}", Percent(chance));
        }

        /// <summary>Chances are config, so the tables track the scene they were read from and clear with it.</summary>
        private static void Build()
        {
            var scene = ZNetScene.instance;
            // Compares by reference, so a new scene instance, including a change to null, forces a
            // full rebuild.
            if (scene == _of)
            {
                return;
            }
            _of = scene;
            // Clears before the null check so that leaving a scene empties every table.
            Chances.Clear();
            Droppers.Clear();
            DropperPrefabs.Clear();
            BossOnly.Clear();
            if (scene == null)
            {
                return;
            }
            foreach (var prefab in scene.m_prefabs)
            {
                var cd = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                if (cd?.m_drops == null)
                {
                    continue;
                }
                var creature = prefab.GetComponent<Character>();
                if (!InGame(creature))
                {
                    continue;
                }
                foreach (var entry in cd.m_drops)
                {
                    var item = entry?.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
                    // Skips non-trophy items, entries with a chance of zero or less, and items
                    // whose localized name begins with "[".
                    if (item?.m_itemData?.m_shared == null
                        || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy
                        || entry.m_chance <= 0f
                        || Localization.instance.Localize(item.m_itemData.m_shared.m_name).StartsWith("["))
                    {
                        continue;
                    }
                    if (!Chances.TryGetValue(entry.m_prefab.name, out var list))
                    {
                        Chances[entry.m_prefab.name] = list = new List<float>();
                    }
                    if (!list.Contains(entry.m_chance))
                    {
                        list.Add(entry.m_chance);
                    }
                    // AND-accumulates over the droppers: a boss seen first sets true, and any
                    // later non-boss makes it false for good. A non-boss seen first also keeps it
                    // false.
                    BossOnly[entry.m_prefab.name] = creature.m_boss && (!BossOnly.TryGetValue(entry.m_prefab.name, out var b) || b);
                    if (!DropperPrefabs.TryGetValue(entry.m_prefab.name, out var owners))
                    {
                        DropperPrefabs[entry.m_prefab.name] = owners = new List<string>();
                    }
                    if (!owners.Contains(prefab.name))
                    {
                        owners.Add(prefab.name);
                    }

                    if (!Droppers.TryGetValue(entry.m_prefab.name, out var names))
                    {
                        Droppers[entry.m_prefab.name] = names = new List<string>();
                    }
                    // Stores the raw token, so different tokens that localize to the same label
                    // are only merged later, in Creatures.
                    if (!string.IsNullOrEmpty(creature.m_name) && !names.Contains(creature.m_name))
                    {
                        names.Add(creature.m_name);
                    }
                }
            }
        }
    }
}
