using System;
using System.Collections.Generic;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Public entry points for other mods: register items as jewelry and read
    /// the jewelry a humanoid wears.
    /// </summary>
    public static class EquipmentSlotsApi
    {
        /// <param name="kind">"ring", "earring", "amulet" (alias "necklace").</param>
        public static bool RegisterJewelry(string prefabName, string kind)
        {
            SlotKind slot;

            // The kind is trimmed and matched case-insensitively. Null reads as empty and is
            // refused.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "ring": slot = SlotKind.Ring; break;
                case "earring": slot = SlotKind.Earring; break;
                case "amulet":
                case "necklace": slot = SlotKind.Amulet; break;
                default: return false;
            }

            // Returns true even when Register drops a blank prefab name.
            Jewelry.Register(prefabName, slot);

            return true;
        }

        public static void GetWornJewelry(Humanoid humanoid, List<ItemDrop.ItemData> worn)
        {
            // A null humanoid still empties a given list, so callers never read stale entries.
            if (humanoid == null || worn == null)
            {
                if (worn != null)
                {
                    worn.Clear();
                }

                return;
            }

            Jewelry.CollectWorn(humanoid, worn);
        }
    }
}
