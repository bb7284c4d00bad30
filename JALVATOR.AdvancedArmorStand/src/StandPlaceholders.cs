/*
 * Supplies a faint placeholder icon and a localization key for each armor stand cell kind. Get
 * caches one sprite per kind for the current ObjectDB.instance, filling misses through Find. Find
 * tries a fixed prefab for the kind, then falls back to scanning the item list by item type.
 * IconOf reads the first icon from an item prefab, and the three switch methods map every kind to
 * a prefab name, an item type and a name key.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand
{
    internal static class StandPlaceholders
    {
        // One sprite per kind, rebuilt whenever the ObjectDB instance changes.
        private static readonly Dictionary<CellKind, Sprite> Cache = new Dictionary<CellKind, Sprite>();
        /// <summary>
        /// The ObjectDB the Cache entries were built from, compared by reference in Get to detect a
        /// new database.
        /// </summary>
        private static ObjectDB _cachedFor;

        /// <summary>
        /// Mid grey at 30% alpha.
        /// </summary>
        internal static readonly Color Tint = new Color(0.55f, 0.55f, 0.55f, 0.30f);

        internal static Sprite Get(CellKind kind)
        {
            ObjectDB db = ObjectDB.instance;
            // Nothing is cached while no ObjectDB exists, so a later call after it appears
            // searches normally.
            if (db == null) return null;
            // A different ObjectDB instance empties the cache so icons from an earlier database
            // are not reused.
            if (_cachedFor != db) { Cache.Clear(); _cachedFor = db; }
            // A null result is stored as well, so a kind with no icon is not searched again until
            // the ObjectDB changes.
            if (!Cache.TryGetValue(kind, out Sprite sprite)) { sprite = Find(db, kind); Cache[kind] = sprite; }
            return sprite;
        }

        private static Sprite Find(ObjectDB db, CellKind kind)
        {
            // The named prefab first, then the first item of the slot's type that has an icon.
            Sprite icon = IconOf(db.GetItemPrefab(PrefabName(kind)));
            if (icon != null) return icon;
            ItemDrop.ItemData.ItemType wanted = FallbackType(kind);
            foreach (GameObject entry in db.m_items)
            {
                // Null entries and prefabs without an ItemDrop are skipped instead of failing the
                // scan.
                ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType != wanted) continue;
                Sprite sprite = IconOf(entry);
                if (sprite != null) return sprite;
            }
            return null;
        }

        private static Sprite IconOf(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            // A null or empty icon array yields null rather than an index error.
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static string PrefabName(CellKind kind)
        {
            switch (kind)
            {
                case CellKind.Helmet:  return "HelmetLeather";
                case CellKind.Chest:   return "ArmorLeatherChest";
                case CellKind.Legs:    return "ArmorLeatherLegs";
                case CellKind.Cape:    return "CapeDeerHide";
                case CellKind.Trinket: return "TrinketBronzeHealth";
                case CellKind.Utility: return "BeltStrength";
                case CellKind.Weapon:  return "SwordBronze";
                case CellKind.Ammo:    return "ArrowWood";
                // Any kind not listed above, such as the off-hand cell, falls through to the
                // wooden shield.
                default:               return "ShieldWood";
            }
        }

        private static ItemDrop.ItemData.ItemType FallbackType(CellKind kind)
        {
            switch (kind)
            {
                case CellKind.Helmet:  return ItemDrop.ItemData.ItemType.Helmet;
                case CellKind.Chest:   return ItemDrop.ItemData.ItemType.Chest;
                case CellKind.Legs:    return ItemDrop.ItemData.ItemType.Legs;
                // Capes are stored under the Shoulder item type.
                case CellKind.Cape:    return ItemDrop.ItemData.ItemType.Shoulder;
                case CellKind.Trinket: return ItemDrop.ItemData.ItemType.Trinket;
                case CellKind.Utility:  return ItemDrop.ItemData.ItemType.Utility;
                case CellKind.Weapon:  return ItemDrop.ItemData.ItemType.OneHandedWeapon;
                case CellKind.Ammo:    return ItemDrop.ItemData.ItemType.Ammo;
                default:               return ItemDrop.ItemData.ItemType.Shield;
            }
        }

        internal static string NameKey(CellKind kind)
        {
            switch (kind)
            {
                case CellKind.Helmet:  return "$jalvator_aas_cell_helmet";
                case CellKind.Chest:   return "$jalvator_aas_cell_chest";
                case CellKind.Legs:    return "$jalvator_aas_cell_legs";
                case CellKind.Cape:    return "$jalvator_aas_cell_cape";
                case CellKind.Trinket: return "$jalvator_aas_cell_trinket";
                case CellKind.Utility: return "$jalvator_aas_cell_utility";
                case CellKind.Weapon:  return "$jalvator_aas_cell_weapon";
                case CellKind.Ammo:    return "$jalvator_aas_cell_ammo";
                // The default key pairs with the shield defaults in PrefabName and FallbackType.
                default:                return "$jalvator_aas_cell_offhand";
            }
        }
    }
}
