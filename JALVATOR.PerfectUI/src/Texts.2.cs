/*
 * Each property calls Translations.Get with the matching key every time it is read, with nothing
 * cached, so callers get whatever Translations returns at that moment. The names mirror
 * Translations.Key members one for one. They give callers short names for the skill, trophy and
 * achievement hover lines, the more and fewer buttons, the right-click hints and the pin and unpin
 * labels. Adding a text here means adding its key first.
 */
using System;

namespace JALVATOR.PerfectUI;

// The hover texts the mod supplies, in one place. Each text is looked up when it is
// asked for, so a chosen language applies without a restart.
internal static class Texts
{
  internal static String SkillsTotal => Translations.Get(Translations.Key.SkillsTotal);
  internal static String SkillsBest => Translations.Get(Translations.Key.SkillsBest);
  internal static String SkillsLearnt => Translations.Get(Translations.Key.SkillsLearnt);
  internal static String SkillsPick => Translations.Get(Translations.Key.SkillsPick);
  internal static String TrophiesCollected => Translations.Get(Translations.Key.TrophiesCollected);
  internal static String TrophiesOther => Translations.Get(Translations.Key.TrophiesOther);
  internal static String TrophiesPick => Translations.Get(Translations.Key.TrophiesPick);
  internal static String AchievementsEarned => Translations.Get(Translations.Key.AchievementsEarned);
  internal static String More => Translations.Get(Translations.Key.More);
  internal static String Fewer => Translations.Get(Translations.Key.Fewer);
  internal static String RightClickMax => Translations.Get(Translations.Key.RightClickMax);
  internal static String RightClickOne => Translations.Get(Translations.Key.RightClickOne);
  internal static String SkillsHint => Translations.Get(Translations.Key.SkillsHint);
  internal static String PinSkill => Translations.Get(Translations.Key.PinSkill);
  internal static String UnpinSkill => Translations.Get(Translations.Key.UnpinSkill);
}
