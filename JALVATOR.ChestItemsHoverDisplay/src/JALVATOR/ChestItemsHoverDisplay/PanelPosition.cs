/*
 * Lists where the hover panel is placed relative to the crosshair.
 */
namespace JALVATOR.ChestItemsHoverDisplay
{
    internal enum PanelPosition
    {
        Below = 0,
        Above = 1,
        Left = 2,
        UnderHoverText = 3,
    }
}
