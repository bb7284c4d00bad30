/*
 * Shows one line of uppercase, right-aligned text in the bottom-right corner of the minimap, with
 * a gradient shade behind it. Create removes any leftover child with the same name and then builds
 * the label, its shade and its text. It returns a MapLabel that remembers the corner and the
 * inset. Each call to Set writes the text and measures the room left beside the map edge and the
 * wind marker. It then trims the text with "..." and resizes the label and the shade to fit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    internal sealed class MapLabel
    {
        /// <summary>
        /// Height is the label height. Fade is the widest the shade's soft left edge can reach.
        /// Margin is the gap from the map's inner edge. Bottom and Above are the vertical lifts for
        /// the two corners.
        /// </summary>
        private const float Height = 20f;
        private const float Fade = 30f;
        private const float Margin = 6f;
        private const float Bottom = 4f;
        private const float Above = 32f;
        /// <summary>
        /// Gradient sprite for the shade, built on first use and then shared by every label.
        /// </summary>
        private static Sprite _right;

        private static readonly Color Dark = new Color(0.06f, 0.045f, 0.035f, 0.78f);
        private static readonly Color Clear = new Color(0.06f, 0.045f, 0.035f, 0f);

        internal enum Corner
        {
            BottomRight,
            AboveBottomRight
        }

        internal readonly RectTransform Rect;
        private readonly TMP_Text _text;
        private readonly RectTransform _shade;
        private readonly Corner _corner;
        private readonly float _inset;

        private MapLabel(RectTransform rect, TMP_Text text, RectTransform shade, Corner corner, float inset)
        {
            Rect = rect;
            _text = text;
            _shade = shade;
            _corner = corner;
            _inset = inset;
        }

        internal static float Inset(Minimap map)
        {
            // The map image's left offset is used as the frame inset, kept at zero or more; with
            // no map image the label falls back to Margin (6).
            return map.m_mapImageSmall != null ? Mathf.Max(0f, map.m_mapImageSmall.rectTransform.offsetMin.x) : Margin;
        }

        internal static MapLabel Create(string name, Minimap map, Corner corner)
        {
            Transform parent = map.m_smallRoot.transform;
            Transform old = parent.Find(name);
            if (old != null) Object.DestroyImmediate(old.gameObject);

            float margin = Inset(map);
            RectTransform rect = Look.Ui.Rect(name, parent);
            rect.sizeDelta = new Vector2(120f, Height);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
            // Anchored at the bottom-right with the pivot there too, so negative x moves it
            // inward: with an inset of 10 this gives x = -16 and y = 14 (BottomRight) or 42
            // (AboveBottomRight).
            rect.anchoredPosition = new Vector2(-(margin + Margin), margin + (corner == Corner.BottomRight ? Bottom : Above));

            RectTransform shade = Look.Ui.Rect("Shade", rect);
            shade.anchorMin = new Vector2(0f, 0f);
            shade.anchorMax = new Vector2(1f, 1f);
            // The shade spills Fade to the left, Margin to the right and Bottom above and below
            // the text; Set later narrows the left spill.
            shade.offsetMin = new Vector2(-Fade, -Bottom);
            shade.offsetMax = new Vector2(Margin, Bottom);
            Look.Ui.Image(shade, ShadeRight(), Color.white);

            TMP_Text text = Look.Ui.Label("Text", rect, "", Look.Fonts.Heading, 15f, Look.Palette.Ink, TextAlignmentOptions.Right, 1.5f);
            Look.Ui.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            text.richText = true;
            text.overflowMode = TextOverflowModes.Overflow;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.fontStyle = FontStyles.UpperCase;
            Windows.WindowKit.Shadowed(text);

            return new MapLabel(rect, text, shade, corner, margin);
        }

        internal void Set(string value)
        {
            _text.text = value;

            Minimap map = Minimap.instance;
            RectTransform parent = (RectTransform)Rect.parent;
            // Room between both inner margins: a 200-wide parent with an inset of 10 leaves 200 -
            // 2 * 16 = 168.
            float limit = parent.rect.width - 2f * (_inset + Margin);
            float available = limit;

            RectTransform wind = map != null && map.m_windMarker != null && map.m_windMarker.gameObject.activeInHierarchy
                ? map.m_windMarker
                : null;
            if (wind != null)
            {
                Vector3 centre = parent.InverseTransformPoint(wind.position);
                float halo = Mathf.Max(wind.rect.width, wind.rect.height) * 0.35f * wind.localScale.x;
                // The label's bottom edge above the frame inset; if the marker's top edge rises
                // above it, the two would overlap, so the room shrinks to the space right of the
                // marker.
                float gap = _inset + (_corner == Corner.BottomRight ? Bottom : Above) - Bottom;
                if (gap < centre.y + halo - parent.rect.yMin)
                    available = Mathf.Min(available, parent.rect.width - _inset - Margin - (centre.x + halo - parent.rect.xMin));
            }

            float width = Mathf.Ceil(_text.GetPreferredValues().x);
            // Text with rich-text tags is never trimmed, so a tag is never cut in half; otherwise
            // characters are dropped one at a time until the text plus "..." fits, or one
            // character is left.
            if (width > available && value.IndexOf('<') < 0)
            {
                string shown = value;
                while (shown.Length > 1 && _text.GetPreferredValues(shown.TrimEnd() + "...").x > available)
                    shown = shown.Substring(0, shown.Length - 1);
                _text.text = shown.TrimEnd() + "...";
                width = Mathf.Ceil(_text.GetPreferredValues().x);
            }

            float fill = Mathf.Min(width + 4f, available);
            Rect.sizeDelta = new Vector2(fill, Height);

            // The shade's fade shrinks as the text fills the room: with 84 available and a fill of
            // 60, reach is clamp(84 + 6 - 60, 0, 30) = 30, and with a fill of 84 it is 6.
            float reach = Mathf.Clamp(available + Margin - fill, 0f, Fade);
            _shade.offsetMin = new Vector2(-reach, _shade.offsetMin.y);
        }

        private static Sprite ShadeRight()
        {
            return _right != null ? _right : _right = Look.Sprites.Gradient(Clear, Dark);
        }
    }
}
