using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.AdvancedArmorStand;

/// <summary>
///     The cells' size, spacing and positions on the armor stand panel. The slot size and spacing come from
///     the grid, and the grid is centered in the panel.
/// </summary>
internal static class StandPanel
{
    /// <summary>The smallest gap between two slots.</summary>
    private const float MinGap = 8f;

    /// <summary>The button height, kept however wide the buttons get.</summary>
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

    // The title's offsets, saved because FitTitle widens it.
    private static RectTransform? _title;
    private static Vector2 _titleOffsetMin;
    private static Vector2 _titleOffsetMax;

    /// <summary>
    /// True while the saved values belong to _panel.
    /// </summary>
    internal static bool Applied { get; private set; }

    /// <summary>The space between slots, in the panel's own units.</summary>
    internal static float Gap { get; private set; }
    /// <summary>The panel's width with the stand's columns of slots in it.</summary>
    internal static float Width { get; private set; }
    /// <summary>Where the button row starts, measured down from the panel's top edge.</summary>
    internal static float ButtonsTop { get; private set; }

    /// <summary>
    ///     Resizes the stand's panel to fit a <paramref name="columns" /> by <paramref name="rows" /> grid with the
    ///     button row below it, saving what <see cref="Restore" /> puts back.
    /// </summary>
    internal static void Apply(InventoryGui gui, InventoryGrid grid, int columns, int rows)
    {
        // The first slot is needed to measure the slot size.
        if (gui.m_container == null || grid.m_elements.Count == 0 || grid.m_elements[0] == null)
        {
            return;
        }
        if (Applied && _panel != gui.m_container)
        {
            // The interface was rebuilt, and the saved values belong to the old one.
            Applied = false;
        }
        // The originals are saved only once per panel, so repeated calls never save values that
        // are already resized.
        if (!Applied)
        {
            _panel = gui.m_container;
            _grid = (RectTransform)grid.transform;
            _panelSize = _panel.sizeDelta;
            _panelRectSize = _panel.rect.size;
            _panelPosition = _panel.anchoredPosition;
            _gridOffsetMin = _grid.offsetMin;
            _gridOffsetMax = _grid.offsetMax;
            _title = gui.m_containerName != null ? gui.m_containerName.rectTransform : null;
            if (_title != null)
            {
                _titleOffsetMin = _title.offsetMin;
                _titleOffsetMax = _title.offsetMax;
            }
            Transform? sunken = _panel.Find("sunken");
            _sunken = sunken != null ? sunken.gameObject : null;
            // This remembers whether the background was on, so Restore does not turn on one that
            // was off.
            _sunkenWasActive = _sunken != null && _sunken.activeSelf;
            Applied = true;
        }

        // The panel's sunken background is hidden while the stand is shown.
        if (_sunken != null && _sunken.activeSelf)
        {
            _sunken.SetActive(false);
        }

        // Slot size and the gap between slots, from the grid.
        RectTransform slot = (RectTransform)grid.m_elements[0].transform;
        // m_elementSpace is the distance from one slot to the next, so the gap is that distance
        // minus the slot width. For example, 74 - 64 gives 10; 70 - 64 gives 6, which is raised to
        // 8.
        float step = slot.rect.width;
        float gap = Mathf.Max(grid.m_elementSpace - step, MinGap);

        float top = TitleBottom(gui);
        // At least three, so the panel is never narrower than three slots. For example, step 64
        // and gap 10 give 4 * 10 + 3 * 64 = 232.
        int columnCount = Mathf.Max(columns, 3);
        float gridTop = top + gap;
        float gridHeight = rows * step + (rows - 1) * gap;
        float width = Mathf.Max((columnCount + 1) * gap + columnCount * step, TitleWidth(gui, gap));
        // The grid is centered in the panel.
        float firstColumn = (width - (columns * step + (columns - 1) * gap)) / 2f;
        float buttonsTop = gridTop + gridHeight + gap;
        float height = buttonsTop + ButtonHeight + gap;

        FitTitle(gui);
        Gap = gap;
        Width = width;
        ButtonsTop = buttonsTop;
        SetSize(_panel, width, height);

        // The panel keeps the top-left corner it had before the resize, whatever its pivot.
        Vector2 pivot = _panel.pivot;
        // The position is computed from the saved original position and size, so repeated calls do
        // not drift. With pivot 0.5 and a width going from 300 to 232, x moves by -34 and the left
        // edge stays put.
        var anchored = new Vector2(
            _panelPosition.x + pivot.x * (width - _panelRectSize.x),
            _panelPosition.y + (1f - pivot.y) * (_panelRectSize.y - height));
        if ((_panel.anchoredPosition - anchored).sqrMagnitude > 0.0001f)
        {
            _panel.anchoredPosition = anchored;
        }

        // The grid's rectangle is inset by a gap and starts at gridTop; the slots are then placed
        // one by one.
        SetOffsets(_grid, new Vector2(gap, gap), new Vector2(-gap, -gridTop));

        for (int i = 0; i < grid.m_elements.Count; i++)
        {
            InventoryElement element = grid.m_elements[i];
            if (element == null)
            {
                continue;
            }
            Vector2i p = element.Position;
            PlaceTopLeft((RectTransform)element.transform,
                         PanelPoint(firstColumn + p.x * (step + gap), gridTop + p.y * (step + gap)));
        }
    }

    internal static void Restore()
    {
        if (!Applied)
        {
            return;
        }
        // Anything destroyed while the stand was open is skipped.
        if (_panel != null)
        {
            // Both the size and the position are put back, since Apply changed both.
            _panel.sizeDelta = _panelSize;
            _panel.anchoredPosition = _panelPosition;
        }
        if (_grid != null)
        {
            _grid.offsetMin = _gridOffsetMin;
            _grid.offsetMax = _gridOffsetMax;
        }
        if (_sunken != null && _sunkenWasActive)
        {
            _sunken.SetActive(true);
        }
        if (_title != null)
        {
            _title.offsetMin = _titleOffsetMin;
            _title.offsetMax = _titleOffsetMax;
        }
        Applied = false;
    }

    /// <summary>
    ///     Moves <paramref name="rect" /> so that its own top-left corner lands on the world point
    ///     <paramref name="worldTopLeft" />.
    /// </summary>
    internal static void PlaceTopLeft(RectTransform rect, Vector3 worldTopLeft)
    {
        Rect r = rect.rect;
        // This is the rectangle's own top-left in world space, which holds for any pivot and
        // scale.
        Vector3 world = rect.TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
        if ((world - worldTopLeft).sqrMagnitude > 0.0001f)
        {
            rect.position += worldTopLeft - world;
        }
    }

    /// <summary>The panel's top-left plus a width inside it and a depth from its top, as a world point.</summary>
    internal static Vector3 PanelPoint(float x, float yFromTop)
    {
        if (_panel == null)
        {
            return Vector3.zero;
        }
        Rect r = _panel.rect;
        return _panel.TransformPoint(new Vector3(r.xMin + x, r.yMax - yFromTop, 0f));
    }

    /// <summary>
    ///     The title's rendered width in the panel's units plus four gaps, no more than the panel's original
    ///     width. 0 when it is not known.
    /// </summary>
    private static float TitleWidth(InventoryGui gui, float gap)
    {
        if (gui.m_containerName == null || _panel == null)
        {
            return 0f;
        }
        TMP_Text title = gui.m_containerName;
        float width = title.GetRenderedValues(true).x;
        // The rendered width can be NaN, and every comparison with NaN is false.
        if (float.IsNaN(width) || width <= 0f)
        {
            return 0f;
        }
        Vector3 scale = title.rectTransform.lossyScale;
        Vector3 panelScale = _panel.lossyScale;
        // Converted from the title's scale to the panel's.
        float scaled = panelScale.x > 0f ? width * scale.x / panelScale.x : width;
        // Capped at the panel's original width.
        return Mathf.Min(scaled + 4f * gap, _panelRectSize.x);
    }

    /// <summary>Widens the title evenly on both sides until its text fits, keeping it centered.</summary>
    private static void FitTitle(InventoryGui gui)
    {
        if (_title == null || gui.m_containerName == null)
        {
            return;
        }
        float width = gui.m_containerName.GetRenderedValues(true).x;
        if (float.IsNaN(width) || width <= 0f)
        {
            return;
        }
        const float margin = 16f;
        float wanted = width + margin;
        float current = _title.rect.width;
        // Half a unit of tolerance, so rounding does not widen the title.
        if (wanted <= current + 0.5f)
        {
            return;
        }
        // For example, text 180 wide in a rectangle 150 wide wants 196, so each side grows by 23.
        float grow = (wanted - current) / 2f;
        _title.offsetMin = new Vector2(_title.offsetMin.x - grow, _title.offsetMin.y);
        _title.offsetMax = new Vector2(_title.offsetMax.x + grow, _title.offsetMax.y);
    }

    /// <summary>Where the title's text stops, down from the panel's top edge, so the slots start clear of it.</summary>
    private static float TitleBottom(InventoryGui gui)
    {
        if (gui.m_containerName == null)
        {
            // A fixed depth is used when there is no title.
            return 31f;
        }
        RectTransform title = gui.m_containerName.rectTransform;
        // Through world space, since the title's own canvas scale differs from the panel's.
        Vector3 local = _panel!.InverseTransformPoint(title.TransformPoint(new Vector3(0f, title.rect.yMin, 0f)));
        return _panel.rect.yMax - local.y;
    }

    private static void SetSize(RectTransform rect, float width, float height)
    {
        // SetSizeWithCurrentAnchors writes sizeDelta back even when the size is already right.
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
        // Each offset is written only when it differs.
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
