/*
 * Sorts a recipe's output item into one Category by item type, letting skill type, total damage,
 * food values and siege-ammo membership settle the mixed types, and looks up each category's icon
 * from an item prefab and its name from Translations. The enum's order is also the index into
 * IconItems and the offset from the CategoryAll translation key, so the enum, Count, IconItems and
 * those keys must stay in step. Siege ammo names are cached per ZNetScene instance and rebuilt
 * when that instance changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace JALVATOR.PerfectUI
{
    // one category per item, first match in this order
    internal enum Category { All, Weapons, Shields, Armor, Utility, Ammo, Tools, Food, Meads, Materials, Other }

    // Item categories: classification, icons and names.
    internal static class Categories
    {
        /// <summary>
        /// Must equal the number of Category members, All through Other.
        /// </summary>
        internal const int Count = 11;

        // icon item per category; the first and the last have none
        private static readonly string[] IconItems =
        {
            null, "SwordIron", "ShieldBronzeBuckler", "ArmorIronChest", "BeltStrength",
            "ArrowWood", "Hammer", "CookedMeat", "MeadHealthMinor", "Bronze", null
        };

        /// <summary>
        /// Prefab names of siege ammo, valid for the scene stored in _siegeAmmoFrom.
        /// </summary>
        private static readonly HashSet<string> SiegeAmmo = new HashSet<string>();
        private static ZNetScene _siegeAmmoFrom;

        internal static Category Of(Recipe recipe)
        {
            // Expects a recipe with a non-null output item.
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:  // pickaxes and fishing rods are tools
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // A pickaxe, a one-handed weapon using the Pickaxes skill, lands in Tools
                    // before its damage is looked at.
                    if (shared.m_skillType == Skills.SkillType.Pickaxes || shared.m_skillType == Skills.SkillType.Fishing) return Category.Tools;
                    // A weapon-typed item with zero total damage falls to Other.
                    return shared.m_damages.GetTotalDamage() > 0f ? Category.Weapons : Category.Other;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Category.Shields;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Utility;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Torch:          // torches and tools
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Any positive health, stamina or eitr food value makes it Food; every other
                    // consumable counts as a mead.
                    return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f ? Category.Food : Category.Meads;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Misc:
                    // Siege ammo is tested first, so a material listed as turret ammo is Ammo, not
                    // Materials.
                    if (IsSiegeAmmo(recipe.m_item)) return Category.Ammo; // turret and catapult ammo are material/misc
                    // Misc items that are not siege ammo go to Other.
                    if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material) return Category.Other;
                    return Category.Materials;
                default:
                    return Category.Other;
            }
        }

        // items named ammo, or listed as ammo by a turret or catapult prefab
        private static bool IsSiegeAmmo(ItemDrop item)
        {
            // The case-insensitive name test decides first, before the prefab list is scanned.
            if (item.name.IndexOf("ammo", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Rebuilds only when ZNetScene.instance differs from the cached one; while it stays
            // null the set stays empty and no scan repeats.
            if (_siegeAmmoFrom != ZNetScene.instance)
            {
                _siegeAmmoFrom = ZNetScene.instance;
                SiegeAmmo.Clear();
                if (_siegeAmmoFrom != null)
                    foreach (GameObject prefab in _siegeAmmoFrom.m_prefabs)
                    {
                        if (prefab == null) continue;
                        Turret turret = prefab.GetComponent<Turret>();
                        if (turret != null && turret.m_allowedAmmo != null)
                            foreach (Turret.AmmoType type in turret.m_allowedAmmo)
                                if (type.m_ammo != null) SiegeAmmo.Add(type.m_ammo.name);
                        Catapult catapult = prefab.GetComponent<Catapult>();
                        if (catapult != null && catapult.m_defaultAmmo != null) SiegeAmmo.Add(catapult.m_defaultAmmo.name);
                    }
            }
            // Matched by prefab name, the same name the turret and catapult entries give.
            return SiegeAmmo.Contains(item.name);
        }

        // null while the item database is not loaded (main menu)
        internal static Sprite Icon(Category category)
        {
            // Category.All and Category.Other map to null here and so have no icon.
            string item = IconItems[(int)category];
            if (item == null || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.GetIcon() : null;
        }

        internal static string RecipesWord()
        {
            return Translations.Get(Translations.Key.Recipes);
        }

        internal static string Name(Category category)
        {
            // Translation keys follow CategoryAll in enum order: Category.Weapons, value 1, reads
            // CategoryAll + 1.
            return Translations.Get(Translations.Key.CategoryAll + (int)category);
        }
    }
}
