/*
 * Adds a skill-gain line to the tooltip of stat effects that raise a skill by a non-zero modifier.
 * The line names one localized skill or all skills and shows the modifier as a signed percent, so
 * 0.25 gives "+25%". It goes before the first "$se_ttl" token, or at the end if there is none; any
 * error only logs a warning.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
	[HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
	internal static class EffectSkillGain
	{
		private static void Postfix(SE_Stats __instance, ref string __result)
		{
			if (!ModConfig.EffectSkillGain.Value || __instance == null || __instance.m_raiseSkill == Skills.SkillType.None || __instance.m_raiseSkillModifier == 0f || __result == null) return;

			try
			{
				float value = __instance.m_raiseSkillModifier;
				string skill = __instance.m_raiseSkill == Skills.SkillType.All ? Translations.Get(Translations.Key.EffectSkillGainAll) : string.Format(Translations.Get(Translations.Key.EffectSkillGainOne), Localization.instance.Localize("$skill_" + __instance.m_raiseSkill.ToString().ToLower()));
				string held = skill + ": <color=orange>" + (value * 100f).ToString("+0;-0") + "%</color>\n";

				int i = __result.IndexOf("$se_ttl", System.StringComparison.Ordinal);
				__result = i >= 0 ? __result.Insert(i, held) : __result + held;
			}
			catch (System.Exception e)
			{
				PerfectUIPlugin.Log.LogWarning("Skill gain line failed: " + e.Message);
			}
		}
	}
}
