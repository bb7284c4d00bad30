/*
 * Stores the local player's locked inventory cells as packed integer keys in a set. The set is
 * loaded lazily from the player's custom data whenever the player object changes and written back
 * after every toggle as "x,y" pairs joined by semicolons; an empty set removes the entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Inventory cells the player has locked, saved in the character's custom
    /// data as "x,y" pairs.
    /// </summary>
    internal static class Locks
    {
        private static Player s_for;
        private static readonly HashSet<int> Cells = new HashSet<int>();
        internal const string DataKey = "jalvator_es_locks";

        private static int Key(Vector2i pos)
        {
            // Packs x into the low 8 bits and y above them. Example: (3,2) gives 2<<8 | 3 = 515.
            return (pos.y << 8) | pos.x;
        }

        private static void EnsureLoaded(Player player)
        {
            string text;
            string[] parts;
            int n;

            // Loaded once per player object; later calls for the same player use the set as it is.
            if (player == null || object.ReferenceEquals(player, s_for))
            {
                return;
            }

            s_for = player;

            Cells.Clear();

            if (player.m_customData == null
                || !player.m_customData.TryGetValue(DataKey, out text) || string.IsNullOrEmpty(text))
            {
                return;
            }

            parts = text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (n = 0; n < parts.Length; n++)
            {
                string[] xy;
                int x, y;

                xy = parts[n].Split(new char[] { ',' });

                // Malformed entries are skipped; x must be 0 to 255 so it fits the low byte of the
                // key.
                if (xy.Length == 2
                    && int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                    && int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out y)
                    && x >= 0 && x < 256 && y >= 0)
                {
                    Cells.Add(Key(new Vector2i(x, y)));
                }
            }
        }

        internal static bool IsLocked(Vector2i pos)
        {
            // Negative positions are never locked.
            if (pos.x < 0 || pos.y < 0)
            {
                return false;
            }

            EnsureLoaded(Player.m_localPlayer);

            return Cells.Count > 0 && Cells.Contains(Key(pos));
        }

        internal static bool Any
        {
            get
            {
                EnsureLoaded(Player.m_localPlayer);

                return Cells.Count > 0;
            }
        }

        internal static void Toggle(Vector2i pos)
        {
            Player player;
            int key;

            player = Player.m_localPlayer;

            if (player == null || pos.x < 0 || pos.y < 0)
            {
                return;
            }

            EnsureLoaded(player);

            key = Key(pos);

            // Remove fails only when the cell was not locked, so one call flips the state.
            if (!Cells.Remove(key))
            {
                Cells.Add(key);
            }

            Save(player);
        }

        private static void Save(Player player)
        {
            if (player.m_customData == null)
            {
                return;
            }

            // Unlocking the last cell removes the entry instead of saving an empty string.
            if (Cells.Count == 0)
            {
                player.m_customData.Remove(DataKey);
                return;
            }

            StringBuilder text;

            text = new StringBuilder();

            foreach (int key in Cells)
            {
                if (text.Length > 0)
                {
                    text.Append(';');
                }

                // Unpacks the key: 515 & 0xFF is 3 and 515 >> 8 is 2, written as "3,2". The set's
                // order is not fixed, so neither is the saved order.
                text.Append(key & 0xFF).Append(',').Append(key >> 8);
            }

            player.m_customData[DataKey] = text.ToString();
        }
    }
}
