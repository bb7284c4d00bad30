/*
 * Keeps the local player's pinned recipes, piece steps, build targets, one skill and one trophy in
 * static state, stored as delimited strings in Player.m_customData. Each mutator first calls Load
 * with the local player, then edits the lists and calls Save, which rewrites every key and bumps
 * Version. Load reparses storage only when the Player object differs from the last one loaded, so
 * in-memory edits survive between calls for the same player. Readers such as IsPinned and
 * BuildCount read the lists as they stand without loading. Recipe pins and piece pins share one
 * list and one cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JALVATOR.PerfectUI.Pins
{
    /// <summary>
    /// Pinned recipes and skills for the local player, persisted in
    /// Player.m_customData under our own keys. Pure data: the pin map
    /// renders this, the card buttons toggle it.
    /// </summary>
    internal static class Pinned
    {
        /// <summary>
        /// Caps are enforced only when an entry is added, by dropping from index 0, so the oldest
        /// pin goes first; MaxRecipes covers piece pins too because they live in RecipePins.
        /// </summary>
        internal const int MaxRecipes = 5;
        internal const int MaxSkills = 1;
        internal const int MaxBuilds = 10;

        private const string RecipesKey = "jalvator.perfectui.pinnedrecipes";
        private const string SkillsKey = "jalvator.perfectui.pinnedskills";
        private const string TrophyKey = "jalvator.perfectui.pinnedtrophy";
        private const string BuildsKey = "jalvator.perfectui.pinnedbuilds";

        // Recipe pins with Recipe starting with this prefix point at a placed
        // piece (its prefab name after the prefix) instead of a cooking recipe.
        internal const string PiecePrefix = "@";

        internal static readonly List<RecipePin> RecipePins = new List<RecipePin>();
        // Station pieces pinned as build steps.
        internal static readonly List<BuildPin> BuildPins = new List<BuildPin>();
        internal static readonly List<Skills.SkillType> SkillPins = new List<Skills.SkillType>();

        /// <summary>
        /// Recipe holds either a recipe's name or the piece prefix plus a prefab name; Quality is
        /// stored as at least 1.
        /// </summary>
        internal struct RecipePin
        {
            internal string Recipe;
            internal int Quality;

            internal bool IsPiece => Recipe != null && Recipe.StartsWith(PiecePrefix, StringComparison.Ordinal);

            /// <summary>
            /// Only meaningful when IsPiece is true; it strips the prefix character.
            /// </summary>
            internal string Piece => Recipe.Substring(PiecePrefix.Length);
        }

        internal struct BuildPin
        {
            internal string Piece;
            internal int Count;
        }

        // The single pinned trophy prefab, or null.
        internal static string Trophy { get; private set; }

        // Bumps on every load/toggle so renderers can cheaply detect changes.
        internal static int Version { get; private set; }

        /// <summary>
        /// The player whose data the lists currently hold, compared by reference.
        /// </summary>
        private static Player _of;

        // Reloads only when the player instance changes: live reference
        // comparison, not Game.m_characterID.
        internal static void Load(Player player)
        {
            // Returning early for the same player keeps unsaved in-memory state from being
            // replaced by a reparse on every toggle.
            if (player == null || player == _of)
                return;

            _of = player;
            RecipePins.Clear();
            SkillPins.Clear();
            BuildPins.Clear();

            if (player.m_customData.TryGetValue(BuildsKey, out string builds) &&
                !string.IsNullOrEmpty(builds))
                foreach (string part in builds.Split(';'))
                {
                    // Splitting at the last colon lets a name contain ':'; e.g. "a:b:3" gives
                    // Piece "a:b" and Count 3. A colon at index 0 or none at all skips the entry,
                    // as does a count that fails to parse or is zero or below.
                    int colon = part.LastIndexOf(':');
                    if (colon <= 0 || !int.TryParse(part.Substring(colon + 1),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int want) || want <= 0)
                        continue;

                    BuildPins.Add(new BuildPin
                    {
                        Piece = part.Substring(0, colon),
                        Count = want
                    });
                }

            // A missing or empty stored value both mean no trophy.
            Trophy = player.m_customData.TryGetValue(TrophyKey, out string t) &&
                     !string.IsNullOrEmpty(t)
                ? t
                : null;

            if (player.m_customData.TryGetValue(RecipesKey, out string recipes) &&
                !string.IsNullOrEmpty(recipes))
                foreach (string part in recipes.Split(';'))
                {
                    int colon = part.LastIndexOf(':');
                    // Unlike build entries, a recipe entry with quality 0 or below is kept and
                    // raised to 1, so "x:0" loads as quality 1.
                    if (colon > 0 && int.TryParse(part.Substring(colon + 1),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int quality))
                        RecipePins.Add(new RecipePin
                        {
                            Recipe = part.Substring(0, colon),
                            Quality = Math.Max(1, quality)
                        });
                }

            if (player.m_customData.TryGetValue(SkillsKey, out string skills) &&
                !string.IsNullOrEmpty(skills))
            {
                // Unparsable parts are skipped; the trim then keeps only the last MaxSkills
                // entries, so with a cap of 1 "3,7" loads as skill 7.
                foreach (string part in skills.Split(','))
                    if (int.TryParse(part, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int skill))
                        SkillPins.Add((Skills.SkillType)skill);

                while (SkillPins.Count > MaxSkills)
                    SkillPins.RemoveAt(0);
            }

            // Bumped even when nothing was stored, so renderers refresh after a player switch.
            Version++;
        }

        internal static bool IsPinned(Recipe recipe, int quality)
        {
            // Matching is on recipe.name plus exact quality, so one recipe pinned at quality 1 and
            // 2 counts as two pins.
            return recipe != null && IndexOf(recipe.name, quality) >= 0;
        }

        private static int IndexOf(string recipe, int quality)
        {
            for (int i = 0; i < RecipePins.Count; i++)
                if (RecipePins[i].Recipe == recipe &&
                    RecipePins[i].Quality == quality)
                    return i;

            return -1;
        }

        internal static bool IsPinned(Skills.SkillType skill)
        {
            return SkillPins.Contains(skill);
        }

        internal static void Toggle(Recipe recipe, int quality)
        {
            Player player = Player.m_localPlayer;
            if (recipe == null || player == null)
                return;

            Load(player);

            int index = IndexOf(recipe.name, quality);
            if (index >= 0)
                RecipePins.RemoveAt(index);
            else
            {
                RecipePins.Add(new RecipePin
                {
                    Recipe = recipe.name,
                    Quality = Math.Max(1, quality)
                });
                // With five pins already, adding a sixth removes the one at index 0.
                while (RecipePins.Count > MaxRecipes)
                    RecipePins.RemoveAt(0);
            }

            Save(player);
        }

        // Piece "step" pin: a placed piece that needs doing, keyed by its
        // prefab name behind the "@" prefix — quality stays 1 (unused).
        internal static bool IsPiecePinned(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) &&
                   IndexOf(PiecePrefix + prefab, 1) >= 0;
        }

        internal static void TogglePiece(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (string.IsNullOrEmpty(prefab) || player == null)
                return;

            Load(player);

            // Piece pins always use quality 1, the same value IsPiecePinned searches with.
            int index = IndexOf(PiecePrefix + prefab, 1);
            if (index >= 0)
                RecipePins.RemoveAt(index);
            else
            {
                RecipePins.Add(new RecipePin
                {
                    Recipe = PiecePrefix + prefab,
                    Quality = 1
                });
                while (RecipePins.Count > MaxRecipes)
                    RecipePins.RemoveAt(0);
            }

            Save(player);
        }

        internal static void Unpin(RecipePin pin)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            Load(player);
            // RemoveAll drops every matching entry, including duplicates.
            RecipePins.RemoveAll(p =>
                p.Recipe == pin.Recipe && p.Quality == pin.Quality);
            Save(player);
        }

        internal static void Toggle(Skills.SkillType skill)
        {
            Player player = Player.m_localPlayer;
            if (player == null || skill == Skills.SkillType.None)
                return;

            Load(player);

            // Remove returns false when the skill was absent, which is the signal to add it; with
            // MaxSkills at 1 a new pin replaces the old one.
            if (!SkillPins.Remove(skill))
            {
                SkillPins.Add(skill);
                while (SkillPins.Count > MaxSkills)
                    SkillPins.RemoveAt(0);
            }

            Save(player);
        }

        // Station pieces pinned as build steps, with target counts.
        internal static int BuildCount(string piece)
        {
            // An unpinned piece reports 0, the same value SetBuild treats as removal.
            int i = BuildIndex(piece);
            return i < 0 ? 0 : BuildPins[i].Count;
        }

        private static int BuildIndex(string piece)
        {
            for (int i = 0; i < BuildPins.Count; i++)
                if (BuildPins[i].Piece == piece)
                    return i;

            return -1;
        }

        internal static void SetBuild(string piece, int count)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(piece))
                return;

            Load(player);

            int index = BuildIndex(piece);
            // A count of zero or below removes the pin, or does nothing when it isn't pinned.
            if (count <= 0)
            {
                if (index >= 0)
                    BuildPins.RemoveAt(index);
            }
            else if (index >= 0)
                BuildPins[index] = new BuildPin { Piece = piece, Count = count };
            else
            {
                BuildPins.Add(new BuildPin { Piece = piece, Count = count });
                // An eleventh distinct piece pushes out the oldest one at index 0.
                while (BuildPins.Count > MaxBuilds)
                    BuildPins.RemoveAt(0);
            }

            Save(player);
        }

        internal static void ClearBuilds()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            Load(player);
            BuildPins.Clear();
            Save(player);
        }

        // A placement: one step done, auto-unpin at zero so the map keeps
        // pointing at what's left rather than what's finished.
        internal static void Built(string piece)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            Load(player);
            // A count of 3 becomes 2; a count of 1 goes to 0, which SetBuild turns into removal;
            // an unpinned piece is left alone. SetBuild reloads and saves, and its Load is a no-op
            // here for the same player.
            int have = BuildCount(piece);
            if (have > 0)
                SetBuild(piece, have - 1);
        }

        internal static bool IsPinnedTrophy(string prefab)
        {
            return prefab != null && prefab == Trophy;
        }

        // Single slot: re-toggling the pinned trophy clears.
        internal static void ToggleTrophy(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(prefab))
                return;

            Load(player);
            // Toggling the pinned trophy clears it; any other prefab takes its place.
            Trophy = Trophy == prefab ? null : prefab;
            Save(player);
        }

        private static void Save(Player player)
        {
            List<string> recipes = new List<string>(RecipePins.Count);
            foreach (RecipePin p in RecipePins)
                recipes.Add(p.Recipe + ":" +
                    p.Quality.ToString(CultureInfo.InvariantCulture));

            List<string> skills = new List<string>(SkillPins.Count);
            foreach (Skills.SkillType s in SkillPins)
                skills.Add(((int)s).ToString(CultureInfo.InvariantCulture));

            // Every key is rewritten on each save, even when only one kind of pin changed.
            Set(player, RecipesKey, string.Join(";", recipes));
            Set(player, SkillsKey, string.Join(",", skills));
            // A null trophy reaches Set as empty and removes the key.
            Set(player, TrophyKey, Trophy);

            List<string> builds = new List<string>(BuildPins.Count);
            foreach (BuildPin b in BuildPins)
                builds.Add(b.Piece + ":" + b.Count.ToString(CultureInfo.InvariantCulture));

            Set(player, BuildsKey, string.Join(";", builds));
            Version++;
        }

        private static void Set(Player player, string key, string value)
        {
            // Empty values remove the key rather than storing "", which Load treats the same as a
            // missing key.
            if (string.IsNullOrEmpty(value))
                player.m_customData.Remove(key);
            else
                player.m_customData[key] = value;
        }
    }
}
