using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look
{
    // Vanilla UI sprites, looked up by name and applied to own panels, buttons and dividers
    internal static class Skin
    {
        internal const string Wood = "woodpanel_400_tileable";
        internal const string Leather = "inv_bkg";
        internal const string Border = "panel_border_128";
        internal const string Separator = "panel_separator";
        internal const string Braid = "BraidLineHorisontalMedium";
        internal const string BraidFat = "BraidLineHorisontalMediumFat";
        internal const string Knot = "BraidKnotMedium";
        internal const string ButtonN = "button";
        internal const string ButtonH = "button_highlight";
        internal const string ButtonP = "button_pressed";
        internal const string ButtonGlow = "button_glow";
        internal const string TabN = "button_tab";
        internal const string TabH = "button_tab_hover";
        internal const string TabS = "button_tab_selected";
        internal const string Stud = "checkbox";
        internal const string Groove = "skill_bkg";
        internal const string BarFill = "bar_gradient";
        internal const string KeyCap = "key_base";
        internal const string RowBar = "item_bkg";
        internal const string Arrow = "rudder_arrow";
        private static Dictionary<string, Sprite> _sprites;
        private static HashSet<string> _names;

        // The loading screen's logo, kept in Carry
        internal static Sprite Logo
        {
            get { return Carry.Get<Sprite>("logo"); }
            private set { Carry.Set("logo", value); }
        }

        // Every sprite name this skin searches for: the string constants above plus two literal names
        internal static bool IsSkinSprite(string name)
        {
            // The set is built once on first use and never rebuilt.
            if (_names == null)
            {
                _names = new HashSet<string> { "darken_blob", "Valheim_DeepNorth_Logo" };
                // Reflection picks up every private const string field, so a new name constant is
                // included without editing this set.
                foreach (FieldInfo f in typeof(Skin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                    if (f.IsLiteral && f.FieldType == typeof(string)) _names.Add((string)f.GetRawConstantValue());
            }
            return _names.Contains(name);
        }

        // One readable copy of the logo, read back through a render texture since the source may not be readable
        internal static void KeepLogo(Sprite source)
        {
            // Only the first logo seen is copied; later calls return at once while a copy is kept
            // in Carry.
            if (source == null || Logo != null) return;
            try
            {
                Texture srcTex = source.texture;
                Rect r = source.textureRect; // sub-rect when packed into an atlas, else the whole texture
                int w = Mathf.RoundToInt(r.width);
                int h = Mathf.RoundToInt(r.height);
                // The blit copies the whole texture, not just the sprite, so the atlas coordinates
                // in r stay valid when reading back from rt.
                RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(srcTex, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                // Width and height are the rounded sprite rect, e.g. a 512.4 by 255.6 rect gives a
                // 512 by 256 texture.
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, true)
                    { name = "JALVATOR.PerfectUI.logo", hideFlags = HideFlags.HideAndDontSave };
                // ReadPixels copies from RenderTexture.active, which is why rt is made active
                // first; the previous target is restored right after so other rendering is
                // unaffected.
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                // Apply with makeNoLongerReadable true uploads the mipmaps and frees the CPU copy,
                // so the texture cannot be read again from script.
                copy.Apply(true, true);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Sprite copySprite = Sprite.Create(copy, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
                copySprite.name = "JALVATOR.PerfectUI.logo";
                copySprite.hideFlags = HideFlags.HideAndDontSave;
                Logo = copySprite;
            }
            catch (System.Exception e) { PerfectUIPlugin.Log.LogWarning("Logo copy failed: " + e.Message); }
        }

        // Sprites are indexed by name; the index is rebuilt while it is empty
        internal static Sprite Get(string name)
        {
            // An empty index is rebuilt on every lookup, so a call made before any sprite has
            // loaded scans again next time instead of caching nothing.
            if (_sprites == null || _sprites.Count == 0) Index();
            // A key can hold a sprite that Unity has since destroyed; the null check turns that
            // into a miss.
            return _sprites.TryGetValue(name, out Sprite s) && s != null ? s : null;
        }

        private static void Index()
        {
            _sprites = new Dictionary<string, Sprite>();
            // FindObjectsOfTypeAll also returns unloaded assets; clones are skipped and the first
            // sprite found under a name wins, so duplicates never replace it.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && !s.name.EndsWith("(Clone)") && !_sprites.ContainsKey(s.name)) _sprites[s.name] = s;
        }

        internal static Image Tex(this RectTransform rt, string sprite, Color tint, bool raycast = false,
            Image.Type? type = null, Sprite fallback = null, Color? fallbackColor = null)
        {
            Sprite s = Get(sprite);
            Image img = rt.gameObject.GetComponent<Image>() ?? rt.gameObject.AddComponent<Image>();
            img.raycastTarget = raycast;
            if (s == null) // not loaded yet: a fallback shape instead of an invisible element
            {
                img.sprite = fallback ?? Sprites.Rounded;
                // Sliced is used only when the sprite has a border, because Sliced without a
                // border stretches like Simple.
                img.type = img.sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                // The fallback color replaces the tint so the plain shape is not tinted as if it
                // were wood or fabric.
                img.color = fallbackColor != null ? fallbackColor.Value : tint;
                return img;
            }
            img.sprite = s;
            img.type = type ?? (s.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple);
            img.color = tint;
            return img;
        }

        internal static readonly Color WoodTint = new Color(0.40f, 0.37f, 0.34f, 1f);
        internal static readonly Color WoodWash = new Color(0.16f, 0.145f, 0.13f, 0.45f);

        // The menu wood on a panel, tiled, with a dark wash under it and a frame on top
        internal static void WoodPanel(RectTransform rt, float tileScale = 1f)
        {
            var img = rt.Tex(Wood, WoodTint, raycast: true, type: Image.Type.Tiled, fallback: Sprites.Rounded, fallbackColor: Palette.Surface);
            // Values below 1 enlarge the tiles, e.g. a tileScale of 1 draws the wood at 1/0.6 of
            // its size.
            img.pixelsPerUnitMultiplier = tileScale * 0.6f;
            // The wash goes in only when the real wood is present, since the fallback already
            // carries a flat surface color.
            if (Get(Wood) != null)
            {
                RectTransform wash = Ui.Stretch(Ui.Rect("Wash", rt), 0, 0, 0, 0);
                // ignoreLayout keeps overlay children out of any layout group on the panel, so
                // they stretch over it instead of taking a slot.
                wash.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                // First sibling puts the wash behind all other children.
                wash.SetAsFirstSibling();
                Ui.Image(wash, Sprites.Pixel, WoodWash, false);
            }
            Frame(rt, 0.8f);
        }

        // The inventory fabric on a panel, with a dark wash under it and a lighter frame on top
        internal static void LeatherPane(RectTransform rt)
        {
            rt.Tex(Leather, new Color(0.90f, 0.90f, 0.92f, 1f), raycast: false, fallback: Sprites.Rounded, fallbackColor: Palette.Surface2);
            if (Get(Leather) != null)
            {
                RectTransform wash = Ui.Stretch(Ui.Rect("Wash", rt), 0, 0, 0, 0);
                wash.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                wash.SetAsFirstSibling();
                Ui.Image(wash, Sprites.Pixel, new Color(0.2f, 0.185f, 0.17f, 0.4f), false);
            }
            Frame(rt, 0.45f);
        }

        // Border sprite over the whole panel in the accent color, then the corners trimmed
        internal static void Frame(RectTransform rt, float alpha = 0.8f)
        {
            // With no border sprite there is no frame and no corner trim at all.
            if (Get(Border) == null) return;
            RectTransform f = Ui.Stretch(Ui.Rect("Frame", rt), 0, 0, 0, 0);
            f.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            f.Tex(Border, Palette.WithAlpha(Palette.Accent, alpha));
            CornerTrim.Trim(rt);
        }

        // Glow layer behind a button's other children, clear until tinted
        internal static Image GlowOverlay(RectTransform button)
        {
            // Returns null when the glow sprite is missing, so callers must check before tinting.
            if (Get(ButtonGlow) == null) return null;
            RectTransform g = Ui.Stretch(Ui.Rect("Glow", button), 0, 0, 0, 0);
            g.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Image img = g.Tex(ButtonGlow, Palette.Clear);
            g.SetAsFirstSibling();
            return img;
        }

        // Rounded color face inset into a button, behind its other children, clear until tinted
        internal static Image ColorFace(RectTransform button)
        {
            // The face is inset by 5 on each side so the button's own edge stays visible around
            // it.
            RectTransform face = Ui.Stretch(Ui.Rect("Face", button), 5, 5, 5, 5);
            face.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Image img = Ui.Image(face, Sprites.Rounded, Palette.Clear, false);
            // A multiplier of 4 shrinks the rounded corners to a quarter of their native size.
            img.pixelsPerUnitMultiplier = 4f;
            face.SetAsFirstSibling();
            return img;
        }

        // A braided divider line, 14 high or 24 when fat, falling back to a plain rule
        internal static Image BraidLine(RectTransform parent, string name, Vector2 anchor, Vector2 pos, float width,
            float alpha = 0.9f, bool fat = false)
        {
            RectTransform line = Ui.Place(Ui.Rect(name, parent), anchor, pos, new Vector2(width, fat ? 24f : 14f));
            return line.Tex(fat ? BraidFat : Braid, Palette.WithAlpha(Palette.Accent, alpha),
                fallback: Sprites.Pixel, fallbackColor: Palette.Rule);
        }
    }
}
