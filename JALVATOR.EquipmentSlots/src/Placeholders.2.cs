/*
 * Finds an icon for each slot kind by taking the first icon of a fixed vanilla item prefab from
 * the current ObjectDB, and maps each kind to a localisation key. Get keeps its results in a cache
 * tied to one ObjectDB instance: PrefabName picks the prefab, Get follows prefab, ItemDrop and
 * shared icons, and stores whatever it finds, null included.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    // The icon shown in a slot while it is empty, taken from a vanilla item and drawn faded.
    //
    // They are in-memory only: nothing is ever placed into a player's inventory.
    internal static class Placeholders
    {
        internal static readonly Color Tint = new Color(0.55f, 0.55f, 0.55f, 0.3f);

        /// <summary>
        /// Null results are stored too, so a kind with no prefab or icon is looked up only once per
        /// ObjectDB, not on every call.
        /// </summary>
        private static readonly Dictionary<SlotKind, Sprite> Cache = new Dictionary<SlotKind, Sprite>();

        /// <summary>
        /// The ObjectDB the cache was filled from, compared by reference so a replaced instance
        /// clears the cache.
        /// </summary>
        private static ObjectDB s_cachedFor;

        internal static Sprite Get(SlotKind kind)
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                // With no ObjectDB nothing is cached, so a later call with a loaded database still
                // does the lookup.
                return null;
            }
            if (s_cachedFor != db)
            {
                // A new ObjectDB — the menu, or a server join — so the cache is void.
                Cache.Clear();
                s_cachedFor = db;
            }
            if (!Cache.TryGetValue(kind, out Sprite sprite))
            {
                var name = PrefabName(kind);
                // Each step lets a null pass through. An unmapped kind, a missing prefab, no
                // ItemDrop or an empty icon array all end as a null sprite.
                var prefab = name != null ? db.GetItemPrefab(name) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
                sprite = icons != null && icons.Length > 0 ? icons[0] : null;
                Cache[kind] = sprite;
            }
            return sprite;
        }

        private static string PrefabName(SlotKind kind)
        {
            // Ammo and Quiver share the arrow icon. Quick and any unlisted kind map to null, so
            // Get returns no sprite for them.
            return kind switch
            {
                SlotKind.Helmet => "HelmetLeather",
                SlotKind.Chest => "ArmorLeatherChest",
                SlotKind.Legs => "ArmorLeatherLegs",
                SlotKind.Cape => "CapeDeerHide",
                SlotKind.Belt => "BeltStrength",
                SlotKind.Trinket => "TrinketBronzeHealth",
                SlotKind.Ring => "Ruby",
                SlotKind.Earring => "AmberPearl",
                SlotKind.Amulet => "SilverNecklace",
                SlotKind.Ammo or SlotKind.Quiver => "ArrowWood",
                _ => null
            };
        }

        internal static string NameKey(SlotKind kind)
        {
            // Every listed kind has its own key, and any other kind falls through to the stash
            // key.
            return kind switch
            {
                SlotKind.Helmet => "$jalvator_es_slot_helmet",
                SlotKind.Chest => "$jalvator_es_slot_chest",
                SlotKind.Legs => "$jalvator_es_slot_legs",
                SlotKind.Cape => "$jalvator_es_slot_cape",
                SlotKind.Belt => "$jalvator_es_slot_belt",
                SlotKind.Trinket => "$jalvator_es_slot_trinket",
                SlotKind.Ring => "$jalvator_es_slot_ring",
                SlotKind.Earring => "$jalvator_es_slot_earring",
                SlotKind.Amulet => "$jalvator_es_slot_amulet",
                SlotKind.Ammo => "$jalvator_es_slot_ammo",
                SlotKind.Quick => "$jalvator_es_slot_quick",
                SlotKind.Quiver => "$jalvator_es_slot_quiver",
                _ => "$jalvator_es_slot_stash"
            };
        }
    }
}
