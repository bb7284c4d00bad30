// Stand-in for Jotunn's LocalizationManager: one CustomLocalization per plug-in, whose texts follow the game's
// language when it changes.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ?? (s_instance = new LocalizationManager());

        private readonly Dictionary<Assembly, CustomLocalization> m_localizations = new Dictionary<Assembly, CustomLocalization>();

        private LocalizationManager()
        {
            Localization.OnLanguageChange += () =>
            {
                foreach (CustomLocalization localization in m_localizations.Values) localization.Apply(Localization.instance.GetSelectedLanguage());
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            if (!m_localizations.TryGetValue(caller, out CustomLocalization localization)) m_localizations[caller] = localization = new CustomLocalization();
            return localization;
        }
    }
}
