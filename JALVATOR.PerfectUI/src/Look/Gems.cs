using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// Small stone graphics and text styling in the skin scale.
/// </summary>
static class Gems
{
    /// <summary>
    /// A faceted stone: a dark fill, a softer inner glow, a dark hairline edge
    /// and a light rim inset by 3px.
    /// </summary>
    internal static RectTransform Gem(RectTransform parent, string name, Vector2 centre, float size, float alpha, bool square = false)
    {
        Sprite diamond = square ? Sprites.Pixel : Sprites.DiamondFill;
        Sprite edge = square ? Sprites.SquareEdge : Sprites.DiamondEdge;

        // The rect is placed first, then the pivot is set to the centre and the position
        // reapplied, so centre is the stone's middle rather than its corner.
        RectTransform g = Ui.Place(Ui.Rect(name, parent), Vector2.zero, centre, new Vector2(size, size));
        g.pivot = new Vector2(0.5f, 0.5f);
        g.anchoredPosition = centre;

        // the fill, centred; everything else is measured off this square
        Ui.Image(g, diamond, new Color(0.02f, 0.015f, 0.012f, alpha));

        // a softer glow, stretched with a margin proportional to the size
        float mount = size * (square ? 0.14f : 0.18f);
        Ui.Image(Ui.Stretch(Ui.Rect("Glow", g), mount, mount, mount, mount), diamond, new Color(0.30f, 0.24f, 0.18f, 0.35f));

        // the hairline edge, then the rim
        Ui.Image(Ui.Stretch(Ui.Rect("Edge", g), 0, 0, 0, 0), edge, new Color(0.02f, 0.015f, 0.012f, 0.95f));
        // The rim is a fixed 3px inset whatever the size, so on very small stones it nearly meets
        // the glow.
        Ui.Image(Ui.Stretch(Ui.Rect("Rim", g), 3, 3, 3, 3), edge, new Color(0.95f, 0.80f, 0.55f, 0.55f));

        return g;
    }

    // ---- Text & frames -----------------------------------------------------

    /// <summary>
    /// Puts a text on <paramref name="font"/> (with its shadow material when there
    /// is one), sets the size unless auto-sizing is on, recolours it keeping its
    /// alpha and turns off any outline.
    /// </summary>
    internal static void Text(TMP_Text t, TMP_FontAsset font, float size, Color color)
    {
        if (t == null || font == null) return;

        t.font = font;

        Material shadow = Fonts.Shadow(font);
        // Without a shadow material for this font, its default material is used.
        t.fontSharedMaterial = shadow != null ? shadow : font.material;

        t.fontStyle &= ~FontStyles.Bold; // one typeface - synthetic bold softens it
        // Auto-sized texts choose their own size, so the given size would be overridden anyway.
        if (!t.enableAutoSizing) t.fontSize = size;
        t.color = new Color(color.r, color.g, color.b, t.color.a);

        Outline[] outline = t.GetComponents<Outline>();
        for (int i = 0; i < outline.Length; i++) outline[i].enabled = false;
    }
}
