/*
 * Builds one drop-down list over a host rect. Show closes any open list, lays a transparent layer
 * over the whole host that closes the list when clicked, and places a scrollable panel below the
 * field, or above it if there is no room. Each option row is a FrostSelectable that closes the
 * list and passes its index to the caller's callback. The static _open field holds the one live
 * list that Close and Show share.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// Drop-down list for the settings pane — parchment panel at the field, scrollable,
    /// closes on outside click.
    /// </summary>
    internal static class ChoicePopup
    {
        private static GameObject _open;

        internal static void Close()
        {
            if (_open != null) UnityEngine.Object.Destroy(_open);
            _open = null;
        }

        internal static void Show(RectTransform field, RectTransform host, IList<string> options,
            int current, Action<int> pick)
        {
            Close();
            var root = Ui.Stretch(Ui.Rect("JALVATOR_ChoicePopup", host), 0, 0, 0, 0);
            // Clear but raycast-enabled, so a click anywhere outside the panel reaches
            // ClickCatcher instead of the widgets beneath.
            Ui.Image(root, Sprites.Pixel, Palette.Clear, raycast: true);   // catches the outside-click
            var catcher = root.gameObject.AddComponent<ClickCatcher>();
            catcher.Clicked = Close;
            _open = root.gameObject;

            const float rowH = 38f;
            // At most nine rows show at once. The extra 16 matches the viewport's 8-unit inset at
            // top and bottom, so three options give 3 * 38 + 16 = 130.
            int shown = Mathf.Min(options.Count, 9);
            float width = Mathf.Max(field.rect.width, 240f);
            float height = shown * rowH + 16f;

            var corners = new Vector3[4];
            field.GetWorldCorners(corners);
            // GetWorldCorners puts bottom-left at index 0 and top-left at index 1. Both are
            // converted to host-local space.
            var bottomLeft = (Vector2)host.InverseTransformPoint(corners[0]);
            var topLeft = (Vector2)host.InverseTransformPoint(corners[1]);

            float top = bottomLeft.y - 4f;                       // default: below the field
            // With the top-left pivot, top is the panel's upper edge. If the panel would end
            // within 20 units of the host's bottom, it flips so its lower edge sits 4 units above
            // the field.
            if (top - height < host.rect.yMin + 20f) top = topLeft.y + 4f + height;   // else above

            var panel = Ui.Rect("Panel", root);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0, 1f);
            // The anchors sit at the centre of the root, which fills the host, so host-local
            // points are shifted by the host rect's centre.
            panel.anchoredPosition = new Vector2(bottomLeft.x - host.rect.center.x, top - host.rect.center.y);
            panel.sizeDelta = new Vector2(width, height);
            Skin.LeatherPane(panel);

            // viewport clips, content scrolls
            var viewport = Ui.Stretch(Ui.Rect("Viewport", panel), 8, 8, 8, 8);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Ui.Rect("Content", viewport);
            content.anchorMin = new Vector2(0, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Content is as tall as every option, not just the visible nine, which gives the
            // ScrollRect the full range to scroll.
            content.sizeDelta = new Vector2(0, options.Count * rowH);

            var scroll = panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            Widgets.Scrollbar(scroll, -2f, false);

            FrostSelectable select = null;
            for (int i = 0; i < options.Count; i++)
            {
                // A per-iteration copy, so each click lambda reports its own row instead of the
                // loop variable's final value.
                int index = i;
                bool sel = i == current;
                var row = Ui.Rect("Option " + i, content);
                row.anchorMin = new Vector2(0, 1f);
                row.anchorMax = new Vector2(1f, 1f);
                row.pivot = new Vector2(0.5f, 1f);
                row.anchoredPosition = new Vector2(0, -i * rowH);
                row.sizeDelta = new Vector2(0, rowH);
                Color tint = sel ? Skin.WoodTint : Palette.Clear;
                var bkg = Skin.Tex(row, "item_bkg", tint, raycast: true, fallback: Sprites.Rounded,
                    fallbackColor: (Color?)(sel ? Palette.AccentDeep : Palette.Clear));
                var label = Ui.Label("Text", row, options[i], Fonts.BodyMedium, 18f,
                    sel ? Palette.Accent : Palette.Ink, TextAlignmentOptions.Left);
                Ui.Stretch(label.rectTransform, 16f, 10f, 0, 0);
                var item = row.gameObject.AddComponent<FrostSelectable>();
                item.targetGraphic = bkg;
                item.Fill = bkg;
                item.Label = label;
                // If the background got the item_bkg sprite, the row uses the wood tint with a
                // brown hover. Otherwise it uses the accent or clear fill with the field hover
                // colour.
                item.FillNormal = bkg.sprite != null && bkg.sprite.name == "item_bkg" ? tint
                    : (sel ? Palette.AccentDeep : Palette.Clear);
                item.FillHot = bkg.sprite != null && bkg.sprite.name == "item_bkg" ? new Color(0.50f, 0.42f, 0.35f, 1f)
                    : Widgets.FieldHot;
                item.LabelNormal = sel ? Palette.Accent : Palette.Ink;
                item.LabelHot = Color.white;
                item.Clicked = () => { Close(); pick(index); };
                item.Apply(false);
                if (sel) select = item;
            }

            // scroll so the current pick is in view
            if (current >= shown)
            {
                // Puts the current row near mid-view, capped at the last page. With 20 options and
                // current 15, max is 11 * 38 = 418 and (15 - 4) * 38 = 418.
                float max = options.Count * rowH - shown * rowH;
                content.anchoredPosition = new Vector2(0, Mathf.Min(max, (current - shown / 2) * rowH));
            }
            // Only a gamepad gets focus on the current row.
            if (select != null && ZInput.IsGamepadActive()) select.Select();
        }

        private sealed class ClickCatcher : MonoBehaviour, IPointerClickHandler
        {
            internal Action Clicked;

            public void OnPointerClick(PointerEventData eventData)
            {
                Clicked?.Invoke();
            }
        }
    }
}
