/*
 * Draws a ruler on the large map from the player to the cursor or gamepad crosshair, with end
 * dots, distance ticks and a metre or kilometre label. Ensure builds one masked layer under the
 * large map image and clears stale roots. Build creates the line, dots and label once, while ticks
 * are created lazily and reused. Each LateUpdate decides visibility from the held key or the
 * gamepad right-stick toggle. It then maps the player's world position into the layer's local
 * space through the image's uvRect and lays out the line, ticks and label.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Look;
using Object = UnityEngine.Object;

namespace JALVATOR.PerfectUI
{
    // Ruled line from the player to the map cursor, held while the ruler key is down (MapCursorDistance).
    // A child of Minimap's large map image: the line clips to the map, while its text rides above it.
    internal sealed class MapDistance : MonoBehaviour
    {
        /// <summary>
        /// Ensure uses this name to find and replace a root left under the map image.
        /// </summary>
        private const string RootName = "JALVATOR_PerfectUI_MapRuler";
        private static readonly Color Amber = new Color(0.98f, 0.68f, 0.24f, 0.95f);
        /// <summary>
        /// Sizes in layer units: line thickness, dot diameter, short tick length and the minimum
        /// spacing between ticks.
        /// </summary>
        private const float Line = 2.5f, Dot = 9f, Tick = 9f, MinTickGap = 9f;
        private const int MaxTicks = 80;

        private static MapDistance _instance;

        private RectTransform _layer, _line, _from, _to, _label;
        private TMP_Text _text;
        private readonly List<RectTransform> _ticks = new List<RectTransform>();
        /// <summary>
        /// Last rounded metre value written; the text is reformatted only when it changes.
        /// </summary>
        private int _shown = -1;
        /// <summary>
        /// Mirrors the last Show call, so repeated hides or shows do no work.
        /// </summary>
        private bool _on;
        /// <summary>
        /// Gamepad toggle state, reset whenever the large map is not open.
        /// </summary>
        private bool _padOn;

        internal static void Ensure()
        {
            if (_instance != null || !ModConfig.MapCursorDistance.Value) return;
            Minimap map = Minimap.instance;
            if (map == null || map.m_mapImageLarge == null) return;
            Transform parent = map.m_mapImageLarge.transform;
            Transform old = parent.Find(RootName);
            // Destroyed immediately so the old root is gone before the new one with the same name
            // is added this frame.
            if (old != null) DestroyImmediate(old.gameObject);

            // Leftovers directly under largeRoot: the root once sat there, and DestroyImmediate above can
            // only reach the image the root now lives under.
            foreach (Transform child in map.m_largeRoot.transform)
                if (child.name == "JALVATOR_PerfectUI_MapDistance") Destroy(child.gameObject);

            // Stretched over the large map image; the RectMask2D clips the ruler to it.
            RectTransform layer = Ui.Stretch(Ui.Rect(RootName, parent), 0f, 0f, 0f, 0f);
            layer.gameObject.AddComponent<RectMask2D>();
            _instance = layer.gameObject.AddComponent<MapDistance>();
            _instance.Build(layer);
        }

        internal static void Remove()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private void OnDestroy() { if (_instance == this) _instance = null; }

        private void Build(RectTransform layer)
        {
            _layer = layer;
            _line = Ui.Rect("Line", layer);
            // Anchored at the layer's pivot, so anchoredPosition uses the same pivot-relative
            // space that ScreenPointToLocalPointInRectangle returns.
            _line.anchorMin = _line.anchorMax = layer.pivot;
            // A left-middle pivot makes the bar grow from the start point and rotate about it.
            _line.pivot = new Vector2(0f, 0.5f);
            Image bar = Ui.Image(_line, Sprites.Pixel, Amber);
            bar.raycastTarget = false;
            bar.gameObject.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.7f);

            _from = Mark("From", Dot);
            _to = Mark("To", Dot);

            _label = Ui.Rect("Distance", layer);
            _label.anchorMin = _label.anchorMax = layer.pivot;
            // A bottom-centre pivot places the text above the point it is anchored to.
            _label.pivot = new Vector2(0.5f, 0f);
            _label.sizeDelta = new Vector2(160f, 24f);
            _text = Ui.Label("Text", _label, "", Fonts.Heading, 18f, Palette.Ink, TextAlignmentOptions.Bottom);
            Ui.Stretch(_text.rectTransform, 0f, 0f, 0f, 0f);
            _text.overflowMode = TextOverflowModes.Overflow;
            Windows.WindowKit.Shadowed(_text);
            // Starts hidden until a frame asks for the ruler.
            Show(false);
        }

        private RectTransform Mark(string name, float size)
        {
            RectTransform rt = Ui.Rect(name, _layer);
            rt.anchorMin = rt.anchorMax = _layer.pivot;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            Image dot = Ui.Image(rt, Sprites.Circle, Amber);
            dot.raycastTarget = false;
            rt.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.75f);
            return rt;
        }

        private void LateUpdate()
        {
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            bool pad = ModConfig.GamepadControls.Value && ZInput.IsGamepadActive();
            // Closing the large map resets the toggle, so reopening starts with the ruler off.
            if (map == null || map.m_mode != Minimap.MapMode.Large) _padOn = false;
            else if (pad && ZInput.GetButtonDown("JoyRStick")) _padOn = !_padOn;
            if (!ModConfig.MapCursorDistance.Value || map == null || player == null
                || map.m_mode != Minimap.MapMode.Large
                || !(pad ? _padOn : Held(ModConfig.MapRulerKey.Value)))
            {
                Show(false);
                return;
            }

            RawImage img = map.m_mapImageLarge;
            RectTransform rt = (RectTransform)img.transform;
            Canvas canvas = img.canvas;
            // Overlay canvases take a null camera in RectTransformUtility calls.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // With a gamepad the crosshair's screen position is the end point; otherwise the
            // pointer is.
            Vector2 screen = pad && map.m_gamepadCrosshair != null
                ? RectTransformUtility.WorldToScreenPoint(cam, map.m_gamepadCrosshair.position)
                : (Vector2)ZInput.pointerPosition;
            // An end point outside the map image hides the ruler instead of drawing to a spot off
            // the map.
            if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screen, cam)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_layer, screen, cam, out Vector2 localEnd))
            {
                Show(false);
                return;
            }

            Vector3 world = map.ScreenToWorldPoint(screen);
            Vector3 from = player.transform.position;
            // Horizontal distance only, so height is ignored: dx 300 and dz 400 give 500 m.
            float dx = world.x - from.x, dz = world.z - from.z;
            float metres = Mathf.Sqrt(dx * dx + dz * dz);

            map.WorldToMapPoint(from, out float mx, out float my);
            Rect uv = img.uvRect;
            // Maps the map coordinate onto the visible part of the image. Example: mx 0.5 with uv
            // xMin 0.4 and width 0.2 gives 0.5, the middle of the image.
            Vector2 fromNorm = new Vector2((mx - uv.xMin) / uv.width, (my - uv.yMin) / uv.height);
            Vector2 fromLocal = Rect.NormalizedToPoint(rt.rect, fromNorm);
            // Goes through world space so the start point ends up in the layer's own local space,
            // even if the layer's pivot differs from the image's.
            Vector2 localStart = (Vector2)_layer.InverseTransformPoint(rt.TransformPoint(fromLocal));

            Vector2 d = localEnd - localStart;
            float length = d.magnitude;
            _line.anchoredPosition = localStart;
            _line.sizeDelta = new Vector2(length, Line);
            // Rotating about the left pivot lays the bar from the start point toward the end
            // point.
            _line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            _from.anchoredPosition = localStart;
            _to.anchoredPosition = localEnd;

            // A tick every 100 m, or every 1000 m where 100 m would crowd; MaxTicks caps the count.
            Ticks(localStart, d, length, metres);

            // At 1000 m and above, one decimal in kilometres is shown: 1549 m becomes 1.5.
            int m = Mathf.RoundToInt(metres);
            if (m != _shown)
            {
                _shown = m;
                // Translated metre and kilometre formats.
                _text.text = m >= 1000 ? string.Format(Translations.Get(Translations.Key.UnitKm), (m / 1000f).ToString("0.0"))
                    : string.Format(Translations.Get(Translations.Key.UnitM), m);
            }
            // The label sits 12 units above the end dot.
            _label.anchoredPosition = localEnd + new Vector2(0f, 12f);
            Show(true);
        }

        private void Ticks(Vector2 start, Vector2 d, float length, float metres)
        {
            int n = 0;
            if (metres > 1f && length > 1f)
            {
                float pixelPerMetre = length / metres;
                // Example: 300 px for 1500 m gives 0.2 px/m, and 100 m spans 20 px, so the step is
                // 100. For 10000 m in 300 px, 100 m spans 3 px, so the step becomes 1000.
                float step = 100f * pixelPerMetre >= MinTickGap ? 100f : 1000f;
                // If even 1000 m is narrower than MinTickGap, no ticks are drawn.
                if (step * pixelPerMetre >= MinTickGap)
                {
                    Vector2 unit = d / length;
                    float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                    // Stops a quarter step short of the end, so no tick lands on the end dot. For
                    // 1500 m with a 100 m step, ticks run from 100 to 1400, which is 14 ticks.
                    for (float m = step; m < metres - step * 0.25f && n < MaxTicks; m += step)
                    {
                        // Ticks are created only when more are needed than exist; existing ones
                        // are reused.
                        if (n == _ticks.Count)
                        {
                            RectTransform rt = Ui.Rect("Tick", _layer);
                            rt.anchorMin = rt.anchorMax = _layer.pivot;
                            rt.pivot = new Vector2(0.5f, 0.5f);
                            Ui.Image(rt, Sprites.Pixel, Amber).raycastTarget = false;
                            _ticks.Add(rt);
                        }
                        RectTransform tr = _ticks[n++];
                        // Kilometre marks are longer, and with a 1000 m step every tick is long.
                        bool longTick = Mathf.Approximately(m % 1000f, 0f) || step >= 1000f;
                        tr.sizeDelta = new Vector2(2f, longTick ? Tick * 1.5f : Tick);
                        tr.anchoredPosition = start + unit * (m * pixelPerMetre);
                        tr.localRotation = Quaternion.Euler(0f, 0f, angle);
                        if (!tr.gameObject.activeSelf) tr.gameObject.SetActive(true);
                    }
                }
            }
            // Ticks left over from a longer ruler are hidden, not destroyed.
            for (int i = n; i < _ticks.Count; i++)
                if (_ticks[i].gameObject.activeSelf) _ticks[i].gameObject.SetActive(false);
        }

        private void Show(bool on)
        {
            // Besides _on, this also re-applies when the line's active state disagrees with it.
            if (_on == on && _line != null && _line.gameObject.activeSelf == on) return;
            _on = on;
            // Hiding takes the ticks along; showing leaves them to Ticks.
            foreach (Transform child in _layer)
                if (child.gameObject.activeSelf != on && (!on || child.name != "Tick"))
                    child.gameObject.SetActive(on);
        }

        // Defective bindings never hold: a hold of a missing key must not look like a key held.
        private static bool Held(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None) return false;
            try
            {
                // GetKey, not GetKeyDown: it is true on every frame the key stays down, so the
                // ruler shows for the whole hold.
                if (!ZInput.GetKey(key.MainKey, false)) return false;
                foreach (KeyCode modifier in key.Modifiers) if (!ZInput.GetKey(modifier, false)) return false;
                return true;
            }
            catch { return false; }
        }
    }
}
