/*
 * Harmony hooks that, after the game fills the trophies, achievements, journal and skills windows,
 * install and fill the replacement screens and then apply the Lit look. Each hook is gated by its
 * ModConfig switch and catches its own exceptions, so a failure is logged instead of breaking the
 * game method. The achievement detail view spans several hooks on one call. Harmony runs the
 * prefix before the original, the CreateStatRow postfix while the details are built, then the
 * postfix, and finally the finalizer. Every window first captures the shared button sound.
 */
using System;
using JALVATOR.PerfectUI.Look;
using JALVATOR.PerfectUI.Windows;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI;

// One sound for all windows: the craft tab's own button sound, taken once.
[HarmonyPatch]
internal static class WindowPatches
{
    /// <summary>
    /// DefaultSound is set only while it is still null, so the first sound found stays. If the tab
    /// has no ButtonSfx, the field remains null and the next window tries again.
    /// </summary>
    private static void Sound(InventoryGui gui)
    {
        if (FrostSelectable.DefaultSound == null && gui != null && gui.m_tabCraft != null)
            FrostSelectable.DefaultSound = gui.m_tabCraft.GetComponent<ButtonSfx>();
    }

    [HarmonyPostfix] [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateTrophyList))]
    private static void InventoryGui_UpdateTrophyList_Postfix(InventoryGui __instance)
    {
        if (!ModConfig.Trophies) return;
        try
        {
            Sound(__instance);
            // In every window Install runs before Fill, and Lit is applied last.
            TrophiesScreen.Install(__instance);
            TrophiesScreen.Fill(__instance);
            Look.Lit.Apply(__instance.m_trophiesPanel?.transform);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Trophies window failed: " + e); }
    }

    [HarmonyPostfix] [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateAchievementsList))]
    private static void InventoryGui_UpdateAchievementsList_Postfix(InventoryGui __instance)
    {
        if (!ModConfig.Achievements) return;
        try
        {
            Sound(__instance);
            AchievementsScreen.Install(__instance);
            AchievementsScreen.Fill(__instance);
            AchievementDetails.Install(__instance.m_achievementsPanel);
            Look.Lit.Apply(__instance.m_achievementsPanel?.transform);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Achievements window failed: " + e); }
    }

    // A secret achievement is unveiled for the detail window only: the prefix lifts the secret and the
    // finalizer restores it, also when the original method throws.
    [HarmonyPrefix] [HarmonyPatch(typeof(AchievementsGui), nameof(AchievementsGui.OnOpenAchievementDetails))]
    private static void AchievementsGui_OnOpenAchievementDetails_Prefix(AchievementsGui __instance, Achievement achievement, bool clickable)
    {
        // The switch gates only this prefix. The finalizer calls Resecret regardless of the
        // setting.
        if (!ModConfig.Achievements) return;
        // The prefix returns void, so the original method always runs, even when Unsecret or
        // Prepare throws and the error is logged.
        try { AchievementDetails.Unsecret(achievement); AchievementDetails.Prepare(__instance, achievement, clickable); }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Achievement details failed: " + e); }
    }

    /// <summary>
    /// Returning void without an exception parameter leaves any exception from the original to
    /// propagate after Resecret has run.
    /// </summary>
    [HarmonyFinalizer] [HarmonyPatch(typeof(AchievementsGui), nameof(AchievementsGui.OnOpenAchievementDetails))]
    private static void AchievementsGui_OnOpenAchievementDetails_Finalizer() => AchievementDetails.Resecret();

    [HarmonyPostfix] [HarmonyPatch(typeof(AchievementsGui), nameof(AchievementsGui.CreateStatRow))]
    private static void AchievementsGui_CreateStatRow_Postfix(AchievementsGui __instance, string statKey, float currentAmount, float totalAmount)
    {
        if (!ModConfig.Achievements) return;
        // Only the exception message is logged here, and at warning level.
        try { AchievementDetails.Placed(__instance, statKey, currentAmount, totalAmount); }
        catch (Exception e) { PerfectUIPlugin.Log.LogWarning("Achievement detail row failed: " + e.Message); }
    }

    /// <summary>
    /// This postfix runs before the finalizer, so Fill still sees the achievement in its unveiled
    /// state. Harmony skips it if the original throws.
    /// </summary>
    [HarmonyPostfix] [HarmonyPatch(typeof(AchievementsGui), nameof(AchievementsGui.OnOpenAchievementDetails))]
    private static void AchievementsGui_OnOpenAchievementDetails_Postfix(AchievementsGui __instance, Achievement achievement)
    {
        if (!ModConfig.Achievements) return;
        try
        {
            AchievementDetails.Install(__instance);
            AchievementDetails.Fill(achievement);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Achievement details failed: " + e); }
    }

    [HarmonyPostfix] [HarmonyPatch(typeof(AchievementsGui), nameof(AchievementsGui.Update))]
    private static void AchievementsGui_Update_Postfix(AchievementsGui __instance)
    { if (ModConfig.Achievements) AchievementDetails.Hold(__instance); }

    [HarmonyPostfix] [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Setup))]
    private static void TextsDialog_Setup_Postfix(TextsDialog __instance, Player player)
    {
        if (!ModConfig.Journal) return;
        try
        {
            // These dialogs are not the InventoryGui, so the sound is taken from the shared
            // instance. Sound does nothing when that instance is null.
            Sound(InventoryGui.instance);
            JournalScreen.Install(__instance);
            JournalScreen.Fill(__instance, player);
            Look.Lit.Apply(__instance.transform);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Journal window failed: " + e); }
    }

    [HarmonyPostfix] [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    private static void SkillsDialog_Setup_Postfix(SkillsDialog __instance, Player player)
    {
        if (!ModConfig.Skills) return;
        try
        {
            // The skills window gets its sound the same way as the journal, through the shared
            // inventory instance.
            Sound(InventoryGui.instance);
            SkillsScreen.Install(__instance);
            SkillsScreen.Fill(__instance, player);
            Look.Lit.Apply(__instance.transform);
        }
        catch (Exception e) { PerfectUIPlugin.Log.LogError("Skills window failed: " + e); }
    }
}
