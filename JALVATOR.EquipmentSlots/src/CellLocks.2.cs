using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Each cell shows a small padlock in its top-left corner: faint while
    /// the cell is free, ochre while it is locked. Clicking the padlock
    /// toggles the lock.
    ///
    /// The padlock is drawn rather than shipped as an asset: two rounded
    /// shapes are a lock, and drawing it keeps the mod one .dll.
    /// </summary>
    internal static class CellLocks
    {
        private const string ChildName = "JALVATOR_Lock";
        private const float Size = 15f;
        private const float Margin = 3f;

        private static Sprite s_icon;

        /// <summary>
        /// Runs over every cell of the grid each pass; a padlock is created once per cell and only
        /// shown, hidden or recoloured after that, so a repeat pass creates nothing new.
        /// </summary>
        internal static void Refresh(InventoryGrid grid, Player player)
        {
            bool show = ModConfig.CellLockIcons.Value;

            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                if (element == null) continue;

                Transform existing = element.transform.Find(ChildName);
                // Look cells get no mark.
                SlotCell cell = SlotLayout.At(element.Position);
                // With the option off, existing padlocks are hidden rather than destroyed, so
                // turning it back on reuses them.
                if (!show || (cell != null && cell.Kind == SlotKind.Look))
                {
                    if (existing != null) existing.gameObject.SetActive(false);
                    continue;
                }

                // Create returns null when the icon could not be drawn; such a cell is skipped
                // this pass and tried again on the next.
                Image icon = existing != null ? existing.GetComponent<Image>() : Create(element);
                if (icon == null) continue;

                if (!icon.gameObject.activeSelf) icon.gameObject.SetActive(true);
                Color color = Locks.IsLocked(element.Position) ? Shut : Open;
                // Colours are compared first so an unchanged padlock is not written to every pass.
                if (icon.color != color) icon.color = color;
            }
        }

        private static Image Create(InventoryElement element)
        {
            Sprite sprite = Icon();
            if (sprite == null) return null;

            GameObject go = new GameObject(ChildName, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(element.transform, false);

            // Pinned to the cell's own corner so it moves with its cell.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(Size, Size);
            rect.anchoredPosition = new Vector2(Margin, -Margin);
            rect.SetAsLastSibling();

            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            // The padlock must take raycasts for the button to receive the click; it sits last
            // among the cell's children so it is hit before the cell's own images.
            image.raycastTarget = true;
            AddTooltip(go, element);

            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;

            // The lambda reads Position at click time, so the toggle goes to the cell's position
            // when clicked, not when the padlock was made.
            InventoryElement cell = element;
            button.onClick.AddListener(() => Locks.Toggle(cell.Position));
            return image;
        }

        /// <summary>
        /// Valheim's own hover tooltip for the cell, borrowed, with the lock's
        /// topic in place of the item's.
        /// </summary>
        private static void AddTooltip(GameObject go, InventoryElement element)
        {
            UITooltip source = element.m_tooltip;
            // Without a prefab to borrow, the padlock gets no tooltip but still works.
            if (source == null || source.m_tooltipPrefab == null) return;

            UITooltip tip = go.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = source.m_tooltipPrefab;
            tip.m_anchor = source.m_anchor;
            tip.m_topic = Localization.instance.Localize("$jalvator_es_lock");
            // Empty text, so the tooltip shows only the lock's topic.
            tip.m_text = "";
        }

        /// <summary>
        /// The icon itself, drawn once: 64x64, sixteen samples a pixel for an
        /// edge that is not a staircase. White, and the alpha carries it, so
        /// it tints to anything.
        /// </summary>
        private static Sprite Icon()
        {
            // Drawn once and shared by every cell; on failure s_icon stays null and the next call
            // tries again.
            if (s_icon != null) return s_icon;
            try
            {
                Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Bilinear;

                Color32[] pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        int hit = 0;
                        // A 4x4 grid of samples per pixel on a 256-wide texture: a pixel with 12
                        // of 16 samples inside gets alpha 255*12/16 = 191.
                        for (int sy = 0; sy < 4; sy++)
                            for (int sx = 0; sx < 4; sx++)
                                if (Inside(x * 4 + sx, y * 4 + sy, 256)) hit++;
                        byte alpha = (byte)(255 * hit / 16);
                        pixels[y * 64 + x] = new Color32(255, 255, 255, alpha);
                    }

                texture.SetPixels32(pixels);
                texture.Apply();
                s_icon = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
                s_icon.name = "JALVATOR_LockIcon";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not draw the lock icon: " + ex);
            }
            return s_icon;
        }

        /// <summary>
        /// A padlock: a rounded body with the shackle's arch and legs above
        /// it, and a keyhole - a round pin over a slot - cut out of it.
        ///
        /// `big` is the sampled texture's edge and `px`,`py` the sample's
        /// position in it.
        /// </summary>
        private static bool Inside(int px, int py, int big)
        {
            // u and v run from 0 to 1 over the texture, with v = 0 at the bottom row as Texture2D
            // stores it.
            float u = px / (float)big;
            float v = py / (float)big;

            bool face = RoundedBox(u, v, 0.16f, 0.84f, 0.06f, 0.58f, 0.09f);
            float cx = u - 0.5f;
            float cy = v - 0.58f;
            float d = Mathf.Sqrt(cx * cx + cy * cy);
            // The arch is the upper half (cy >= 0) of an annulus of radius 0.185 to 0.3 centred on
            // the body's top edge at v = 0.58.
            bool bow = cy >= 0f && d <= 0.3f && d >= 0.185f;
            // The legs carry the arch's width down to v = 0.46, into the body, so the shackle
            // joins it without a gap.
            bool shaft = v >= 0.46f && v <= 0.6f && Mathf.Abs(cx) >= 0.185f && Mathf.Abs(cx) <= 0.3f;

            // The keyhole is cut only from pixels already inside the lock, so it never adds
            // anything outside it.
            if (!face && !bow && !shaft) return false;

            float kx = u - 0.5f;
            float ky = v - 0.38f;
            bool pin = Mathf.Sqrt(kx * kx + ky * ky) <= 0.075f;
            bool slot = v >= 0.19f && v <= 0.38f && Mathf.Abs(kx) <= 0.032f;

            return !pin && !slot;
        }

        /// <summary>
        /// A rectangle with rounded corners, in the texture's own proportions.
        /// </summary>
        private static bool RoundedBox(float u, float v, float left, float right, float bottom, float top, float radius)
        {
            if (u < left || u > right || v < bottom || v > top) return false;

            float dx = Mathf.Max(left + radius - u, u - (right - radius));
            float dy = Mathf.Max(bottom + radius - v, v - (top - radius));
            // Outside the corner squares on either axis the point is inside; only the four corners
            // need the distance test.
            if (dx <= 0f || dy <= 0f) return true;

            return dx * dx + dy * dy <= radius * radius;
        }

        // The unlocked is still there, just barely; the locked is the ochre
        // a lock stands out in.
        private static readonly Color Open = new Color(1f, 1f, 1f, 0.16f);
        private static readonly Color Shut = new Color(1f, 0.82f, 0.45f, 1f);
    }
}
