using System;
using UnityEngine;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// Vector-style shapes rasterised on first use so every silhouette is
    /// antialiased. Unity's UI shader keeps the edge at any scale and the sprite
    /// border keeps the 9-slice corners round rather than stretched.
    /// </summary>
    internal static class Sprites
    {
        static Sprite _rounded, _pill, _circle, _ring, _fadeUp, _fadeDown, _pixel, _play;
        static Sprite _arc, _thickRing, _orbShade, _orbGloss;
        static Sprite _ironRing, _ironStud, _ironBar, _liquid;
        static Sprite _hexFrame, _hexFill, _diamondFrame, _diamondFill, _knotwork, _thinRing;
        static Sprite _diamondEdge, _squareEdge;
        const int SlantW = 96, SlantH = 24, Skew = SlantH;
        internal const float SlantPixels = Skew;
        static readonly Sprite[] Slants = new Sprite[6];
        static Sprite _roundedOutline;

        internal static Sprite Pill    => _pill    ? _pill    : (_pill    = RoundedRect(64, 31.5f));
        internal static Sprite Rounded => _rounded ? _rounded : (_rounded = RoundedRect(64, 12));
        internal static Sprite Circle  => _circle  ? _circle  : (_circle  = Disc(128, 0));
        internal static Sprite Ring    => _ring    ? _ring    : (_ring    = Disc(128, 6));
        internal static Sprite ThickRing => _thickRing ? _thickRing : (_thickRing = Disc(128, 16));
        internal static Sprite FadeUp  => _fadeUp  ? _fadeUp  : (_fadeUp  = Gradient(64, true));
        internal static Sprite FadeDown=> _fadeDown? _fadeDown: (_fadeDown= Gradient(64, false));
        /// <summary>
        /// This is a 4x4 opaque white texture with no border, meant to be tinted and stretched into
        /// any solid rectangle.
        /// </summary>
        internal static Sprite Pixel   => _pixel   ? _pixel   : (_pixel   = Make(Solid(4), Vector4.zero));
        internal static Sprite Play    => _play    ? _play    : (_play    = Triangle(128));
        internal static Sprite Arc     => _arc     ? _arc     : (_arc     = CometRing(128, 14));
        internal static Sprite OrbShade=> _orbShade? _orbShade: (_orbShade= Shade(128));
        internal static Sprite OrbGloss=> _orbGloss? _orbGloss: (_orbGloss= Gloss(128));

        internal static Sprite SlantFill(bool back) => Cached(back ? 1 : 0, () => Slant(outline: false, back));
        internal static Sprite SlantFrame(bool back) => Cached(back ? 3 : 2, () => Slant(outline: true, back));
        internal static Sprite SlantTick(bool back) => Cached(back ? 5 : 4, () => Tick(back));

        /// <summary>
        /// Unity's implicit bool is false for a destroyed sprite as well as for null, so a sprite
        /// destroyed elsewhere is rebuilt on its next use instead of handing back a dead reference.
        /// The index layout is fill 0/1, frame 2/3, tick 4/5, with the odd index for the
        /// back-leaning variant, so Slants must keep exactly six slots.
        /// </summary>
        static Sprite Cached(int i, Func<Sprite> make) => Slants[i] ? Slants[i] : (Slants[i] = make());

        static bool InSlant(float x, float y, float inset, bool back)
        {
            if (back) x = SlantW - x;
            // A parallelogram slanted at 45 degrees, set in by the border so the
            // frame and the fill share one shape and the zoom lands the same on
            // both. The edge lifts 24 pixels over the 24 up, so the spine keeps a
            // constant width: a rug, not a hanging tab.
            const float run = SlantH;
            // Since a * run is just y, the left edge sits at x = y and the right edge at SlantW -
            // run + y. At y = 12 with no inset that gives 12 and 84, a 72-pixel span on every row.
            // The inset is scaled by 1.41 (about the square root of two) so the border is measured
            // square to the 45-degree edge, not along the row.
            float a = y / run, left = a * run + inset * 1.41f, right = (SlantW - run + run * a) - inset * 1.41f;
            return y >= inset && y <= run - inset && x >= left && x <= right;
        }

        static Sprite Slant(bool outline, bool back)
        {
            var tex = NewTexture(SlantW, SlantH);
            var px = new Color32[SlantW * SlantH];
            const int samples = 4;
            for (int y = 0; y < SlantH; y++)
            for (int x = 0; x < SlantW; x++)
            {
                float c = 0;
                // Each pixel is softened over a small lattice so the cut edge
                // reads as drawn rather than stepped.
                for (int sy = 0; sy < samples; sy++)
                for (int sx = 0; sx < samples; sx++)
                {
                    // The sample offsets are 0.125, 0.375, 0.625 and 0.875 of a pixel, a 4x4 grid
                    // centred inside the texel. Coverage therefore steps in sixteenths.
                    float fx = x + (sx + 0.5f) / samples, fy = y + (sy + 0.5f) / samples;
                    bool inside = InSlant(fx, fy, 0, back);
                    // The frame is the set of points inside the shape but outside the same shape
                    // inset by 2. This makes the frame a 2-pixel band that follows the fill's
                    // outline exactly.
                    if (outline ? inside && !InSlant(fx, fy, 2, back) : inside) c++;
                }
                c /= samples * samples;
                px[y * SlantW + x] = new Color32(255, 255, 255, (byte)(c * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // The left and right borders of 27 pixels (Skew + 3) cover the whole 24-pixel lean
            // plus a small margin. Only the straight middle stretches, so the slanted ends keep
            // their angle at any width.
            return Make(tex, new Vector4(Skew + 3, 0, Skew + 3, 0));
        }

        // The active marker: a single slash spanning the pitch of the lean.
        // Neighbours of the same lean join into one continuous line, which is
        // what reads as a drawn diagonal rather than separate segments.
        static Sprite Tick(bool back)
        {
            var tex = NewTexture(32, SlantH);
            // Repeat is set after NewTexture on purpose, since NewTexture sets Clamp. The wrapped
            // sampling is what lets neighbouring ticks meet.
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[tex.width * tex.height];
            for (int y = 0; y < SlantH; y++)
            for (int x = 0; x < tex.width; x++)
            {
                // The leaned cell's left margin, here mapped onto a wrapped axis
                // so the row below enters at the same pitch behind it and the two
                // merge into one drawn line across the gap.
                float edge = (back ? -(y + 0.5f) : y + 0.5f);
                // Mathf.Repeat folds the distance from the slash into [0, 32), so with Repeat wrap
                // mode the line leaves one edge and re-enters at the opposite one. This lets tiled
                // copies join up into a single line.
                float d = Mathf.Repeat(x + 0.5f - edge, tex.width);
                float offset = Mathf.Abs(d - tex.width / 2f);
                float dist = Mathf.Min(offset, tex.width - offset) > tex.width / 2f ? 0f : offset;
                // The slash is fully opaque within 0.3 pixels of the centre line and fades to
                // nothing at 1.3 pixels, which gives a line about 2.6 pixels wide.
                float coverage = Mathf.Clamp01(1.3f - dist);
                px[y * tex.width + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        internal static Sprite DiamondEdge => _diamondEdge ? _diamondEdge : (_diamondEdge = DiamondLine(SlantW, 2.2f));
        internal static Sprite SquareEdge  => _squareEdge  ? _squareEdge  : (_squareEdge  = SquareLine(SlantW, 2.2f));

        static Sprite DiamondLine(int size, float width)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f, radius = size / 2f - 1;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float coverage = 0;
                const int n = 4;
                for (int sy = 0; sy < n; sy++)
                for (int sx = 0; sx < n; sx++)
                {
                    float fx = x + (sx + 0.5f) / n - c, fy = y + (sy + 0.5f) / n - c;
                    float d = Mathf.Abs(fx) + Mathf.Abs(fy);
                    // The first test is the L1 (diamond) distance. The band width is multiplied by
                    // 1.41 so that it measures width square to the slanted sides. For size 96 the
                    // outer edge is at radius 47.
                    if (d <= radius && d > radius - width * 1.41f) coverage++;
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)(coverage / (n * n) * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static Sprite SquareLine(int size, float width)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f, radius = size / 2f - 1;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float coverage = 0;
                const int n = 4;
                for (int sy = 0; sy < n; sy++)
                for (int sx = 0; sx < n; sx++)
                {
                    float fx = x + (sx + 0.5f) / n - c, fy = y + (sy + 0.5f) / n - c;
                    float d = Mathf.Max(Mathf.Abs(fx), Mathf.Abs(fy));
                    // The Chebyshev distance gives a square outline. Its sides are axis-aligned,
                    // so no 1.41 correction is needed here, unlike the diamond.
                    if (d <= radius && d > radius - width) coverage++;
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)(coverage / (n * n) * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // Four-node gems, drawn the same way as the slant: a wide frame with a
        // border, or a flat fill that takes a vertical gradient from lighter to
        // deeper, so every cell has shape even in its quietest state.
        internal static Sprite HexFrame    => _hexFrame    ? _hexFrame    : (_hexFrame    = Hex(96, 32, 14, true));
        internal static Sprite HexFill     => _hexFill     ? _hexFill     : (_hexFill     = Hex(96, 32, 14, false));
        internal static Sprite DiamondFrame=> _diamondFrame? _diamondFrame: (_diamondFrame= Diamond(96, true));
        internal static Sprite DiamondFill => _diamondFill ? _diamondFill : (_diamondFill = Diamond(96, false));
        internal static Sprite Knotwork    => _knotwork    ? _knotwork    : (_knotwork    = Knot(64, 32));
        internal static Sprite ThinRing    => _thinRing    ? _thinRing    : (_thinRing    = Disc(128, 3));

        // A hexagon with two long sides, which is what reads as set with jewels
        // even drawn flat: the ends run up into points the outside edges never
        // reach, and everything inside them separates.
        static bool InHex(float x, float y, float w, float h, float tip, float inset)
        {
            // The point the half-height narrows to, set in by the frame width so
            // the border runs with the sides instead of pinching at the tips.
            float half = h / 2 - inset;
            // A large inset can leave no height at all. Returning false here means the shape is
            // empty and never inverted.
            if (half <= 0) return false;
            // The distance to the nearer short end, pulled in by 1.6 times the inset. A negative
            // value means the point lies beyond a tip.
            float distX = Mathf.Min(x - inset * 1.6f, w - x - inset * 1.6f);
            if (distX < 0) return false;
            // The half-height grows linearly from zero at each tip until distX reaches the tip
            // length, and stays flat after that. With tip 14 and no inset, the full half-height of
            // 16 is reached 14 pixels in from either end.
            float bound = half * Mathf.Min(1, distX / (tip - inset * 0.6f));
            return Mathf.Abs(y - h / 2) <= bound;
        }

        static Sprite Hex(int w, int h, float tip, bool outline)
        {
            var tex = NewTexture(w, h);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float coverage = 0;
                const int n = 4;
                for (int sy = 0; sy < n; sy++)
                for (int sx = 0; sx < n; sx++)
                {
                    float fx = x + (sx + 0.5f) / n, fy = y + (sy + 0.5f) / n;
                    bool inside = InHex(fx, fy, w, h, tip, 0);
                    if (!outline) { if (inside) coverage++; continue; }
                    // The outline draws two bands: an outer one from inset 0 to 2, and an inner
                    // one from inset 4 to 5.2, with an empty gap between them.
                    bool edge = (inside && !InHex(fx, fy, w, h, tip, 2))
                             || (InHex(fx, fy, w, h, tip, 4) && !InHex(fx, fy, w, h, tip, 5.2f));
                    if (edge) coverage++;
                }
                coverage /= n * n;
                // Texture row 0 is the bottom in Unity. The frame's grey therefore runs from 0.8
                // at the bottom row to nearly 1 at the top, while the fill stays pure white so
                // callers can tint it.
                float g = outline ? 0.8f + 0.2f * (y / (float)h) : 1f;
                byte v = (byte)(g * 255);
                px[y * w + x] = new Color32(v, v, v, (byte)(coverage * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // The 18-pixel side borders keep the pointed ends out of the stretched middle.
            return Make(tex, new Vector4(Skew - 6, 0, Skew - 6, 0));
        }

        static Sprite Diamond(int size, bool outline)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f, radius = size / 2f - 1;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float coverage = 0;
                const int n = 4;
                for (int sy = 0; sy < n; sy++)
                for (int sx = 0; sx < n; sx++)
                {
                    float fx = x + (sx + 0.5f) / n - c, fy = y + (sy + 0.5f) / n - c;
                    float d = Mathf.Abs(fx) + Mathf.Abs(fy);
                    if (!outline) { if (d <= radius) coverage++; continue; }
                    // Kept well off the flat sides so the outline still reads at
                    // the size the data table draws it at.
                    if ((d <= radius && d > radius - 3f) || (d <= radius - 6f && d > radius - 7.5f)) coverage++;
                }
                coverage /= n * n;
                float g = outline ? 0.8f + 0.2f * (y / (float)size) : 1f;
                byte v = (byte)(g * 255);
                px[y * size + x] = new Color32(v, v, v, (byte)(coverage * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // A single closed rope pinched twice along its length, so each end turns
        // back on itself into a loop. Drawn with two strands doubling back
        // through one another, the knots land beside lower strand rather than
        // somewhere in the middle of it, which is what made it read as one rope
        // with a seam in it: the loops themselves are the figure. Mirrors along
        // the length, so it frames a bar without taking a side.
        static Sprite Knot(int w, int h)
        {
            var tex = NewTexture(w, h);
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[w * h];
            // The strands swing 0.28 of the height either side of the middle, so for h = 32 they
            // range between 7 and 25 pixels and stay clear of the top and bottom rows.
            float half = h * 0.28f, mid = h / 2f, thick = 2.6f;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float a = x / (float)w * Mathf.PI * 2;
                // Where the two strands are for this column, and which is in
                // front there, so the pair crosses at each knot rather than once
                // per lap.
                float up = mid + half * Mathf.Sin(a), down = mid - half * Mathf.Sin(a);
                float du = Mathf.Abs(y + 0.5f - up), dd = Mathf.Abs(y + 0.5f - down);
                // sin times cos changes sign every quarter lap, so the front strand swaps at each
                // crossing (where sin is 0) and again at each peak.
                bool upFront = Mathf.Sin(a) * Mathf.Cos(a) > 0;
                float cu = Mathf.Clamp01(thick - du), cd = Mathf.Clamp01(thick - dd);
                // The back strand is cleared out wherever it comes within about 4.2 pixels (thick
                // + 1.6) of the front strand. This leaves a visible gap that makes the over-under
                // crossing read.
                float cover = upFront ? Mathf.Max(cu, cd * (1f - Mathf.Clamp01(thick + 1.6f - du)))
                                      : Mathf.Max(cd, cu * (1f - Mathf.Clamp01(thick + 1.6f - dd)));
                px[y * w + x] = new Color32(255, 255, 255, (byte)(cover * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // ---- Metal ---------------------------------------------------------
        // The brass elements borrow the value grammar the crafting screen's
        // iron tiles use, which samples a lit, grained steel texture: a warm
        // cool-sheen highlight across the top, a cooler foot edge, and a mild
        // finish grain. These reproduce that procedurally, so there is no art
        // asset to ship and the element still reads the same colour.
        internal static Sprite IronRing => _ironRing ? _ironRing : (_ironRing = MetalRing(256, 30f));
        internal static Sprite IronStud => _ironStud ? _ironStud : (_ironStud = Stud(32));
        internal static Sprite IronBar  => _ironBar  ? _ironBar  : (_ironBar  = MetalBar(64, 24));
        internal static Sprite Liquid   => _liquid   ? _liquid   : (_liquid   = LiquidTex(64, 128));

        // Deterministic value noise, so the grain is the same every build.
        static float Hash(int x, int y)
        {
            // The multiplications are meant to overflow and wrap. With unchecked they never throw,
            // even in a checked build.
            unchecked
            {
                int n = x * 374761393 + y * 668265263;
                n = (n ^ (n >> 13)) * 1274126177;
                n ^= n >> 16;
                // Only the low 16 bits are kept, giving a value between 0 and 1 inclusive.
                return (n & 0xffff) / 65535f;
            }
        }

        static float Noise(float x, float y)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float tx = x - xi, ty = y - yi;
            // The smoothstep weights (3t² - 2t³) flatten the blend at each lattice point, so the
            // noise has no visible creases along integer lines.
            float u = tx * tx * (3 - 2 * tx), v = ty * ty * (3 - 2 * ty);
            float a = Mathf.Lerp(Hash(xi, yi), Hash(xi + 1, yi), u);
            float b = Mathf.Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), u);
            return Mathf.Lerp(a, b, v);
        }

        static Color32 Metal(float light, float grain, float alpha)
        {
            // A grain value between 0 and 1 scales the light by 0.85 to 1.15. The per-channel
            // factors then tint the grey slightly away from neutral.
            float g = Mathf.Clamp01(light * (0.85f + 0.3f * grain));
            return new Color32((byte)(Mathf.Clamp01(g * 0.96f + 0.02f) * 255),
                               (byte)(Mathf.Clamp01(g * 0.95f) * 255),
                               (byte)(Mathf.Clamp01(g * 0.98f - 0.01f) * 255),
                               (byte)(alpha * 255));
        }

        // The element box's border: a band that gets cool-steel at the top and
        // tails off warm, with an outer swell, which is the look the tab has.
        static Sprite MetalRing(int size, float width)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f, inner = c - width;
            var sheen = new Vector2(-0.6f, 0.8f).normalized;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f - c, y + 0.5f - c);
                float r = p.magnitude;
                // The product of two one-pixel ramps gives an antialiased outer rim at radius c
                // and an inner rim at c - width. For 256 and 30, the band spans radii 98 to 128.
                float cov = Mathf.Clamp01(c - r) * Mathf.Clamp01(r - inner);
                if (cov <= 0) { px[y * size + x] = new Color32(0, 0, 0, 0); continue; }
                // Across, with the swell rising at each edge.
                float across = (r - inner) / width * 2f - 1f;
                // Dividing by at least 1e-3 avoids a division by zero at the exact centre.
                var dir = p / Mathf.Max(r, 1e-3f);
                float swell = Mathf.Sin(across * Mathf.PI * 0.5f);
                float highlight = Vector2.Dot(dir * swell, sheen);
                float light = 0.42f + 0.32f * highlight + 0.12f * (1f - Mathf.Abs(across));
                float grain = Noise(x * 0.18f, y * 0.18f) * 0.6f + Noise(x * 0.6f, y * 0.6f) * 0.4f;
                px[y * size + x] = Metal(light, grain, cov);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // A filled, domed disc: the same lit shading as the ring, with a tight
        // point that catches the eye, for the chosen element and the profile.
        static Sprite Stud(int size)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var n = new Vector2(x + 0.5f - c, y + 0.5f - c) / c;
                float r = n.magnitude;
                // Dividing by c turns the normalised radius into pixels, so the rim fades over one
                // pixel whatever the size.
                float cov = Mathf.Clamp01((1f - r) * c);
                float dome = Mathf.Sqrt(Mathf.Max(0, 1f - r * r));
                float light = 0.35f + 0.5f * Mathf.Clamp01(-n.x * 0.5f + n.y * 0.6f + dome * 0.6f);
                // The hotspot is centred at (-0.35, 0.4) and reaches zero at a normalised radius
                // of about 0.42 (1 / 2.4). Squaring the falloff tightens it into a point.
                float dot = Mathf.Pow(Mathf.Clamp01(1f - (n - new Vector2(-0.35f, 0.4f)).magnitude * 2.4f), 2);
                px[y * size + x] = Metal(light + dot * 0.5f, 0.5f, cov);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // A bar standing up like the label backing, lit the same way but with
        // its own corner radius (6), since the file stretches to any width the
        // way the old warm panel did.
        static Sprite MetalBar(int w, int h)
        {
            var tex = NewTexture(w, h);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float across = ((y + 0.5f) / h) * 2f - 1f;
                float light = 0.4f + 0.3f * Mathf.Sin(across * Mathf.PI * 0.5f) + 0.12f * (1f - Mathf.Abs(across));
                // Edges are darkened over 2 pixels at the sides and 1.5 pixels at the top and
                // bottom. The light is multiplied by 0.75 at the very edge and by 1 inside.
                float edge = Mathf.Clamp01(Mathf.Min(x + 0.5f, w - x - 0.5f) / 2f)
                           * Mathf.Clamp01(Mathf.Min(y + 0.5f, h - y - 0.5f) / 1.5f);
                float grain = Noise(x * 0.3f, y * 0.9f);
                px[y * w + x] = Metal(light * (0.75f + 0.25f * edge), grain, 1);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // The 6-pixel side borders keep the darkened ends from stretching when the bar is
            // widened.
            return Make(tex, new Vector4(6, 0, 6, 0));
        }

        // A narrow energy fill: a mild vertical lift with a little grain across
        // it, tinted per element by the caller so one file serves all five.
        static Sprite LiquidTex(int w, int h)
        {
            var tex = NewTexture(w, h);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float across = (y + 0.5f) / h;
                float noise = Noise(x * 0.08f + across * 3f, y * 0.05f) * 0.6f + Noise(x * 0.2f, y * 0.12f) * 0.4f;
                // The base grey runs from 0.55 on the bottom row to about 0.9 on the top, give or
                // take 0.09 of noise. It stays grey and fully opaque so the caller's tint sets the
                // colour.
                float g = 0.55f + 0.35f * across + 0.18f * (noise - 0.5f);
                byte v = (byte)(Mathf.Clamp01(g) * 255);
                px[y * w + x] = new Color32(v, v, v, 255);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // The carved medallion mast: a deepening radial fall to transparent at
        // the rim, so it sits behind the ring-and-stud badge rather than in
        // front, with an open top edge that reads as light above it.
        static Sprite Shade(int size)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f - c, y + 0.5f - c) / c;
                float r = p.magnitude;
                // The shade is clear inside 0.45 of the radius and ramps smoothly to 0.85 at the
                // rim.
                float fall = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, r));
                // p.y is negative below the centre, so this adds up to 0.35 extra darkness across
                // the lower half only.
                float top = Mathf.Clamp01(-p.y) * 0.35f;
                // The last factor fades alpha to zero over the outermost pixel, so nothing shows
                // outside the disc.
                float a = Mathf.Clamp01(fall * 0.85f + top) * Mathf.Clamp01(c - r * c);
                px[y * size + x] = new Color32(0, 0, 0, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static Sprite Gloss(int size)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            var off = new Vector2(-0.32f, 0.42f);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f - c, y + 0.5f - c) / c;
                // This is an ellipse with half-axes of 0.5 and 0.3 of the radius, centred up and
                // to the left. Its peak alpha is 0.55, and it is cut off at the disc's rim.
                var d = new Vector2((p.x - off.x) / 0.5f, (p.y - off.y) / 0.3f);
                float blob = Mathf.Clamp01(1f - d.magnitude);
                blob = blob * blob * 0.55f * Mathf.Clamp01((1f - p.magnitude) * c);
                px[y * size + x] = new Color32(255, 255, 255, (byte)(blob * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        // The ornament's outer band minus a quarter-ish bite taken bigger than a
        // perfect ring, so the silhouette is a tidy C with its opening at the
        // top rather than a circle with a hole punched in it, which read as
        // noise over the crest. The crest carried on top is spun by the host
        // element to the reward's heading, so which way it faces is data.
        static Sprite CometRing(int size, float width)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f - c, y + 0.5f - c);
                float r = p.magnitude;
                float ring = Mathf.Clamp01(c - r) * Mathf.Clamp01(r - (c - width));
                // The angle is 0 at the top and grows counter-clockwise, so 90 is the left side.
                float a = Mathf.Repeat(Mathf.Atan2(-p.x, p.y) * Mathf.Rad2Deg, 360f);
                // Alpha falls as (1 - a/300)², which gives 1 at the top, 0.25 at 150 degrees and 0
                // at 300. The last 60 degrees, just clockwise of the top, are empty. That empty
                // stretch is the opening.
                float taper = 1f - a / 300f, bite = a > 300f ? 0f : taper * taper;
                px[y * size + x] = new Color32(255, 255, 255, (byte)(ring * bite * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static Sprite Triangle(int size)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            var p0 = new Vector2(size * 0.30f, size * 0.18f);
            var p1 = new Vector2(size * 0.30f, size * 0.82f);
            var p2 = new Vector2(size * 0.90f, size * 0.50f);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float d = Mathf.Min(Edge(p0, p1, p), Mathf.Min(Edge(p1, p2, p), Edge(p2, p0, p)));
                px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d + 0.5f) * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static float Edge(Vector2 from, Vector2 to, Vector2 p)
        {
            var dir = (to - from).normalized;
            // This is the signed distance to the edge line, positive on the inside for the winding
            // p0, p1, p2. Adding 0.5 in the caller turns it into a one-pixel antialiased edge.
            return -(dir.x * (p.y - from.y) - dir.y * (p.x - from.x));
        }

        internal static Sprite RoundedOutline => _roundedOutline ? _roundedOutline : (_roundedOutline = RoundedLine(64, 12, 4));

        static Sprite RoundedLine(int size, float radius, float width)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                // This is the signed distance to a rounded box: negative inside, zero on the
                // outline. For 64 and 12, the straight sides run from 12 to 52.
                float d = new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0) - radius;
                // Coverage is the overlap of the outer edge (d near 0) and the inner edge (d near
                // -width), each softened over one pixel.
                float coverage = Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(d + width + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            // The 9-slice border equals the corner radius, so the corners are copied unscaled and
            // only the straight runs stretch.
            return Make(tex, new Vector4(radius, radius, radius, radius));
        }

        // Antialiased on its own edge; the 1px band between the outline and the
        // fill is what keeps the curve smooth when it scales.
        static Sprite RoundedRect(int size, float radius)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                float dist = new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude
                           + Mathf.Min(Mathf.Max(dx, dy), 0) - radius;
                byte a = (byte)(Mathf.Clamp01(0.5f - dist) * 255);
                px[y * size + x] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, new Vector4(radius, radius, radius, radius));
        }

        static Sprite Disc(int size, float ringWidth)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float r = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude;
                float a = Mathf.Clamp01(c - r);
                // A ringWidth of 0 or less leaves a filled disc. Any positive value also cuts an
                // antialiased hole of radius c - ringWidth.
                if (ringWidth > 0) a *= Mathf.Clamp01(r - (c - ringWidth));
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static Sprite Gradient(int height, bool opaqueAtBottom)
        {
            var tex = NewTexture(1, height);
            for (int y = 0; y < height; y++)
            {
                // height must be above 1, otherwise this divides by zero. t runs from 0 on the
                // bottom row to 1 on the top, and SmoothStep eases both ends.
                float t = y / (height - 1f);
                if (opaqueAtBottom) t = 1f - t;
                tex.SetPixel(0, y, new Color(1, 1, 1, Mathf.SmoothStep(0, 1, t)));
            }
            tex.Apply(false, true);
            return Make(tex, Vector4.zero);
        }

        static Texture2D Solid(int size)
        {
            var tex = NewTexture(size, size);
            var px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        // Two-stop linear gradient; the sprite spans the texel centres so the
        // ends land exactly on the two colours.
        internal static Sprite Gradient(Color left, Color right)
        {
            var tex = NewTexture(2, 1);
            tex.SetPixel(0, 0, left);
            tex.SetPixel(1, 0, right);
            // The texture is left readable (the second argument is false) so SetGradient can
            // rewrite its pixels later. The other textures here are made non-readable by
            // Apply(..., true).
            tex.Apply(false, false);
            // The rect starts half a texel in and is one texel wide, so it spans from the centre
            // of texel 0 to the centre of texel 1. Bilinear sampling then gives the exact colours
            // at each end.
            var gradient = Sprite.Create(tex, new Rect(0.5f, 0, 1, 1), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect);
            gradient.name = "JALVATOR.PerfectUI.gradient";
            gradient.hideFlags = HideFlags.HideAndDontSave;
            return gradient;
        }

        /// <summary>
        /// Only gradients from Gradient(Color, Color) can be updated here; other textures here are
        /// made non-readable by Apply(..., true). A null sprite, or one without a texture, is
        /// ignored.
        /// </summary>
        internal static void SetGradient(Sprite gradient, Color left, Color right)
        {
            var tex = gradient != null ? gradient.texture : null;
            if (tex == null) return;
            tex.SetPixel(0, 0, left);
            tex.SetPixel(1, 0, right);
            tex.Apply(false, false);
        }

        /// <summary>
        /// Clamp stops bilinear filtering from bleeding the opposite edge into a border.
        /// HideAndDontSave keeps the texture alive across scene loads and out of saved scenes, so
        /// whoever needs it gone must destroy it.
        /// </summary>
        static Texture2D NewTexture(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
                { name = "JALVATOR.PerfectUI.procedural" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        internal static Sprite SmallDiamondRing => _smallRing ? _smallRing : (_smallRing = SmallDiamond(true));
        internal static Sprite SmallDiamondFill => _smallFill ? _smallFill : (_smallFill = SmallDiamond(false));

        // The data table's own diamonds, drawn at a fixed resolution with
        // mipmaps so they stay clean when shown small.
        static Sprite _smallRing, _smallFill;

        static Sprite SmallDiamond(bool ring)
        {
            const int size = 64;
            float c = size / 2f, half = size / 2f - 2, width = 9f;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Dividing by the square root of two turns the L1 excess into a perpendicular
                // pixel distance, so both the half-pixel ramp and the 9-pixel ring width are true
                // pixels.
                float d = (Mathf.Abs(x + 0.5f - c) + Mathf.Abs(y + 0.5f - c) - half) / 1.41421f;
                float a = Mathf.Clamp01(0.5f - d);
                if (ring) a *= Mathf.Clamp01(d + width / 1.41421f + 0.5f);
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
                { name = "JALVATOR.PerfectUI.procedural" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(px);
            // Apply(true, ...) builds the mip chain the texture was created with. Trilinear
            // filtering blends between mip levels when the diamond is drawn small.
            tex.Apply(true, true);
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect);
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        internal static Sprite Make(Texture2D tex, Vector4 border)
        {
            // The border only takes effect with FullRect, because the tight mesh ignores 9-slice
            // borders. 100 pixels per unit matches the UI's reference scale.
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, border);
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
