/*
 * Draws small glyph sprites in code and caches each one in Made under its fixed name. Each glyph
 * is a test on a point in 0..1 sprite space. Polyline tests distance to line segments, Filled
 * takes a yes/no shape, and Shaded adds grey shading to a yes/no shape. Every rasterizer takes 4x4
 * samples inside each pixel and uses the fraction that land inside as alpha. Row 0 of the texture
 * is the bottom, so y grows upward.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Small glyphs drawn in code rather than loaded from files.
    ///
    /// Rendered with 4x4 supersampling, white RGB with coverage as alpha, and cached by name.
    /// </summary>
    internal static class Shapes
    {
        /// <summary>
        /// A cached sprite is reused only while it is not null by Unity's equality, so a destroyed
        /// sprite is drawn again under the same name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        internal static Sprite Chevron
        {
            get
            {
                // Two strokes meet at the low middle point (0.50, 0.34), so the chevron points
                // down. A half width of 0.075 gives a stroke about 0.15 of the sprite wide,
                // roughly 4.8 pixels at 32.
                return Polyline("JALVATOR_PerfectUI_Chevron", 0.075f, new Vector2(0.18f, 0.66f), new Vector2(0.50f, 0.34f), new Vector2(0.82f, 0.66f));
            }
        }

        internal static Sprite Check
        {
            get
            {
                // A short stroke runs down to (0.40, 0.28), then a longer one runs up to the
                // right.
                return Polyline("JALVATOR_PerfectUI_Check", 0.085f, new Vector2(0.17f, 0.52f), new Vector2(0.40f, 0.28f), new Vector2(0.83f, 0.74f));
            }
        }

        /// <summary>A push pin tilted by 30 degrees: head, body, shoulder and a thin needle.</summary>
        internal static Sprite Pin
        {
            get
            {
                return Filled("JALVATOR_PerfectUI_Pin", delegate (Vector2 p) {
                    Vector2 pp = p - new Vector2(0.5f, 0.5f);
                    // The sample point is turned about the centre by 0.5236 rad, so the upright
                    // tests below, written against u, give a tilted pin.
                    Vector2 u = new Vector2(pp.x * Mathf.Cos(0.5236f) - pp.y * Mathf.Sin(0.5236f), pp.x * Mathf.Sin(0.5236f) + pp.y * Mathf.Cos(0.5236f)) + new Vector2(0.5f, 0.5f);
                    bool mouth = u.y >= 0.80f && u.y <= 0.90f && Mathf.Abs(u.x - 0.5f) <= 0.17f;
                    // The foot widens linearly from 0.08 at u.y 0.58 to 0.12 at 0.8, and
                    // InverseLerp clamps outside that range. For example, u.y = 0.69 gives 0.10.
                    float band = Mathf.Lerp(0.08f, 0.12f, Mathf.InverseLerp(0.58f, 0.8f, u.y));
                    bool foot = u.y >= 0.58f && u.y <= 0.80f && Mathf.Abs(u.x - 0.5f) <= band;
                    bool shoulder = u.y >= 0.50f && u.y <= 0.58f && Mathf.Abs(u.x - 0.5f) <= 0.22f;
                    // The needle's half width goes from 0.025 at its tip (u.y 0.1) to 0.04 where
                    // it meets the shoulder.
                    bool handle = u.y >= 0.10f && u.y <= 0.50f && Mathf.Abs(u.x - 0.5f) <= 0.025f + 0.015f * Mathf.InverseLerp(0.1f, 0.5f, u.y);
                    return mouth || foot || shoulder || handle;
                });
            }
        }

        internal static Sprite Calculator
        {
            get
            {
                return Filled("JALVATOR_PerfectUI_Calculator", delegate (Vector2 p)
                {
                    float px = Mathf.Clamp(p.x, 0.28f, 0.72f);
                    float py = Mathf.Clamp(p.y, 0.16f, 0.84f);
                    // Clamping p into the inner rectangle and keeping points within 0.08 of it
                    // gives a rectangle with corners rounded by radius 0.08 and outer edges at
                    // 0.2..0.8 and 0.08..0.92.
                    if (p.x < 0.2f || p.x > 0.8f || p.y < 0.08f || p.y > 0.92f || Vector2.Distance(p, new Vector2(px, py)) > 0.08f) return false;
                    // Cuts out the display window near the top.
                    if (p.x > 0.3f && p.x < 0.7f && p.y > 0.66f && p.y < 0.82f) return false;
                    for (int col = 0; col < 3; col++)
                        for (int row = 0; row < 3; row++)
                        {
                            // Nine keys, each 0.1 square, are cut out. Columns start at 0.30, 0.44
                            // and 0.58, and rows at 0.16, 0.31 and 0.46, so the grid ends at 0.68
                            // across and 0.56 up.
                            float gx = 0.3f + col * 0.14f, gy = 0.16f + row * 0.15f;
                            if (p.x > gx && p.x < gx + 0.1f && p.y > gy && p.y < gy + 0.1f) return false;
                        }
                    return true;
                });
            }
        }

        /// <summary>
        /// A funnel: a flat rim with rounded ends, a body tapering down to a narrow neck.
        /// </summary>
        internal static Sprite Funnel
        {
            get
            {
                return Shaded("JALVATOR_PerfectUI_Funnel", delegate(Vector2 p) {
                    float ax = Mathf.Abs(p.x - 0.5f);
                    // The rim is flat out to 0.36 from the centre, capped by circles of radius
                    // 0.065 centred halfway up its 0.70..0.83 band, which rounds both ends.
                    bool cusps = p.y >= 0.700f && p.y <= 0.830f && (ax <= 0.360f || Vector2.Distance(new Vector2(ax, p.y), new Vector2(0.360f, 0.765f)) <= 0.065f);
                    // The body narrows from 0.36 at y 0.675 to 0.075 at y 0.36. The empty band
                    // from 0.675 to 0.7 keeps it apart from the rim.
                    bool body = p.y >= 0.360f && p.y < 0.675f && ax <= Mathf.Lerp(0.075f, 0.360f, Mathf.InverseLerp(0.360f, 0.675f, p.y));
                    // The neck starts at the body's 0.075 and narrows to 0.05 at the bottom.
                    bool neck = p.y >= 0.120f && p.y < 0.360f && ax <= Mathf.Lerp(0.050f, 0.075f, Mathf.InverseLerp(0.120f, 0.360f, p.y));
                    return cusps || body || neck;
                }, delegate(Vector2 p) {
                    // A constant tone leaves the shade to the rim and light terms alone.
                    return 1f;
                });
            }
        }

        /// <summary>
        /// A glyph with coverage as alpha and a grey shade as colour: a light-to-shadow ramp
        /// from top left to bottom right, darker towards the edge, times the given tone.
        /// </summary>
        private static Sprite Shaded(string name, System.Func<Vector2, bool> inside, System.Func<Vector2, float> tone)
        {
            Sprite cached;
            if (Made.TryGetValue(name, out cached) && cached != null) return cached;
            // A 128-pixel texture with 16 samples per pixel is used, and coverage is kept as a
            // float for the edge search below.
            const int n = 128, ss = 4;
            float[] cov = new float[n * n];

            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                            if (inside(new Vector2((x + (sx + 0.5f) / ss) / n, (y + (sy + 0.5f) / ss) / n))) hits++;
                    cov[y * n + x] = hits / (float)(ss * ss);
                }
            }

            // Distance to the nearest empty pixel, capped at the reach.
            const int reach = 5;
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float c = cov[y * n + x];
                    // Pixels with no coverage are written as transparent white and skip the
                    // shading.
                    if (c <= 0f) { pixels[y * n + x] = new Color32(255, 255, 255, 0); continue; }
                    float d = reach;
                    for (int oy = -reach; oy <= reach; oy++)
                        for (int ox = -reach; ox <= reach; ox++)
                        {
                            int nx = x + ox, ny = y + oy;
                            // A neighbour counts as empty when it is off the texture or less than
                            // half covered. The smallest offset length found becomes d, in pixels.
                            bool outside = nx < 0 || ny < 0 || nx >= n || ny >= n || cov[ny * n + nx] < 0.5f;
                            if (outside) d = Mathf.Min(d, Mathf.Sqrt(ox * ox + oy * oy));
                        }

                    // Darker at the edge, full brightness at the reach.
                    float rim = Mathf.SmoothStep(0.42f, 1f, d / reach);
                    // top-left light to bottom-right shadow.
                    float light = Mathf.Lerp(1f, 0.72f, (x / (float)n) * 0.6f + (1f - y / (float)n) * 0.4f);
                    Vector2 uv = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                    // Pixels more than 3.5 pixels from an empty one get a small 0.04 lift. Clamp01
                    // keeps the sum a valid shade.
                    float shade = Mathf.Clamp01(rim * light * tone(uv) + (d > 3.5f ? 0.04f : 0f));

                    byte v = (byte)(shade * 255f);
                    // The shade fills all three colour channels as grey, while coverage alone sets
                    // alpha.
                    pixels[y * n + x] = new Color32(v, v, v, (byte)(c * 255f));
                }
            }

            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy is released, so the pixels can no longer be
            // read back from the texture.
            tex.Apply(false, true);
            // The pivot sits at the centre, at 100 pixels per unit.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Made[name] = sprite;
            return sprite;
        }

        private static Sprite Filled(string name, System.Func<Vector2, bool> inside)
        {
            Sprite cached;
            if (Made.TryGetValue(name, out cached) && cached != null) return cached;
            const int n = 64, ss = 4;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[n * n];

            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            Vector2 p = new Vector2((x + (sx + 0.5f) / ss) / n, (y + (sy + 0.5f) / ss) / n);
                            if (inside(p)) hits++;
                        }
                    // Integer maths maps hit counts to alpha: 16 of 16 gives 255, and 8 gives 127.
                    byte a = (byte)(hits * 255 / (ss * ss));
                    pixels[y * n + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Made[name] = sprite;
            return sprite;
        }

        private static Sprite Polyline(string name, float half, params Vector2[] points)
        {
            Sprite cached;
            if (Made.TryGetValue(name, out cached) && cached != null) return cached;
            const int n = 32, ss = 4;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[n * n];

            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            Vector2 p = new Vector2((x + (sx + 0.5f) / ss) / n, (y + (sy + 0.5f) / ss) / n);
                            // A sample counts once if it lies within half of any segment. The
                            // break stops double counting where segments meet.
                            for (int i = 1; i < points.Length; i++)
                                if (Distance(p, points[i - 1], points[i]) <= half) { hits++; break; }
                        }
                    byte a = (byte)(hits * 255 / (ss * ss));
                    pixels[y * n + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Made[name] = sprite;
            return sprite;
        }

        /// <summary>Distance from p to segment ab, all in sprite UV space (no pixel rounding).</summary>
        private static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projecting p onto ab and clamping t to 0..1 keeps the nearest point on the segment,
            // so past either end the distance is to that endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

    }
}
