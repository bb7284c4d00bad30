/*
 * Marks an item icon as hidden by laying a red ring with a diagonal strike over it. Show creates
 * the overlay beside the icon on first use, copying the icon's rect, then keeps it placed directly
 * after the icon so it draws on top; passing false only deactivates it. All overlays share one
 * sprite, drawn on first use and cached in s_icon.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /* -- The "hidden" glyph ---------------------------------------------
     * A red ring with a slash across it, laid over the icon of an item
     * that is hidden. -------------------------------------------------- */
    internal static class HiddenMark
    {
        private const string ChildName = "JALVATOR_HiddenMark";
        private static Sprite s_icon;

        internal static void Show(Image icon, bool show)
        {
            if (icon == null) return;
            // Kept as the icon's sibling rather than its child, right above it.
            Transform existing = icon.transform.parent != null ? icon.transform.parent.Find(ChildName) : null;
            if (!show)
            {
                // Hidden rather than destroyed, so a later Show reuses the object.
                if (existing != null && existing.gameObject.activeSelf)
                    existing.gameObject.SetActive(false);
                return;
            }
            if (existing == null)
            {
                Transform slot = icon.transform.parent;
                GameObject go = new GameObject(ChildName, typeof(RectTransform));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(slot, false);
                // Same size and place as the icon.
                RectTransform src = (RectTransform)icon.transform;
                rt.anchorMin = src.anchorMin;
                rt.anchorMax = src.anchorMax;
                rt.pivot = src.pivot;
                rt.anchoredPosition = src.anchoredPosition;
                rt.sizeDelta = src.sizeDelta;
                // Offsets are copied last, so the final edges match the icon's even where anchors
                // stretch.
                rt.offsetMin = src.offsetMin;
                rt.offsetMax = src.offsetMax;
                Image img = go.AddComponent<Image>();
                img.sprite = Icon();
                img.preserveAspect = true;
                img.raycastTarget = false;
                existing = rt;
            }
            // Set on every Show, since the icon's index can change; directly after the icon means
            // it draws over the icon but under any later siblings.
            existing.SetSiblingIndex(icon.transform.GetSiblingIndex() + 1);
            if (!existing.gameObject.activeSelf)
                existing.gameObject.SetActive(true);
        }

        /* Sixteen-times supersampling of a ring with a diagonal strike
         * through its middle, in red. */
        private static Sprite Icon()
        {
            if (s_icon != null) return s_icon;
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int hit = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Subsample centres sit half a step into each quarter pixel, with u and v
                    // running from -0.5 to 0.5 around the centre.
                    float u = (x + (sx + 0.5f) / 4f) / size - 0.5f;
                    float v = (y + (sy + 0.5f) / 4f) / size - 0.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    bool ring = r <= 0.44f && r >= 0.34f;
                    // |u + v| times 1/√2 is the distance to the diagonal u = -v. The strike is a
                    // band 0.05 each side of that line, kept inside the ring's inner radius.
                    bool strike = r < 0.34f && Mathf.Abs(u + v) * 0.70710677f <= 0.05f;
                    if (ring || strike) hit++;
                }
                Color color = Red;
                // Alpha scales from Red's 0.95: all 16 hits give 0.95, and 8 hits give 0.475.
                color.a *= hit / 16f;
                pixels[y * size + x] = color;
            }
            texture.SetPixels32(pixels);
            // No mipmaps are rebuilt, and the pixel data is made no longer readable from script
            // once uploaded.
            texture.Apply(false, true);
            s_icon = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            s_icon.name = "JALVATOR_HiddenIcon";
            return s_icon;
        }

        private static readonly Color Red = new Color(0.86f, 0.22f, 0.18f, 0.95f);
    }
}
