/*
 * Shows a translated weather word above the minimap's bottom-right corner, using a MapLabel whose
 * GameObject also carries this component. Ensure builds the single instance once, if the setting
 * is on and the minimap exists, and leaves the label hidden. Tick polls the current environment
 * name and the selected language. It rebuilds the label only when either one changes. Weather maps
 * the name to a translation key, or to null, which hides the label.
 */
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    internal sealed class MapWeather : MonoBehaviour
    {
        private const string RootName = "JALVATOR_PerfectUI_MapWeather";

        /// <summary>
        /// The single live instance; Tick and Remove reach the label through it.
        /// </summary>
        private static MapWeather _instance;
        private MapLabel _label;
        private string _env;
        private string _language;

        internal static void Ensure()
        {
            if (_instance != null || !ModConfig.MapWeather.Value) return;

            Minimap map = Minimap.instance;
            if (map == null || map.m_smallRoot == null) return;

            MapLabel label = MapLabel.Create(RootName, map, MapLabel.Corner.AboveBottomRight);
            _instance = label.Rect.gameObject.AddComponent<MapWeather>();
            _instance._label = label;
            // Starts hidden, so no text shows until a Tick finds a weather with a key.
            label.Rect.gameObject.SetActive(false);
        }

        internal static void Remove()
        {
            // Destroy is deferred, but the field is cleared at once, so Ensure can build a fresh
            // label straight after.
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private void OnDestroy()
        {
            // Clears the field only when it still points here, so a destroy arriving late does not
            // wipe out a newer instance created after Remove.
            if (_instance == this) _instance = null;
        }

        internal static void Tick()
        {
            if (_instance == null || _instance._label == null) return;

            EnvMan envs = EnvMan.instance;
            EnvSetup env = envs != null && ZNet.instance != null ? envs.GetCurrentEnvironment() : null;
            // An empty string stands in for a missing localization, so the first Tick still
            // differs from the stored null and runs.
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";

            string name = env != null ? env.m_name : null;
            // Compares both cached values, so a language switch re-translates the label even when
            // the weather stays the same.
            if (name == _instance._env && language == _instance._language) return;
            _instance._env = name;
            _instance._language = language;

            // With no environment the name is null, the lookup returns null and the label is
            // hidden.
            Translations.Key? key = Weather(env?.m_name);
            GameObject root = _instance.gameObject;
            if (key == null)
            {
                if (root.activeSelf) root.SetActive(false);
                return;
            }

            if (!root.activeSelf) root.SetActive(true);
            _instance._label.Set(Translations.Get(key.Value));
        }

        internal static Translations.Key? Weather(string name)
        {
            // Exact names are matched first. The names in the last group return null before the
            // substring fallback below can run on them.
            switch (name)
            {
                case "Clear":
                case "Heath clear":
                case "Twilight_Clear":
                case "Mistlands_clear":
                    return Translations.Key.WeatherClear;
                case "Misty":
                case "Ashlands_misty":
                case "DeepForest Mist":
                case "GDKing":
                case "Ghosts":
                    return Translations.Key.WeatherFog;
                case "LightRain":
                    return Translations.Key.WeatherLightRain;
                case "Mistlands_rain":
                case "SwampRain":
                case "Rain":
                case "Bonemass":
                    return Translations.Key.WeatherRain;
                case "ThunderStorm":
                case "nofogts":
                case "Eikthyr":
                case "Mistlands_thunder":
                case "Eikthyr_no_lightning":
                case "GoblinKing":
                    return Translations.Key.WeatherThunder;
                case "Snow":
                case "JotunInvasion_plains":
                case "Twilight_Snow":
                case "JotunInvasion_swamp":
                case "JotunInvasion_meadows":
                case "JotunInvasion_mountain":
                case "JotunInvasion_blackforest":
                case "JotunInvasion_mistlands":
                    return Translations.Key.WeatherSnow;
                case "Moder":
                case "SnowStorm":
                case "Twilight_SnowStorm":
                    return Translations.Key.WeatherBlizzard;
                case "Ashlands_ashrain_clear":
                case "Ashlands_ashrain":
                    return Translations.Key.WeatherAshRain;
                case "Fader":
                case "Ashlands_storm":
                    return Translations.Key.WeatherAshStorm;
                case "Ashlands_meteorshower":
                    return Translations.Key.WeatherMeteors;
                case "Ashlands_CinderRain":
                    return Translations.Key.WeatherCinders;
                case "Ashlands_SeaStorm":
                    return Translations.Key.WeatherSeaStorm;
                case "Darklands_dark":
                    return Translations.Key.WeatherDarkness;
                case "Caves":
                case "Crypt":
                case "Queen":
                case "SunkenCrypt":
                case "CryptHildir":
                case "CavesHildir":
                case "DN_Bossroom":
                case "Morkhalla":
                case "TheHollow":
                case "InfectedMine":
                    return null;
            }

            // Substring fallback for unlisted names, in a fixed order: "Foo_SnowStorm" matches
            // "snowstorm" and gives Blizzard before "storm" or "snow" can match. "WinterSnow"
            // gives Snow, and a null or unmatched name gives null.
            string text = (name ?? "").ToLowerInvariant();
            if (text.Contains("blizzard") || text.Contains("snowstorm")) return Translations.Key.WeatherBlizzard;
            if (text.Contains("thunder") || text.Contains("storm")) return Translations.Key.WeatherThunder;
            if (text.Contains("snow")) return Translations.Key.WeatherSnow;
            if (text.Contains("rain")) return Translations.Key.WeatherRain;
            if (text.Contains("mist") || text.Contains("fog")) return Translations.Key.WeatherFog;
            if (text.Contains("clear")) return Translations.Key.WeatherClear;
            return null;
        }
    }
}
