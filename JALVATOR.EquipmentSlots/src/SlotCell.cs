/*
 * Holds one cell of the mod's fixed region, set once at construction: its kind, its number within
 * that kind, and its inventory position.
 */
namespace JALVATOR.EquipmentSlots
{
    /// <summary>one fixed cell of the mod's inventory region</summary>
    internal sealed class SlotCell
    {
        /// <summary>
        /// The cell's position in SlotLayout.All; slot stamps store this number and look the cell
        /// up by it.
        /// </summary>
        internal readonly int Index;

        internal readonly SlotKind Kind;

        internal readonly int Ordinal;

        internal readonly Vector2i Pos;

        internal SlotCell(int index, SlotKind kind, int ordinal, Vector2i pos)
        {
            Index = index;
            Kind = kind;
            Ordinal = ordinal;
            Pos = pos;
        }

        internal bool IsEquipment
        {
            get
            {
                return SlotLayout.IsEquipmentKind(Kind);
            }
        }
    }
}
