using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// The texture layer of a window plate: a tiled grain of long fibres over a finer mottle
    /// (<see cref="TextureName"/>), and a shade that deepens towards the plate's edges
    /// (<see cref="WashName"/>). Both are drawn in code on first use and shared by every plate;
    /// <see cref="CornerTrim"/> keeps them inside the frame's corners.
    /// </summary>
    internal static class PlateTexture
    {
        const string TextureName = "JALVATOR_Texture";
        const string WashName = "JALVATOR_Wash";

        const int GrainSize = 128, ShadeSize = 64, ShadeBorder = 24;
        static Sprite _grain, _shade;

        static readonly Color GrainTint = new Color(0.086f, 0.067f, 0.051f, 0.40f);
        static readonly Color ShadeTint = new Color(0f, 0f, 0f, 0.45f);

        static Sprite Grain => _grain ? _grain : (_grain = DrawGrain());
        static Sprite Shade => _shade ? _shade : (_shade = DrawShade());

        /// <summary>
        /// Lays the grain over the plate and, with <paramref name="wash"/>, the edge shade over the
        /// grain. <paramref name="tile"/> is the size of one grain tile in UI units, so a smaller
        /// value gives a finer grain. A plate that already has its texture is left as it is.
        /// </summary>
        internal static void Decorate(RectTransform plate, bool wash = true, float tile = 64f)
        {
            if (plate == null || plate.Find(TextureName) != null) return;
            // Just above the wood's own wash when there is one, so the frame and everything
            // placed on the plate stay on top of the texture.
            Transform under = plate.Find("Wash");
            int at = under != null ? under.GetSiblingIndex() + 1 : 0;

            Image grain = Ui.Image(Layer(plate, TextureName, at), Grain, GrainTint);
            grain.type = Image.Type.Tiled;
            // The sprite is GrainSize pixels at 100 per unit, so a multiplier of GrainSize / tile
            // makes one tile that many units wide: 128 / 64 gives 2.
            grain.pixelsPerUnitMultiplier = GrainSize / Mathf.Max(1f, tile);
            if (wash) Ui.Image(Layer(plate, WashName, at + 1), Shade, ShadeTint);

            // As in Skin.Frame, only a framed plate has its corners trimmed.
            if (plate.Find("Frame") != null) CornerTrim.Trim(plate);
        }

        static RectTransform Layer(RectTransform plate, string name, int sibling)
        {
            RectTransform layer = Ui.Stretch(Ui.Rect(name, plate), 0, 0, 0, 0);
            // Kept out of any layout group on the plate, like the wood's own wash.
            layer.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            layer.SetSiblingIndex(sibling);
            return layer;
        }

        // White fibres with coverage as alpha, tinted by the caller. The noise lattice wraps at
        // the texture's edge, so tiled copies meet without a seam.
        static Sprite DrawGrain()
        {
            var tex = NewTexture(GrainSize, GrainSize, TextureWrapMode.Repeat);
            var px = new Color32[GrainSize * GrainSize];
            for (int y = 0; y < GrainSize; y++)
            for (int x = 0; x < GrainSize; x++)
            {
                // Fibres are cells 32 pixels long and 4 high; the mottle is 8 by 8.
                float fibre = Noise(x / 32f, y / 4f, GrainSize / 32, GrainSize / 4);
                float mottle = Noise(x / 8f, y / 8f, GrainSize / 8, GrainSize / 8);
                // Only the upper part of the mix shows, so the grain reads as marks on a clear
                // ground rather than a veil over the whole plate.
                float a = Mathf.Clamp01((fibre * 0.65f + mottle * 0.35f - 0.45f) * 2.2f);
                px[y * GrainSize + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Sprites.Make(tex, Vector4.zero);
        }

        // Clear in the middle, rising to opaque at the edge over ShadeBorder pixels. The 9-slice
        // border equals that band, so the shade keeps its width on a plate of any size.
        static Sprite DrawShade()
        {
            var tex = NewTexture(ShadeSize, ShadeSize, TextureWrapMode.Clamp);
            var px = new Color32[ShadeSize * ShadeSize];
            for (int y = 0; y < ShadeSize; y++)
            for (int x = 0; x < ShadeSize; x++)
            {
                float dx = Mathf.Min(x + 0.5f, ShadeSize - x - 0.5f) / ShadeBorder;
                float dy = Mathf.Min(y + 0.5f, ShadeSize - y - 0.5f) / ShadeBorder;
                float ax = 1f - Mathf.SmoothStep(0f, 1f, dx), ay = 1f - Mathf.SmoothStep(0f, 1f, dy);
                // Combined as two layers over each other, so the corners come out deepest.
                float a = 1f - (1f - ax * ax) * (1f - ay * ay);
                px[y * ShadeSize + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return Sprites.Make(tex, new Vector4(ShadeBorder, ShadeBorder, ShadeBorder, ShadeBorder));
        }

        // Deterministic value noise, so the grain is the same every build.
        static float Hash(int x, int y)
        {
            unchecked
            {
                int n = x * 374761393 + y * 668265263;
                n = (n ^ (n >> 13)) * 1274126177;
                n ^= n >> 16;
                return (n & 0xffff) / 65535f;
            }
        }

        // x and y are never negative here, so the remainder wraps the lattice by its period.
        static float Noise(float x, float y, int periodX, int periodY)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float u = x - xi, v = y - yi;
            u = u * u * (3 - 2 * u);
            v = v * v * (3 - 2 * v);
            int x0 = xi % periodX, x1 = (xi + 1) % periodX, y0 = yi % periodY, y1 = (yi + 1) % periodY;
            return Mathf.Lerp(Mathf.Lerp(Hash(x0, y0), Hash(x1, y0), u), Mathf.Lerp(Hash(x0, y1), Hash(x1, y1), u), v);
        }

        static Texture2D NewTexture(int w, int h, TextureWrapMode wrap)
        {
            // The name starts with JALVATOR, so Lit lights the plate with the rest of the chrome.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "JALVATOR.PerfectUI.plate" };
            tex.wrapMode = wrap;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
    }
}
