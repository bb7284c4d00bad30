/*
 * Replaces the translations of msg_outof and msg_donthaveany with the mod's not-enough text while
 * the NotEnoughText option is on.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI;

[HarmonyPatch(typeof(Localization), nameof(Localization.Translate))]
internal static class NotEnough
{
    private static void Postfix(string word, ref string __result)
    {
        if (word is "msg_outof" or "msg_donthaveany")
        {
            if (ModConfig.NotEnoughText.Value)
            {
                __result = Translations.Get(Translations.Key.NotEnough);
            }
        }
    }
}
