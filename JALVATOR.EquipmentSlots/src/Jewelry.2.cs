using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    // The jewelry kinds: rings, earrings and amulets, named in the config or registered by other mods, and
    // worn from this mod's own set cells. The armour and equip status effects of the worn pieces come from here.
    internal static class Jewelry
    {
        internal static void ReloadConfig()
        {
            FromConfig.Clear();
            Read(ModConfig.Rings.Value, SlotKind.Ring);
            Read(ModConfig.Earrings.Value, SlotKind.Earring);
            Read(ModConfig.Amulets.Value, SlotKind.Amulet);
            // Classifications may have changed, so every cached result is dropped.
            Cache.Clear();
        }

        internal static bool AnyKnown { get { return FromApi.Count > 0 || FromConfig.Count > 0; } }

        // For other mods: registers a drop prefab name as a jewelry kind.
        internal static void Register(string prefabName, SlotKind kind)
        {
            if (string.IsNullOrWhiteSpace(prefabName) || !SlotLayout.IsJewelryKind(kind))
            {
                return;
            }

            // Keys are trimmed and compared ordinally, so prefab names are case-sensitive.
            FromApi[prefabName.Trim()] = kind;
            Cache.Clear();
        }

        // For mods to undo a registration. Both sources are consulted, so unregistering something the config
        // also names leaves it classified as the config has it.
        internal static void Unregister(string prefabName)
        {
            if (prefabName != null && FromApi.Remove(prefabName.Trim()))
            {
                Cache.Clear();
            }
        }

        private static readonly Dictionary<string, SlotKind> FromConfig = new Dictionary<string, SlotKind>(StringComparer.Ordinal);
        private static readonly Dictionary<string, SlotKind> FromApi = new Dictionary<string, SlotKind>(StringComparer.Ordinal);

        private static void Read(string list, SlotKind kind)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }

            // Names are split on commas or semicolons. A name listed under several kinds keeps the
            // last one read, in the order rings, earrings, amulets.
            foreach (string raw in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length > 0)
                {
                    FromConfig[name] = kind;
                }
            }
        }

        // What kind of jewelry an item is, or None. The result is cached per shared item data.
        internal static SlotKind KindOf(ItemDrop.ItemData item)
        {
            // Items with no shared data or no drop prefab are None and are not cached.
            if (item?.m_shared == null || item.m_dropPrefab == null)
            {
                return SlotKind.None;
            }

            SlotKind cached;
            // Cached per shared data, so every item of one type shares one answer until the cache
            // is cleared.
            if (Cache.TryGetValue(item.m_shared, out cached))
            {
                return cached;
            }

            string prefab = item.m_dropPrefab.name;
            SlotKind found;
            // The config is checked first, so it wins over a registration for the same name.
            if (!FromConfig.TryGetValue(prefab, out found) && !FromApi.TryGetValue(prefab, out found))
            {
                found = SlotKind.None;
            }

            // An item vanilla already equips, or a consumable, is never jewelry.
            if (found != SlotKind.None && (item.IsEquipableVanilla() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
            {
                // The result is cached, so this warning appears once per item type until the cache
                // is cleared.
                Plugin.Log.LogWarning($"{prefab} is listed as jewelry but is a {item.m_shared.m_itemType}; ignored.");
                found = SlotKind.None;
            }

            Cache[item.m_shared] = found;
            return found;
        }

        // Item types vanilla equips into one of its own slots.
        private static bool IsEquipableVanilla(this ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, SlotKind> Cache = new Dictionary<ItemDrop.ItemData.SharedData, SlotKind>();

        internal static bool IsJewelry(ItemDrop.ItemData item)
        {
            return KindOf(item) != SlotKind.None;
        }

        // A jewelry item sitting in one of this mod's own set cells, equipped.
        internal static bool IsWorn(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // Also requires the item to be in the humanoid's own inventory. An equipped flag on an
            // item elsewhere does not count.
            return item.m_equipped && IsJewelry(item) && SlotInventory.InOwnCell(item) && humanoid.m_inventory.ContainsItem(item);
        }

        internal static void CollectWorn(Humanoid humanoid, List<ItemDrop.ItemData> worn)
        {
            worn.Clear();
            Inventory inventory = humanoid.m_inventory;
            if (inventory == null)
            {
                return;
            }

            foreach (SlotCell cell in SlotLayout.Equipment)
            {
                if (!SlotLayout.IsJewelryKind(cell.Kind))
                {
                    continue;
                }

                ItemDrop.ItemData item = SlotInventory.ItemIn(inventory, cell);
                // The item must be the jewelry kind of that cell. A ring in an earring cell is not
                // worn.
                if (item != null && item.m_equipped && KindOf(item) == cell.Kind)
                {
                    worn.Add(item);
                }
            }
        }

        // The armour the worn jewelry adds.
        internal static float Armor(Humanoid humanoid)
        {
            // Worn is a shared static buffer, so this is not reentrant. It is cleared afterwards
            // so it does not hold item references.
            CollectWorn(humanoid, Worn);
            float armor = 0f;
            foreach (ItemDrop.ItemData item in Worn)
            {
                armor += item.GetArmor();
            }
            Worn.Clear();
            return armor;
        }

        // Keeps the worn jewelry's equip status effects active, and quietly removes the ones added here once
        // their item is no longer worn, unless the humanoid's equipment still has them. The effects added are
        // tracked per humanoid.
        internal static void SyncStatusEffects(Humanoid humanoid)
        {
            if (humanoid.m_seman == null)
            {
                return;
            }

            // A ConditionalWeakTable, so a humanoid's tracked set goes away when the humanoid is
            // collected.
            HashSet<StatusEffect> tracked = Effects.GetOrCreateValue(humanoid);

            CollectWorn(humanoid, Worn);
            Wanted.Clear();
            foreach (ItemDrop.ItemData item in Worn)
            {
                if (item.m_shared.m_equipStatusEffect != null)
                {
                    Wanted.Add(item.m_shared.m_equipStatusEffect);
                }
            }
            Worn.Clear();

            Stale.Clear();
            foreach (StatusEffect effect in tracked)
            {
                if (!Wanted.Contains(effect))
                {
                    Stale.Add(effect);
                }
            }

            foreach (StatusEffect effect in Stale)
            {
                tracked.Remove(effect);
                // An effect that the humanoid's own equipment also provides is left active. It
                // only stops being tracked here.
                if (!humanoid.m_equipmentStatusEffects.Contains(effect))
                {
                    humanoid.m_seman.RemoveStatusEffect(effect.NameHash(), true);
                }
            }

            foreach (StatusEffect effect in Wanted)
            {
                tracked.Add(effect);
                // An effect that is already active is not added a second time.
                if (!humanoid.m_seman.HaveStatusEffect(effect.NameHash()))
                {
                    humanoid.m_seman.AddStatusEffect(effect);
                }
            }

            Stale.Clear();
            Wanted.Clear();
        }

        private static readonly ConditionalWeakTable<Humanoid, HashSet<StatusEffect>> Effects = new ConditionalWeakTable<Humanoid, HashSet<StatusEffect>>();
        private static readonly HashSet<StatusEffect> Wanted = new HashSet<StatusEffect>();
        private static readonly List<StatusEffect> Stale = new List<StatusEffect>();
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
    }

    // The public surface for other mods.
    public static class EquipmentSlotsApi
    {
        // kind: "Ring", "Earring" or "Amulet" in any case, and "Necklace" for Amulet.
        public static bool RegisterJewelry(string prefabName, string kind)
        {
            SlotKind slot;
            // A null kind becomes an empty string and is rejected with false.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "ring": slot = SlotKind.Ring; break;
                case "earring": slot = SlotKind.Earring; break;
                case "amulet": case "necklace": slot = SlotKind.Amulet; break;
                default: return false;
            }
            Jewelry.Register(prefabName, slot);
            return true;
        }

        // Fills worn with the jewelry the humanoid wears in its set cells.
        public static void GetWornJewelry(Humanoid humanoid, List<ItemDrop.ItemData> worn)
        {
            if (humanoid == null || worn == null)
            {
                // The list is cleared even when there is no humanoid, so a caller never reads
                // stale entries.
                worn?.Clear();
                return;
            }
            Jewelry.CollectWorn(humanoid, worn);
        }
    }
}
