using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>A role and the stand slot that serves it. Gear travels between such slots and the player's own slots.</summary>
internal readonly struct StandCell(CellKind kind, int physical, Vector2i gridPos)
{
    /// <summary>The role.</summary>
    internal readonly CellKind Kind = kind;
    /// <summary>Index of the stand's slot that serves the role.</summary>
    internal readonly int Physical = physical;
    /// <summary>
    /// Position in the three-by-three grid, taken from GridPosOf.
    /// </summary>
    internal readonly Vector2i GridPos = gridPos;
}

/// <summary>
///     The three-by-three interface over the stand's physical slots. Lookups pair the stand's <see cref="VisSlot" />
///     values with the roles.
/// </summary>
internal static class StandLayout
{
    /// <summary>Slots per row.</summary>
    internal const int Width = 3;

    /// <summary>Rows.</summary>
    internal const int Height = 3;

    // Built once per stand.
    private static readonly ConditionalWeakTable<ArmorStand, StandCell[]> Cache
        = new();

    /// <summary>The stand's interface cells, one for each role a slot serves.</summary>
    internal static StandCell[] Get(ArmorStand stand) => Cache.GetValue(stand, Build);

    /// <summary>Where a role stands in the grid. Utility takes the last cell.</summary>
    internal static Vector2i GridPosOf(CellKind kind) => kind switch
    {
        CellKind.Ammo => new Vector2i(0, 0),
        CellKind.Helmet => new Vector2i(1, 0),
        CellKind.Cape => new Vector2i(2, 0),
        CellKind.Weapon => new Vector2i(0, 1),
        CellKind.Chest => new Vector2i(1, 1),
        CellKind.Offhand => new Vector2i(2, 1),
        CellKind.Trinket => new Vector2i(0, 2),
        CellKind.Legs => new Vector2i(1, 2),
        _ => new Vector2i(2, 2)
    };

    /// <summary>
    /// Exact matches are claimed before the type fallbacks and the spare slots, so a fallback
    /// cannot take a slot that wears a role. A role without a slot gets no cell, so a stand can
    /// have fewer than nine cells. For example, slots Helmet, Chest, HandRight and HandLeft give
    /// four cells and no trinket or ammunition cell.
    /// </summary>
    private static StandCell[] Build(ArmorStand stand)
    {
        // One flag per slot, so no slot serves two roles.
        bool[] used = new bool[stand.m_slots.Count];
        // Each role takes the first free slot that wears it; the hands fall back to a slot supporting their type,
        // and the trinket and the ammunition take the last free slots.
        int helmet = TakeVis(stand, used, VisSlot.Helmet);
        int chest = TakeVis(stand, used, VisSlot.Chest);
        int legs = TakeVis(stand, used, VisSlot.Legs);
        int cape = TakeVis(stand, used, VisSlot.Shoulder);
        int utility = TakeVis(stand, used, VisSlot.Utility);
        int weapon = TakeVis(stand, used, VisSlot.HandRight);
        if (weapon < 0)
        {
            weapon = TakeSupporting(stand, used, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        }
        int offhand = TakeVis(stand, used, VisSlot.HandLeft);
        if (offhand < 0)
        {
            offhand = TakeSupporting(stand, used, ItemDrop.ItemData.ItemType.Shield);
        }
        // The trinket takes the last free slot and the ammunition the one before it.
        int trinket = TakeSpare(used);
        int ammo = TakeSpare(used);

        // The order of the list is not the grid order; each cell's grid position comes from
        // GridPosOf.
        List<StandCell> cells = new(Width * Height);
        Add(cells, CellKind.Helmet, helmet);
        Add(cells, CellKind.Chest, chest);
        Add(cells, CellKind.Legs, legs);
        Add(cells, CellKind.Cape, cape);
        Add(cells, CellKind.Trinket, trinket);
        Add(cells, CellKind.Utility, utility);
        Add(cells, CellKind.Weapon, weapon);
        Add(cells, CellKind.Offhand, offhand);
        Add(cells, CellKind.Ammo, ammo);
        return cells.ToArray();
    }

    private static void Add(List<StandCell> cells, CellKind kind, int physical)
    {
        // A negative index means no slot serves the role, and the role is left out.
        if (physical >= 0)
        {
            cells.Add(new StandCell(kind, physical, GridPosOf(kind)));
        }
    }

    /// <summary>First unclaimed slot wearing <paramref name="vis" />.</summary>
    private static int TakeVis(ArmorStand stand, bool[] used, VisSlot vis)
    {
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

    /// <summary>First unclaimed slot that supports <paramref name="type" />.</summary>
    private static int TakeSupporting(ArmorStand stand, bool[] used, ItemDrop.ItemData.ItemType type)
    {
        for (int i = 0; i < used.Length; i++)
        {
            // A slot with no list of supported types never matches here.
            List<ItemDrop.ItemData.ItemType>? types = stand.m_slots[i].m_supportedTypes;
            if (!used[i] && types != null && types.Contains(type))
            {
                used[i] = true;
                return i;
            }
        }
        return -1;
    }

    /// <summary>The last unclaimed slot.</summary>
    private static int TakeSpare(bool[] used)
    {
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

    /// <summary>The cells that only store items: trinket and ammunition.</summary>
    internal static bool IsStorageOnly(CellKind kind) => kind is CellKind.Trinket or CellKind.Ammo;

    /// <summary>Trinkets and ammunition, which only their own cells take.</summary>
    internal static bool IsStorageOnlyType(ItemDrop.ItemData.ItemType type) =>
        type is ItemDrop.ItemData.ItemType.Trinket or ItemDrop.ItemData.ItemType.Ammo;

    /// <summary>Whether the cell takes <paramref name="item" /> into its physical slot.</summary>
    internal static bool Accepts(ArmorStand stand, StandCell cell, ItemDrop.ItemData? item)
    {
        // An item without a drop prefab is refused everywhere.
        if (item == null || item.m_dropPrefab == null)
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
            default:
                break;
        }
        // A two-handed weapon does not go in the offhand.
        if (cell.Kind == CellKind.Offhand && item.IsTwoHanded())
        {
            return false;
        }
        // Trinkets and ammunition go only into their own cells.
        if (IsStorageOnlyType(type))
        {
            return false;
        }
        ArmorStand.ArmorStandSlot slot = stand.m_slots[cell.Physical];
        // The slot takes the item when the stand can attach it, when the slot lists no supported
        // types, or when it lists the item's type.
        return stand.CanAttach(slot, item) || slot.m_supportedTypes == null || slot.m_supportedTypes.Contains(type);
    }

    /// <summary>A bow.</summary>
    internal static bool IsBow(ItemDrop.ItemData? item) =>
        item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    /// <summary>A shield.</summary>
    internal static bool IsShield(ItemDrop.ItemData? item) =>
        item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    /// <summary>Hand gear other than bows and shields.</summary>
    internal static bool IsMelee(ItemDrop.ItemData? item) =>
        item != null && IsHandGear(item) && !IsBow(item) && !IsShield(item);

    /// <summary>How many items one stand slot holds: ammunition stacks, everything else is a single item.</summary>
    internal static int MaxStack(StandCell cell, ItemDrop.ItemData item) =>
        cell.Kind == CellKind.Ammo ? System.Math.Max(1, item.m_shared.m_maxStackSize) : 1;

    /// <summary>The two hand cells.</summary>
    internal static bool IsHand(CellKind kind) => kind is CellKind.Weapon or CellKind.Offhand;

    /// <summary>An item that is held in the hands.</summary>
    internal static bool IsHandGear(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield
            or ItemDrop.ItemData.ItemType.Attach_Atgeir
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => true,
        _ => false
    };

    /// <summary>The item the player's <paramref name="kind" /> slot holds, or null while it is free.</summary>
    internal static ItemDrop.ItemData? WornFor(Player player, CellKind kind) => kind switch
    {
        CellKind.Helmet => player.m_helmetItem,
        CellKind.Chest => player.m_chestItem,
        CellKind.Legs => player.m_legItem,
        CellKind.Cape => player.m_shoulderItem,
        CellKind.Utility => player.m_utilityItem,
        CellKind.Trinket => player.m_trinketItem,
        CellKind.Ammo => player.m_ammoItem,
        _ => null
    };
}
