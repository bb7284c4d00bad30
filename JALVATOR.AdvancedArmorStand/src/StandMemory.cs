using System.Globalization;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>
///     Where a piece of gear stood on its stand, kept in the item's custom data, so that taking it off and
///     putting it back reproduces the setup.
/// </summary>
internal static class StandMemory
{
    private const string Key = "jalvator.advancedarmorstand.pos";

    /// <summary>Records the stand position <paramref name="pos" /> for <paramref name="item" />.</summary>
    internal static void Remember(ItemDrop.ItemData? item, Vector2i pos)
    {
        // Negative coordinates mean no position and are not stored. For example, (2, 1) is stored
        // as "2,1".
        if (item == null || pos.x < 0 || pos.y < 0)
        {
            return;
        }
        // The invariant culture keeps the text the same in any locale. A new position replaces the
        // earlier one.
        item.m_customData[Key] = pos.x.ToString(CultureInfo.InvariantCulture) + ","
                                       + pos.y.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    ///     Returns and removes the remembered stand position, or <c>(-1, -1)</c> when there is none.
    ///     Removing it means a position is used only once.
    /// </summary>
    internal static Vector2i Take(ItemDrop.ItemData? item)
    {
        var none = new Vector2i(-1, -1);
        if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string value))
        {
            return none;
        }
        // The key is removed before parsing, so a malformed value is dropped as well.
        item.m_customData.Remove(Key);
        int fork = value.IndexOf(',');
        // fork <= 0 covers a missing comma and an empty x part.
        if (fork <= 0 || !int.TryParse(value.Substring(0, fork), NumberStyles.Integer,
                                       CultureInfo.InvariantCulture, out int x)
            || !int.TryParse(value.Substring(fork + 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out int y))
        {
            return none;
        }
        return new Vector2i(x, y);
    }
}
