/*
 * Named accessors for the skills, trophies, achievements and quantity strings. Each reads
 * Translations on every access, so a change of language shows in the next read.
 */
namespace JALVATOR.PerfectUI {
    internal static class Texts {
        internal static string SkillsTotal => Translations.Get(Translations.Key.SkillsTotal);
        internal static string SkillsBest => Translations.Get(Translations.Key.SkillsBest);
        internal static string SkillsLearnt => Translations.Get(Translations.Key.SkillsLearnt);
        internal static string SkillsPick => Translations.Get(Translations.Key.SkillsPick);
        internal static string TrophiesCollected => Translations.Get(Translations.Key.TrophiesCollected);
        internal static string TrophiesOther => Translations.Get(Translations.Key.TrophiesOther);
        internal static string TrophiesPick => Translations.Get(Translations.Key.TrophiesPick);
        internal static string AchievementsEarned => Translations.Get(Translations.Key.AchievementsEarned);
        internal static string More => Translations.Get(Translations.Key.More);
        internal static string Fewer => Translations.Get(Translations.Key.Fewer);
        /// <summary>
        /// The right-click hints come in two wordings, one for the maximum amount and one for a
        /// single item.
        /// </summary>
        internal static string RightClickMax => Translations.Get(Translations.Key.RightClickMax);
        internal static string RightClickOne => Translations.Get(Translations.Key.RightClickOne);
        internal static string SkillsHint => Translations.Get(Translations.Key.SkillsHint);
        internal static string PinSkill => Translations.Get(Translations.Key.PinSkill);
        internal static string UnpinSkill => Translations.Get(Translations.Key.UnpinSkill);
    }
}
