using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /* -- Equip timing, on the cell ---------------------------------------
     * Putting gear on or taking it off takes a moment, so the cell being
     * changed shows the wait: a ring sweeping round it over a dark wash that
     * shrinks away as the change runs. ----------------------------------- */
    internal static partial class EquipProgress
    {
        private const string ChildName = "JALVATOR_EquipProgress";
        /* White for the ring that sweeps, dark for the track under it and
         * for the wash over the cell. */
        private static readonly Color RingColor = new Color(1f, 1f, 1f, 1f);
        private static readonly Color TrackColor = new Color(0f, 0f, 0f, 0.75f);
        private static readonly Color ShadeColor = new Color(0f, 0f, 0f, 0.6f);
        private static Sprite s_ring, s_outline;
        /// <summary>
        /// The rings shown on the last call for each grid, so any whose action has left the queue
        /// can be hidden.
        /// </summary>
        private static readonly Dictionary<InventoryGrid, List<Image>> Shown =
            new Dictionary<InventoryGrid, List<Image>>();
        /// <summary>
        /// Scratch list shared by all calls; cleared at the start and end so it holds nothing
        /// between them.
        /// </summary>
        private static readonly List<Image> Still = new List<Image>();

        internal static void Draw(InventoryGrid grid, Player player)
        {
            // Only the player's own inventory grid.
            if (player == null || grid.m_inventory != player.m_inventory)
                return;

            List<Image> prior;
            Shown.TryGetValue(grid, out prior);
            Still.Clear();
            List<Player.MinorActionData> queue = player.m_actionQueue;
            for (int i = 0; i < queue.Count; i++)
            {
                Player.MinorActionData action = queue[i];
                if (action.m_item == null) continue;
                if (action.m_type != Player.MinorActionData.ActionType.Equip &&
                    action.m_type != Player.MinorActionData.ActionType.Unequip)
                    continue;

                // Found by the item's grid position; an action whose item has no cell in this grid
                // draws nothing.
                InventoryElement element = ElementAt(grid, action.m_item.m_gridPos);
                if (element == null) continue;

                /* Only the head of the queue is running; anything behind it
                 * has not started yet, so its ring stays empty. */
                float progress = i == 0 && action.m_duration > 0f
                    ? Mathf.Clamp01(action.m_time / action.m_duration)
                    : 0f;
                Image ring = RingOf(element);
                // At the head of the queue, 0.6 into a 1.5 duration fills 0.4; a zero duration
                // shows 0 instead of dividing.
                ring.fillAmount = progress;
                // parent.parent is the holder built in RingOf; changing that nesting breaks this
                // line and the hiding below.
                Image shade = ring.transform.parent.parent.GetComponent<Image>();
                // The shade takes the complement, so at 0.4 the ring covers 0.4 and the shade the
                // other 0.6.
                shade.fillAmount = 1f - progress;

                GameObject holder = ring.transform.parent.parent.gameObject;
                if (!holder.activeSelf)
                {
                    holder.SetActive(true);
                }
                Still.Add(ring);
            }
            if (prior != null)
            {
                foreach (Image image in prior)
                {
                    // A ring whose cell was destroyed compares equal to null and is skipped.
                    if (image != null && !Still.Contains(image))
                    {
                        image.transform.parent.parent.gameObject.SetActive(false);
                    }
                }
                prior.Clear();
                prior.AddRange(Still);
            }
            else if (Still.Count > 0)
            {
                // Copied, as Still is cleared below. A grid gets an entry only once it has shown
                // something.
                Shown[grid] = new List<Image>(Still);
            }
            Still.Clear();
        }

        private static InventoryElement ElementAt(InventoryGrid grid, Vector2i pos)
        {
            List<InventoryElement> elements = grid.m_elements;
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement e = elements[i];
                if (e != null && e.Position.x == pos.x && e.Position.y == pos.y) return e;
            }
            return null;
        }

        /* The holder is itself the wash over the cell, then the track inside
         * it, then the ring on the track. */
        private static Image RingOf(InventoryElement element)
        {
            Transform existing = element.transform.Find(ChildName);
            // Relies on Track being the holder's first child and Fill being the track's first
            // child.
            if (existing != null)
                return existing.GetChild(0).GetChild(0).GetComponent<Image>();

            GameObject go = new GameObject(ChildName, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(element.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The holder sits 2 units in from the cell edges and the track 3 more, so the ring is
            // 5 units in.
            rt.offsetMin = new Vector2(2f, 2f);
            rt.offsetMax = new Vector2(-2f, -2f);

            /* A translucent wash over the cell. Radial fill the wrong way
             * round, so it holds the part still to change rather than the
             * part already there. */
            Image shade = go.AddComponent<Image>();
            shade.color = ShadeColor;
            shade.raycastTarget = false;
            shade.type = Image.Type.Filled;
            shade.fillMethod = Image.FillMethod.Radial360;
            shade.fillOrigin = (int)Image.Origin360.Top;
            // Filled 1 - p counter-clockwise from the top, it covers just the arc between the
            // clockwise ring's head and the top.
            shade.fillClockwise = false;
            shade.fillAmount = 1f;

            GameObject trackGo = new GameObject("Track", typeof(RectTransform));
            RectTransform trackRt = (RectTransform)trackGo.transform;
            trackRt.SetParent(rt, false);
            trackRt.anchorMin = Vector2.zero;
            trackRt.anchorMax = Vector2.one;
            trackRt.offsetMin = new Vector2(3f, 3f);
            trackRt.offsetMax = new Vector2(-3f, -3f);
            Image track = trackGo.AddComponent<Image>();
            track.sprite = Ring(true);
            track.color = TrackColor;
            track.raycastTarget = false;

            /* The fill shares the track's rect exactly, so its ring lands on
             * the track's ring. */
            GameObject arcGo = new GameObject("Fill", typeof(RectTransform));
            RectTransform arcRt = (RectTransform)arcGo.transform;
            arcRt.SetParent(trackRt, false);
            arcRt.anchorMin = Vector2.zero;
            arcRt.anchorMax = Vector2.one;
            arcRt.offsetMin = Vector2.zero;
            arcRt.offsetMax = Vector2.zero;

            Image glow = arcGo.AddComponent<Image>();
            glow.sprite = Ring(false);
            glow.color = RingColor;
            glow.raycastTarget = false;
            glow.type = Image.Type.Filled;
            glow.fillMethod = Image.FillMethod.Radial360;
            glow.fillOrigin = (int)Image.Origin360.Top;
            glow.fillClockwise = true;
            glow.fillAmount = 0f;
            // Drawn over the cell's earlier children. Nothing in the holder takes raycasts, so
            // clicks still reach the cell.
            go.transform.SetAsLastSibling();
            return glow;
        }

        /* The ring the fill sweeps round, or its outline: the same band a
         * little wider each way, drawn dark under the ring. White, so the
         * image colour tints it; made once and kept. */
        private static Sprite Ring(bool outline)
        {
            Sprite cached = outline ? s_outline : s_ring;
            if (cached != null) return cached;
            const int size = 64;
            // Radii in sprite widths from the centre: the ring is 0.1 thick, its outline 0.16.
            float inner = outline ? 0.33f : 0.36f;
            float outer = outline ? 0.49f : 0.46f;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Sixteen subsamples a pixel; alpha follows how many land in the band.
                int hit = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    float u = (x + (sx + 0.5f) / 4f) / size - 0.5f;
                    float v = (y + (sy + 0.5f) / 4f) / size - 0.5f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    if (r >= inner && r <= outer) hit++;
                }
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255 * hit / 16));
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            cached = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            cached.name = outline ? "JALVATOR_EquipRingOutline" : "JALVATOR_EquipRing";
            if (outline) s_outline = cached; else s_ring = cached;
            return cached;
        }
    }
}
