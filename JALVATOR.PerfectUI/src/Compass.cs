/*
 * Draws a horizontal compass strip across the top of the HUD that scrolls with the camera's yaw:
 * 24 marks every 15 degrees (a cardinal letter on every third), nearby minimap pins, and the
 * distance to the pin closest to the strip centre. Ensure builds one instance under the HUD root
 * unless a child with the UIOverhaul name is already there, and Build creates the marks once. Each
 * LateUpdate fades the whole strip, then calls Pins to place pooled icons and record their x
 * positions, then positions the marks and dims any that overlap a pin through GiveWay. Pins hands
 * the closest pin to Distance, which creates its label only when first needed. Remove, or
 * destruction of the component, clears the static instance so Ensure can build again.
 */
using System.Collections.Generic;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Compass strip with yaw-mapped pins, cardinals, and proximity distance.
    /// Reads <see cref="Minimap.instance"/>.<c>m_pins</c> directly (no Reflection).
    /// </summary>
    internal sealed class Compass : MonoBehaviour
    {
        private const string RootName = "JALVATOR_PerfectUI_Compass";
        private const string UIOverhaulName = "JALVATOR_UIOverhaul_Compass";
        /// <summary>
        /// Horizontal inset in pixels on both sides of the strip; Top and Height give its vertical
        /// extent down from the HUD's top edge.
        /// </summary>
        private const float Margin = 47f;
        private const float Top = 0;
        private const float Height = 32f;
        /// <summary>
        /// Extra scale for labels and pins near the centre: a mark at 0 degrees off heading draws
        /// at 1.4x, falling off as a Gaussian of width GrowWidth degrees, so at 22 degrees the
        /// factor is 1 + 0.4 * e^-1, about 1.15.
        /// </summary>
        private const float Grow = 0.4f;
        private const float GrowWidth = 22f;
        private static Compass _instance;
        private RectTransform _strip;
        private CanvasGroup _group;
        private static Sprite _tapered;
        private const float PinSize = 22f;
        /// <summary>
        /// Pixel distance within which a mark fades out to make room for a pin icon (see GiveWay).
        /// </summary>
        private const float Clear = 30f;
        /// <summary>
        /// The distance label is hidden once the closest pin is 150 px or more from the centre, and
        /// fully opaque within 80 px.
        /// </summary>
        private const float DistanceShow = 150f;
        private const float DistanceFull = 80f;
        private RectTransform _pinLayer;
        private TextMeshProUGUI _distance;
        /// <summary>
        /// Degrees of heading that fit across the strip's full width; pixels per degree is the
        /// strip width divided by Span.
        /// </summary>
        private static float Span => ModConfig.CompassDegrees.Value;
        /// <summary>
        /// One entry per mark built in Build: its rect, its fixed bearing in degrees, its fader,
        /// and the label that grows near the centre.
        /// </summary>
        private readonly List<(RectTransform rect, float angle, CanvasGroup group, RectTransform label)> _marks =
            new List<(RectTransform, float, CanvasGroup, RectTransform)>();

        private float _shown = float.NaN;
        /// <summary>
        /// Pin icons reused across frames; entries beyond the number used in a frame are
        /// deactivated, not destroyed.
        /// </summary>
        private readonly List<Image> _pinPool = new List<Image>();
        /// <summary>
        /// Screen x of each pin drawn this frame, refilled by Pins before the marks are placed, so
        /// GiveWay sees current positions.
        /// </summary>
        private readonly List<float> _pinX = new List<float>();
        /// <summary>
        /// Last rounded metre value written to the distance text, so the string is reformatted only
        /// when it changes; -1 forces the first write.
        /// </summary>
        private int _distanceShown = -1;

        internal static void Ensure()
        {
            // Ensure can be called repeatedly; it does nothing once built or while the compass is
            // disabled in config.
            if (_instance != null || !ModConfig.Compass.Value)
            {
                return;
            }

            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null)
            {
                return;
            }

            Transform root = hud.m_rootObject.transform;
            // Yields to a compass object with the UIOverhaul name, so the two strips are not
            // stacked.
            if (root.Find(UIOverhaulName) != null)
            {
                return;
            }

            // Any leftover object with this root name is destroyed immediately, not at the end of
            // the frame, so only the new one remains.
            Transform stale = root.Find(RootName);
            if (stale != null)
            {
                Object.DestroyImmediate(stale.gameObject);
            }

            // Stretched across the top edge, 47 px in from each side and 32 px tall, hanging down
            // from the top.
            RectTransform rt = Ui.Rect(RootName, root);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(Margin, -Height);
            rt.offsetMax = new Vector2(-Margin, Top);
            _instance = rt.gameObject.AddComponent<Compass>();
            _instance.Build(rt);
        }

        /// <summary>
        /// True when this compass exists, or when an active UIOverhaul compass sits under the HUD
        /// root.
        /// </summary>
        internal static bool OnScreen
        {
            get
            {
                if (_instance != null)
                {
                    return true;
                }

                Hud h = Hud.instance;
                Transform t = h != null && h.m_rootObject != null ? h.m_rootObject.transform.Find(UIOverhaulName) : null;
                return t != null && t.gameObject.activeSelf;
            }
        }

        internal static void Remove()
        {
            if (_instance != null)
            {
                // Destroy is deferred to the end of the frame, so the static is cleared here
                // rather than waiting for OnDestroy, letting Ensure rebuild at once.
                Object.Destroy(_instance.gameObject);
            }

            _instance = null;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points at this component, so destroying an old
            // instance after a rebuild leaves the new one registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Build(RectTransform rt)
        {
            // Fader for the whole strip, driven in LateUpdate; it neither blocks raycasts nor
            // takes input.
            _group = rt.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // A 5 px accent rule along the bottom edge, drawn with the tapered sprite built in
            // code.
            RectTransform rule = Ui.Rect("Rule", rt);
            rule.anchorMin = new Vector2(0f, 0f);
            rule.anchorMax = new Vector2(1f, 0f);
            rule.pivot = new Vector2(0.5f, 0f);
            rule.sizeDelta = new Vector2(0f, 5f);
            rule.anchoredPosition = new Vector2(0f, -1f);
            Image line = Ui.Image(rule, TaperedLine, Palette.Accent);
            line.type = Image.Type.Simple;

            _strip = Ui.Stretch(Ui.Rect("Marks", rt), 0f, 0f, 0f, 0f);
            // RectMask2D clips marks and pins as they slide past the ends of the strip.
            _strip.gameObject.AddComponent<RectMask2D>();

            string[] cardinals = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // 24 steps of 15 degrees cover 0 to 345; every third step is major and indexes
            // cardinals by step / 3, so step 9 gives hour 3, SE at 135 degrees.
            for (int step = 0; step < 24; step++)
            {
                float angle = step * 15f;
                bool major = step % 3 == 0;
                int hour = step / 3;
                RectTransform mark = Ui.Rect("M" + step, _strip);
                // Anchored at bottom centre, so the x that LateUpdate sets is the offset from the
                // strip centre.
                mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0f);
                mark.pivot = new Vector2(0.5f, 0f);
                mark.sizeDelta = new Vector2(44f, Height);

                CanvasGroup g = mark.gameObject.AddComponent<CanvasGroup>();
                g.blocksRaycasts = false;

                // Only minor marks get a small tick above the rule; major marks show just their
                // letter.
                if (!major)
                {
                    RectTransform tick = Ui.Rect("Tick", mark);
                    tick.anchorMin = tick.anchorMax = new Vector2(0.5f, 0f);
                    tick.pivot = new Vector2(0.5f, 0f);
                    tick.sizeDelta = new Vector2(1.5f, 5f);
                    tick.anchoredPosition = new Vector2(0f, 3f);
                    Ui.Image(tick, Sprites.Pixel, Palette.WithAlpha(Palette.Ink, 0.75f));
                }

                string text;
                if (major)
                {
                    text = cardinals[hour];
                }
                else
                {
                    text = (step * 15).ToString();
                }

                // North takes the accent colour, the other cardinals full ink, and the degree
                // numbers 70% ink.
                Color labelColour = major && hour == 0 ? Palette.Accent : Palette.WithAlpha(Palette.Ink, major ? 1f : 0.7f);
                TextMeshProUGUI label = Ui.Label("Label", mark, text, Fonts.Heading, major ? 20f : 12f, labelColour,
                    TextAlignmentOptions.Bottom);
                Material shadow = Fonts.Shadow(label.font);
                if (shadow != null)
                {
                    label.fontSharedMaterial = shadow;
                }

                label.overflowMode = TextOverflowModes.Overflow;

                Ui.Stretch(label.rectTransform, 0f, 0f, 0f, major ? 3f : 8f);
                label.alignment = TextAlignmentOptions.CenterGeoAligned;
                // Centre pivot, so the proximity scale from LateUpdate grows the label about its
                // middle.
                label.rectTransform.pivot = new Vector2(0.5f, 0.5f);

                _marks.Add((mark, angle, g, label.rectTransform));
            }
        }

        /// <summary>
        /// Built once and cached in a static; HideAndDontSave keeps it out of the hierarchy and out
        /// of scene unloads. The truthiness check follows Unity object semantics, so a destroyed
        /// sprite is rebuilt.
        /// </summary>
        private static Sprite TaperedLine
        {
            get
            {
                if (_tapered)
                {
                    return _tapered;
                }

                Texture2D tex = new Texture2D(512, 10, TextureFormat.RGBA32, false)
                    { name = "JALVATOR.PerfectUI.compass", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                Color32[] px = new Color32[512 * 10];
                for (int x = 0; x < 512; x++)
                {
                    // d is 0 at the horizontal centre and 1 at either end; core is a Gaussian, 1
                    // at the centre and near 0 at the ends, so the line is thickest (halfWidth
                    // 6.5) and opaque in the middle and thinnest (1.2) and 45% opaque at the tips.
                    float d = Mathf.Abs(x + 0.5f - 256f) / 256f;
                    float core = Mathf.Exp(-d * d * 18f);
                    float halfWidth = Mathf.Lerp(1.2f, 6.5f, core);
                    float opacity = Mathf.Lerp(0.45f, 1f, core);
                    for (int y = 0; y < 10; y++)
                    {
                        float centre = Mathf.Abs(y + 0.5f - 5f);
                        // Anti-aliased vertical coverage: rows well inside halfWidth / 2 get 1 and
                        // the boundary row a fraction, e.g. halfWidth 6.5 with a row 3.5 from
                        // centre gives 0.25.
                        float fill = Mathf.Clamp01(halfWidth / 2f - centre + 0.5f);
                        px[y * 512 + x] = new Color32(255, 255, 255, (byte)(fill * opacity * 255));
                    }
                }

                tex.SetPixels32(px);
                // Uploads without mipmaps and marks the texture non-readable, dropping its
                // CPU-side copy.
                tex.Apply(false, true);
                _tapered = Sprite.Create(tex, new Rect(0f, 0f, 512f, 10f), new Vector2(0.5f, 0.5f), 100f);
                _tapered.name = tex.name;
                _tapered.hideFlags = HideFlags.HideAndDontSave;
                return _tapered;
            }
        }

        private void LateUpdate()
        {
            // Hidden with no local player or, when the option is set, while the inventory or the
            // large map is open.
            bool hidden = Player.m_localPlayer == null ||
                          (ModConfig.CompassHideInMenus.Value &&
                           (InventoryGui.IsVisible() ||
                            (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)));
            float alpha = hidden ? 0f : 1f;
            if (!Mathf.Approximately(_group.alpha, alpha))
            {
                // Fades at 8 alpha units per second of unscaled time (about 0.125 s for a full
                // fade), so it still animates while game time is paused.
                _group.alpha = Mathf.MoveTowards(_group.alpha, alpha, Time.unscaledDeltaTime * 8f);
            }

            if (hidden)
            {
                return;
            }

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                return;
            }

            Vector3 forward = cam.forward;
            // Yaw in degrees from the camera's horizontal forward: atan2(x, z) is 0 facing +Z and
            // 90 facing +X, the same convention as the mark angles.
            float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Pins runs first so _pinX holds this frame's pin positions before GiveWay dims the
            // marks.
            Pins(heading);
            _shown = heading;

            float half = _strip.rect.width / 2f;
            // Example: a 960 px strip with a Span of 180 gives 5.33 px per degree, so a mark 45
            // degrees right of heading sits at x = 240.
            float scale = _strip.rect.width / Span;
            foreach ((RectTransform rect, float angle, CanvasGroup group, RectTransform label) in _marks)
            {
                float diff = Mathf.DeltaAngle(heading, angle);
                // Marks up to 10 degrees past the visible half-span stay active, so they slide in
                // under the mask instead of popping in.
                bool inView = Mathf.Abs(diff) <= Span / 2f + 10f;
                if (rect.gameObject.activeSelf != inView)
                {
                    rect.gameObject.SetActive(inView);
                }

                if (!inView)
                {
                    continue;
                }

                rect.anchoredPosition = new Vector2(diff * scale, rect.anchoredPosition.y);
                // edge is 1 at the centre and 0 at the strip end; multiplied by 3 before
                // SmoothStep, it keeps marks fully opaque until they enter the outer third of each
                // half.
                float edge = Mathf.Clamp01(1f - Mathf.Abs(diff * scale) / half);
                group.alpha = Mathf.SmoothStep(0f, 1f, edge * 3f) * GiveWay(diff * scale);
                float prox = diff / GrowWidth;
                float s = 1f + Grow * Mathf.Exp(-prox * prox);
                label.localScale = new Vector3(s, s, 1f);
            }
        }

        private void Pins(float heading)
        {
            Minimap map = Minimap.instance;
            // A range of 0, pins being off, skips the loop: every pooled icon is hidden and there
            // is no closest pin.
            float range = ModConfig.CompassPins.Value ? ModConfig.CompassPinRange.Value : 0f;
            int used = 0;
            _pinX.Clear();
            float closestX = float.MaxValue;
            // closestX starts at MaxValue, so with no pins Distance computes a show of 0 and keeps
            // the label hidden.
            float closestMetres = 0f;
            if (map != null && map.m_pins != null && range > 0f && Player.m_localPlayer != null)
            {
                // The pin layer is created lazily and moved last among the strip's children, so
                // icons draw above the marks.
                if (_pinLayer == null)
                {
                    _pinLayer = Ui.Stretch(Ui.Rect("Pins", _strip), 0f, 0f, 0f, 0f);
                    _pinLayer.SetAsLastSibling();
                }

                Vector3 me = Player.m_localPlayer.transform.position;
                float half = _strip.rect.width / 2f;
                float scale = _strip.rect.width / Span;
                foreach (Minimap.PinData pin in map.m_pins)
                {
                    // Skips pins with no icon, area pins that have a world size, and event areas.
                    if (pin == null || pin.m_icon == null || pin.m_worldSize > 0f || pin.m_type == Minimap.PinType.EventArea)
                    {
                        continue;
                    }

                    int index = (int)pin.m_type;
                    // Applies the map's per-type visibility filter when the type index falls
                    // inside that array.
                    if (map.m_visibleIconTypes != null && index < map.m_visibleIconTypes.Length && !map.m_visibleIconTypes[index])
                    {
                        continue;
                    }

                    float dx = pin.m_pos.x - me.x;
                    float dz = pin.m_pos.z - me.z;
                    float metres = Mathf.Sqrt(dx * dx + dz * dz);
                    // Keeps pins within range and at least 1 m away; below that, the bearing from
                    // the player is not meaningful.
                    if (metres > range || metres < 1f)
                    {
                        continue;
                    }

                    // Bearing uses the same atan2(x, z) convention as the heading, so DeltaAngle
                    // gives a signed offset from -180 to 180.
                    float bearing = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                    float diff = Mathf.DeltaAngle(heading, bearing);
                    if (Mathf.Abs(diff) > Span / 2f)
                    {
                        continue;
                    }

                    // The pool grows only when every existing icon is already in use this frame.
                    if (used == _pinPool.Count)
                    {
                        RectTransform rt = Ui.Place(Ui.Rect("Pin", _pinLayer), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PinSize, PinSize));
                        Image pinImage = Ui.Image(rt, null, Color.white);
                        pinImage.preserveAspect = true;
                        Outline halo = rt.gameObject.AddComponent<Outline>();
                        halo.effectColor = new Color(0f, 0f, 0f, 0.9f);
                        halo.effectDistance = new Vector2(1.2f, -1.2f);
                        Shadow cast = rt.gameObject.AddComponent<Shadow>();
                        cast.effectColor = new Color(0f, 0f, 0f, 0.6f);
                        cast.effectDistance = new Vector2(1.5f, -2f);
                        _pinPool.Add(pinImage);
                    }

                    Image icon = _pinPool[used++];
                    // Sprite and active state are set only when they change, which avoids needless
                    // UI rebuilds each frame.
                    if (icon.sprite != pin.m_icon)
                    {
                        icon.sprite = pin.m_icon;
                    }

                    if (!icon.gameObject.activeSelf)
                    {
                        icon.gameObject.SetActive(true);
                    }

                    float px = diff * scale;
                    _pinX.Add(px);
                    // Closest means the smallest horizontal distance from the strip centre, not
                    // the fewest metres.
                    if (Mathf.Abs(px) < Mathf.Abs(closestX))
                    {
                        closestX = px;
                        closestMetres = metres;
                    }

                    RectTransform ir = icon.rectTransform;
                    ir.anchoredPosition = new Vector2(px, 3f);
                    // near runs from 1 at the player to 0 at range: a pin at half range is sized
                    // Lerp(0.85, 1.15, 0.5) = 1.0 before centre growth, with alpha 0.775 times the
                    // edge fade.
                    float near = 1f - metres / range;
                    float prox = diff / GrowWidth;
                    float size = Mathf.Lerp(0.85f, 1.15f, near) * (1f + Grow * Mathf.Exp(-prox * prox));
                    ir.localScale = new Vector3(size, size, 1f);
                    float vis = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - Mathf.Abs(px) / half) * 3f);
                    icon.color = new Color(1f, 0.97f, 0.9f, vis * Mathf.Lerp(0.55f, 1f, near));
                }
            }

            // Hides the pool entries not used this frame.
            for (int i = used; i < _pinPool.Count; i++)
            {
                if (_pinPool[i].gameObject.activeSelf)
                {
                    _pinPool[i].gameObject.SetActive(false);
                }
            }

            Distance(closestX, closestMetres);
        }

        private void Distance(float x, float metres)
        {
            // 0 at 150 px or more from the centre, 1 within 80 px, smoothed in between: x = 115
            // gives (150 - 115) / 70 = 0.5, and SmoothStep(0.5) = 0.5. Inside 80 px the ratio
            // passes 1 and SmoothStep clamps it.
            float show = Mathf.Abs(x) >= DistanceShow ? 0f : Mathf.SmoothStep(0f, 1f, (DistanceShow - Mathf.Abs(x)) / (DistanceShow - DistanceFull));
            if (_distance == null)
            {
                if (show <= 0f)
                {
                    return;
                }

                // Parented to the compass root, anchored at its bottom centre and hanging below
                // it, so the x from Pins lines it up under the pin.
                _distance = Ui.Label("PinDistance", transform, "", Fonts.Heading, 14f, Palette.Ink,
                    TextAlignmentOptions.Top);
                Material shadow = Fonts.Shadow(_distance.font);
                if (shadow != null)
                {
                    _distance.fontSharedMaterial = shadow;
                }

                _distance.overflowMode = TextOverflowModes.Overflow;
                RectTransform rt = _distance.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(120f, 18f);
            }

            bool active = show > 0f;
            if (_distance.gameObject.activeSelf != active)
            {
                _distance.gameObject.SetActive(active);
            }

            if (!active)
            {
                return;
            }

            int rounded = Mathf.RoundToInt(metres);
            if (rounded != _distanceShown)
            {
                _distanceShown = rounded;
                // The UnitM translation is used as a format string that receives the rounded
                // metres.
                _distance.text = string.Format(Translations.Get(Translations.Key.UnitM), rounded);
            }

            _distance.rectTransform.anchoredPosition = new Vector2(x, -3f);
            _distance.alpha = show;
        }

        /// <summary>
        /// Alpha multiplier for a mark at x: 1 when no pin is within Clear (30 px), falling
        /// smoothly toward 0 as the nearest pin reaches the mark; a pin 15 px away gives
        /// SmoothStep(0.5) = 0.5. With no pins, nearest stays MaxValue and the result is 1.
        /// </summary>
        private float GiveWay(float x)
        {
            float nearest = float.MaxValue;
            foreach (float pin in _pinX)
            {
                nearest = Mathf.Min(nearest, Mathf.Abs(pin - x));
            }

            return nearest >= Clear ? 1f : Mathf.SmoothStep(0f, 1f, nearest / Clear);
        }
    }
}
