using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JALVATOR.PerfectUI;

// The recipe list is rebuilt on every search keystroke, category change and station
// refresh, so the filter chain is applied here.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
internal static class UpdateRecipeListPatch
{
    /// <summary>
    /// Only the first failure is logged, since the list rebuilds often and would flood the log.
    /// </summary>
    private static bool _failed;

    private static void Prefix(InventoryGui __instance, List<Recipe> recipes)
    {
        try
        {
            // Exceptions are caught so a filter failure leaves the game's own list building
            // running.
            FilterUi.BeforeRecipeList(__instance, recipes);
        }
        catch (Exception exception)
        {
            if (!_failed)
            {
                _failed = true;
                PerfectUIPlugin.Log.LogError($"Crafting filter failed: {exception}");
            }
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class HidePatch
{
    private static void Postfix()
    {
        // Filter and amount state are cleared when the inventory closes, so the next opening
        // starts fresh.
        FilterUi.Reset();
        CraftAmount.Reset();
    }
}
