/*
 * Harmony runs a postfix after the inventory recipe panel updates. In the upgrade tab it builds
 * the tooltip for the item's current quality and compares it row by row with the shown
 * next-quality text. The gain is appended in colour to each matching row. The last raw text and
 * its merged form are kept in two static fields, so a panel that is reset to the same raw text
 * gets the stored result instead of a rebuild. Only the first failure is logged.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace JALVATOR.PerfectUI;

// The upgrade tab shows the stats of the next quality. The tooltip of the current quality is built
// beside it and the gain is written next to each changed row; the merged text is cached.
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
internal static class UpgradeDiff
{
    private const string DeltaColor = "#7FD7FF";
    private static string _vanilla, _merged;
    /// <summary>
    /// Once set, later exceptions are still caught but no longer logged.
    /// </summary>
    private static bool _failed;

    private static void Postfix(InventoryGui __instance, Player player)
    {
        if (!ModConfig.UpgradeDifferences.Value) return;
        try { Apply(__instance, player); }
        catch (Exception e) { if (!_failed) { _failed = true; PerfectUIPlugin.Log.LogError("Upgrade difference failed: " + e); } }
    }

    private static void Apply(InventoryGui gui, Player player)
    {
        var item = gui.m_selectedRecipe.ItemData; 
        var recipe = gui.m_selectedRecipe.Recipe;
        if (player == null || player.GetCurrentCraftingStation() == null || !gui.InUpradeTab()
            || item == null || recipe == null || recipe.m_item == null || gui.m_recipeDecription == null) return;
        var text = gui.m_recipeDecription.text;
        // The game rewrote the same next-quality text again, so the stored merge is put back
        // without building the tooltip.
        if (text == _vanilla) { gui.m_recipeDecription.text = _merged; return; } 
        // The text already carries the gains, so it must not be merged a second time.
        if (text == _merged) return;
        _vanilla = text;
        // This uses the item's current m_quality, while the panel text shows the next quality, so
        // the two tooltips differ by one level.
        var current = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(recipe.m_item.m_itemData, item.m_quality, true, Game.m_worldLevel, recipe.m_amount, false));
        _merged = Merge(text, current);
        gui.m_recipeDecription.text = _merged;
    }

    // Rows are matched by their label; only the first number of each row is compared.
    private static string Merge(string next, string current)
    {
        var old = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var line in current.Split('\n'))
        {
            var key = Label(line);
            // Only the first row with a given label is kept, and later duplicates are ignored.
            if (key != null && !old.ContainsKey(key)) old[key] = line;
        }
        var result = new StringBuilder(next.Length + 64);
        var lines = next.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) result.Append('\n');
            var line = lines[i];
            result.Append(line);
            var key = Label(line);
            // A row gets a gain only when its label exists in the current tooltip, the row text
            // differs, and both rows yield a number.
            if (key != null && old.TryGetValue(key, out var was) && was != line
                && First(line, out var value, out var percent) && First(was, out var before, out _))
            {
                var gain = value - before;
                // Example: "Slash: 45" against "Slash: 36" gives 9, which has no fraction, so the
                // "0" format prints "+9". A gain of 1.5 uses "0.##" and prints "+1.5". A negative
                // gain keeps its own minus sign. The percent sign comes only from the next-quality
                // row.
                if (Math.Abs(gain) > 0.0001) result.Append("  <color=").Append(DeltaColor).Append('>')
                    .Append(gain > 0 ? "+" : "").Append(gain.ToString(Math.Abs(gain % 1) < 0.0001 ? "0" : "0.##", CultureInfo.CurrentCulture))
                    .Append(percent ? "%" : "").Append("</color>");
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// The pattern takes an optional sign, digits and an optional dot or comma fraction. Group 1
    /// captures a trailing "%". For example, "1,5%" matches with the percent flag set.
    /// </summary>
    private static readonly Regex Number = new Regex(@"[-+]?\d+(?:[.,]\d+)?(%?)", RegexOptions.Compiled);
    private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);

    private static string Label(string line)
    {
        var colon = line.IndexOf(':');
        // Returns null when there is no colon or the line starts with one. Rich-text tags are
        // removed so the same label in another colour still matches.
        return colon <= 0 ? null : Tags.Replace(line.Substring(0, colon), "").Trim();
    }

    private static bool First(string line, out double value, out bool percent)
    {
        value = 0; percent = false;
        var colon = line.IndexOf(':');
        // Only the text after the first colon is searched, and tags are stripped first, so digits
        // inside the label or a colour code are not read as the value.
        var m = Number.Match(Tags.Replace(colon >= 0 ? line.Substring(colon + 1) : line, ""));
        if (!m.Success) return false;
        percent = m.Groups[1].Value == "%"; 
        // The comma is changed to a dot so that, for example, "2,5" parses as 2.5 under the
        // invariant culture.
        var text = m.Value.TrimEnd('%').Replace(',', '.');
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
