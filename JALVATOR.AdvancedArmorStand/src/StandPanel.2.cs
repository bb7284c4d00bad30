/*
 * Reshapes the game's container panel into a compact frame for the 3x3 stand grid with a button
 * row below it, and later puts the panel back. The first Apply, or one made after the panel object
 * changed, saves the panel's size and position, the grid offsets and the "sunken" child's active
 * state. Apply then derives a gap from the grid's spacing, sizes and repositions the panel, and
 * places every grid element. StandButtons reads Gap, Width and ButtonsTop to lay out its buttons.
 * Restore writes the saved values back. PanelPoint and PlaceTopLeft measure positions from the
 * panel's top-left corner.
 */
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand;

internal static class StandPanel
{
    private const float MinGap = 8f;
    internal const float ButtonHeight = 34f;

    private static RectTransform? _panel;
    private static RectTransform? _grid;
    private static GameObject? _sunken;
    private static Vector2 _panelSize;
    private static Vector2 _panelRectSize;
    private static Vector2 _panelPosition;
    private static Vector2 _gridOffsetMin;
    private static Vector2 _gridOffsetMax;
    private static bool _sunkenWasActive;

    internal static bool Applied { get; private set; }

    internal static float Gap { get; private set; }

    internal static float Width { get; private set; }

    internal static float ButtonsTop { get; private set; }

    internal static void Apply(InventoryGui gui, InventoryGrid grid, StandSession session)
    {
        // At least one grid element is needed to measure the cell size.
        if (gui.m_container == null || grid.m_elements.Count == 0 || grid.m_elements[0] == null)
        {
            return;
        }

        // A different panel object means the saved values belong to the old panel, so they are
        // captured again.
        if (Applied && _panel != gui.m_container)
        {
            Applied = false;
        }

        if (!Applied)
        {
            _panel = gui.m_container;
            _grid = (RectTransform)grid.transform;
            _panelSize = _panel.sizeDelta;
            _panelRectSize = _panel.rect.size;
            _panelPosition = _panel.anchoredPosition;
            _gridOffsetMin = _grid.offsetMin;
            _gridOffsetMax = _grid.offsetMax;
            Transform? sunken = _panel.Find("sunken");
            _sunken = sunken != null ? sunken.gameObject : null;
            _sunkenWasActive = _sunken != null && _sunken.activeSelf;
            Applied = true;
        }

        if (_sunken != null && _sunken.activeSelf)
        {
            _sunken.SetActive(false);
        }

        var cell = (RectTransform)grid.m_elements[0].transform;
        float step = cell.rect.width;
        // The gap is element spacing minus cell width, raised to at least 8. Example: cell 64 and
        // spacing 70 give 6, raised to 8. A title bottom of 31 puts the grid top at 39 and the
        // grid height at 3*64+2*8 = 208. Buttons then start at 255, the panel height is 255+34+8 =
        // 297, and the width is 4*8+3*64 = 224.
        float gap = Mathf.Max(grid.m_elementSpace - step, MinGap);
        float titleBottom = TitleBottom(gui);
        float gridTop = titleBottom + gap;
        float gridHeight = (3f * step) + (2f * gap);
        float panelWidth = (4f * gap) + (3f * step);
        float buttonsTop = gridTop + gridHeight + gap;
        float panelHeight = buttonsTop + StandPanel.ButtonHeight + gap;

        Gap = gap;
        Width = panelWidth;
        ButtonsTop = buttonsTop;
        SetSize(_panel, panelWidth, panelHeight);

        Vector2 pivot = _panel.pivot;
        // Shifts anchoredPosition by the size change, weighted by the pivot, so the new panel's
        // top-left corner stays where the original one was. Example: with pivot 0.5 and width
        // going from 300 to 224, x moves by 0.5*(224-300) = -38.
        Vector2 target = new(
            _panelPosition.x + (pivot.x * (panelWidth - _panelRectSize.x)),
            _panelPosition.y + ((1f - pivot.y) * (_panelRectSize.y - panelHeight)));
        if ((_panel.anchoredPosition - target).sqrMagnitude > 0.0001f)
        {
            _panel.anchoredPosition = target;
        }

        // The grid rect stretches to the panel inset by the gap on the left, right and bottom,
        // with its top at gridTop.
        SetOffsets(_grid, new Vector2(gap, gap), new Vector2(-gap, -gridTop));

        for (int i = 0; i < grid.m_elements.Count; i++)
        {
            InventoryElement element = grid.m_elements[i];
            if (element == null)
            {
                continue;
            }

            Vector2i pos = element.Position;
            // Positions come from the element's grid coordinates. With the numbers above, the
            // element at (2,1) lands at x 8+2*72 = 152 and y 39+72 = 111 from the top.
            PlaceTopLeft((RectTransform)element.transform, PanelPoint(gap + (pos.x * (step + gap)), gridTop + (pos.y * (step + gap))));
        }
    }

    internal static void Restore()
    {
        if (!Applied)
        {
            return;
        }

        if (_panel != null)
        {
            _panel.sizeDelta = _panelSize;
            _panel.anchoredPosition = _panelPosition;
        }

        if (_grid != null)
        {
            _grid.offsetMin = _gridOffsetMin;
            _grid.offsetMax = _gridOffsetMax;
        }

        // Re-shows sunken only if it was active when its state was saved.
        if (_sunken != null && _sunkenWasActive)
        {
            _sunken.SetActive(true);
        }

        Applied = false;
    }

    /// <summary>
    /// Moves the rect so its top-left corner lands on the given world point, leaving anchors and
    /// size unchanged. Differences below a squared distance of 0.0001 are ignored.
    /// </summary>
    internal static void PlaceTopLeft(RectTransform rect, Vector3 worldTopLeft)
    {
        Rect r = rect.rect;
        Vector3 current = rect.TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
        Vector3 delta = worldTopLeft - current;
        if (delta.sqrMagnitude > 0.0001f)
        {
            rect.position += delta;
        }
    }

    /// <summary>Точка в локальных осях панели, y отсчитан от верхнего края как у отступов.</summary>
    internal static Vector3 PanelPoint(float x, float yFromTop)
    {
        // Before any Apply there is no panel, so the origin is returned.
        if (_panel == null)
        {
            return Vector3.zero;
        }

        Rect r = _panel.rect;
        return _panel.TransformPoint(new Vector3(r.xMin + x, r.yMax - yFromTop, 0f));
    }

    /// <summary>
    /// Returns the distance from the panel's top edge down to the bottom of the title text, in
    /// panel local units. It falls back to 31 when there is no title text, and relies on Apply
    /// having already set _panel.
    /// </summary>
    private static float TitleBottom(InventoryGui gui)
    {
        if (gui.m_containerName == null)
        {
            return 31f;
        }

        RectTransform title = gui.m_containerName.rectTransform;
        Vector3 local = _panel!.InverseTransformPoint(
            title.TransformPoint(new Vector3(0f, title.rect.yMin, 0f)));
        return _panel.rect.yMax - local.y;
    }

    private static void SetSize(RectTransform rect, float width, float height)
    {
        if (!Mathf.Approximately(rect.rect.width, width))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }

        if (!Mathf.Approximately(rect.rect.height, height))
        {
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
    }

    private static void SetOffsets(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
    {
        if (rect.offsetMin != offsetMin)
        {
            rect.offsetMin = offsetMin;
        }

        if (rect.offsetMax != offsetMax)
        {
            rect.offsetMax = offsetMax;
        }
    }
}
