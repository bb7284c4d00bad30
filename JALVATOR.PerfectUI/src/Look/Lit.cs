using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// Day/night for our own chrome. Private copies of the game's Custom/LitGui
/// materials with neutral terms (full brightness, no saturation, no shadow, no
/// pixel overlay), tinted towards a cool night colour by <see cref="Night"/>.
/// </summary>
static class Lit
{
    internal static Material Hud { get { return Get("hud", "lithud"); } }
    internal static Material Panel { get { return Get("panel", "litpanel"); } }

    /// <summary>
    /// The first call searches every loaded material for the named style on the Custom/LitGui
    /// shader and stores the copy; later calls return it. A null result means the game's material
    /// is not loaded yet, and the search repeats on the next call.
    /// </summary>
    static Material Get(string key, string vanilla)
    {
        Material mat = Carry.Get<Material>("lit_" + key);
        if (mat != null) return mat;

        Material style = null;
        Material[] all = Resources.FindObjectsOfTypeAll<Material>();
        for (int i = 0; i < all.Length; i++)
        {
            Material m = all[i];
            if (m == null) continue;
            if (m.name != vanilla) continue;
            if (m.shader == null || m.shader.name != "Custom/LitGui") continue;

            style = m;
            break;
        }
        if (style == null) return null;

        // one private instance per style - never edit the vanilla material in place
        mat = new Material(style)
        {
            name = "JALVATOR.PerfectUI.lit_" + key,
            hideFlags = HideFlags.HideAndDontSave,
        };

        mat.SetFloat("_Brightness", 1f);
        mat.SetFloat("_Saturation", 0f);
        mat.SetFloat("_ShadowIntensity", 0f);

        // no pixel overlay
        mat.SetFloat("_PixelIntensity", 0f);
        mat.SetFloat("_PixelAlphaIntensity", 0f);

        Carry.Set("lit_" + key, mat);
        return mat;
    }

    static readonly Color NightTint = new Color(0.87f, 0.95f, 1.1f, 1f);
    static float _night = -1f;

    // skips changes too small to see
    internal static void Night(float night)
    {
        // The first call always applies, since the stored value starts at -1.
        if (Mathf.Abs(night - _night) < 0.002f) return;
        _night = night;

        // 0 gives plain white, 1 the full cool tint; values outside are clamped. Blue above 1
        // brightens the blue channel relative to the others.
        Color tint = Color.Lerp(Color.white, NightTint, Mathf.Clamp01(night));

        Material hud = Carry.Get<Material>("lit_hud");
        Material panel = Carry.Get<Material>("lit_panel");

        if (hud != null) hud.SetColor("_Color", tint);
        if (panel != null) panel.SetColor("_Color", tint);
    }

    // panel art takes the panel material, everything else the hud one
    static bool PanelArt(string sprite)
    {
        switch (sprite)
        {
            case "woodpanel_400_tileable":
            case "inv_bkg":
            case "panel_border_128":
            case "BraidLineHorisontalMedium":
            case "BraidLineHorisontalMediumFat":
            case "BraidKnotMedium":
            case "panel_separator":
                return true;
            default:
                return false;
        }
    }

    internal static void Apply(Transform root)
    {
        if (root == null || !ModConfig.DayNightLighting.Value) return;

        // created on first use
        Material hud = Hud;
        Material panel = Panel;
        // Both materials must exist; with either missing no image is changed.
        if (hud == null || panel == null) return;

        Material plain = Graphic.defaultGraphicMaterial;

        Image[] images = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image img = images[i];
            if (img == null || img.sprite == null) continue;

            // leave images that already carry their own material
            Material m = img.material;
            // Images on a custom material are skipped so their shader is not replaced.
            if (m != null && m != plain) continue;

            string sprite = img.sprite.name;
            // Only the mod's own sprites and skin sprites are lit; the game's other art keeps its
            // material.
            if (!sprite.StartsWith("JALVATOR") && !Skin.IsSkinSprite(sprite)) continue;

            // Records the image before its material changes.
            Revert.KeepOne(img);

            img.material = PanelArt(sprite) ? panel : hud;
        }
    }
}
