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
    }
}
