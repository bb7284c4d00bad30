/*
 * Supplies the faded icons shown for empty look tiles and the language keys for slot names. Get
 * looks up one fixed item per slot kind in the game's item database and takes that item's first
 * icon. Results are cached per kind, and the cache is dropped whenever the database instance
 * changes, so icons from a replaced database are not reused. Kinds without a mapped item get no
 * icon.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// A faded marker in a look slot that nothing has been picked for: the icon of one of the game's
    /// items standing in for that kind of slot.
    /// </summary>
    internal static class Placeholders
    {
        internal static readonly Color Tint = new Color(0.55f, 0.55f, 0.55f, 0.3f);
        private static readonly Dictionary<SlotKind, Sprite> Cache = new Dictionary<SlotKind, Sprite>();
        /// <summary>
        /// The database the cache was filled from, used to detect when it has been replaced.
        /// </summary>
        private static ObjectDB s_cachedFor;

        internal static Sprite Get(SlotKind kind)
        {
            ObjectDB db = ObjectDB.instance;
            // There are no icons before the item database exists, and nothing is cached in that
            // case.
            if (db == null) return null;
            if (s_cachedFor != db) { Cache.Clear(); s_cachedFor = db; }
            Sprite icon;
            if (Cache.TryGetValue(kind, out icon)) return icon;
            string prefab = PrefabName(kind);
            GameObject go = prefab != null ? db.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            Sprite[] sprites = drop != null ? drop.m_itemData.m_shared.m_icons : null;
            icon = sprites != null && sprites.Length > 0 ? sprites[0] : null;
            // A null result is cached as well, so a missing item or icon is looked up only once
            // per database.
            Cache[kind] = icon;
            return icon;
        }

        private static string PrefabName(SlotKind kind)
        {
            switch (kind)
            {
                case SlotKind.Helmet: return "HelmetLeather";
                case SlotKind.Chest: return "ArmorLeatherChest";
                case SlotKind.Legs: return "ArmorLeatherLegs";
                case SlotKind.Cape: return "CapeDeerHide";
                case SlotKind.Belt: return "BeltStrength";
                case SlotKind.Trinket: return "TrinketBronzeHealth";
                case SlotKind.Ring: return "Ruby";
                case SlotKind.Earring: return "AmberPearl";
                case SlotKind.Amulet: return "SilverNecklace";
                case SlotKind.Ammo:
                case SlotKind.Quiver: return "ArrowWood";
                default: return null;
            }
        }

        /// <summary>The language key for the name of a slot kind.</summary>
        internal static string NameKey(SlotKind kind)
        {
            switch (kind)
            {
                case SlotKind.Helmet: return "$jalvator_es_slot_helmet";
                case SlotKind.Chest: return "$jalvator_es_slot_chest";
                case SlotKind.Legs: return "$jalvator_es_slot_legs";
                case SlotKind.Cape: return "$jalvator_es_slot_cape";
                case SlotKind.Belt: return "$jalvator_es_slot_belt";
                case SlotKind.Trinket: return "$jalvator_es_slot_trinket";
                case SlotKind.Ring: return "$jalvator_es_slot_ring";
                case SlotKind.Earring: return "$jalvator_es_slot_earring";
                case SlotKind.Amulet: return "$jalvator_es_slot_amulet";
                case SlotKind.Ammo: return "$jalvator_es_slot_ammo";
                case SlotKind.Quick: return "$jalvator_es_slot_quick";
                case SlotKind.Quiver: return "$jalvator_es_slot_quiver";
                // Any kind not listed falls back to the stash name.
                default: return "$jalvator_es_slot_stash";
            }
        }
    }
}
