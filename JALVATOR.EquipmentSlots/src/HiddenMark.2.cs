using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// A red "hidden" sign - a ring with a slash through it - over an icon.
    /// One instance per icon image, parented as the icon's sibling (raycasts
    /// off); the owner toggles it from its update pass and the icon sprite
    /// itself never changes.
    /// </summary>
    internal static class HiddenMark
    {
        private const string ChildName = "JALVATOR_HiddenMark";

        private static readonly Color Red = new Color(0.86f, 0.22f, 0.18f, 0.95f);

        internal static void Show(Image icon, bool show)
        {
            // A null icon is ignored.
            if (icon == null) return;

            // The mark is looked up as a sibling of the icon, under the icon's parent.
            Transform mark = icon.transform.parent != null ? icon.transform.parent.Find(ChildName) : null;
            if (!show)
            {
                if (mark != null && mark.gameObject.activeSelf) mark.gameObject.SetActive(false);
                return;
            }

            // Built on first show only; hiding keeps it for reuse.
            if (mark == null)
            {
                GameObject layer = new GameObject(ChildName, typeof(RectTransform));
                RectTransform rect = (RectTransform)layer.transform;
                rect.SetParent(icon.transform.parent, false);
                // Same placement as the icon: same anchors, pivot and size.
                RectTransform source = (RectTransform)icon.transform;
                rect.anchorMin = source.anchorMin;
                rect.anchorMax = source.anchorMax;
                rect.pivot = source.pivot;
                rect.anchoredPosition = source.anchoredPosition;
                rect.sizeDelta = source.sizeDelta;
                // The offsets are set after size and position so a stretched icon's edges are
                // copied exactly too.
                rect.offsetMin = source.offsetMin;
                rect.offsetMax = source.offsetMax;

                Image image = layer.AddComponent<Image>();
                image.sprite = Icon();
                image.preserveAspect = true;
                image.raycastTarget = false;
                mark = rect;
            }

            // Reasserted on every show so the mark stays just above the icon even if siblings
            // move.
            mark.SetSiblingIndex(icon.transform.GetSiblingIndex() + 1);
            if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
        }

        private static Sprite s_icon;

        /// <summary>
        /// A ring with a diagonal bar across its inside, drawn with sixteen
        /// samples a pixel so it stays legible at cell size.
        /// </summary>
        private static Sprite Icon()
        {
            if (s_icon != null) return s_icon;

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            const int px = 64;
            Color32[] pixels = new Color32[px * px];
            for (int y = 0; y < px; y++)
                for (int x = 0; x < px; x++)
                {
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Centred ring, with the bar inside it.
                            float u = (x + (sx + 0.5f) / 4f) / px - 0.5f;
                            float v = (y + (sy + 0.5f) / 4f) / px - 0.5f;
                            float r = Mathf.Sqrt(u * u + v * v);
                            bool ring = r <= 0.44f && r >= 0.34f;
                            // The bar runs along u = -v, with half-width 0.05 measured across it
                            // (0.7071 = 1/sqrt(2)), and only inside the ring's hole.
                            bool dot = r < 0.34f && Mathf.Abs(u + v) * 0.70710677f <= 0.05f;
                            if (ring || dot) hit++;
                        }

                    Color c = Red;
                    // Alpha scales with coverage: 8 of 16 samples gives 0.95 * 0.5 = 0.475.
                    c.a *= hit / 16f;
                    pixels[y * px + x] = c;
                }

            texture.SetPixels32(pixels);
            // The second argument frees the CPU copy, so the texture can no longer be read back or
            // redrawn.
            texture.Apply(false, true);
            s_icon = Sprite.Create(texture, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f));
            s_icon.name = "JALVATOR_HiddenIcon";
            return s_icon;
        }
    }
}
