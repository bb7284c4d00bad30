/*
 * Draws a clickable padlock in the top-left corner of each inventory cell, except cells the slot
 * layout marks as Look, and tints it by whether that cell is locked. Refresh walks the grid's
 * elements, reuses the child it finds by name or builds one through Create, and shows or hides it
 * according to the CellLockIcons setting. Clicking the icon calls Locks.Toggle with the cell's
 * position, and the next Refresh picks up the new tint. The padlock sprite is drawn once, by
 * supersampling Inside over a 256-unit grid, and every cell shares it.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /* -- Per-cell locks ----------------------------------------------------
     * Clicking the corner icon of a slot flips that cell's lock. The icon
     * is a padlock drawn as alpha into a sprite, then tinted: amber when
     * locked so it stands out, faint white when open. It is a child of the
     * cell, so it scrolls, hides and destroys with it. ---------------- */
    internal static class CellLocks
    {
        /// <summary>
        /// Refresh finds an existing icon by this name, so each cell gets its icon built once and
        /// reused after that.
        /// </summary>
        private const string ChildName = "JALVATOR_Lock";
        private const float Size = 15f;
        private const float Margin = 3f;
        private static readonly Color Open = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color Shut = new Color(1f, 0.82f, 0.45f, 1f);
        /// <summary>
        /// Stays null until the first successful draw in Icon, and stays null if drawing fails.
        /// </summary>
        private static Sprite s_icon;

        internal static void Refresh(InventoryGrid grid, Player player)
        {
            bool show = ModConfig.CellLockIcons.Value;
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                if (element == null) continue;
                Transform existing = element.transform.Find(ChildName);
                // Look cells carry no lock icon.
                SlotCell cell = SlotLayout.At(element.Position);
                // Icons are only deactivated, never destroyed, so switching the setting back on
                // reactivates the same objects.
                if (!show || (cell != null && cell.Kind == SlotKind.Look))
                {
                    if (existing != null)
                        existing.gameObject.SetActive(false);
                    continue;
                }
                // Create returns null, and builds no child, when the sprite could not be drawn, so
                // the next Refresh tries again.
                Image image = existing != null ? existing.GetComponent<Image>() : Create(element);
                if (image == null) continue;
                if (!image.gameObject.activeSelf)
                    image.gameObject.SetActive(true);
                Color want = Locks.IsLocked(element.Position) ? Shut : Open;
                // The colour is written only when it differs, so unchanged cells are left alone on
                // every pass.
                if (image.color != want)
                    image.color = want;
            }
        }

        private static Image Create(InventoryElement element)
        {
            Sprite sprite = Icon();
            if (sprite == null) return null;

            GameObject go = new GameObject(ChildName, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(element.transform, false);
            // With pivot and anchors at the top-left, the anchored position (3, -3) puts the icon
            // 3 units right of the left edge and 3 units down from the top.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(Size, Size);
            rt.anchoredPosition = new Vector2(Margin, -Margin);
            // Placed last among the cell's children, so it draws over the cell's content.
            rt.SetAsLastSibling();

            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The image has to accept raycasts for the Button to receive clicks.
            image.raycastTarget = true;
            AddTooltip(go, element);

            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            // The lambda reads Position at click time, not at creation time.
            InventoryElement cell = element;
            button.onClick.AddListener(() => Locks.Toggle(cell.Position));
            return image;
        }

        private static void AddTooltip(GameObject go, InventoryElement element)
        {
            UITooltip source = element.m_tooltip;
            // A cell without a tooltip or prefab still gets a working lock icon, just without a
            // tooltip.
            if (source == null || source.m_tooltipPrefab == null)
                return;
            UITooltip tip = go.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = source.m_tooltipPrefab;
            tip.m_anchor = source.m_anchor;
            tip.m_topic = Localization.instance.Localize("$jalvator_es_lock");
            tip.m_text = "";
        }

        private static Sprite Icon()
        {
            if (s_icon != null) return s_icon;
            const int size = 64;
            // Sixteen-times supersampling of a padlock. White, so the image
            // colour tints it either way.
            try
            {
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear
                };
                Color32[] pixels = new Color32[size * size];
                // Each output pixel covers a 4 by 4 block of the 256 grid. For example, pixel (10,
                // 20) tests px 40 to 43 and py 80 to 83, and 8 hits out of 16 give alpha 255 * 8 /
                // 16 = 127.
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    const int big = 256;
                    int hit = 0;
                    for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        if (Inside(x * 4 + sx, y * 4 + sy, big)) hit++;
                    }
                    byte alpha = (byte)(255 * hit / 16);
                    // SetPixels32 fills rows from the bottom up, which matches v going up in
                    // Inside.
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
                texture.SetPixels32(pixels);
                texture.Apply();
                s_icon = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
                s_icon.name = "JALVATOR_LockIcon";
            }
            catch (System.Exception e)
            {
                // The failure is logged and null is returned, so callers skip the icon and a later
                // call retries.
                Plugin.Log.LogError("Could not draw the lock icon: " + e);
            }
            return s_icon;
        }

        /* Covered if it lands on the body, on the shackle's arc above it or
         * on the shackle's two legs, and not in the keyhole: a round head
         * with a narrow slot below it. u and v are 0..1 with v going up. */
        private static bool Inside(int px, int py, int big)
        {
            float u = (float)px / big;
            float v = (float)py / big;

            bool body = RoundedBox(u, v, 0.16f, 0.84f, 0.06f, 0.58f, 0.09f);

            float dx = u - 0.5f;
            float dy = v - 0.58f;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // Keeps only the upper half of a band centred at (0.5, 0.58) with radii 0.185 to 0.3,
            // which matches the leg offsets.
            bool arc = dy >= 0f && dist <= 0.3f && dist >= 0.185f;
            // The legs reach down to v 0.46, below the body's top at 0.58, so the shackle joins
            // the body with no gap.
            bool legs = v >= 0.46f && v <= 0.6f && Mathf.Abs(dx) >= 0.185f && Mathf.Abs(dx) <= 0.3f;
            if (!body && !arc && !legs) return false;

            float hy = v - 0.38f;
            bool keyHead = Mathf.Sqrt(dx * dx + hy * hy) <= 0.075f;
            bool keySlot = v >= 0.19f && v <= 0.38f && Mathf.Abs(dx) <= 0.032f;
            // The keyhole is cut after the union, so it clears anything covered there.
            return !keyHead && !keySlot;
        }

        private static bool RoundedBox(float u, float v, float left, float right, float bottom, float top, float radius)
        {
            if (u < left || u > right || v < bottom || v > top) return false;
            // dx and dy are positive only inside a corner square of side radius. For example, u
            // 0.17 and v 0.07 with left 0.16, bottom 0.06 and radius 0.09 give dx = dy = 0.08, and
            // 0.0128 > 0.0081, so that point is outside the rounded corner.
            float dx = Mathf.Max(left + radius - u, u - (right - radius));
            float dy = Mathf.Max(bottom + radius - v, v - (top - radius));
            if (dx <= 0f || dy <= 0f) return true;
            return dx * dx + dy * dy <= radius * radius;
        }
    }
}
