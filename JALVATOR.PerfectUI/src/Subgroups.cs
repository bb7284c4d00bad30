/*
 * Sorts a crafting recipe into a fold header. Of gets the recipe's category from Categories.Of,
 * then looks at the crafted item's shared data (or, for shields, the item's object name) to pick a
 * sub-number and a translated label. The group's order is the category times 100 plus that
 * sub-number, so headers sort by category first and by sub-number within it. Categories with no
 * case here keep sub 0 and take the category's own name, so each gets a single header.
 */
using System;

namespace JALVATOR.PerfectUI;

// The fold headers in the recipe list. Weapons per skill, shields per kind, armour per
// slot, ammo grouped, tools per job, food per flavour; what is left over keeps its
// category as the one group.
internal static class Subgroups
{
  /// <summary>
  /// Looks the label up on every call rather than storing it.
  /// </summary>
  private static String T(Translations.Key key) => Translations.Get(key);

  // A fold header within a category; lower orders run first.
  internal struct Group
  {
    internal Int32 Order;
    internal String Name;
  }

  internal static Group Of(Recipe recipe)
  {
    Category category = Categories.Of(recipe);
    // Every test below reads the shared data of the item the recipe makes. Shields alone go by the
    // item's object name instead.
    ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
    Int32 sub = 0;
    String? name = null;

    switch (category)
    {
      case Category.Weapons:
        // Ranks 1 to 11 follow the listed skills. Any other skill lands in the last group, 12.
        switch (shared.m_skillType)
        {
          case Skills.SkillType.Swords:
            sub = 1;
            name = T(Translations.Key.Swords);
            break;
          case Skills.SkillType.Axes:
            sub = 2;
            name = T(Translations.Key.Axes);
            break;
          case Skills.SkillType.Clubs:
            sub = 3;
            name = T(Translations.Key.Clubs);
            break;
          case Skills.SkillType.Knives:
            sub = 4;
            name = T(Translations.Key.Knives);
            break;
          case Skills.SkillType.Spears:
            sub = 5;
            name = T(Translations.Key.Spears);
            break;
          case Skills.SkillType.Polearms:
            sub = 6;
            name = T(Translations.Key.Polearms);
            break;
          case Skills.SkillType.Unarmed:
            sub = 7;
            name = T(Translations.Key.Fists);
            break;
          case Skills.SkillType.Bows:
            sub = 8;
            name = T(Translations.Key.Bows);
            break;
          case Skills.SkillType.Crossbows:
            sub = 9;
            name = T(Translations.Key.Crossbows);
            break;
          case Skills.SkillType.ElementalMagic:
            sub = 10;
            name = T(Translations.Key.ElementalMagic);
            break;
          case Skills.SkillType.BloodMagic:
            sub = 11;
            name = T(Translations.Key.BloodMagic);
            break;
          default:
            sub = 12;
            name = T(Translations.Key.OtherWeapons);
            break;
        }

        break;

      case Category.Shields:
        // Tower is tested before Buckler, so a name containing both counts as a tower shield. The
        // match ignores case, and the sub-numbers still put bucklers ahead of round and tower
        // shields.
        String itemName = recipe.m_item.name;

        if (itemName.IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          sub = 3;
          name = T(Translations.Key.TowerShields);
        }
        else if (itemName.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          sub = 1;
          name = T(Translations.Key.Bucklers);
        }
        else
        {
          sub = 2;
          name = T(Translations.Key.RoundShields);
        }

        break;

      case Category.Armor:
        switch (shared.m_itemType)
        {
          case ItemDrop.ItemData.ItemType.Helmet:
            sub = 1;
            name = T(Translations.Key.Helmets);
            break;
          case ItemDrop.ItemData.ItemType.Chest:
            sub = 2;
            name = T(Translations.Key.ChestArmor);
            break;
          case ItemDrop.ItemData.ItemType.Legs:
            sub = 3;
            name = T(Translations.Key.LegArmor);
            break;
          case ItemDrop.ItemData.ItemType.Shoulder:
            sub = 4;
            name = T(Translations.Key.Capes);
            break;
          // Every item type other than the four above, not just hand armour, is filed under
          // gloves.
          default:
            sub = 5;
            name = T(Translations.Key.Gloves);
            break;
        }

        break;

      case Category.Utility:
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
        {
          sub = 2;
          name = T(Translations.Key.Trinkets);
        }
        else
        {
          sub = 1;
          name = T(Translations.Key.Belts);
        }

        break;

      case Category.Ammo:
        // The ammo type is compared exactly as the raw token. Any other value, an empty one
        // included, goes to siege ammo.
        if (shared.m_ammoType == "$ammo_arrows")
        {
          sub = 1;
          name = T(Translations.Key.Arrows);
        }
        else if (shared.m_ammoType == "$ammo_bolts")
        {
          sub = 2;
          name = T(Translations.Key.Bolts);
        }
        else
        {
          sub = 3;
          name = T(Translations.Key.SiegeAmmo);
        }

        break;

      case Category.Tools:
        // Tried in order: the pickaxe skill wins over the item type, and whatever is neither a
        // tool nor a torch counts as fishing gear.
        if (shared.m_skillType == Skills.SkillType.Pickaxes)
        {
          sub = 1;
          name = T(Translations.Key.Pickaxes);
        }
        else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
        {
          sub = 2;
          name = T(Translations.Key.Building);
        }
        else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
        {
          sub = 3;
          name = T(Translations.Key.Torches);
        }
        else
        {
          sub = 4;
          name = T(Translations.Key.Fishing);
        }

        break;

      case Category.Food:
        // Eitr wins ties with both other values, while stamina must beat health outright. Example:
        // health 20, stamina 20, eitr 0 gives health. An item with all three at zero gives eitr.
        if (shared.m_foodEitr >= shared.m_food && shared.m_foodEitr >= shared.m_foodStamina)
        {
          sub = 3;
          name = T(Translations.Key.FoodEitr);
        }
        else if (shared.m_foodStamina > shared.m_food)
        {
          sub = 2;
          name = T(Translations.Key.FoodStamina);
        }
        else
        {
          sub = 1;
          name = T(Translations.Key.FoodHealth);
        }

        break;
    }

    // Sub-numbers stay below 100, so each category owns its own band: a category of value 3 would
    // span 300 to 312. Name is null only where no case above set it, and then the category's name
    // fills in.
    return new Group { Order = (Int32)category * 100 + sub, Name = name ?? Categories.Name(category) };
  }
}
