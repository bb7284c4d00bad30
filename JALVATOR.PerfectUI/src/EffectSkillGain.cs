using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    // Adds the skill gain bonus of a status effect to its tooltip.
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
    internal static class EffectSkillGain
    {
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            if (!ModConfig.EffectSkillGain.Value || __instance == null) return;
            // A zero modifier would only print a +0% line, so it is skipped.
            if (__instance.m_raiseSkill == Skills.SkillType.None || __instance.m_raiseSkillModifier == 0f || __result == null) return;
            try
            {
                // The skill's name by the game's own localization of it.
                string line = (Skills.SkillType.All == __instance.m_raiseSkill ? Translations.Get(Translations.Key.EffectSkillGainAll) : string.Format(Translations.Get(Translations.Key.EffectSkillGainOne), Localization.instance.Localize("$skill_" + __instance.m_raiseSkill.ToString().ToLower()))) + ": <color=orange>"
                    + (__instance.m_raiseSkillModifier * 100f).ToString("+0;-0") + "%</color>\n";
                // The line goes before the first "$se_ttl" token, and at the end when there is
                // none.
                int ahead = __result.IndexOf("$se_ttl", System.StringComparison.Ordinal);
                __result = ahead >= 0 ? __result.Insert(ahead, line) : __result + line;
            }
            catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning($"Skill gain line failed: {e.Message}"); }
        }
    }

    // RestedWithoutWaiting: Resting counts as having lasted its time already, so the game's next pass gives Rested.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    internal static class RestedWithoutWaiting
    {
        private static void Postfix(Player __instance)
        {
            if (!ModConfig.RestedWithoutWaiting.Value || __instance != Player.m_localPlayer) return;
            StatusEffect resting = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting);
            if (resting != null && resting.m_time < resting.m_ttl) resting.m_time = resting.m_ttl;
        }
    }
}
