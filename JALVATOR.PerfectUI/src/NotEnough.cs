using HarmonyLib;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// One phrase for the game's "you don't have enough" messages: only the
    /// two keys these messages look up are replaced, and only when enabled.
    /// </summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.Translate), typeof(string))]
    internal static class NotEnough
    {
        /// <summary>
        /// Every translation passes through here, so the cheap key compare runs before anything
        /// else.
        /// </summary>
        private static void Postfix(string word, ref string __result)
        {
            // The config is read per call, so toggling it changes the next message without a
            // restart.
            if (word == "msg_outof" || word == "msg_donthaveany")
                if (ModConfig.NotEnoughText.Value)
                    __result = Translations.Get(Translations.Key.NotEnough);
        }
    }
}
