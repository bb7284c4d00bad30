/*
 * Maps an armor stand's physical slots onto a fixed 3x3 frame of cells and decides which items
 * each cell accepts. Get assigns slots greedily in a fixed order. Each kind first claims the stand
 * slot with the matching visual slot; the two hands fall back to the first free slot that supports
 * a one-handed weapon or a shield; Trinket and Ammo then take whatever free slots remain, from the
 * highest index down. GridPosOf gives each kind a fixed position, so cells keep their places even
 * when some kinds get no slot. The other helpers classify items and map cell kinds to the player's
 * worn items.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>Раскладка рамки считается один раз на экземпляр стойки и держится слабой ссылкой.</summary>
internal static class StandLayout
{
    internal const int Width = 3;
    internal const int Height = 3;
    private static readonly ConditionalWeakTable<ArmorStand, StandCell[]> Cache = new();

    internal static StandCell[] Get(ArmorStand stand) => Cache.GetValue(stand, static s =>
    {
        // Marks slots already claimed, so no physical slot backs two cells.
        var used = new bool[s.m_slots.Count];
        int helmet = TakeVis(s, used, VisSlot.Helmet);
        int chest = TakeVis(s, used, VisSlot.Chest);
        int legs = TakeVis(s, used, VisSlot.Legs);
        int cape = TakeVis(s, used, VisSlot.Shoulder);
        int utility = TakeVis(s, used, VisSlot.Utility);
        int weapon = TakeVis(s, used, VisSlot.HandRight);
        // A stand with no HandRight visual slot still gets a Weapon cell if any free slot lists
        // OneHandedWeapon as supported.
        if (weapon < 0)
        {
            weapon = TakeSupporting(s, used, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        }

        int shield = TakeVis(s, used, VisSlot.HandLeft);
        if (shield < 0)
        {
            shield = TakeSupporting(s, used, ItemDrop.ItemData.ItemType.Shield);
        }

        // Example: with slots 0 to 5, where helmet, chest, legs, cape and weapon claim 0 to 4,
        // Trinket gets 5. Ammo then finds nothing, gets -1 and receives no cell.
        int trinket = TakeSpare(used);
        int ammo = TakeSpare(used);

        // Capacity 9 matches the frame. The order of this list is insertion order, not grid order.
        var cells = new List<StandCell>(StandLayout.Width * StandLayout.Height);
        Add(cells, CellKind.Helmet, helmet);
        Add(cells, CellKind.Chest, chest);
        Add(cells, CellKind.Legs, legs);
        Add(cells, CellKind.Cape, cape);
        Add(cells, CellKind.Trinket, trinket);
        Add(cells, CellKind.Utility, utility);
        Add(cells, CellKind.Weapon, weapon);
        Add(cells, CellKind.Offhand, shield);
        Add(cells, CellKind.Ammo, ammo);
        return cells.ToArray();
    });

    /// <summary>
    /// Row 0 holds Ammo, Helmet and Cape; row 1 holds Weapon, Chest and Offhand; row 2 holds
    /// Trinket and Legs. Utility, and any kind not listed, falls to the default (2,2).
    /// </summary>
    internal static Vector2i GridPosOf(CellKind kind)
    {
        switch (kind)
        {
            case CellKind.Ammo: return new Vector2i(0, 0);
            case CellKind.Helmet: return new Vector2i(1, 0);
            case CellKind.Cape: return new Vector2i(2, 0);
            case CellKind.Weapon: return new Vector2i(0, 1);
            case CellKind.Chest: return new Vector2i(1, 1);
            case CellKind.Offhand: return new Vector2i(2, 1);
            case CellKind.Trinket: return new Vector2i(0, 2);
            case CellKind.Legs: return new Vector2i(1, 2);
            default: return new Vector2i(2, 2);
        }
    }

    private static void Add(List<StandCell> cells, CellKind kind, int physical)
    {
    // Пустой слот не получает клетки, и сетку он не занимает.
        if (physical >= 0)
        {
            cells.Add(new StandCell(kind, physical, GridPosOf(kind)));
        }
    }

    private static int TakeVis(ArmorStand stand, bool[] used, VisSlot vis)
    {
        // The first free matching slot in index order wins.
        for (int i = 0; i < used.Length; i++)
        {
            if (!used[i] && stand.m_slots[i].m_slot == vis)
            {
                used[i] = true;
                return i;
            }
        }

        return -1;
    }

    private static int TakeSupporting(ArmorStand stand, bool[] used, ItemDrop.ItemData.ItemType type)
    {
        for (int i = 0; i < used.Length; i++)
        {
            // A slot with no supported-type list never matches here.
            List<ItemDrop.ItemData.ItemType>? supported = stand.m_slots[i].m_supportedTypes;
            if (!used[i] && supported is not null && supported.Contains(type))
            {
                used[i] = true;
                return i;
            }
        }

        return -1;
    }

    private static int TakeSpare(bool[] used)
    {
        // Scans from the end so spare cells come from the highest free indices.
        for (int i = used.Length - 1; i >= 0; i--)
        {
            if (!used[i])
            {
                used[i] = true;
                return i;
            }
        }

        return -1;
    }

    internal static bool IsStorageOnly(CellKind kind)
        => kind is CellKind.Trinket or CellKind.Ammo;

    internal static bool IsStorageOnlyType(ItemDrop.ItemData.ItemType type)
        => type is ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.Ammo;

    /// <summary>
    /// Rejects items without a drop prefab. Trinket and Ammo cells take only their own type, and
    /// the Offhand cell rejects two-handed items. Every other case rejects trinkets and ammo, then
    /// accepts when CanAttach allows the item, the slot has no supported-type list, or that list
    /// contains the type. For example, a type listed in the slot passes even if CanAttach refuses
    /// it.
    /// </summary>
    internal static bool Accepts(ArmorStand stand, StandCell cell, ItemDrop.ItemData item)
    {
        if (item is null || item.m_dropPrefab == null)
        {
            return false;
        }

        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        switch (cell.Kind)
        {
            case CellKind.Trinket:
                return type == ItemDrop.ItemData.ItemType.Trinket;
            case CellKind.Ammo:
                return type == ItemDrop.ItemData.ItemType.Ammo;
            case CellKind.Offhand when item.IsTwoHanded():
                return false;
        }

        if (IsStorageOnlyType(type))
        {
            return false;
        }

        ArmorStand.ArmorStandSlot slot = stand.m_slots[cell.Physical];
        return stand.CanAttach(slot, item)
               || slot.m_supportedTypes is null
               || slot.m_supportedTypes.Contains(type);
    }

    internal static bool IsBow(ItemDrop.ItemData item)
        => item is not null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    internal static bool IsShield(ItemDrop.ItemData item)
        => item is not null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    /// <summary>
    /// Covers hand gear other than bows and shields, so two-handed weapons and atgeirs count as
    /// melee.
    /// </summary>
    internal static bool IsMelee(ItemDrop.ItemData item)
        => item is not null && IsHandGear(item) && !IsBow(item) && !IsShield(item);

    /// <summary>
    /// Ammo cells stack up to the item's max stack size, and at least 1 even if that is 0 or below.
    /// Every other cell holds a single item.
    /// </summary>
    internal static int MaxStack(StandCell cell, ItemDrop.ItemData item)
        => cell.Kind == CellKind.Ammo ? System.Math.Max(1, item.m_shared.m_maxStackSize) : 1;

    internal static bool IsHand(CellKind kind) => kind == CellKind.Weapon || kind == CellKind.Offhand;

    internal static bool IsHandGear(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type is ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Attach_Atgeir
            or ItemDrop.ItemData.ItemType.Bow
            or ItemDrop.ItemData.ItemType.Shield;
    }

    /// <summary>
    /// Weapon, Offhand and any unlisted kind return null.
    /// </summary>
    internal static ItemDrop.ItemData? WornFor(Player player, CellKind kind)
    {
        switch (kind)
        {
            case CellKind.Helmet: return player.m_helmetItem;
            case CellKind.Chest: return player.m_chestItem;
            case CellKind.Legs: return player.m_legItem;
            case CellKind.Cape: return player.m_shoulderItem;
            case CellKind.Utility: return player.m_utilityItem;
            case CellKind.Trinket: return player.m_trinketItem;
            case CellKind.Ammo: return player.m_ammoItem;
            default: return null;
        }
    }
}
