using System;
using System.Collections.Generic;
using HarmonyLib;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Reorders the crafting list after the game has built it: by group, by learnt order
    /// or by name, with food ordered by the value the food sort reads. The rows are then
    /// marked. When the player has chosen a different sort, the list is left to the game.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class RecipeOrder
    {
        // Learnt order and ordering scratch, reused on every update.
        private static readonly Dictionary<string, int> Learnt = new Dictionary<string, int>();
        private static readonly List<int> Order = new List<int>();
        private static readonly List<int> Rank = new List<int>();
        private static readonly List<string> Names = new List<string>();
        private static readonly List<float> FoodValues = new List<float>();
        private static readonly List<float> FoodTotals = new List<float>();
        private static readonly List<Subgroups.Group> Groups = new List<Subgroups.Group>();
        private static readonly List<Subgroups.Group> SortedGroups = new List<Subgroups.Group>();
        private static readonly List<InventoryGui.RecipeDataPair> Copy = new List<InventoryGui.RecipeDataPair>();
        private static bool _byGroup;
        private static bool _byName;

        /// <summary>
        /// Ties fall through group order, then food value and total (higher first), then name or
        /// rank, and finally the original index, so the order is total and repeatable.
        /// </summary>
        private static readonly Comparison<int> ByRank = (a, b) =>
        {
        int c = _byGroup ? Groups[a].Order.CompareTo(Groups[b].Order) : 0;
        // NaN marks a row that is not sorted as food; both rows must be food for the value step to
        // apply.
        if (c == 0 && !float.IsNaN(FoodValues[a]) && !float.IsNaN(FoodValues[b]))
        {
            // Only food sorts by value; everything else keeps its existing order.
            c = FoodValues[b].CompareTo(FoodValues[a]);
            if (c == 0) c = FoodTotals[b].CompareTo(FoodTotals[a]);
        }
        if (c == 0) c = _byName ? string.Compare(Names[a], Names[b], StringComparison.InvariantCultureIgnoreCase) : Rank[a].CompareTo(Rank[b]);
        return c == 0 ? a.CompareTo(b) : c;
    };

        private static bool _failed;

        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                Sort(__instance);
                RowMarks.Apply(__instance);
            }
            catch (Exception e)
            {
                // Never let a cosmetic crafting-list feature break crafting.
                if (!_failed) { _failed = true; PerfectUIPlugin.Log.LogError("Recipe order failed: " + e); }
                return;
            }
        }

        private static void Sort(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            List<InventoryGui.RecipeDataPair> available = gui.m_availableRecipes;
            // Another sort chosen by the player ("sortcraft" set to anything but "Original")
            // leaves the list to the game, as do lists of fewer than two rows.
            if (player == null || player.GetCurrentCraftingStation() == null || available.Count < 2
                || player.TryGetUniqueKeyValue("sortcraft", out string sortCraft) && !string.Equals(sortCraft, "Original", StringComparison.OrdinalIgnoreCase))
            {
                GroupList.Hide();
                return;
            }

            ModConfig.RecipeSort sort = ModConfig.RecipesSort.Value;
            bool groupsWanted = ModConfig.ShowGroups.Value && StationSettings.Groups;
            ModConfig.FoodSortBy foods = FoodSort.By;
            if (sort == ModConfig.RecipeSort.Vanilla && !groupsWanted && foods == ModConfig.FoodSortBy.None)
            {
                GroupList.Hide();
                return;
            }

            // Grouping stays on whenever food sorting is on, so food gathers under its own group.
            _byGroup = sort == ModConfig.RecipeSort.Learnt || groupsWanted || foods != ModConfig.FoodSortBy.None;
            _byName = sort == ModConfig.RecipeSort.Name;

            Learnt.Clear();
            if (sort == ModConfig.RecipeSort.Learnt)
            {
                // The order the player learnt recipes in, as a tiebreaker inside a group.
                foreach (string known in player.m_knownRecipes)
                    Learnt[known] = Learnt.Count;
            }

            // All scratch lists are cleared together so index i means the same row in each.
            Order.Clear(); Rank.Clear(); Names.Clear(); Groups.Clear(); FoodValues.Clear(); FoodTotals.Clear(); Copy.Clear();
            bool differs = false;
            for (int i = 0; i < available.Count; i++)
            {
                Order.Add(i);
                // Outside learnt sort the rank is the current index, so ties keep the game's order.
                Rank.Add(sort == ModConfig.RecipeSort.Learnt ? RankOf(available[i]) : i);
                Names.Add(_byName ? NameOf(available[i]) : null);
                ItemDrop.ItemData.SharedData shared = available[i].Recipe != null && available[i].Recipe.m_item != null
                    ? available[i].Recipe.m_item.m_itemData.m_shared : null;
                bool food = foods != ModConfig.FoodSortBy.None && FoodSort.IsFood(shared);
                // A recipe without an item gets the default group.
                Groups.Add(food ? FoodSort.Group : (shared == null ? default(Subgroups.Group) : Subgroups.Of(available[i].Recipe)));
                FoodValues.Add(food ? FoodSort.Value(shared, foods) : float.NaN);
                FoodTotals.Add(food ? FoodSort.Total(shared) : float.NaN);
                Copy.Add(available[i]);
                // Compared with the first row; any row in another group means there are at least
                // two groups.
                differs |= Groups[i].Order != Groups[0].Order;
            }
            Order.Sort(ByRank);
            SortedGroups.Clear();
            for (int i = 0; i < available.Count; i++)
            {
                // Rows are rebuilt from the copy, since writing in place would overwrite rows
                // still to be read.
                available[i] = Copy[Order[i]];
                SortedGroups.Add(Groups[Order[i]]);
            }
            // Drops references to the rows and names until the next update.
            Copy.Clear(); Names.Clear(); FoodValues.Clear(); FoodTotals.Clear();

            // Group bands only when they are wanted and the list holds more than one group.
            if (differs && groupsWanted)
            {
                GroupList.Apply(gui, SortedGroups);
            }
            else
            {
                GroupList.Hide();
                // No group bands: put the rows back at the gui's own row spacing.
                for (int i = 0; i < available.Count; i++)
                    if (available[i].InterfaceElement != null)
                        ((UnityEngine.RectTransform)available[i].InterfaceElement.transform).anchoredPosition = new UnityEngine.Vector2(0f, i * -gui.m_recipeListSpace);
            }
        }

        private static string NameOf(InventoryGui.RecipeDataPair pair)
        {
            return pair.Recipe != null && pair.Recipe.m_item != null
                ? Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name) : "";
        }

        private static int RankOf(InventoryGui.RecipeDataPair pair)
        {
            // Known recipes by when the player learnt them; everything else to the end.
            string name = pair.Recipe != null && pair.Recipe.m_item != null ? pair.Recipe.m_item.m_itemData.m_shared.m_name : null;
            // Unknown or itemless recipes rank int.MaxValue, after every learnt one.
            return name != null && Learnt.TryGetValue(name, out int rank) ? rank : int.MaxValue;
        }
    }
}
