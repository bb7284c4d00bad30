/*
 * Restyles UI that already exists under a root transform. Apply walks every Graphic, including
 * inactive ones. TMP texts go to Text, which swaps the font and recolours them. Images go to
 * Image, which chooses a sprite and colour from the sprite's name; images with no sprite fall
 * through to Unsprited. A second pass retints colour-tint Selectables so their orange states
 * become the accent. The caller's done set of instance ids persists across calls, so repeated
 * passes over the same root skip what was already handled. The two lists are reusable scratch
 * buffers.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// Skins the panels the client already built: every text takes the heading or
/// body font, every panel becomes glass, every orange control takes the accent.
/// </summary>
static class FrostTheme
{
    static readonly Color Glass2 = Palette.Surface3;
    /// <summary>
    /// Faint white, used for a button's normal tint, opaque item backgrounds and otherwise-opaque
    /// slider fills.
    /// </summary>
    static readonly Color Soft = new(1, 1, 1, 0.07f);
    /// <summary>
    /// Translucent white, used for checkbox cells and thinned slider tracks.
    /// </summary>
    static readonly Color Track = new(1, 1, 1, 0.16f);

    /// <summary>
    /// Alpha is ignored. For example (1, 0.65, 0.2) passes, while (1, 0.5, 0.2) fails because g
    /// must exceed 0.55.
    /// </summary>
    static bool IsVanillaOrange(Color c) => c.r > 0.85f && c.g > 0.55f && c.g < 0.8f && c.b < 0.45f;

    // Light neutral grey - the menu's unset texts.
    static bool IsVanillaGrey(Color c) => Mathf.Abs(c.r - c.g) < 0.04f && Mathf.Abs(c.g - c.b) < 0.04f && c.r > 0.6f && c.r < 0.85f;

    /// <summary>
    /// Skins every graphic and selectable under <paramref name="root"/> once;
    /// <paramref name="done"/> holds the instance ids already handled, so repeated
    /// calls only touch what is new. Returns how many were skinned.
    /// </summary>
    internal static int Apply(Transform root, HashSet<int> done, List<Graphic> buffer, List<Selectable> selectables)
    {
        buffer.Clear();
        // Passing true includes inactive children, so hidden panels are skinned before they are
        // shown.
        root.GetComponentsInChildren(true, buffer);

        int applied = 0;
        for (int i = 0; i < buffer.Count; i++)
        {
            Graphic g = buffer[i];
            // HashSet.Add returns false for an id already present, so a graphic skinned on an
            // earlier call is skipped. Graphics that are neither TMP_Text nor Image are still
            // recorded here but not counted.
            if (g == null || !done.Add(g.GetInstanceID())) continue;
            if (g is TMP_Text text) { Text(text); applied++; }
            else if (g is Image image) { Image(image); applied++; }
        }

        // colour-tint transitions still carry the orange states, so they are
        // repainted with the base palette
        selectables.Clear();
        // Selectables share the same done set. Their instance ids differ from their graphics' ids,
        // so a button's Image and its Selectable are each handled once.
        root.GetComponentsInChildren(true, selectables);
        for (int i = 0; i < selectables.Count; i++)
        {
            Selectable s = selectables[i];
            if (s == null || !done.Add(s.GetInstanceID())) continue;
            // The count includes selectables that Retint leaves unchanged because they use another
            // transition.
            Retint(s);
            applied++;
        }

        return applied;
    }

    static void Retint(Selectable s)
    {
        // Sprite-swap and animation transitions keep their original states.
        if (s.transition != Selectable.Transition.ColorTint) return;

        ColorBlock c = s.colors;
        // Ice changes only orange states, and disabledColor is never touched here.
        c.normalColor = Ice(c.normalColor);
        c.highlightedColor = Ice(c.highlightedColor);
        c.selectedColor = Ice(c.selectedColor);
        c.pressedColor = Ice(c.pressedColor);

        // The handle's own colour becomes faint white. The block's colours then multiply it: white
        // at rest leaves it at 0.28 alpha, and accent shows on hover, select and press.
        if (s is Scrollbar && s.targetGraphic != null)
        {
            // tint the handle, don't wash it
            s.targetGraphic.color = new Color(1, 1, 1, 0.28f);
            c.normalColor = Color.white;
            c.pressedColor = c.selectedColor = c.highlightedColor = Palette.Accent;
        }
        else if (s.targetGraphic is TMP_Text)
        {
            // Text targets keep their own colour at rest because white multiplies to no change,
            // and they turn accent when active.
            c.normalColor = Color.white;
            c.pressedColor = c.selectedColor = c.highlightedColor = Palette.Accent;
        }

        // ColorBlock is a struct, so the edited copy must be assigned back to take effect.
        s.colors = c;
    }

    /// <summary>
    /// The source alpha is kept. An orange state at a=0.5 becomes the accent at a=0.5.
    /// </summary>
    static Color Ice(Color c) => IsVanillaOrange(c) ? Palette.WithAlpha(Palette.Accent, c.a) : c;

    // Key glyphs: the client's $KEY_* vocabulary, sprite icons, and anything
    // under a KeyHint or gamepad hint.
    static bool IsHint(TMP_Text text)
    {
        string t = text.text;
        if (t != null && (t.StartsWith("$KEY_") || t.Contains("<sprite"))) return true;

        // The walk stops before the root, so only ancestors below it are matched by name.
        for (Transform p = text.transform; p != null && p != text.transform.root; p = p.parent)
            if (p.name == "KeyHint" || p.name.StartsWith("gamepad_hint")) return true;

        return false;
    }

    internal static void Text(TMP_Text text)
    {
        // Hint texts keep their original font and colour so key tokens and sprite tags still
        // render.
        if (IsHint(text)) return;

        // owned, already skinned
        if (text.font != null && text.font.name.StartsWith("JALVATOR.PerfectUI")) return;

        bool bold = (text.fontStyle & FontStyles.Bold) != 0;
        // Bold texts take the heading face and all others the body face. The bold flag is cleared
        // afterwards, so a later pass would read it as body.
        TMP_FontAsset face = bold ? Fonts.Heading : Fonts.Body;
        text.font = face;
        text.fontSharedMaterial = face.material;

        // face swap, no synthetic bold
        if (bold) text.fontStyle &= ~FontStyles.Bold;

        Color c = text.color;
        // Orange becomes Ink, light grey becomes Dim, and any other colour is kept. In every case
        // the original alpha is carried over on the next line.
        Color tone = IsVanillaOrange(c) ? Palette.Ink : IsVanillaGrey(c) ? Palette.Dim : c;
        text.color = new Color(tone.r, tone.g, tone.b, c.a);

        // keep ButtonTextColor from writing the old colours back
        ButtonTextColor btn = text.GetComponentInParent<ButtonTextColor>();
        // GetComponentInParent can find a ButtonTextColor that drives a different text, so its
        // defaults are rewritten only when it owns this one.
        if (btn != null && btn.m_text == text)
        {
            btn.m_defaultColor = text.color;
            btn.m_defaultMeshColor = text.color;
            btn.m_disabledColor = Palette.WithAlpha(Palette.Dim, 0.45f);
        }

        // no engraved outline
        var outline = text.GetComponents<Outline>();
        for (int i = 0; i < outline.Length; i++) outline[i].enabled = false;
    }

    internal static void Image(Image img)
    {
        // A null name sends the image to the default branch, where Unsprited handles it.
        string sprite = img.sprite != null ? img.sprite.name : null;
        Color c = img.color;

        // Outlines go before the switch, so even images whose sprite names are not matched lose
        // them.
        foreach (var o in img.GetComponents<Outline>()) o.enabled = false;

        switch (sprite)
        {
            case "woodpanel_settings":
            case "woodpanel_password":
            case "woodpanel_512x512":
            case "woodpanel_400_tileable":
                Set(img, Sprites.Rounded, Glass2);
                break;

            case "panel_interior_bkg_128":
                // The interior background keeps a rounded sprite but becomes fully transparent.
                Set(img, Sprites.Rounded, Palette.Clear);
                break;

            case "panel_separator":
                Set(img, Sprites.Pixel, Palette.Rule);
                break;

            case "button":
                Set(img, Sprites.Rounded, Color.white);
                // The image is set to white so the ColorBlock alone decides the visible colour.
                // Tint does nothing when the image has no Selectable.
                Tint(img.GetComponent<Selectable>(), Soft, Palette.WithAlpha(Palette.Accent, 0.35f), Palette.WithAlpha(Palette.Accent, 0.5f));
                break;

            case "checkbox":
                Set(img, Sprites.Rounded, Track);
                // The cell is fixed at 22x22 whatever its layout gave it.
                img.rectTransform.sizeDelta = new Vector2(22, 22);
                break;

            case "checkbox_marker":
                // A marker named Handle is emptied and narrowed to 18 wide, and a new circular
                // white knob child is created under it. Only the done set stops a second knob from
                // being added.
                if (img.name == "Handle")
                {
                    Set(img, Sprites.Pixel, Palette.Clear);
                    img.rectTransform.sizeDelta = new Vector2(18, img.rectTransform.sizeDelta.y);
                    RectTransform knob = Ui.Place(Ui.Rect("JALVATOR_Knob", img.transform), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(18, 18));
                    Ui.Image(knob, Sprites.Circle, Color.white);
                }
                else
                {
                    Set(img, Sprites.Rounded, Palette.Accent);

                    // inside a checkbox cell the mark becomes a small centred square
                    Image parent = img.transform.parent != null ? img.transform.parent.GetComponent<Image>() : null;
                    // The parent may already carry Sprites.Rounded if it was skinned earlier in
                    // the same pass, so both names count as a checkbox cell.
                    if (parent != null && parent.sprite != null && (parent.sprite.name == "checkbox" || parent.sprite == Sprites.Rounded))
                    {
                        RectTransform r = img.rectTransform;
                        r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                        r.anchoredPosition = Vector2.zero;
                        r.sizeDelta = new Vector2(12, 12);
                    }
                }
                break;

            case "UISprite": // slider fills
                // Orange or reddish colours (r > 0.6, b < 0.3) become the accent at 0.8. For
                // example (0.7, 0.4, 0.2, 1) fails the orange test but passes the reddish one.
                // Otherwise a colour with alpha below 0.9 is kept, and an opaque one becomes Soft.
                Set(img, Sprites.Rounded, IsVanillaOrange(c) || (c.r > 0.6f && c.b < 0.3f) ? Palette.WithAlpha(Palette.Accent, 0.8f) : c.a < 0.9f ? c : Soft);
                break;

            case "Background":
                Set(img, Sprites.Rounded, new Color(1, 1, 1, 0.06f));
                break;

            case "item_background":
                // Opaque item backgrounds become Soft and translucent ones become glass.
                Set(img, Sprites.Rounded, c.a > 0.9f ? Soft : Glass2);
                break;

            case "InputFieldBackground":
                Set(img, Sprites.Rounded, new Color(0, 0, 0, 0.35f));
                break;

            case "rudder_arrow":
                // Only the colour changes here, and the sprite is kept.
                img.color = Palette.Accent;
                break;

            default:
                // Images with an unrecognised sprite name keep their sprite and colour.
                if (sprite == null) Unsprited(img, c);
                break;
        }
    }

    // No sprite at all: slider parts, orange flat rects and dark curtains.
    static void Unsprited(Image img, Color c)
    {
        if (img.name == "Fill") // a slider's progress bar
        {
            img.color = Palette.Accent;
            return;
        }

        if (img.name == "Background" && img.transform.parent != null && img.transform.parent.GetComponent<Slider>() != null)
        {
            // the progress track: thin and white rather than a solid block
            img.color = Track;

            RectTransform r = img.rectTransform;
            // The track keeps the middle fifth of its height, from 0.4 to 0.6.
            r.anchorMin = new Vector2(r.anchorMin.x, 0.4f);
            r.anchorMax = new Vector2(r.anchorMax.x, 0.6f);

            RectTransform fill = img.transform.parent.Find("Fill Area") as RectTransform;
            // The fill area gets the same vertical anchors so the progress bar lines up with the
            // thinned track.
            if (fill != null) { fill.anchorMin = r.anchorMin; fill.anchorMax = r.anchorMax; }
            return;
        }

        if (IsVanillaOrange(c))
        {
            // The alpha is capped at 0.3. An orange rect at a=0.8 ends at 0.3.
            img.color = Palette.WithAlpha(Palette.Accent, Mathf.Min(c.a, 0.3f));
        }
        else if (c.r < 0.05f && c.g < 0.05f && c.b < 0.05f && c.a > 0.2f)
        {
            // near-black curtain: deepen to the floor colour
            img.color = new Color(Palette.Floor.r, Palette.Floor.g, Palette.Floor.b, Mathf.Max(c.a, 0.6f));
        }
    }

    static void Set(Image img, Sprite sprite, Color color)
    {
        img.sprite = sprite;
        // Sprites without a border are drawn Simple. Bordered ones are Sliced so their corners
        // keep their size when stretched.
        img.type = sprite.border == Vector4.zero ? UnityEngine.UI.Image.Type.Simple : UnityEngine.UI.Image.Type.Sliced;
        // Clearing the material drops any custom material so the image uses the default UI one.
        img.material = null;
        img.color = color;
    }

    static void Tint(Selectable s, Color normal, Color hot, Color pressed)
    {
        // Setting the transition to ColorTint also means Retint will later process this Selectable
        // under its own id. Retint only swaps orange states.
        if (s == null || s.targetGraphic == null) return;
        s.transition = Selectable.Transition.ColorTint;

        ColorBlock c = s.colors;
        c.normalColor = normal;
        c.highlightedColor = hot;
        c.selectedColor = hot;
        c.pressedColor = pressed;
        c.disabledColor = new Color(1, 1, 1, 0.03f);
        c.colorMultiplier = 1;
        // A zero fade makes state changes instant.
        c.fadeDuration = 0;
        s.colors = c;
    }
}
