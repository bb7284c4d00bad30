using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// The single way we build UI pieces here. Anchor-relative positioning only,
/// never hardcoded pixel coordinates. Every object made here goes through Revert.Own.
/// </summary>
internal static class Ui
{
    internal static RectTransform Rect(string name, Transform parent)
    {
        var go = Revert.Own(new GameObject(name, typeof(RectTransform)));
        // Takes the parent's layer so cameras and raycasters that filter by layer treat the new
        // object like its parent.
        go.layer = parent.gameObject.layer;
        var rt = (RectTransform)go.transform;
        // SetParent with worldPositionStays false keeps the local layout values as set, so the
        // rect is not rescaled or offset to hold its old world position under the new parent.
        rt.SetParent(parent, false);
        return rt;
    }

    internal static RectTransform Stretch(this RectTransform rt, float left = 0f, float right = 0f, float top = 0f, float bottom = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        // Offsets are inward from each edge: offsetMin carries left and bottom, offsetMax the
        // negated right and top. Stretch(14, 14, 0, 2) leaves a 14-unit gap at each side and lifts
        // the bottom by 2.
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    internal static RectTransform Place(this RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        // Anchor, pivot and position share one point, so pos is an offset from that point of the
        // parent. Anchor (1, 0.5) with pos (-16, 0) puts the right edge 16 units in from the
        // parent's right, centred vertically.
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    internal static Image Image(this RectTransform rt, Sprite sprite, Color color, bool raycast = false)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        // sliced only where there's something to slice, otherwise a pill at a
        // different height stretches across its caps
        img.type = sprite != null && sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple;
        img.raycastTarget = raycast;
        return img;
    }

    internal static TextMeshProUGUI Text(this RectTransform rt, string text, TMP_FontAsset font, float size,
                                          Color color, TextAlignmentOptions align = TextAlignmentOptions.Left,
                                          float spacing = 0f)
    {
        var tm = rt.gameObject.AddComponent<TextMeshProUGUI>();
        tm.font = font;
        tm.fontSize = size;
        tm.color = color;
        tm.alignment = align;
        tm.characterSpacing = spacing;
        // No wrapping and an ellipsis keep long text on one line inside the rect instead of
        // growing past it.
        tm.textWrappingMode = TextWrappingModes.NoWrap;
        tm.overflowMode = TextOverflowModes.Ellipsis;
        // Text never takes the pointer, so clicks fall through to the image or selectable under
        // it.
        tm.raycastTarget = false;
        tm.text = text;
        return tm;
    }

    /// <summary>
    /// A text label on its own new rect under the parent.
    /// </summary>
    internal static TextMeshProUGUI Label(string name, Transform parent, string text, TMP_FontAsset font, float size,
                                           Color color, TextAlignmentOptions align = TextAlignmentOptions.Left,
                                           float spacing = 0f)
        => Text(Rect(name, parent), text, font, size, color, align, spacing);
}
