/*
 * Decides which items are jewelry by their drop prefab name, looking in the config lists first and
 * API registrations second, and caches the answer per SharedData; any change to either source
 * clears the cache. CollectWorn lists flagged jewelry in the equipment jewelry cells whose kind
 * matches; Armor sums their armor and SyncStatusEffects brings the humanoid's status effects in
 * line with them. Per humanoid, Effects records which effects this code added so only those are
 * removed later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Jewelry kinds read from the config lists and registered through the API.
    /// Jewelry is identified by its drop prefab name, so a renamed or translated
    /// item still qualifies. Vanilla equipment keeps its own handling even if a
    /// list or the API names it.
    /// </summary>
    internal static class Jewelry
    {
        /// <summary>
        /// Ordinal keys: prefab names match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, SlotKind> FromConfig = new Dictionary<string, SlotKind>(StringComparer.Ordinal);
        private static readonly Dictionary<string, SlotKind> FromApi = new Dictionary<string, SlotKind>(StringComparer.Ordinal);

        /// <summary>
        /// Holds None results too, so non-jewelry items are looked up only once per SharedData.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, SlotKind> Cache =
            new Dictionary<ItemDrop.ItemData.SharedData, SlotKind>();

        internal static void ReloadConfig()
        {
            // Config entries are replaced wholesale; API registrations are kept.
            FromConfig.Clear();

            Read(ModConfig.Rings.Value, SlotKind.Ring);
            Read(ModConfig.Earrings.Value, SlotKind.Earring);
            Read(ModConfig.Amulets.Value, SlotKind.Amulet);

            Cache.Clear();
        }

        internal static bool AnyKnown { get { return FromApi.Count > 0 || FromConfig.Count > 0; } }

        internal static void Register(string prefabName, SlotKind kind)
        {
            if (string.IsNullOrWhiteSpace(prefabName) || !SlotLayout.IsJewelryKind(kind))
            {
                return;
            }

            // Names are trimmed; registering a name again overwrites its kind, and non-jewelry
            // kinds are ignored.
            FromApi[prefabName.Trim()] = kind;
            Cache.Clear();
        }

        internal static void Unregister(string prefabName)
        {
            if (prefabName != null && FromApi.Remove(prefabName.Trim()))
            {
                Cache.Clear();
            }
        }

        private static void Read(string list, SlotKind kind)
        {
            if (string.IsNullOrEmpty(list))
            {
                return;
            }

            // Commas and semicolons both separate names. Example: "A, B;;C" gives A, B and C.
            string[] names = list.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int n;

            for (n = 0; n < names.Length; n++)
            {
                string name;

                name = names[n].Trim();

                if (name.Length > 0)
                {
                    // A name in several lists ends with the kind of the last list read: rings,
                    // then earrings, then amulets.
                    FromConfig[name] = kind;
                }
            }
        }

        internal static SlotKind KindOf(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared;
            SlotKind kind;
            string name;

            shared = item == null ? null : item.m_shared;

            if (shared == null || item.m_dropPrefab == null)
            {
                return SlotKind.None;
            }

            if (Cache.TryGetValue(shared, out kind))
            {
                return kind;
            }

            name = item.m_dropPrefab.name;

            // A name in both sources takes the config kind.
            if (!FromConfig.TryGetValue(name, out kind) && !FromApi.TryGetValue(name, out kind))
            {
                kind = SlotKind.None;
            }

            // Equipable vanilla items and consumables never count as jewelry; the cache means the
            // warning is logged once per SharedData.
            if (kind != SlotKind.None && (item.IsEquipableVanilla() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
            {
                Plugin.Log.LogWarning(name + " is listed as jewelry but is a " + item.m_shared.m_itemType + "; ignored.");
                kind = SlotKind.None;
            }

            Cache[shared] = kind;

            return kind;
        }

        internal static bool IsJewelry(ItemDrop.ItemData item)
        {
            return KindOf(item) != SlotKind.None;
        }

        internal static bool IsWorn(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // Worn means flagged as equipped, jewelry, in its own cell, and in the humanoid's
            // inventory.
            return item.m_equipped && IsJewelry(item) && SlotInventory.InOwnCell(item) && humanoid.m_inventory.ContainsItem(item);
        }

        /// <summary>Worn jewelry, in editor order.</summary>
        internal static void CollectWorn(Humanoid humanoid, List<ItemDrop.ItemData> worn)
        {
            Inventory inventory;

            worn.Clear();
            inventory = humanoid.m_inventory;

            if (inventory == null)
            {
                return;
            }

            foreach (SlotCell cell in SlotLayout.Equipment)
            {
                ItemDrop.ItemData item;

                if (!SlotLayout.IsJewelryKind(cell.Kind))
                {
                    continue;
                }

                item = SlotInventory.ItemIn(inventory, cell);

                // The item's kind must match the cell kind, so a ring flagged in an earring cell
                // is not listed.
                if (item != null && item.m_equipped && KindOf(item) == cell.Kind)
                {
                    worn.Add(item);
                }
            }
        }

        internal static float Armor(Humanoid humanoid)
        {
            float armor;

            // Uses the shared Worn list and clears it afterwards.
            CollectWorn(humanoid, Worn);
            armor = 0f;

            foreach (ItemDrop.ItemData item in Worn)
            {
                armor += item.GetArmor();
            }

            Worn.Clear();

            return armor;
        }

        /// <summary>
        /// A worn jewelry item's equip effect stays on while it is worn, the
        /// same way vanilla gear does. Only effects granted here are retired,
        /// and never one that worn vanilla gear also grants.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, HashSet<StatusEffect>> Effects =
            new ConditionalWeakTable<Humanoid, HashSet<StatusEffect>>();
        /// <summary>
        /// Scratch sets reused by SyncStatusEffects and Armor to avoid allocating on each call.
        /// </summary>
        private static readonly HashSet<StatusEffect> Wanted = new HashSet<StatusEffect>();
        private static readonly List<StatusEffect> Stale = new List<StatusEffect>();
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        internal static void SyncStatusEffects(Humanoid humanoid)
        {
            HashSet<StatusEffect> owned;

            if (humanoid.m_seman == null)
            {
                return;
            }

            // GetOrCreateValue makes an empty set the first time a humanoid is seen; the weak
            // table drops it with the humanoid.
            owned = Effects.GetOrCreateValue(humanoid);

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

            // Stale effects are gathered first, because removing from owned while iterating it
            // would throw.
            foreach (StatusEffect effect in owned)
            {
                if (!Wanted.Contains(effect))
                {
                    Stale.Add(effect);
                }
            }

            foreach (StatusEffect effect in Stale)
            {
                owned.Remove(effect);

                // An effect that worn vanilla gear also grants is left active.
                if (!humanoid.m_equipmentStatusEffects.Contains(effect))
                {
                    humanoid.m_seman.RemoveStatusEffect(effect.NameHash(), true);
                }
            }

            foreach (StatusEffect effect in Wanted)
            {
                owned.Add(effect);

                // Added only if not already active, but recorded as owned either way, so it is
                // later removed with the jewelry unless vanilla gear grants it.
                if (!humanoid.m_seman.HaveStatusEffect(effect.NameHash()))
                {
                    humanoid.m_seman.AddStatusEffect(effect, false, 0, 0f, unchecked((short)-1));
                }
            }

            Stale.Clear();
            Wanted.Clear();
        }

        /// <summary>Known vanilla equipment; a list entry naming these is ignored.</summary>
        private static bool IsEquipableVanilla(this ItemDrop.ItemData item)
        {
            // Item types the game equips itself; a list entry or registration naming one is
            // ignored.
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
            }

            return false;
        }
    }
}
