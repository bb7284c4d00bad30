/*
 * Sorts each crafting recipe into exactly one of a fixed list of categories and supplies each
 * category's icon and translated name. Of checks, in order, the crafting station, the item type,
 * food values, siege-ammo membership and mead-base fermentation, and returns the first category
 * that fits. Siege ammo and fermentation targets are read from the prefabs of the current
 * ZNetScene and cached until that scene instance changes. Icon and Name both index by the
 * category's integer value, so they depend on the order of the Category enum.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Sorts crafting recipes into a fixed set of categories, each with an icon and a name.
    /// A recipe sits in only one bucket - first match wins, and anything left over is "Other".
    /// Bucket 0 is "All".
    /// </summary>
    internal static class Categories
    {
        /// <summary>
        /// Matches the sixteen entries of IconItems.
        /// </summary>
        internal const int Count = 16;

        /// <summary>
        /// Indexed by (int)category, so the entries must follow the enum's order; null marks a
        /// bucket without an icon.
        /// </summary>
        private static readonly string[] IconItems =
        {
            null,               // All
            "SwordIron",        // Weapons
            "ShieldBronzeBuckler",
            "ArmorIronChest",
            "BeltStrength",     // Utility
            "ArrowWood",        // Ammo
            "Hammer",           // Tools
            "CookedMeat",       // Food
            "MeadHealthMinor", // Meads
            "Bronze",           // Materials
            null,               // Other
            "MeadBaseHealthMinor",
            "MeadBaseStaminaMinor",
            "MeadBaseEitrMinor",
            "MeadBasePoisonResist",
            "MeadBaseTamer"
        };

        /// <summary>
        /// Prefab names of ammo that turrets and catapults accept, rebuilt whenever
        /// ZNetScene.instance is no longer the object stored in _siegeAmmoFrom.
        /// </summary>
        private static readonly HashSet<string> SiegeAmmo = new HashSet<string>();
        private static ZNetScene _siegeAmmoFrom;
        /// <summary>
        /// Maps a mead base's prefab name to the item it ferments into; rebuilt on the same rule,
        /// keyed on _fermentFrom.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> FermentsInto = new Dictionary<string, ItemDrop>();
        private static ZNetScene _fermentFrom;

        internal static Category Of(Recipe recipe)
        {
            // Anything made at the mead cauldron is placed by fermentation alone, before its item
            // type is looked at.
            if (recipe.m_craftingStation != null && recipe.m_craftingStation.name == "piece_MeadCauldron")
            {
                Category? mead = MeadOf(recipe.m_item);
                // A cauldron product with no known fermentation still lands among the meads, as
                // MeadUtility.
                return mead ?? Category.MeadUtility;
            }
            ItemDrop.ItemData.SharedData data = recipe.m_item.m_itemData.m_shared;
            switch (data.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                    // pickaxes and fishing rods count as tools, the rest are weapons
                    if (data.m_skillType == Skills.SkillType.Pickaxes || data.m_skillType == Skills.SkillType.Fishing)
                    {
                        return Category.Tools;
                    }
                    // A weapon-type item that deals no damage at all is put in Other rather than
                    // Weapons.
                    return data.m_damages.GetTotalDamage() > 0f ? Category.Weapons : Category.Other;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Category.Shields;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Hands:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Utility;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // meads are consumables but carry no food value
                    return data.m_food <= 0 && data.m_foodStamina <= 0 && data.m_foodEitr <= 0
                        ? Category.Meads : Category.Food;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Misc:
                    // siege ammo sits in the crafting list as a material, so it is a special case
                    if (IsSiegeAmmo(recipe.m_item))
                    {
                        return Category.Ammo;
                    }
                    Category? mead = MeadOf(recipe.m_item);
                    if (mead.HasValue)
                    {
                        return mead.Value;
                    }
                    // A Misc item that is neither ammo nor a mead base goes to Other; only the
                    // Material type reaches Materials.
                    return data.m_itemType == ItemDrop.ItemData.ItemType.Material ? Category.Materials : Category.Other;
                default:
                    return Category.Other;
            }
        }

        /// <summary>
        /// Turrets and catapults name their ammo on the prefab, not on the projectile item, so it
        /// is collected from them instead of read off the item.
        /// </summary>
        private static bool IsSiegeAmmo(ItemDrop item)
        {
            // A prefab name containing "ammo" in any case counts as siege ammo at once, without
            // touching the cache.
            if (item.name.IndexOf("ammo", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            // Unity's equality operator is used here, so a change from a scene to none also
            // rebuilds, leaving the set empty and only the name test above in effect.
            if (_siegeAmmoFrom != ZNetScene.instance)
            {
                _siegeAmmoFrom = ZNetScene.instance;
                SiegeAmmo.Clear();
                if (_siegeAmmoFrom != null)
                {
                    foreach (GameObject prefab in _siegeAmmoFrom.m_prefabs)
                    {
                        if (prefab == null)
                        {
                            continue;
                        }
                        Turret turret = prefab.GetComponent<Turret>();
                        if (turret != null && turret.m_allowedAmmo != null)
                        {
                            foreach (Turret.AmmoType ammo in turret.m_allowedAmmo)
                            {
                                if (ammo.m_ammo != null)
                                {
                                    // Stores prefab names, matching the comparison against
                                    // item.name below.
                                    SiegeAmmo.Add(ammo.m_ammo.name);
                                }
                            }
                        }
                        Catapult catapult = prefab.GetComponent<Catapult>();
                        if (catapult != null && catapult.m_defaultAmmo != null)
                        {
                            SiegeAmmo.Add(catapult.m_defaultAmmo.name);
                        }
                    }
                }
            }
            return SiegeAmmo.Contains(item.name);
        }

        /// <summary>
        /// Mead bases are told apart by the fermenter conversion that turns them into a mead and
        /// the status effect that mead adds - resistance, health, stamina, eitr or anything else.
        /// </summary>
        private static Category? MeadOf(ItemDrop item)
        {
            // Same rebuild rule as the siege-ammo cache, against its own stored scene.
            if (_fermentFrom != ZNetScene.instance)
            {
                _fermentFrom = ZNetScene.instance;
                FermentsInto.Clear();
                if (_fermentFrom != null)
                {
                    foreach (GameObject prefab in _fermentFrom.m_prefabs)
                    {
                        Fermenter fermenter = prefab != null ? prefab.GetComponent<Fermenter>() : null;
                        if (fermenter?.m_conversion == null)
                        {
                            continue;
                        }
                        foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                        {
                            if (conversion?.m_from != null && conversion.m_to != null)
                            {
                                // A second fermenter conversion from the same base overwrites the
                                // first, so only one target per base is kept.
                                FermentsInto[conversion.m_from.name] = conversion.m_to;
                            }
                        }
                    }
                }
            }
            if (!FermentsInto.TryGetValue(item.name, out ItemDrop fermented))
            {
                return null;
            }
            // The category follows the effect of the fermented mead, not of the base itself.
            SE_Stats se = fermented.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats;
            if (se == null)
            {
                return Category.MeadUtility;
            }
            if (se.m_mods != null)
            {
                foreach (HitData.DamageModPair mod in se.m_mods)
                {
                    // Resistance is tested first, so a mead that both resists damage and heals is
                    // MeadResist; Weak or Normal modifiers do not count.
                    if (mod.m_modifier == HitData.DamageModifier.Resistant || mod.m_modifier == HitData.DamageModifier.VeryResistant ||
                        mod.m_modifier == HitData.DamageModifier.Immune || mod.m_modifier == HitData.DamageModifier.SlightlyResistant)
                    {
                        return Category.MeadResist;
                    }
                }
            }
            // A regen multiplier of exactly 1 leaves regeneration unchanged, so only values above
            // 1 count as a boost.
            if (se.m_healthUpFront > 0f || se.m_healthOverTime > 0f || se.m_healthRegenMultiplier > 1f)
            {
                return Category.MeadHealth;
            }
            if (se.m_staminaUpFront > 0f || se.m_staminaOverTime > 0f || se.m_staminaRegenMultiplier > 1f)
            {
                return Category.MeadStamina;
            }
            if (se.m_eitrUpFront > 0f || se.m_eitrOverTime > 0f || se.m_eitrRegenMultiplier > 1f)
            {
                return Category.MeadEitr;
            }
            return Category.MeadUtility;
        }

        /// <summary>The bucket's icon, taken from a representative item. Returns null for "All".</summary>
        internal static Sprite Icon(Category category)
        {
            // A category value outside 0 to 15 would throw here, since the array has just sixteen
            // entries.
            string prefabName = IconItems[(int)category];
            if (prefabName == null || ObjectDB.instance == null)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Null whenever the prefab is missing from ObjectDB or has no ItemDrop, so callers
            // must accept a missing icon.
            return item != null ? item.m_itemData.GetIcon() : null;
        }

        /// <summary>"Recipes" in the player's language.</summary>
        internal static string RecipesWord()
        {
            return Translations.Get(Translations.Key.Recipes);
        }

        internal static string Name(Category category)
        {
            if (category <= Category.Other)
            {
                // Categories up to Other map to consecutive keys from CatAll: All gets CatAll, the
                // next category CatAll + 1, and so on.
                return Translations.Get(Translations.Key.CatAll + (int)category);
            }
            // Categories after Other count from MeadHealth, so MeadHealth gets CategoryMeadHealth
            // and each later one the following key, which requires the translation keys to be in
            // enum order.
            return Translations.Get(Translations.Key.CategoryMeadHealth + ((int)category - (int)Category.MeadHealth));
        }
    }
}
