/*
 * Keeps the set of locked inventory cells for the local player and stores it as text in the
 * player's custom data. Each cell is packed into one int by Key. EnsureLoaded rebuilds the set
 * from the saved text whenever a different Player object is seen. Toggle flips one cell and
 * rewrites the text through Save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JALVATOR.EquipmentSlots
{
    // Locked cells live in the player's custom data as "x,y;x,y;...". The set is re-read
    // whenever the local player object changes; saving writes into the player's data.
    internal static class Locks
    {
        internal const string DataKey = "jalvator_es_locks";

        /// <summary>
        /// Packed keys for the player held in s_for. The set is shared by every caller until a
        /// different player object replaces it.
        /// </summary>
        private static readonly HashSet<int> Cells = new HashSet<int>();

        private static Player s_for;

        /// <summary>
        /// Packs y above the low eight bits of x, so (3,2) gives 2*256+3 = 515. Unpacking in Save
        /// and the 0..255 check in EnsureLoaded both depend on x staying below 256.
        /// </summary>
        private static int Key(Vector2i pos) { return (pos.y << 8) | pos.x; }

        private static void EnsureLoaded(Player player)
        {
            // A null player leaves the cached set untouched. The same object is never re-read, so
            // changes made by Toggle are kept in memory rather than reparsed.
            if (player == null || ReferenceEquals(player, s_for)) { return; }
            s_for = player;
            Cells.Clear();
            if (player.m_customData == null || !player.m_customData.TryGetValue(DataKey, out string value)
                || string.IsNullOrEmpty(value))
            {
                return;
            }
            foreach (string part in value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] split = part.Split(',');
                // Malformed entries, any x outside 0..255 and any negative y are skipped silently
                // instead of failing the whole load.
                if (split.Length == 2
                    && int.TryParse(split[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    && int.TryParse(split[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                    && x >= 0 && x < 256 && y >= 0)
                {
                    Cells.Add(Key(new Vector2i(x, y)));
                }
            }
        }

        internal static bool IsLocked(Vector2i pos)
        {
            if (pos.x < 0 || pos.y < 0) { return false; }
            EnsureLoaded(Player.m_localPlayer);
            return Cells.Count > 0 && Cells.Contains(Key(pos));
        }

        internal static bool Any { get { EnsureLoaded(Player.m_localPlayer); return Cells.Count > 0; } }

        internal static void Toggle(Vector2i pos)
        {
            Player player = Player.m_localPlayer;
            if (player == null || pos.x < 0 || pos.y < 0) { return; }
            EnsureLoaded(player);
            int key = Key(pos);
            if (!Cells.Remove(key)) { Cells.Add(key); }
            Save(player);
        }

        private static void Save(Player player)
        {
            if (player.m_customData == null) { return; }
            // An empty set deletes the entry instead of storing an empty string.
            if (Cells.Count == 0)
            {
                player.m_customData.Remove(DataKey);
                return;
            }
            StringBuilder sb = new StringBuilder();
            foreach (int key in Cells)
            {
                if (sb.Length > 0) { sb.Append(';'); }
                // Reverses Key, so 515 is written as "3,2". Entries follow HashSet enumeration
                // order and are not sorted.
                sb.Append(key & 0xFF).Append(',').Append(key >> 8);
            }
            player.m_customData[DataKey] = sb.ToString();
        }
    }
}
