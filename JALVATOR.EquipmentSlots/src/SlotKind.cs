using UnityEngine;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>What kind of equipment slot a cell is.</summary>
    internal enum SlotKind
    {
        /// <summary>
        /// Zero means the cell is no equipment slot.
        /// </summary>
        None = 0,
        Helmet,
        Chest,
        Legs,
        Cape,
        Belt,
        Trinket,
        Ring,
        Earring,
        Amulet,
        Ammo,
        Quick,
        Quiver,
        Stash,
        Look
    }
}
