using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// Equipping and unequipping take a beat: the item goes onto or comes off
    /// the body over the action's duration. While it does, the item's cell in
    /// the player's own grid shows a ring filling up and a shade over the
    /// cell emptying. Only the head of the action queue advances; the rest
    /// show an empty ring.
    /// </summary>
    internal static partial class EquipProgress
    {
        private const string ChildName = "JALVATOR_EquipProgress";

        private static Sprite s_ring;
        private static Sprite s_outline;

        private static readonly Color RingColor = new Color(1f, 1f, 1f, 1f);
        private static readonly Color TrackColor = new Color(0f, 0f, 0f, 0.75f);
        private static readonly Color ShadeColor = new Color(0f, 0f, 0f, 0.6f);

        /// <summary>The rings each grid is showing, so the ones whose action
        /// is gone can be hidden again.</summary>
        private static readonly Dictionary<InventoryGrid, List<Image>> Shown = new Dictionary<InventoryGrid, List<Image>>();
        private static readonly List<Image> Still = new List<Image>();

        internal static void Draw(InventoryGrid grid, Player player)
        {
            // Only the grid showing the player's own inventory gets rings; container grids are
            // left alone.
            if (player == null || grid.m_inventory != player.m_inventory) return;

            List<Image> previous;
            Shown.TryGetValue(grid, out previous);
            Still.Clear();

            // Queue entry N only advances while 0..N-1 hold still, so the
            // head is the one that is running - the rest wait.
            IReadOnlyList<Player.MinorActionData> actions = player.m_actionQueue;
            for (int i = 0; i < actions.Count; i++)
            {
                Player.MinorActionData action = actions[i];
                // Only equip and unequip actions with an item get a ring; other queued actions are
                // skipped.
                if (action.m_item == null) continue;
                if (action.m_type != Player.MinorActionData.ActionType.Equip && action.m_type != Player.MinorActionData.ActionType.Unequip) continue;

                // The item's cell is looked up by grid position; an item with no cell in this grid
                // is skipped.
                InventoryElement element = ElementAt(grid, action.m_item.m_gridPos);
                if (element == null) continue;

                // Entries behind the head show 0. A zero duration also shows 0 rather than
                // dividing by zero.
                float amount = i == 0 && action.m_duration > 0f ? Mathf.Clamp01(action.m_time / action.m_duration) : 0f;
                Image ring = RingOf(element);
                ring.fillAmount = amount;
                // The shade over the cell empties as the ring fills.
                Image artist = ((Component)ring.transform.parent.parent).GetComponent<Image>();
                artist.fillAmount = 1f - amount;

                GameObject layer = ring.transform.parent.parent.gameObject;
                if (!layer.activeSelf) layer.SetActive(true);
                Still.Add(ring);
            }

            // Rings shown last pass but not this one have lost their action, so their whole layer
            // is hidden.
            if (previous != null)
            {
                foreach (Image ring in previous)
                {
                    if (ring != null && !Still.Contains(ring)) ring.transform.parent.parent.gameObject.SetActive(false);
                }

                // Give the old list back to the dictionary rather than
                // replacing it, so the steady state stops allocating.
                previous.Clear();
                previous.AddRange(Still);
            }
            else if (Still.Count > 0)
            {
                Shown[grid] = new List<Image>(Still);
            }

            // Still is shared between calls, so it is left empty for the next grid.
            Still.Clear();
        }

        private static InventoryElement ElementAt(InventoryGrid grid, Vector2i pos)
        {
            List<InventoryElement> elements = grid.m_elements;
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i] != null && elements[i].Position.x == pos.x && elements[i].Position.y == pos.y) return elements[i];
            }

            return null;
        }

        /// <summary>
        /// A shade over the cell with a track and a ring going round it,
        /// made once per cell and reused after that.
        /// </summary>
        private static Image RingOf(InventoryElement element)
        {
            Transform existing = element.transform.Find(ChildName);
            // Relies on the layer, track, fill order built below; children must not be reordered.
            if (existing != null) return existing.GetChild(0).GetChild(0).GetComponent<Image>();

            GameObject layer = new GameObject(ChildName, typeof(RectTransform));
            RectTransform layerRect = (RectTransform)layer.transform;
            layerRect.SetParent(element.transform, false);
            layerRect.anchorMin = Vector2.zero;
            layerRect.anchorMax = Vector2.one;
            // Over the cell's interior, not past its edge.
            layerRect.offsetMin = new Vector2(2f, 2f);
            layerRect.offsetMax = new Vector2(-2f, -2f);

            Image shade = layer.AddComponent<Image>();
            shade.color = ShadeColor;
            shade.raycastTarget = false;
            shade.type = Image.Type.Filled;
            shade.fillMethod = Image.FillMethod.Radial360;
            shade.fillOrigin = (int)Image.Origin360.Top;
            // Counter-clockwise from the top while the ring goes clockwise, so the shade shrinks
            // back the way the ring grows.
            shade.fillClockwise = false;
            shade.fillAmount = 1f;

            GameObject track = new GameObject("Track", typeof(RectTransform));
            RectTransform trackRect = (RectTransform)track.transform;
            trackRect.SetParent(layerRect, false);
            trackRect.anchorMin = Vector2.zero;
            trackRect.anchorMax = Vector2.one;
            trackRect.offsetMin = new Vector2(3f, 3f);
            trackRect.offsetMax = new Vector2(-3f, -3f);

            Image trackImage = track.AddComponent<Image>();
            trackImage.sprite = Ring(true);
            trackImage.color = TrackColor;
            trackImage.raycastTarget = false;

            GameObject ringObject = new GameObject("Fill", typeof(RectTransform));
            RectTransform ringRect = (RectTransform)ringObject.transform;
            ringRect.SetParent(trackRect, false);
            ringRect.anchorMin = Vector2.zero;
            ringRect.anchorMax = Vector2.one;
            ringRect.offsetMin = Vector2.zero;
            ringRect.offsetMax = Vector2.zero;

            Image ring = ringObject.AddComponent<Image>();
            ring.sprite = Ring(false);
            ring.color = RingColor;
            ring.raycastTarget = false;
            ring.type = Image.Type.Filled;
            ring.fillMethod = Image.FillMethod.Radial360;
            ring.fillOrigin = (int)Image.Origin360.Top;
            ring.fillClockwise = true;
            ring.fillAmount = 0f;

            // Last child, so the cell's own images don't cover it.
            layer.transform.SetAsLastSibling();
            return ring;
        }
    }
}
