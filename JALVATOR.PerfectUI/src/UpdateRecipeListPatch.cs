/*
 * Harmony hooks on the inventory GUI and chat. Before the game rebuilds its recipe list, FilterUi
 * gets the list to work on; hiding the GUI resets the filter and the craft amount; and
 * Chat.HasFocus also reports true while a mod text field or key-taking window has focus.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace JALVATOR.PerfectUI
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class UpdateRecipeListPatch
    {
        /// <summary>
        /// Set on the first failure so the error is logged once per session, not on every list
        /// rebuild.
        /// </summary>
        private static bool _failed;

        private static void Prefix(InventoryGui __instance, System.Collections.Generic.List<Recipe> recipes)
        {
            try
            {
                FilterUi.BeforeRecipeList(__instance, recipes);
            }
            catch (Exception e)
            {
                // The exception is swallowed either way, so the game still builds its list
                // unfiltered.
                if (!_failed)
                {
                    _failed = true;
                    PerfectUIPlugin.Log.LogError("Crafting filter failed: " + e);
                }
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class HidePatch
    {
        private static void Postfix()
        {
            FilterUi.Reset();
            CraftAmount.Reset();
        }
    }

    /// <summary>
    /// Reports focus while one of the mod's text fields or key-taking
    /// windows has it, so the game's keys stay quiet while typing there.
    /// </summary>
    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    internal static class ChatHasFocusPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Only a false result is changed, so the game's own chat focus always still counts.
            if (!__result && (FilterUi.SearchFocused || CraftAmount.Focused
                || Windows.TrophyHuntScreen.SearchFocused
                || Windows.JournalScreen.SearchFocused
                || Windows.WindowKit.AskWindow.Open
                || Windows.PickupFilterScreen.TakesKeys))
                __result = true;
        }
    }
}
