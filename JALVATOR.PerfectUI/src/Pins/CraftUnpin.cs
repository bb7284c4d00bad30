/*
 * Wraps InventoryGui.DoCrafting with a Harmony prefix and postfix that remove a recipe's pin when
 * crafting raised the local player's count of its item. The prefix stores the count before
 * crafting in __state, and the postfix compares the count after. A __state of -1 means the recipe
 * wasn't pinned or the check threw, so the postfix does nothing. Both use Target, which re-reads
 * the same recipe and quality.
 */
using HarmonyLib;

namespace JALVATOR.PerfectUI.Pins
{
  // Unpins a recipe after a successful craft, so the list stays a queue of what's left to make.
  [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
  internal static class CraftUnpin
  {
    private static void Prefix(InventoryGui __instance, Player player, out int __state)
    {
      __state = -1;
      try
      {
        if (Target(__instance, player, out string name, out int quality))
        {
          __state = player.GetInventory().CountItems(name, quality, false);
        }
      }
      catch (System.Exception e)
      {
        PerfectUIPlugin.Log.LogWarning("Pinned recipe check failed: " + e.Message);
      }
    }

    private static void Postfix(InventoryGui __instance, Player player, int __state)
    {
      if (__state < 0) { return; }
      try
      {
        if (Target(__instance, player, out string name, out int quality)
            && player.GetInventory().CountItems(name, quality, false) > __state)
        {
          // Example: the prefix counts 2 and the postfix counts 3, so the pin for this recipe at
          // this quality is removed; if the craft failed, the count stays 2 and the pin stays.
          Pinned.Unpin(new Pinned.RecipePin { Recipe = __instance.m_craftRecipe.name, Quality = quality });
        }
      }
      catch (System.Exception e)
      {
        PerfectUIPlugin.Log.LogWarning("Pinned recipe check failed: " + e.Message);
      }
    }

    private static bool Target(InventoryGui gui, Player player, out string name, out int quality)
    {
      name = null;
      quality = 1;
      Recipe recipe = gui.m_craftRecipe;
      if (player == null || player != Player.m_localPlayer || recipe == null || recipe.m_item == null)
      {
        return false;
      }
      // Loads the player's pins before the IsPinned check below.
      Pinned.Load(player);
      // An upgrade aims one level above the item's current quality, so a quality 2 item gives 3; a
      // new craft is quality 1.
      quality = gui.m_craftUpgradeItem != null ? gui.m_craftUpgradeItem.m_quality + 1 : 1;
      if (!Pinned.IsPinned(recipe, quality))
      {
        return false;
      }
      name = recipe.m_item.m_itemData.m_shared.m_name;
      return true;
    }
  }
}
