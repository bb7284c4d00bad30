using System.Collections.Generic;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Fixed inventory cells past the grid: equipment on rows 20 and 21, quick slots on row 22,
    /// the quiver and look cells on row 23, and stash rows 24 to 31.
    /// </summary>
    internal static class SlotLayout
    {
        internal const int Width = 8;

        internal const int FirstRow = 20;

        internal const int QuickRow = 22;

        internal const int QuiverRow = 23;

        internal const int FirstStashRow = 24;

        internal const int LastRow = 31;

        internal const int QuickCount = 6;

        internal const int QuiverCount = 3;

        internal const int ExtraBelts = 4;

        /// <summary>how many look cells there are</summary>
        internal const int LookCount = 4;

        internal static readonly List<SlotCell> All = new List<SlotCell>();

        internal static readonly List<SlotCell> Equipment = new List<SlotCell>();

        internal static readonly List<SlotCell> Quick = new List<SlotCell>();

        internal static readonly List<SlotCell> Quiver = new List<SlotCell>();

        internal static readonly List<SlotCell> Stash = new List<SlotCell>();

        internal static readonly List<SlotCell> ExtraBelt = new List<SlotCell>();

        internal static readonly List<SlotCell> Look = new List<SlotCell>();

        /// <summary>
        /// Row 0 of this array is inventory row FirstRow; Add and At subtract FirstRow to index it.
        /// </summary>
        private static readonly SlotCell[,] ByPos = new SlotCell[Width, LastRow - FirstRow + 1];

        static SlotLayout()
        {
            // The call order sets each cell's Index, which slot stamps store, so reordering these
            // calls would send saved items to the wrong cells.
            Add(SlotKind.Helmet, 0, 0, FirstRow);
            Add(SlotKind.Chest, 0, 1, FirstRow);
            Add(SlotKind.Legs, 0, 2, FirstRow);
            Add(SlotKind.Cape, 0, 3, FirstRow);
            Add(SlotKind.Belt, 0, 4, FirstRow);
            Add(SlotKind.Trinket, 0, 5, FirstRow);
            Add(SlotKind.Amulet, 0, 6, FirstRow);
            Add(SlotKind.Ring, 0, 7, FirstRow);

            // The second ring and the earrings go on row 21, which is QuickRow - 1.
            Add(SlotKind.Ring, 1, 0, QuickRow - 1);
            Add(SlotKind.Earring, 0, 1, QuickRow - 1);
            Add(SlotKind.Earring, 1, 2, QuickRow - 1);
            Add(SlotKind.Ammo, 0, 3, QuickRow - 1);

            for (int ordinal = 1; ordinal <= ExtraBelts; ordinal += 1)
            {
                // The extra belts sit at x = 4 to 7 on row 21, with ordinals 1 to 4.
                ExtraBelt.Add(Add(SlotKind.Belt, ordinal, 3 + ordinal, QuickRow - 1));
            }

            for (int ordinal = 0; ordinal < QuickCount; ordinal += 1)
            {
                Add(SlotKind.Quick, ordinal, ordinal, QuickRow);
            }

            for (int ordinal = 0; ordinal < QuiverCount; ordinal += 1)
            {
                Add(SlotKind.Quiver, ordinal, ordinal, QuiverRow);
            }

            int stashOrdinal = 0;

            for (int y = FirstStashRow; y <= LastRow; y += 1)
            {
                for (int x = 0; x < Width; x += 1)
                {
                    Add(SlotKind.Stash, stashOrdinal++, x, y);
                }
            }

            // The look cells are added last, so the stash indices stay as they are, sharing row 23
            // at x = 4 to 7.
            for (int ordinal = 0; ordinal < LookCount; ordinal += 1)
            {
                Add(SlotKind.Look, ordinal, 4 + ordinal, QuiverRow);
            }
        }

        private static SlotCell Add(SlotKind kind, int ordinal, int x, int y)
        {
            SlotCell cell = new SlotCell(All.Count, kind, ordinal, new Vector2i(x, y));

            All.Add(cell);
            ByPos[x, y - FirstRow] = cell;

            if (IsEquipmentKind(kind) == true)
            {
                Equipment.Add(cell);
            }
            else if (kind == SlotKind.Quick)
            {
                Quick.Add(cell);
            }
            else if (kind == SlotKind.Quiver)
            {
                Quiver.Add(cell);
            }
            else if (kind == SlotKind.Look)
            {
                Look.Add(cell);
            }
            else
            {
                // Any other kind lands in Stash.
                Stash.Add(cell);
            }

            return cell;
        }

        internal static bool IsOpen(SlotCell cell)
        {
            // Belt cell 0 is always open; extra belt n opens once MultiUtilityHost.ExtraCells
            // reaches n.
            return cell.Kind != SlotKind.Belt || cell.Ordinal == 0 || cell.Ordinal <= MultiUtilityHost.ExtraCells;
        }

        internal static bool InRegion(Vector2i pos)
        {
            return pos.x >= 0 && pos.x < Width && pos.y >= FirstRow && pos.y <= LastRow;
        }

        /// <summary>the cell at an inventory position - null outside the mod's region</summary>
        internal static SlotCell At(Vector2i pos)
        {
            return InRegion(pos) == false ? null : ByPos[pos.x, pos.y - FirstRow];
        }

        internal static SlotCell At(int x, int y)
        {
            return At(new Vector2i(x, y));
        }

        /// <summary>kinds whose items are treated as equipped - stash cells are not among them</summary>
        internal static bool IsEquipmentKind(SlotKind kind)
        {
            // Relies on the SlotKind enum order: every kind from Helmet to Ammo counts as
            // equipment.
            return kind >= SlotKind.Helmet && kind <= SlotKind.Ammo;
        }

        /// <summary>a ring, earring or amulet</summary>
        internal static bool IsJewelryKind(SlotKind kind)
        {
            return kind == SlotKind.Ring || kind == SlotKind.Earring || kind == SlotKind.Amulet;
        }

        /// <summary>the equipment kind an item belongs in, None when it has no slot</summary>
        internal static SlotKind HomeKind(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return SlotKind.None;
            }

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    return SlotKind.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:
                    return SlotKind.Chest;
                case ItemDrop.ItemData.ItemType.Legs:
                    return SlotKind.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return SlotKind.Cape;
                case ItemDrop.ItemData.ItemType.Utility:
                    return SlotKind.Belt;
                case ItemDrop.ItemData.ItemType.Trinket:
                    return SlotKind.Trinket;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return SlotKind.Ammo;
                default:
                {
                    SlotKind jewelry = Jewelry.KindOf(item);

                    if (jewelry != SlotKind.None)
                    {
                        return jewelry;
                    }

                    /// a Better Archery quiver belongs with the ammo

                    if (BetterArcheryHost.IsQuiver(item) == true)
                    {
                        return SlotKind.Ammo;
                    }

                    return SlotKind.None;
                }
            }
        }

        internal static bool Accepts(SlotCell cell, ItemDrop.ItemData item)
        {
            if (cell == null || item?.m_shared == null)
            {
                return false;
            }

            switch (cell.Kind)
            {
                case SlotKind.Quick:
                    return true; /// quick slots are full item storage, not typed

                case SlotKind.Quiver:
                    return BetterArcheryHost.QuiverActive && BetterArcheryHost.IsQuiverEquipped() && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;

                case SlotKind.Stash:
                    return false;

                case SlotKind.Look:
                    return false;

                case SlotKind.Ammo:
                    /// arrows and a Better Archery quiver both rest here

                    return HomeKind(item) == SlotKind.Ammo;

                default:
                    return HomeKind(item) == cell.Kind && IsOpen(cell);
            }
        }

        /// <summary>
        /// the item kind a look cell dresses in the avatar - each cell a different one; off the look row,
        /// the cell's own kind, and None for no cell
        /// </summary>
        internal static SlotKind LookKind(SlotCell cell)
        {
            if (cell == null || cell.Kind != SlotKind.Look)
            {
                // Off the look row, the cell's own kind is returned.
                return cell != null ? cell.Kind : SlotKind.None;
            }

            switch (cell.Ordinal)
            {
                case 0: return SlotKind.Helmet;
                case 1: return SlotKind.Chest;
                case 2: return SlotKind.Legs;
                // Ordinal 3 and above all map to Cape.
                default: return SlotKind.Cape;
            }
        }

        /// <summary>the look cell for a kind - null for the kinds a look does not cover</summary>
        internal static SlotCell LookCellFor(SlotKind kind)
        {
            foreach (SlotCell cell in Look)
            {
                if (LookKind(cell) == kind)
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>cells of a kind in the order they are filled - open ones only</summary>
        internal static IEnumerable<SlotCell> CellsOf(SlotKind kind)
        {
            foreach (SlotCell cell in Equipment)
            {

                /// the open check excludes the closed belt cells
                if (cell.Kind == kind && IsOpen(cell))
                {
                    yield return cell;
                }
            }
        }

        /// <summary>the quick slot with the given ordinal</summary>
        internal static SlotCell QuickCell(int ordinal)
        {
            // Throws for an ordinal outside 0 to QuickCount - 1.
            return Quick[ordinal];
        }
    }
}
