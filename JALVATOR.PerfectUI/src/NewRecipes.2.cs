/*
 * Decides which known recipes count as new for a player, and clears that mark once a recipe is
 * selected at a station or crafted. Load caches, per player, a base count and a seen set from the
 * player's custom data. It also numbers known recipe names in the order m_knownRecipes enumerates
 * them. A name is new when its number is at or past the base and it has not been seen. Harmony
 * postfixes on selection, gamepad input and crafting call MarkSeen, which writes the seen set back
 * as newline-joined text. All state is static and is reloaded only when a different Player object
 * is passed.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JALVATOR.PerfectUI;

[HarmonyPatch]
internal static class NewRecipes
{
    // Keys kept on the player save. The first holds the count already known when we first saw the
    // player, so everything known before is never "new". The second holds the set the player has
    // looked at since.
    private const string BaseKey = "jalvator.perfectui.knownbase";
    private const string SeenKey = "jalvator.perfectui.seen";

    /// <summary>
    /// Names already seen by _player, mirrored into the SeenKey entry.
    /// </summary>
    private static readonly HashSet<string> Seen = new();
    /// <summary>
    /// Maps each known recipe name to its position in m_knownRecipes; rebuilt whenever the count
    /// changes.
    /// </summary>
    private static readonly Dictionary<string, int> Index = new();
    private static Player? _player;
    private static int _base;
    /// <summary>
    /// -1 forces the first Load to build Index.
    /// </summary>
    private static int _indexed = -1;

    internal static bool IsNew(Player player, Recipe recipe)
    {
        // The key is the crafted item's shared name, so recipes with the same item name share one
        // mark.
        return ModConfig.CraftingNewMarks.Value && recipe != null && recipe.m_item != null && IsNew(player, recipe.m_item.m_itemData.m_shared.m_name);
    }

    internal static bool IsNew(Player player, string name)
    {
        if (player == null || string.IsNullOrEmpty(name))
        {
            return false;
        }
        Load(player);
        // Example: base 20 and 23 known recipes give positions 0 to 22, so only positions 20, 21
        // and 22 can be new, and only until seen. Unknown names are never new.
        return Index.TryGetValue(name, out int order) && order >= _base && !Seen.Contains(name);
    }

    // Called when the player has just seen this recipe: picked it, or crafted it.
    internal static void MarkSeen(Player player, Recipe recipe) { if (recipe != null && recipe.m_item != null) MarkSeen(player, recipe.m_item.m_itemData.m_shared.m_name); }

    // True when the mark went through.
    internal static bool MarkSeen(Player player, string name)
    {
        // IsNew also runs Load, so Seen belongs to this player; old, unknown or already seen names
        // return false.
        if (!IsNew(player, name))
        {
            return false;
        }
        Seen.Add(name);
        // The whole set is rewritten on each mark.
        player.m_customData[SeenKey] = string.Join("\n", Seen);
        return true;
    }

    /// <summary>
    /// Batch form writes the save entry once, and only if something changed; a name repeated in the
    /// input counts once, since the first pass adds it to Seen.
    /// </summary>
    internal static int MarkSeen(Player player, IEnumerable<string> names)
    {
        int marked = 0;
        foreach (string name in names)
        {
            if (IsNew(player, name))
            {
                Seen.Add(name);
                ++marked;
            }
        }
        if (marked > 0)
        {
            player.m_customData[SeenKey] = string.Join("\n", Seen);
        }
        return marked;
    }

    private static void Load(Player player)
    {
        // Reference comparison: a different Player resets the seen set and reindexes.
        if (_player != player)
        {
            _player = player;
            _indexed = -1;
            Seen.Clear();
            // With no stored base, or one that does not parse, the current count becomes the base
            // and is saved, so every recipe known at that moment is never new.
            if (!player.m_customData.TryGetValue(BaseKey, out string? stored) || !int.TryParse(stored, out _base))
            {
                _base = player.m_knownRecipes.Count;
                player.m_customData[BaseKey] = _base.ToString();
            }
            if (player.m_customData.TryGetValue(SeenKey, out string? seen) && !string.IsNullOrEmpty(seen))
            {
                foreach (string name in seen.Split('\n'))
                {
                    Seen.Add(name);
                }
            }
        }
        // Only a change in count triggers a rebuild, which is what learning a recipe produces.
        if (_indexed != player.m_knownRecipes.Count)
        {
            Index.Clear();
            foreach (string name in player.m_knownRecipes)
            {
                // Index.Count before the insert numbers names 0, 1, 2 and so on in enumeration
                // order.
                Index[name] = Index.Count;
            }
            _indexed = player.m_knownRecipes.Count;
        }
    }

    // OnSelectedRecipe is what selecting a row calls, so it reaches every way a recipe gets
    // selected - keyboard or pad included.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedRecipe))]
    private static void OnSelectedRecipe_Postfix(InventoryGui __instance)
    {
        SeenSelected(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeGamepadInput))]
    private static void UpdateRecipeGamepadInput_Postfix(InventoryGui __instance)
    {
        SeenSelected(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static void DoCrafting_Postfix(InventoryGui __instance, Player player)
    {
        try
        {
            MarkSeen(player, __instance.m_craftRecipe);
        }
        catch (System.Exception exception)
        {
            PerfectUIPlugin.Log.LogWarning($"New-recipe mark: {exception.Message}");
        }
    }

    private static void SeenSelected(InventoryGui gui)
    {
        try
        {
            Player? player = Player.m_localPlayer;
            Recipe? recipe = gui.m_selectedRecipe.Recipe;
            // Without a current crafting station, selecting a recipe leaves its mark in place; a
            // null recipe is rejected by IsNew.
            if (player == null || player.GetCurrentCraftingStation() == null || !IsNew(player, recipe))
            {
                return;
            }
            MarkSeen(player, recipe);
            // Clears the row's mark at once rather than waiting for the list to be rebuilt.
            RowMarks.ClearNew(gui.m_selectedRecipe.InterfaceElement);
        }
        catch (System.Exception exception)
        {
            PerfectUIPlugin.Log.LogWarning($"New-recipe mark: {exception.Message}");
        }
    }
}
