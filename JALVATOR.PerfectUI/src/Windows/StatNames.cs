/*
 * Turns game stat names and localization keys into display labels by trying the game's own
 * localization first, then this mod's translation keys, then building text from the key itself. Of
 * is the general entry: it decides whether the input is a PlayerStatType name and routes to Stat
 * or Word. Stat hands names starting with DeathBy to Death. Missing is the shared test for whether
 * a lookup produced usable text. The class keeps no state of its own.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace JALVATOR.PerfectUI.Windows
{
    // Turns Game stat keys into Localized, Readable Labels
    internal static class StatNames
    {

        internal static string Of(string statKey)
        {
            if (string.IsNullOrEmpty(statKey))
            {
                return "";
            }
            // A "$stat_" key whose suffix parses as a PlayerStatType is reduced to the bare name,
            // so "$stat_Deaths" is handled like "Deaths"; an unparsable suffix keeps the dollar
            // prefix and is treated as a plain localization key.
            if (statKey.StartsWith("$stat_") && System.Enum.TryParse<PlayerStatType>(statKey.Substring(6), out _))
            {
                statKey = statKey.Substring(6);
            }
            // Only names without a leading dollar that parse as PlayerStatType count as stats and
            // are looked up under "$stat_"; everything else is looked up as given.
            bool knownStat = !statKey.StartsWith("$") && System.Enum.TryParse<PlayerStatType>(statKey, out _);
            string key = knownStat ? "$stat_" + statKey : statKey;
            string native = Localization.instance.Localize(key);
            if (!Missing(native, key))
            {
                return native;
            }
            // Known stats fall back to the fixed stat labels; other keys fall back to Word.
            return knownStat ? Stat(statKey) : Word(statKey);
        }

        // PlayerStatType values
        internal static string Stat(string type)
        {
            string native = Localization.instance.Localize("$stat_" + type);
            if (!Missing(native, "$stat_" + type))
            {
                return native;
            }
            // Death names are checked before the switch so that every DeathBy variant gets the
            // death-specific labels.
            if (type.StartsWith("DeathBy"))
            {
                return Death(type);
            }
            switch (type)
            {
                case "PlayerSpawn": return T(Translations.Key.StatArrived);
                case "Deaths": return T(Translations.Key.StatDeaths);
                case "LeviathanSink": return T(Translations.Key.StatLeviathanSink);
                case "BossKillSolo": return T(Translations.Key.StatBossSolo);
                case "BossKillMultiplayer": return T(Translations.Key.StatBossTogether);
                case "BuildClusterFloor": return T(Translations.Key.StatBuildFloor);
                case "BuildClusterWall": return T(Translations.Key.StatBuildWall);
                case "BuildClusterRoof": return T(Translations.Key.StatBuildRoof);
                case "BuildClusterFurniture": return T(Translations.Key.StatBuildFurniture);
                case "BuildClusterLighting": return T(Translations.Key.StatBuildLighting);
                case "BuildClusterStorage": return T(Translations.Key.StatBuildStorage);
                case "BuildClusterBuilding": return T(Translations.Key.StatBuildBuilding);
                case "BuildClusterArchitecture": return T(Translations.Key.StatBuildArchitecture);
                case "BuildClusterDecor": return T(Translations.Key.StatBuildDecor);
            }
            // Tiered fish stats reuse one template, e.g. "FishCaughtTier3" fills "{0}" with "3".
            if (type.StartsWith("FishCaughtTier"))
            {
                return T(Translations.Key.StatFishTier).Replace("{0}", type.Substring("FishCaughtTier".Length));
            }
            return Humanize(type);
        }

        internal static string Death(string type)
        {
            string native = Localization.instance.Localize("$stat_" + type);
            if (!Missing(native, "$stat_" + type))
            {
                return native;
            }
            switch (type)
            {
                case "DeathByUndefined": return T(Translations.Key.DeathUnknown);
                case "DeathByPlayerHit": return T(Translations.Key.DeathPlayerHit);
                case "DeathByAshlandsLava": return T(Translations.Key.DeathLava);
            }
            if (type.StartsWith("DeathByTreeTier"))
            {
                // Same template approach as fish tiers: "DeathByTreeTier2" fills "{0}" with "2".
                return T(Translations.Key.DeathTreeTier).Replace("{0}", type.Substring("DeathByTreeTier".Length));
            }
            return Humanize(type);
        }
        // Localization keys
        private static string Word(string key)
        {
            switch (key)
            {
                case "$spiritcaller_bjorn": return T(Translations.Key.SpiritBear);
                case "$spiritcaller_boar": return T(Translations.Key.SpiritBoar);
                case "$spiritcaller_moose": return T(Translations.Key.SpiritMoose);
                case "$spiritcaller_wolf": return T(Translations.Key.SpiritWolf);
            }
            // Splits a numbered key into a root and trailing digits, with an optional underscore
            // between them; the lazy root keeps the underscore out, e.g. "$piece_12" gives root
            // "piece" and number "12".
            Match numbered = Regex.Match(key, @"^\$(.*?)_?(\d+)$");
            if (numbered.Success && Localization.instance?.m_translations != null)
            {
                string root = numbered.Groups[1].Value;
                string number = numbered.Groups[2].Value;
                // Looks for a sibling key with the same root and a same-length number whose text
                // contains that number, then swaps in the requested number, e.g. "piece_10" =
                // "Level 10" yields "Level 12". The first match in enumeration order wins, and
                // Replace changes every occurrence of the digits.
                foreach (KeyValuePair<string, string> translation in Localization.instance.m_translations)
                {
                    if (translation.Key.StartsWith(root, System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(translation.Value))
                    {
                        Match variant = Regex.Match(translation.Key.Substring(root.Length), @"^_?(\d+)$");
                        if (variant.Success && variant.Groups[1].Value.Length == number.Length && translation.Value.Contains(variant.Groups[1].Value))
                        {
                            return translation.Value.Replace(variant.Groups[1].Value, number);
                        }
                    }
                }
            }
            // Last resort drops the dollar sign and, when an underscore sits strictly inside,
            // everything up to the first underscore, so "$item_wood" becomes "Wood".
            string trimmed = key.TrimStart('$');
            int split = trimmed.IndexOf('_');
            return Humanize(split > 0 && split < trimmed.Length - 1 ? trimmed.Substring(split + 1) : trimmed);
        }

        internal static bool Missing(string text, string key)
        {
            // Text that is empty, starts with "[", or equals the key itself is treated as
            // untranslated, so callers fall through to their own labels.
            return string.IsNullOrEmpty(text) || text.StartsWith("[") || text == key;
        }
        // If an enum name needs it spaced
        private static string Humanize(string name)
        {
            var humanText = new StringBuilder(name.Length + 4);
            for (int d = 0; d < name.Length; d++)
            {
                char c = name[d];
                if (c == '_')
                {
                    humanText.Append(' ');
                    continue;
                }
                // A space goes before an uppercase letter only when the previous character is
                // neither uppercase nor an underscore. "BossKillSolo" becomes "Boss kill solo",
                // while a run like "HP" stays together as "Hp".
                if ((d > 0 && char.IsUpper(c) && !char.IsUpper(name[d - 1]) && name[d - 1] != '_'))
                    humanText.Append(' ');
                // Only the first character written is capitalized; every later one is lowercased.
                humanText.Append(humanText.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            return humanText.ToString();
        }

        private static string T(Translations.Key key)
        {
            return Translations.Get(key);
        }
    }
}
