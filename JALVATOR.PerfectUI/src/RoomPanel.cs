/*
 * One panel, created under the pin host root by Ensure, shows the room comfort breakdown while the
 * comfort options are on and the local player is alive and in place mode. LateUpdate shows or
 * hides it each frame through its CanvasGroup alpha, moves it under the small minimap, and at most
 * every half second recomputes ComfortRoom and rewrites the text, resizing the background to fit.
 * The static _instance ties Ensure, Remove and Shown to one live component; any exception disables
 * the component after logging.
 */
using System;
using System.Globalization;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace JALVATOR.PerfectUI
{
    // Comfort breakdown for the room under the build cursor, beside the minimap - piece list
    // first, comfort level in the header.
    internal sealed class RoomPanel : MonoBehaviour
    {
        /// <summary>
        /// Fixed name so Ensure can find and replace a leftover copy under the mount.
        /// </summary>
        private const string RootName = "JALVATOR_PerfectUI_RoomComfort";
        /// <summary>
        /// Reused buffer for GetWorldCorners so Place allocates nothing per frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static RoomPanel _instance;
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();
        private RectTransform _rect;
        private TMP_Text _text;
        private CanvasGroup _group;
        /// <summary>
        /// Unscaled time at which the text may next be rebuilt.
        /// </summary>
        private float _next;

        internal static void Ensure()
        {
            if (_instance != null) return;
            RectTransform mount = Pins.PinHost.Root;
            if (mount == null) return; // hud still building
            Transform old = mount.Find(RootName);
            // DestroyImmediate removes the old panel before the new one is made under the same
            // name.
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);

            RectTransform r = Ui.Rect(RootName, mount);
            // A top-right anchor and pivot make anchoredPosition an offset from the parent's
            // top-right corner, which Place relies on.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(1f, 1f);
            Widgets.RoundedImage(r, Palette.WithAlpha(Palette.Surface, 0.78f), 6f, false);
            _instance = r.gameObject.AddComponent<RoomPanel>();
            _instance._rect = r;
            _instance._group = r.gameObject.AddComponent<CanvasGroup>();
            // The panel takes no raycasts, so it never blocks clicks on what lies beneath it.
            _instance._group.blocksRaycasts = false;
            TMP_Text text = Ui.Label("Text", r, "", Fonts.BodyMedium, 14f, Palette.Ink, TextAlignmentOptions.TopLeft, 0f);
            Ui.Stretch(text.rectTransform, 10f, 10f, 6f, 6f);
            text.richText = true;
            text.overflowMode = TextOverflowModes.Overflow;
            // No wrapping, so the preferred width follows the longest line; Fill caps it at 360.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            Material shadow = Fonts.Shadow(text.font);
            if (shadow != null) text.fontSharedMaterial = shadow;
            _instance._text = text;
            // Starts hidden; LateUpdate decides visibility from the first frame.
            _instance._group.alpha = 0f;
        }

        internal static void Remove()
        {
            if (_instance != null) { UnityEngine.Object.Destroy(_instance.gameObject); _instance = null; }
        }

        // the panel's rect while it is visible, null otherwise
        internal static RectTransform Shown { get { return _instance != null && _instance._group.alpha > 0f ? _instance._rect : null; } }

        /// <summary>
        /// Clears the static reference however the object dies, for instance with its parent, so
        /// Ensure can build a new one.
        /// </summary>
        private void OnDestroy() { if (_instance == this) _instance = null; }

        private void LateUpdate()
        {
            try
            {
                Player p = Player.m_localPlayer;
                bool visible = ModConfig.Comfort && ModConfig.RoomPanel.Value && p != null
                    && p.InPlaceMode() && !p.IsDead();
                // Hidden by alpha rather than deactivation, so LateUpdate keeps running and can
                // show it again.
                _group.alpha = visible ? 1f : 0f;
                if (!visible) return;
                Place();
                // Placement runs every frame, the rebuild only on schedule: at time 10.2 the next
                // rebuild waits until 10.7.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;
                ComfortRoom.Update(p, false);
                Fill();
            }
            catch (Exception ex) { enabled = false; PerfectUIPlugin.Log.LogError("Room comfort panel failed: " + ex); }
        }

        // top right - below the minimap when it is on screen
        private void Place()
        {
            Minimap mm = Minimap.instance;
            RectTransform map = mm != null && mm.m_smallRoot != null && mm.m_smallRoot.activeInHierarchy
                ? mm.m_smallRoot.transform as RectTransform : null;
            // With no small minimap on screen the panel sits 20 px left of and 260 px below the
            // parent's top-right corner.
            if (map == null) { _rect.anchoredPosition = new Vector2(-20f, -260f); return; }
            map.GetWorldCorners(Corners);
            // Corner 3 is the minimap's bottom-right; once in parent space it is taken relative to
            // the parent's top-right, matching the anchor, and dropped 6 px lower as a gap.
            Vector3 local = _rect.parent.InverseTransformPoint(Corners[3]);
            RectTransform parent = (RectTransform)_rect.parent;
            Vector2 pivotPos = new Vector2(parent.rect.xMax, parent.rect.yMax);
            _rect.anchoredPosition = new Vector2(local.x - pivotPos.x, local.y - pivotPos.y - 6f);
        }

        private void Fill()
        {
            _sb.Length = 0;
            // The header is the translated ComfortRoom text with {0} replaced by the total,
            // written with the invariant culture.
            _sb.Append("<color=#E8B04A><b>").Append(Translations.Get(Translations.Key.ComfortRoom).Replace("{0}", ComfortRoom.Total.ToString(CultureInfo.InvariantCulture))).Append("</b></color>");
            // The base line is always +1; shelter adds another +1 and the counted pieces only when
            // the room is sheltered, otherwise a red note replaces them.
            Line(Translations.Get(Translations.Key.ComfortBase), 1);
            if (ComfortRoom.Sheltered)
            {
                Line(Translations.Get(Translations.Key.ComfortShelter), 1);
                foreach (Piece c in ComfortRoom.Counted)
                    if (c != null) Line(Localization.instance.Localize(c.m_name), c.GetComfort());
            }
            else _sb.Append("\n<color=#F06B5C>").Append(Translations.Get(Translations.Key.ComfortNoShelter)).Append("</color>");

            _text.text = _sb.ToString();
            // The mesh is refreshed before measuring so the preferred size matches the new text.
            _text.ForceMeshUpdate();
            Vector2 pref = _text.GetPreferredValues(_text.text);
            // Padding matches the text margins: 10 + 10 across and 6 + 6 down, so the widest panel
            // is 380 px.
            _rect.sizeDelta = new Vector2(Mathf.Min(pref.x, 360f) + 20f, pref.y + 12f);
        }

        private void Line(string name, int value)
        {
            // Each line reads as the name, two spaces and the value in grey, for example "Bed
            // +1".
            _sb.Append('\n').Append(name).Append("  <color=#BDBDBD>+").Append(value.ToString(CultureInfo.InvariantCulture)).Append("</color>");
        }
    }
}
