/*
 * Harmony postfix on Chat.HasFocus that reports chat as focused while any listed mod input takes
 * keys; a true result is never changed.
 */
using HarmonyLib;

namespace JALVATOR.PerfectUI;

[HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
internal static class ChatHasFocusPatch
{
    private static void Postfix(ref bool __result)
    {
        if (!__result)
        {
            if (FilterUi.SearchFocused || CraftAmount.Focused || Windows.TrophyHuntScreen.SearchFocused || Windows.JournalScreen.SearchFocused || Windows.WindowKit.AskWindow.Open || Windows.PickupFilterScreen.TakesKeys)
            {
                __result = true;
            }
        }
    }
}
