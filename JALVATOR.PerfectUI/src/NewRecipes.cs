using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// "New" marks against one save's recipes.
    /// 
    /// What the player has seen lives in that character's data. On a
    /// character's first load the number of known recipes is saved as the
    /// base, so only recipes learned after that count as new, until they are
    /// selected at a crafting station or crafted.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui))]
    internal static class NewRecipes
    {
        /// <summary>
        /// Custom data keys: the known-recipe count at first load, and the
        /// names already seen.
        /// </summary>
        private const string BaseKey = "jalvator.perfectui.knownbase";
        private const string SeenKey = "jalvator.perfectui.seen";
        /// <summary>
        /// Seen, Index, _indexed and _base all belong to _player. Load rebuilds them when a
        /// different player is passed.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>();

        /// <summary>Position of each known recipe, in the order the player learned them.</summary>
        private static readonly Dictionary<string, int> Index = new Dictionary<string, int>();
        private static Player _player;
        private static int _indexed = -1;
        private static int _base;

        internal static bool IsNew(Player player, Recipe recipe)
            => ModConfig.CraftingNewMarks.Value
               && recipe != null && recipe.m_item != null
               && IsNew(player, recipe.m_item.m_itemData.m_shared.m_name);

        internal static bool IsNew(Player player, string name)
        {
            if (player == null || string.IsNullOrEmpty(name))
                return false;
            Load(player);
            // New means learned at or after the base position and not yet seen. For example, with
            // base 40 the 41st learned recipe has index 40 and counts as new.
            return Index.TryGetValue(name, out int at) && at >= _base && !Seen.Contains(name);
        }

        internal static void MarkSeen(Player player, Recipe recipe)
        {
            // Not gated by the config switch, so selections and crafts are recorded even while
            // marks are hidden.
            if (recipe != null && recipe.m_item != null)
                MarkSeen(player, recipe.m_item.m_itemData.m_shared.m_name);
        }

        internal static bool MarkSeen(Player player, string name)
        {
            // IsNew also loads this player's state. Names that are unknown, from before the base,
            // or already seen return false and are not written.
            if (!IsNew(player, name))
                return false;
            Seen.Add(name);
            // The whole set is rewritten as newline-joined names, which Load splits back.
            player.m_customData[SeenKey] = string.Join("\n", Seen);
            return true;
        }

        internal static int MarkSeen(Player player, IEnumerable<string> names)
        {
            int n = 0;
            foreach (string name in names)
                if (IsNew(player, name))
                {
                    Seen.Add(name);
                    n++;
                }
            // Custom data is written once per batch, and only when something changed.
            if (n > 0)
                player.m_customData[SeenKey] = string.Join("\n", Seen);
            return n;
        }

        /// <summary>Marks every recipe in the object database as seen.</summary>
        internal static int MarkAllRecipesSeen(Player player)
        {
            if (player == null || ObjectDB.instance == null)
                return 0;
            // A HashSet, because several recipes can share one item name.
            HashSet<string> names = new HashSet<string>();
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe != null && recipe.m_item != null)
                    names.Add(recipe.m_item.m_itemData.m_shared.m_name);
            return MarkSeen(player, names);
        }

        private static void Load(Player player)
        {
            if (_player != player)
            {
                _player = player;
                _indexed = -1;
                Seen.Clear();
                // A missing or unparsable base is reset to the current count and saved again.
                if (!player.m_customData.TryGetValue(BaseKey, out string raw)
                    || !int.TryParse(raw, out _base))
                {
                    // Everything known at this point becomes old, so a first load shows no marks.
                    _base = player.m_knownRecipes.Count;
                    player.m_customData[BaseKey] = _base.ToString();
                }
                if (player.m_customData.TryGetValue(SeenKey, out string marked)
                    && !string.IsNullOrEmpty(marked))
                    foreach (string name in marked.Split('\n'))
                        Seen.Add(name);
            }
            // Rebuilt only when the count changes. Positions follow m_knownRecipes' enumeration
            // order.
            if (_indexed != player.m_knownRecipes.Count)
            {
                Index.Clear();
                foreach (string known in player.m_knownRecipes)
                    Index[known] = Index.Count;
                _indexed = player.m_knownRecipes.Count;
            }
        }

        [HarmonyPatch(nameof(InventoryGui.OnSelectedRecipe))]
        [HarmonyPostfix]
        private static void OnSelectedRecipe_Postfix(InventoryGui __instance)
            => SeenSelected(__instance);

        [HarmonyPatch(nameof(InventoryGui.UpdateRecipeGamepadInput))]
        [HarmonyPostfix]
        private static void UpdateRecipeGamepadInput_Postfix(InventoryGui __instance)
            => SeenSelected(__instance);

        /// <summary>Crafting a recipe marks it seen.</summary>
        [HarmonyPatch(nameof(InventoryGui.DoCrafting))]
        [HarmonyPostfix]
        private static void DoCrafting_Postfix(InventoryGui __instance, Player player)
        {
            // Exceptions are logged as warnings and kept from reaching the game's crafting call.
            try { MarkSeen(player, __instance.m_craftRecipe); }
            catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning("New-recipe mark: " + e.Message); }
        }

        /// <summary>
        /// Marks the selected recipe seen while the player is at a crafting
        /// station, and clears the mark on its row.
        /// </summary>
        private static void SeenSelected(InventoryGui gui)
        {
            try
            {
                Player player = Player.m_localPlayer;
                Recipe recipe = gui.m_selectedRecipe.Recipe;
                // Selection marks a recipe seen only at a crafting station. Browsing elsewhere
                // leaves the mark.
                if (player == null || player.GetCurrentCraftingStation() == null
                    || !IsNew(player, recipe))
                    return;
                MarkSeen(player, recipe);
                // The row's mark is cleared directly, without waiting for the list to rebuild.
                RowMarks.ClearNew(gui.m_selectedRecipe.InterfaceElement);
            }
            catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning("New-recipe mark: " + e.Message); }
        }
    }
}
