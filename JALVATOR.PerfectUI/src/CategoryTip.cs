using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JALVATOR.PerfectUI;

// A hover tooltip for the category buttons, built by hand and sized from the
// text's preferred values rather than by layout components.
internal static class CategoryTip
{
    private const float PadX = 10f;      // side padding of the card
    private const float PadY = 6f;       // top/bottom padding of the card
    /// <summary>
    /// Measured from the button edge, along the side where the card sits.
    /// </summary>
    private const float Gap = 8f;        // distance from the button
    private const float MaxTextWidth = 380f;  // the cap where a text wraps instead of growing the card

    private static GameObject _root;
    private static TMP_Text _title, _text;
    private static string _shownTitle, _shownText;
    /// <summary>
    /// Holds the RectTransform passed to Show; Hide compares against it.
    /// </summary>
    private static Object _owner;    // the button whose tooltip this is (null: unowned)
    private static readonly Color DefaultGold = new Color(1f, 0.713f, 0.361f, 1f);

    internal static void Show(InventoryGui gui, RectTransform button, string title, string text,
        bool above = false, bool leftAligned = false, bool centred = false,
        Transform host = null)
    {
        // Built lazily on first use; without a crafting panel Show silently does nothing.
        if (_root == null && !Build(gui))
            return;
        // The tooltip lives under the given host, or else under the crafting panel's
        // parent; on a reparent the layer follows along.
        var parent = host != null ? host : gui != null && gui.m_crafting != null
            ? gui.m_crafting.parent : null;
        // The whole subtree gets the new parent's layer, so the camera that draws that layer draws
        // every part of the card.
        if (parent != null && _root.transform.parent != parent)
        {
            _root.transform.SetParent(parent, false);
            foreach (var t in _root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = parent.gameObject.layer;
        }
        _owner = button;
        if (!_root.activeSelf)
            _root.SetActive(true);
        // Last sibling, so it draws over the other children of the host.
        _root.transform.SetAsLastSibling();

        // Re-measuring is skipped when the strings are unchanged, since Update may call Show every
        // frame while a button slides.
        if (title != _shownTitle || text != _shownText)
        {
            _shownTitle = title;
            _shownText = text;
            _title.text = title;
            _text.text = text;
            // The card grows to the text's preferred width, and only beyond the cap
            // does the body text wrap.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            var measure = _text.GetPreferredValues(text);
            var wraps = measure.x > MaxTextWidth;
            if (wraps)
            {
                _text.textWrappingMode = TextWrappingModes.Normal;
                measure = _text.GetPreferredValues(text, MaxTextWidth, 0f);
                measure.x = MaxTextWidth;
            }

            var tr = (RectTransform)_text.transform;
            // Widths of both texts are the card's content width (title full width); heights differ.
            tr.sizeDelta = new Vector2(-2f * PadX, measure.y + 4f);
            var w = Mathf.Max(_title.preferredWidth, measure.x) + 2f * PadX;
            // For example, a title of 20 and a text of 18 with PadY 6 give 50.
            var h = _title.preferredHeight + measure.y + 2f * PadY;
            ((RectTransform)_root.transform).sizeDelta = new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
        }

        var rt = (RectTransform)_root.transform;
        var r = button.rect;
        if (above)
        {
            // Above the button, aligned with its right edge, its left edge or its centre.
            rt.pivot = new Vector2(centred ? 0.5f : leftAligned ? 0f : 1f, 0f);
            // The pivot's bottom edge goes Gap above the button's top, at the chosen x.
            _root.transform.position = button.TransformPoint(new Vector3(centred ? r.center.x : leftAligned ? r.xMin : r.xMax, r.yMax + Gap, 0f));
        }
        else
        {
            rt.pivot = new Vector2(1f, 0.5f);
            // The default is to the left of the button, vertically centred, with the pivot at its
            // right edge.
            _root.transform.position = button.TransformPoint(new Vector3(r.xMin - Gap, r.center.y, 0f));
        }
    }

    // button: the one asking to hide. Only the owner may hide the tooltip, so a
    // stale handler can't hide a tooltip another button is showing. Callers without
    // an owner always hide.
    internal static void Hide(Object button = null)
    {
        // A null button hides the card whoever owns it.
        if (_root != null && _root.activeSelf && (button == null || button == _owner))
            _root.SetActive(false);
    }

    /// <summary>
    /// Destroys the card and clears the cache so the next Show rebuilds it and measures again.
    /// </summary>
    internal static void DestroyAll()
    {
        if (_root != null)
            Object.Destroy(_root);
        _root = null;
        _shownTitle = _shownText = null;
        _owner = null;
    }

    private static bool Build(InventoryGui gui)
    {
        if (gui == null || gui.m_crafting == null || gui.m_crafting.parent == null)
            return false;
        var stale = gui.m_crafting.parent.Find("JALVATOR_PerfectUI_Tip");
        // Immediate so the lookup never finds the old copy next to the new one within the same
        // frame.
        if (stale != null)
            Object.DestroyImmediate(stale.gameObject);    // our own strays from a mod reload
        _shownTitle = _shownText = null;
        _root = new GameObject("JALVATOR_PerfectUI_Tip", typeof(RectTransform));
        var rt = (RectTransform)_root.transform;
        rt.SetParent(gui.m_crafting.parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        // The card borrows the requirement row's sprite for its border and its plate;
        // Image reads the sprite's own 9-slice border.
        var frame = gui.m_recipeRequirementList != null && gui.m_recipeRequirementList.Length > 0
            ? gui.m_recipeRequirementList[0] : null;
        var frameBorder = frame != null ? frame.GetComponent<Image>() : null;
        var border = _root.AddComponent<Image>();
        // Without a requirement row the sprite is null and the card draws as a flat tinted
        // rectangle.
        border.sprite = frameBorder != null ? frameBorder.sprite : null;
        border.type = Image.Type.Sliced;
        border.color = new Color(0.85f, 0.62f, 0.3f, 0.55f);
        border.raycastTarget = false;
        var fill = new GameObject("Fill", typeof(RectTransform));
        var frt = (RectTransform)fill.transform;
        frt.SetParent(rt, false);
        frt.anchorMin = Vector2.zero;
        frt.anchorMax = Vector2.one;
        frt.offsetMin = new Vector2(1f, 1f);
        // Inset by 1 unit so the tinted border shows as an outline around the dark plate.
        frt.offsetMax = new Vector2(-1f, -1f);
        var plate = fill.AddComponent<Image>();
        plate.sprite = border.sprite;
        plate.type = Image.Type.Sliced;
        plate.color = new Color(0.07f, 0.055f, 0.04f, 0.94f);
        plate.raycastTarget = false;

        // Fonts follow the game's own labels: the title takes the container name's,
        // the text the requirement row's name label's.
        var nameStyle = frame != null ? frame.transform.Find("res_name")?.GetComponent<TMP_Text>() : null;
        _title = Text("Title", rt, gui.m_containerName, 17f, PadY);
        _title.color = gui.m_minStationLevelIcon != null && gui.m_minStationLevelIcon.color.a > 0
            ? gui.m_minStationLevelIcon.color : DefaultGold;
        // Placed 20 below the top padding, just under the 17-point title line.
        _text = Text("Text", rt, nameStyle != null ? nameStyle : gui.m_containerName, 15f, PadY + 20f);
        _text.color = new Color(0.9f, 0.88f, 0.84f);
        _root.SetActive(false);
        return true;
    }

    private static TMP_Text Text(string name, RectTransform parent, TMP_Text style, float size, float top)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(0f, size + 4f);
        rt.anchoredPosition = new Vector2(0f, -top);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (style != null)
        {
            t.font = style.font;
            t.fontSharedMaterial = style.fontSharedMaterial;
        }
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        // Wrapping is switched on per text by Show when the measured width exceeds the cap.
        t.textWrappingMode = TextWrappingModes.NoWrap;   // the text is measured, not wrapped
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        return t;
    }
}
