using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look;

/// <summary>
/// The controls, each built from the skin's sprites and the palette, with the
/// fading color transitions vanilla gives its selectables turned off.
/// </summary>
internal static class Widgets
{
    internal const float ScrollbarWidth = 8f;

    // scroll distance per wheel step
    internal const float WheelSpeed = 1200f;

    internal static readonly Color Field = Palette.Field;
    internal static readonly Color FieldHot = Palette.FieldHot;
    internal static readonly Color Track = Palette.TrackOff;

    // a thin vertical bar on the right edge of a scroll view, hidden while the
    // content fits
    internal static Scrollbar Scrollbar(ScrollRect scroll, float outside = 0f, bool expandViewport = false)
    {
        var bar = Ui.Rect("Scrollbar", scroll.transform);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, 0.5f);
        bar.anchoredPosition = new Vector2(outside, 0f);
        bar.sizeDelta = new Vector2(ScrollbarWidth, 0f);

        // kept out of any layout group on the scroll view
        bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        // rounded trough behind the handle
        var track = Skin.Tex(bar, "skill_bkg", new Color(1f, 1f, 1f, 0.8f), raycast: true, fallback: Sprites.Pill, fallbackColor: Palette.Surface2);

        var sliding = Ui.Rect("Sliding Area", bar).Stretch();
        var handle = Ui.Rect("Handle", sliding).Stretch();
        var handleImg = Handle(handle);

        var s = bar.gameObject.AddComponent<Scrollbar>();
        s.handleRect = handle;
        s.targetGraphic = handleImg;
        s.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;

        scroll.scrollSensitivity = WheelSpeed;
        scroll.verticalScrollbar = s;
        scroll.verticalScrollbarVisibility = expandViewport
            ? ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport
            : ScrollRect.ScrollbarVisibility.AutoHide;
        return s;
    }

    static Image Handle(RectTransform handle)
    {
        // An existing handle image is reused and registered with Revert.KeepOne rather than
        // getting a second Image, which one object cannot hold.
        var img = handle.GetComponent<Image>();
        if (img != null)
        {
            Revert.KeepOne(img);
        }
        else
        {
            img = handle.gameObject.AddComponent<Image>();
        }

        img.sprite = Sprites.Pill;
        img.type = Image.Type.Sliced;
        // Changes how the sliced pill's corners scale so they fit the 8-wide bar.
        img.pixelsPerUnitMultiplier = 7.875f;
        img.color = Palette.WithAlpha(Palette.Accent, 0.9f);
        // the pill is the thumb - grabbing it has to grab the bar
        img.raycastTarget = true;
        return img;
    }

    /// <summary>
    /// Zeroes the fade duration of a selectable's color tint transition.
    /// </summary>
    internal static void NoFade(Selectable s)
    {
        // Returns when there is nothing to change: a null selectable, a transition other than
        // ColorTint, or a fade that is already zero.
        if (s == null || s.transition != Selectable.Transition.ColorTint || s.colors.fadeDuration == 0f)
        {
            return;
        }

        // colors is a struct, so it is copied, edited and assigned back; setting fadeDuration on
        // s.colors directly would not compile.
        var c = s.colors;
        c.fadeDuration = 0f;
        s.colors = c;
    }

    /// <summary>
    /// The same, for every selectable under a parent, inactive ones included.
    /// </summary>
    internal static void NoFade(Transform root)
    {
        if (root == null)
        {
            return;
        }

        foreach (var s in root.GetComponentsInChildren<Selectable>(includeInactive: true))
        {
            NoFade(s);
        }
    }

    /// <summary>
    /// Restyles an existing vertical Scrollbar as a thin bar: resizes it to the
    /// scrollbar width, sets the wheel speed of its scroll view, reskins the
    /// trough and the handle, and turns off its color transition.
    /// </summary>
    internal static void StyleScrollbar(Scrollbar scrollbar)
    {
        if (scrollbar == null)
        {
            return;
        }

        var rt = (RectTransform)scrollbar.transform;
        // Every rect changed below is passed to Revert.Touch before it is edited.
        Revert.Touch(rt);
        Revert.Touch(scrollbar.handleRect);
        if (scrollbar.handleRect != null)
        {
            Revert.Touch(scrollbar.handleRect.parent);
        }

        // the clone arrives at whatever scale its donor was drawn at
        rt.localScale = Vector3.one;

        // A rect anchored bottom to top at a single x spans the full height, so only its width is
        // set and the vertical offset is cleared; a bar anchored any other way keeps its own
        // height.
        var fullHeight = rt.anchorMin.x == rt.anchorMax.x && rt.anchorMin.y == 0f && rt.anchorMax.y == 1f;
        if (fullHeight)
        {
            rt.sizeDelta = new Vector2(ScrollbarWidth, 0f);
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, 0f);
        }
        else if (rt.anchorMin.x == rt.anchorMax.x &&
                 (scrollbar.direction == UnityEngine.UI.Scrollbar.Direction.TopToBottom || scrollbar.direction == UnityEngine.UI.Scrollbar.Direction.BottomToTop))
        {
            rt.sizeDelta = new Vector2(ScrollbarWidth, rt.sizeDelta.y);
        }

        var scroll = scrollbar.GetComponentInParent<ScrollRect>(true);
        if (scroll != null)
        {
            scroll.scrollSensitivity = WheelSpeed;
        }

        var track = scrollbar.GetComponent<Image>();
        if (track != null)
        {
            Skin.Tex(track.rectTransform, "skill_bkg", new Color(1f, 1f, 1f, 0.8f), raycast: true, fallback: Sprites.Pill, fallbackColor: Palette.Surface2);
        }

        if (scrollbar.handleRect != null)
        {
            Handle(scrollbar.handleRect);
            scrollbar.handleRect.offsetMin = scrollbar.handleRect.offsetMax = Vector2.zero;
        }

        // The handle's parent is the sliding area; its offsets are zeroed so the handle spans the
        // whole bar. It is skipped when it is the scrollbar's own rect, so the bar's new size is
        // kept.
        var slot = scrollbar.handleRect != null ? scrollbar.handleRect.parent : null;
        if (slot is RectTransform slotRt && slotRt != rt)
        {
            slotRt.offsetMin = slotRt.offsetMax = Vector2.zero;
        }

        // Transition None leaves the handle at the color Handle gave it whatever the pointer
        // state.
        scrollbar.transition = Selectable.Transition.None;
    }

    /// <summary>
    /// Restyles an existing Slider: a rounded trough, an accent bar filling to the
    /// value, and a dark circle handle. It reuses the Background, the fill and the
    /// handle the slider already has.
    /// </summary>
    internal static void StyleSlider(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        var background = slider.transform.Find("Background");
        Revert.Touch(background);
        if (slider.fillRect != null)
        {
            Revert.Touch(slider.fillRect.parent);
        }

        if (slider.handleRect != null)
        {
            Revert.Touch(slider.handleRect.parent);
        }

        if (background is RectTransform track)
        {
            Skin.Tex(track, "skill_bkg", Color.white, raycast: true, fallback: Sprites.Pill, fallbackColor: Track);
            // The trough keeps 0.2 to 0.8 of the slider's height, and the fill's parent gets the
            // same band so the fill sits within the trough.
            track.anchorMin = new Vector2(track.anchorMin.x, 0.2f);
            track.anchorMax = new Vector2(track.anchorMax.x, 0.8f);
        }

        if (slider.fillRect != null)
        {
            Skin.Tex(slider.fillRect, "bar_gradient", Palette.Accent, fallback: Sprites.Pill, fallbackColor: Palette.Accent);
            if (slider.fillRect.parent is RectTransform fillParent)
            {
                fillParent.anchorMin = new Vector2(fillParent.anchorMin.x, 0.2f);
                fillParent.anchorMax = new Vector2(fillParent.anchorMax.x, 0.8f);
            }
        }

        // the handle becomes a dark disc on the checkbox sprite
        if (slider.handleRect != null)
        {
            // Inset the HandleSlideArea so the circular handle travels only inside the
            // groove endpoints. The vanilla slide area spans the full bar which made
            // the handle overflow the track at both ends.
            if (slider.handleRect.parent is RectTransform handleSlide && handleSlide != slider.transform)
            {
                // The 14-unit inset matches the Handle Slide Area in Slider, keeping the handle's
                // travel between the groove's ends.
                handleSlide.offsetMin = new Vector2(14f, handleSlide.offsetMin.y);
                handleSlide.offsetMax = new Vector2(-14f, handleSlide.offsetMax.y);
            }

            var handleImage = Skin.Tex(
                slider.handleRect,
                "checkbox",
                Color.white,
                raycast: true,
                type: Image.Type.Simple,
                fallback: Sprites.Circle,
                fallbackColor: Palette.Ink);
            handleImage.preserveAspect = true;

            // the tint transition acts on the handle
            slider.targetGraphic = handleImage;
        }

        // Unlike the scrollbar, the slider keeps a tint transition so the handle lightens on hover
        // and shows the accent while pressed, with no fade.
        slider.transition = Selectable.Transition.ColorTint;
        var colors = slider.colors;
        colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        colors.highlightedColor = colors.selectedColor = Color.white;
        colors.pressedColor = Palette.AccentHover;
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
        colors.fadeDuration = 0f;
        slider.colors = colors;
    }

    /// <summary>
    /// A rounded rect image in the given color, its corners scaled to the radius.
    /// Sizing and anchoring are the caller's.
    /// </summary>
    internal static Image RoundedImage(this RectTransform rt, Color color, float radius, bool raycast = true)
    {
        var img = Ui.Image(rt, Sprites.Rounded, color, raycast);
        // Twelve over the radius, never dividing by less than one: radius 6 gives 2 and radius 24
        // gives 0.5. Radii at or below 1 all give 12.
        img.pixelsPerUnitMultiplier = 12f / Mathf.Max(1f, radius);
        return img;
    }

    /// <summary>
    /// A button: the skin's stone face with its label on it. A primary button
    /// gets the highlighted face, an accent label and a glow overlay.
    /// </summary>
    internal static FrostSelectable Button(Transform parent, string name, string text, bool primary, Vector2 size, Action onClick)
    {
        var rt = Ui.Rect(name, parent);
        rt.sizeDelta = size;
        // layout groups size the button from these
        var le = rt.gameObject.AddComponent<LayoutElement>();
        le.preferredWidth = size.x;
        le.preferredHeight = size.y;

        // A primary button's resting face is already the highlight sprite, so its art looks the
        // same at rest and on hover.
        var sel = StoneButton(rt, primary ? "button_highlight" : "button", "button_highlight");

        if (primary)
        {
            sel.Glow = Skin.GlowOverlay(rt);
        }

        var label = Ui.Label("Label", rt, text, Fonts.Heading, 19f, primary ? Palette.Accent : Palette.Ink,
                             TextAlignmentOptions.Center, 3f);
        Ui.Stretch(label.rectTransform, 14f, 14f, 0f, 2f);
        // Auto-sizing shrinks long labels from 19 down to 12 before the ellipsis is used.
        label.enableAutoSizing = true;
        label.fontSizeMin = 12f;
        label.fontSizeMax = 19f;
        sel.Label = label;
        sel.LabelNormal = primary ? Palette.Accent : Palette.Ink;
        sel.LabelHot = Color.white;
        sel.DimWhenDisabled = true;

        if (primary)
        {
            // a dimmer face at rest when the art is there, the accent glow on hover
            if (sel.SpriteNormal != null)
            {
                sel.FillNormal = new Color(0.8f, 0.8f, 0.8f, 1f);
            }

            sel.GlowColor = Palette.AccentHover;
        }

        sel.Clicked = onClick;
        // Apply draws the initial state once all fields are set, so it has to come after them.
        sel.Apply(hot: false);
        return sel;
    }

    /// <summary>
    /// The face every button here is built on - the skin's stone sprite as the
    /// image, with FrostSelectable swapping sprite and tint on hover.
    /// </summary>
    static FrostSelectable StoneButton(RectTransform rt, string normal, string hot)
    {
        var img = Skin.Tex(rt, normal, Color.white, raycast: true, fallback: Sprites.Rounded, fallbackColor: Field);
        var sel = rt.gameObject.AddComponent<FrostSelectable>();
        sel.targetGraphic = img;
        sel.Fill = img;
        sel.SpriteNormal = Skin.Get(normal);
        sel.SpriteHot = Skin.Get(hot);

        // without the art the face is a plain rounded rect tinted Field, FieldHot on
        // hover; with it the sprite carries the face, so both ride white
        var artFace = sel.SpriteNormal != null;
        // The tint multiplies the sprite's color, so white shows the art as drawn.
        sel.FillNormal = artFace ? Color.white : Field;
        sel.FillHot = artFace ? Color.white : FieldHot;
        return sel;
    }

    /// <summary>
    /// A two-state sliding switch: a rounded groove, an accent bar inset inside
    /// it, and a knob.
    /// </summary>
    internal static FrostSwitch Switch(Transform parent, Func<bool> get, Action<bool> set)
    {
        var rt = Ui.Rect("Switch", parent);
        // 76 by 30 with a 30-wide knob at x -23 from the centre; the knob's further motion is
        // FrostSwitch's.
        rt.sizeDelta = new Vector2(76f, 30f);

        var groove = Ui.Rect("Groove", rt);
        groove.anchorMin = new Vector2(0f, 0.5f);
        groove.anchorMax = new Vector2(1f, 0.5f);
        groove.sizeDelta = new Vector2(0f, 18f);
        var track = Skin.Tex(groove, "skill_bkg", Color.white, raycast: true, fallback: Sprites.Pill, fallbackColor: Track);

        // The fill is inset 3 units on every side so a rim of the groove shows around it.
        var fill = Ui.Stretch(Ui.Rect("Fill", groove), 3f, 3f, 3f, 3f);
        var fillImage = Skin.Tex(fill, "bar_gradient", Palette.Accent, fallback: Sprites.Pill, fallbackColor: Palette.Accent);

        var knob = Ui.Place(Ui.Rect("Stud", rt), new Vector2(0.5f, 0.5f), new Vector2(-23f, 0f), new Vector2(30f, 30f));
        Skin.Tex(knob, "checkbox", Color.white, type: Image.Type.Simple, fallback: Sprites.Circle, fallbackColor: Palette.Ink);

        // the groove takes the pointer
        var sw = rt.gameObject.AddComponent<FrostSwitch>();
        sw.targetGraphic = track;
        sw.Fill = fillImage;
        sw.Knob = knob;
        sw.Get = get;
        sw.Set = set;
        return sw;
    }

    /// <summary>
    /// A horizontal Slider: a rounded groove, an accent fill inside it and a dark
    /// circle handle that travels between the groove's ends.
    /// </summary>
    internal static Slider Slider(Transform parent, float width)
    {
        var rt = Ui.Rect("Slider", parent);
        rt.sizeDelta = new Vector2(width, 30f);

        var groove = Ui.Rect("Groove", rt);
        groove.anchorMin = new Vector2(0f, 0.5f);
        groove.anchorMax = new Vector2(1f, 0.5f);
        groove.sizeDelta = new Vector2(0f, 14f);
        Skin.Tex(groove, "skill_bkg", Color.white, raycast: true, fallback: Sprites.Pill, fallbackColor: Track);

        var fillArea = Ui.Stretch(Ui.Rect("Fill Area", groove), 3f, 3f, 3f, 3f);
        var fill = Ui.Stretch(Ui.Rect("Fill", fillArea));
        Skin.Tex(fill, "bar_gradient", Palette.Accent, fallback: Sprites.Pill, fallbackColor: Palette.Accent);

        // Inset 14 units at each end, half the 28-wide handle, so the handle's centre stops where
        // it still sits inside the groove.
        var slide = Ui.Stretch(Ui.Rect("Handle Slide Area", rt), 14f, 14f);
        var body = Ui.Rect("Handle", slide);
        // The handle is 28 units wide and 2 shorter than the slide area, which stretches to the
        // slider's 30-unit height.
        body.sizeDelta = new Vector2(28f, -2f);
        var bodyImg = Skin.Tex(body, "checkbox", Color.white, raycast: true, type: Image.Type.Simple, fallback: Sprites.Circle, fallbackColor: Palette.Ink);
        bodyImg.preserveAspect = true;

        var s = rt.gameObject.AddComponent<Slider>();
        s.fillRect = fill;
        s.handleRect = body;
        s.targetGraphic = bodyImg;
        s.direction = UnityEngine.UI.Slider.Direction.LeftToRight;

        s.transition = Selectable.Transition.ColorTint;
        var colors = s.colors;
        colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        // white on hover and selection, the accent only while pressed
        colors.highlightedColor = colors.selectedColor = Color.white;
        colors.pressedColor = Palette.AccentHover;
        colors.fadeDuration = 0f;
        s.colors = colors;
        return s;
    }

    /// <summary>
    /// A value stepper: a rounded plate with the value on it, a ‹ button at the
    /// left and a › button at the right.
    /// </summary>
    internal static (TMP_Text Value, FrostSelectable Left, FrostSelectable Right) Stepper(Transform parent, float width, Action left, Action right)
    {
        var rt = Ui.Rect("Stepper", parent);
        rt.sizeDelta = new Vector2(width, ControlHeight);

        // Side insets of 48 leave room for the 42-wide arrow buttons anchored at each end.
        var plate = Ui.Stretch(Ui.Rect("Plate", rt), left: 48f, right: 48f, top: 2f, bottom: 2f);
        Skin.Tex(plate, "button_pressed", new Color(0.9f, 0.9f, 0.9f, 1f), raycast: false, fallback: Sprites.Rounded, fallbackColor: Field);

        var arrowLeft = Arrow(rt, "Left", "‹", new Vector2(0f, 0.5f), left);
        var arrowRight = Arrow(rt, "Right", "›", new Vector2(1f, 0.5f), right);

        var value = Ui.Label("Value", plate, "", Fonts.BodyMedium, 18f, Palette.Ink, TextAlignmentOptions.Center);
        Ui.Stretch(value.rectTransform, 8f, 8f);
        value.enableAutoSizing = true;
        value.fontSizeMin = 12f;
        value.fontSizeMax = 18f;
        return (value, arrowLeft, arrowRight);
    }

    /// <summary>
    /// One arrow button of a stepper: a stone face with the glyph on it.
    /// </summary>
    static FrostSelectable Arrow(RectTransform parent, string name, string glyph, Vector2 anchor, Action onClick)
    {
        // Anchor (0, 0.5) or (1, 0.5) with zero position puts the arrow flush with the stepper's
        // left or right edge.
        var rt = Ui.Place(Ui.Rect(name, parent), anchor, Vector2.zero, new Vector2(42f, 42f));
        var sel = StoneButton(rt, "button", "button_highlight");
        var label = Ui.Label("Glyph", rt, glyph, Fonts.Heading, 30f, Palette.Accent, TextAlignmentOptions.Center);
        Ui.Stretch(label.rectTransform, bottom: 4f);
        sel.Label = label;
        sel.LabelNormal = Palette.Accent;
        sel.LabelHot = Palette.AccentHover;
        sel.Clicked = onClick;
        sel.Apply(hot: false);
        return sel;
    }

    /// <summary>
    /// The height of the compact controls (stepper, dropdown).
    /// </summary>
    internal const float ControlHeight = 42f;

    /// <summary>
    /// A dropdown's closed field: a stone face with the current value at the left
    /// and an arrow at the right. Clicking it runs onClick.
    /// </summary>
    internal static (FrostSelectable Select, TMP_Text Value) DropdownField(Transform parent, float width, Action onClick)
    {
        var rt = Ui.Rect("Dropdown", parent);
        rt.sizeDelta = new Vector2(width, ControlHeight);

        var sel = StoneButton(rt, "button_pressed", "button_highlight");

        var value = Ui.Label("Value", rt, "", Fonts.BodyMedium, 18f, Palette.Ink, TextAlignmentOptions.Left);
        // The 44-unit right inset keeps the value clear of the arrow at the right.
        Ui.Stretch(value.rectTransform, 18f, 44f, 0f, 2f);

        // the skin's arrow sprite when it's there, a "v" glyph otherwise
        var arrow = Ui.Place(Ui.Rect("Arrow", rt), new Vector2(1f, 0.5f), new Vector2(-16f, 0f), new Vector2(20f, 12f));
        if (Skin.Get("rudder_arrow") != null)
        {
            // pivot at centre, turned half a turn
            Skin.Tex(arrow, "rudder_arrow", Palette.Accent);
            // The pivot is moved after Place set it to (1, 0.5), so the 180-degree turn happens
            // about the centre; the position is set again at -26, 3 to make up for the moved
            // pivot.
            arrow.pivot = new Vector2(0.5f, 0.5f);
            arrow.anchoredPosition = new Vector2(-26f, 3f);
            arrow.localEulerAngles = new Vector3(0f, 0f, 180f);
        }
        else
        {
            Ui.Stretch(Ui.Label("Chevron", arrow, "v", Fonts.Heading, 18f, Palette.Accent, TextAlignmentOptions.Center).rectTransform);
        }

        sel.Label = value;
        sel.LabelNormal = Palette.Ink;
        sel.LabelHot = Color.white;
        sel.Clicked = onClick;
        sel.Apply(hot: false);
        return (sel, value);
    }

    /// <summary>
    /// A key's cap showing the bound key. Clicking it is how a key gets rebound,
    /// so the cap is a button, and it turns to the accent on hover.
    /// </summary>
    internal static (FrostSelectable Button, TMP_Text Label) KeyCap(Transform parent, float width, Action onClick)
    {
        var rt = Ui.Rect("KeyCap", parent);
        rt.sizeDelta = new Vector2(width, 40f);

        var art = Skin.Tex(rt, "key_base", new Color(0.55f, 0.52f, 0.48f, 1f), raycast: true, fallback: Sprites.Rounded, fallbackColor: Field);
        // Scales the sliced key art's borders for the 40-unit cap height.
        art.pixelsPerUnitMultiplier = 1.6f;

        var label = Ui.Label("Key", rt, "", Fonts.Heading, 18f, Palette.Ink, TextAlignmentOptions.Center, 2f);
        Ui.Stretch(label.rectTransform, 10f, 10f, 0f, 3f);
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = 18f;

        var sel = rt.gameObject.AddComponent<FrostSelectable>();
        sel.targetGraphic = art;
        sel.Fill = art;
        sel.Label = label;
        // The same color the art was tinted with, so the cap does not change when Apply first
        // runs.
        sel.FillNormal = new Color(0.55f, 0.52f, 0.48f, 1f);
        sel.FillHot = Palette.Accent;
        sel.LabelNormal = Palette.Ink;
        sel.LabelHot = Color.white;
        sel.Clicked = onClick;
        sel.Apply(hot: false);
        return (sel, label);
    }
}
