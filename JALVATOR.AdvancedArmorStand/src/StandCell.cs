/*
 * One frame cell: its kind, the index of the stand slot in m_slots that backs it, and its 3x3 grid
 * position.
 */
namespace JALVATOR.AdvancedArmorStand;

internal readonly struct StandCell
{
    internal readonly CellKind Kind;
    internal readonly int Physical;
    internal readonly Vector2i GridPos;

    internal StandCell(CellKind kind, int physical, Vector2i gridPos)
    {
        Kind = kind;
        Physical = physical;
        GridPos = gridPos;
    }
}
