using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JALVATOR.PerfectUI;

/// A clear button in every text field, never in the chat or console entries.
[HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.OnEnable))]
internal static class ClearEverywhere
{
    /// Fields narrower than this get no button, so the typed text stays readable.
    private const float MinWidth = 130;

    private static void Postfix(TMP_InputField __instance)
    {
        if (!ModConfig.ClearButtons.Value)
        {
            return;
        }
        try
        {
            if (__instance == null || __instance.readOnly)
            {
                return;
            }
            // The chat and console entries keep their own look.
            if ((Console.instance != null && __instance == Console.instance.m_input)
                || (Chat.instance != null && __instance == Chat.instance.m_input))
            {
                return;
            }
            RectTransform rect = (RectTransform)__instance.transform;
            // Checked against the rect's size at the moment of enabling.
            if (rect.rect.width < MinWidth)
            {
                return;
            }
            // The button height follows the field's height, but is kept between 18 and 30.
            Look.ClearButton.Attach(__instance, hint: null, y: 0, size: Mathf.Clamp(rect.rect.height, 18, 30));
        }
        catch (System.Exception ex)
        {
            PerfectUIPlugin.Log.LogWarning("Clear button on a field failed: " + ex.Message);
        }
    }

    /// Takes every button in a loaded scene back down.
    internal static void Remove()
    {
        foreach (Look.ClearButton button in Resources.FindObjectsOfTypeAll<Look.ClearButton>())
        {
            // Skips the instances in assets and prefabs that FindObjectsOfTypeAll also returns;
            // only objects in a scene are detached.
            if (button != null && button.gameObject.scene.IsValid())
            {
                button.Detach();
            }
        }
    }

    /// Catches the fields that were already enabled when the mod was switched on.
    internal static void Scan()
    {
        if (!ModConfig.ClearButtons.Value)
        {
            return;
        }
        // Only finds active fields. Inactive ones are caught by the OnEnable patch when they next
        // turn on.
        foreach (TMP_InputField field in Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None))
        {
            Postfix(field);
        }
    }
}
