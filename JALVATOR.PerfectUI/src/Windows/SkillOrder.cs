using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using static Skills;

namespace JALVATOR.PerfectUI.Windows;

/// <summary>
/// Reorders the skills list to follow an order saved per player in the player's custom data. The incoming (vanilla)
/// order is captured during each Sort so skills without a saved position keep their relative order after the saved ones.
/// </summary>
internal static class SkillOrder
{
    private const string SaveKey = "jalvator.perfectui.skillorder";

    private static readonly Dictionary<SkillType, int> Rank = new();

    private static readonly Dictionary<Skill, int> Vanilla = new();

    /// <summary>
    /// Sort <paramref name="list"/> in place following the saved order for <paramref name="player"/>, falling back to
    /// the vanilla order for any skill not in the save.
    /// </summary>
    internal static void Sort(List<Skill> list, Player player)
    {
        Rank.Clear();
        if (player != null && player.m_customData.TryGetValue(SaveKey, out string data) && !string.IsNullOrEmpty(data))
        {
            string[] parts = data.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries that fail to parse are skipped, so a damaged save loses only those
                // entries.
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                    && !Rank.ContainsKey((SkillType)value))
                {
                    // Rank.Count at insert time gives dense positions in save order; a repeated
                    // number keeps its first position.
                    Rank[(SkillType)value] = Rank.Count;
                }
            }
        }

        // With nothing valid saved, the list stays exactly as the game supplied it.
        if (Rank.Count == 0)
        {
            return;
        }

        Vanilla.Clear();
        for (int i = 0; i < list.Count; i++)
        {
            // The incoming positions are captured before sorting, since List.Sort is unstable and
            // would not keep ties in order.
            Vanilla[list[i]] = i;
        }

        list.Sort((a, b) => OrderOf(a).CompareTo(OrderOf(b)));
        Vanilla.Clear();
    }

    /// <summary>
    /// Persist <paramref name="order"/> as the saved sequence for <paramref name="player"/>. Empty list clears the
    /// save so the next Sort falls back to vanilla.
    /// </summary>
    internal static void Save(Player player, List<SkillType> order)
    {
        if (player == null)
        {
            return;
        }

        List<string> data = new(order.Count);
        for (int i = 0; i < order.Count; i++)
        {
            data.Add(((int)order[i]).ToString(CultureInfo.InvariantCulture));
        }

        // An empty order stores an empty string, which Sort treats as no save.
        player.m_customData[SaveKey] = string.Join(",", data);
    }

    private static int OrderOf(Skill s)
    {
        // Skills with a saved position rank 0..Rank.Count-1; all others get 100000 plus their
        // incoming index, so they follow the saved ones in vanilla order, e.g. index 3 becomes
        // 100003.
        return s?.m_info == null || !Rank.TryGetValue(s.m_info.m_skill, out int order) ? (100000 + Vanilla[s]) : order;
    }
}
