using System;
using System.Collections.Generic;
using BepInEx;
using JALVATOR.PerfectUI.Look;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Windows;

/// <summary>Small builders shared by the windows' inspector panes.</summary>
internal static class WindowKit
{
    internal const float Pad = 28f;

    /// <summary>Name of the yes/no and number prompts; only one stands at a time.</summary>
    internal const string AskName = "JALVATOR_PerfectUI_Ask";

    /// <summary>A framed window, centred and navigable. Every window wants this exact shell.</summary>
    internal static RectTransform Window(Transform parent, string name, Vector2 size)
    {
        var panel = Ui.Place(Ui.Rect(name, parent), new Vector2(0.5f, 0.5f), Vector2.zero, size);
        Skin.WoodPanel(panel);
        // Clicks on the panel stop at it instead of reaching whatever lies beneath.
        panel.GetComponent<Image>().raycastTarget = true;

        PlateTexture.Decorate(panel);
        PadNav.Add(panel);
        return panel;
    }

    /// <summary>The title with its double ornament.</summary>
    internal static void Title(RectTransform root, string text, float width)
    {
        var title = Ui.Label("Title", root, text, Fonts.Heading, 32f, Color.white, TextAlignmentOptions.Center, 8f);
        title.fontStyle = FontStyles.UpperCase;
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -58f), new Vector2(width - 56f, 44f));

        // One ornament above the title, a mirrored one below it.
        var ornamentTop = Skin.BraidLine(root, "OrnamentTop", new Vector2(0.5f, 1f), Vector2.zero, 360f).rectTransform;
        // Centring the pivot makes the -1 scale on the lower ornament mirror it about its own
        // middle, not its top edge.
        ornamentTop.pivot = new Vector2(0.5f, 0.5f);
        ornamentTop.anchoredPosition = new Vector2(0f, -54f);
        var ornament = Skin.BraidLine(root, "Ornament", new Vector2(0.5f, 1f), Vector2.zero, 360f).rectTransform;
        ornament.pivot = new Vector2(0.5f, 0.5f);
        ornament.anchoredPosition = new Vector2(0f, -106f);
        // The lower ornament is the upper one mirrored vertically.
        ornament.localScale = new Vector3(1f, -1f, 1f);
    }

    /// <summary>Summary row beneath the title and ornament: one horizontal line of figures.</summary>
    internal static RectTransform SummaryRow(RectTransform root, float width)
    {
        const float rowTop = -128f;
        var row = Ui.Place(Ui.Rect("Summary", root), new Vector2(0.5f, 1f), new Vector2(0f, rowTop), new Vector2(width - 56f, 30f));
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.spacing = 44f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return row;
    }

    /// <summary>One summary readout, laid out by the row.</summary>
    internal static TextMeshProUGUI Figure(RectTransform row, string name)
    {
        var text = Ui.Label(name, row, "", Fonts.BodyMedium, 17f, Palette.Dim, TextAlignmentOptions.Center, 1f);
        text.richText = true;
        text.gameObject.AddComponent<LayoutElement>();
        return text;
    }

    /// <summary>A figure wears its reading in ivory; only the label is muted.</summary>
    internal static string Value(string v) => "<color=#EEE4D2>" + v + "</color>";

    /// <summary>A scrolling grid with its own masked viewport and scrollbar, using
    /// the `Area` / `List` names. Returns the view and the list.</summary>
    internal static (ScrollRect View, RectTransform List) Grid(RectTransform root, float top, float bottom, Vector2 cell, Vector2 spacing, int columns)
    {
        var area = Ui.Stretch(Ui.Rect("Area", root), 24f, 18f, top, bottom);
        area.gameObject.AddComponent<RectMask2D>();
        // A raycast-clear backdrop is what turns wheel events into scrolling.
        Ui.Image(area, Sprites.Pixel, Palette.Clear, raycast: true);
        var scroll = area.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        // Clamped movement keeps the list from being dragged past either end.
        scroll.movementType = ScrollRect.MovementType.Clamped;

        var list = Ui.Rect("List", area);
        list.anchorMin = new Vector2(0f, 1f);
        list.anchorMax = new Vector2(1f, 1f);
        list.pivot = new Vector2(0.5f, 1f);
        // The list is 12 units narrower than the viewport, 6 on each side, since the pivot is
        // centred.
        list.sizeDelta = new Vector2(-12f, 0f);
        var grid = list.gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = cell;
        grid.spacing = spacing;
        grid.padding = new RectOffset(4, 4, 4, 4);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = columns;
        grid.childAlignment = TextAnchor.UpperCenter;
        // The list's height follows its children. The scroll range comes from that height, and a
        // list shorter than the area does not scroll.
        list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = list;
        scroll.viewport = area;
        Widgets.Scrollbar(scroll);
        return (scroll, list);
    }

    /// <summary>A one-column list, same contract as the grid.</summary>
    internal static (ScrollRect View, RectTransform List) Column(RectTransform root, float top, float bottom, float spacing)
    {
        var area = Ui.Stretch(Ui.Rect("Area", root), 24f, 18f, top, bottom);
        area.gameObject.AddComponent<RectMask2D>();
        Ui.Image(area, Sprites.Pixel, Palette.Clear, raycast: true);
        var scroll = area.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;

        var list = Ui.Rect("List", area);
        list.anchorMin = new Vector2(0f, 1f);
        list.anchorMax = new Vector2(1f, 1f);
        list.pivot = new Vector2(0.5f, 1f);
        list.sizeDelta = new Vector2(-12f, 0f);
        var stack = list.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.spacing = spacing;
        stack.padding = new RectOffset(4, 4, 4, 8);
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = list;
        scroll.viewport = area;
        Widgets.Scrollbar(scroll);
        return (scroll, list);
    }

    // Every window gets the same Close button in the same corner.
    internal static TMP_Text Close(RectTransform root, string text, Action close)
    {
        // Null or empty text falls back to "Close".
        var button = Widgets.Button(root, "Close", string.IsNullOrEmpty(text) ? "Close" : text, primary: false, new Vector2(210f, 46f), close);
        PlaceClose((RectTransform)button.transform);
        return button.GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>The same corner for any extra button a window hangs off the
    /// panel, so every button lands on the identical spot.</summary>
    internal static void PlaceClose(RectTransform button) => Ui.Place(button, new Vector2(1f, 0f), new Vector2(-Pad, Pad - 12f), new Vector2(210f, 46f));

    // A footer button centred on the panel's bottom edge, offset by x.
    internal static TMP_Text Foot(RectTransform root, string name, string text, float x, Action click)
    {
        var button = Widgets.Button(root, name, text, primary: false, new Vector2(210f, 46f), click);
        // This uses the same height as the Close button. Only the x offset from the centre
        // differs.
        Ui.Place((RectTransform)button.transform, new Vector2(0.5f, 0f), new Vector2(x, Pad - 12f), new Vector2(210f, 46f));
        return button.GetComponentInChildren<TMP_Text>(true);
    }

    /// <summary>The spoiler toggle's writer. Turning the toggle on asks first;
    /// turning it off does not.</summary>
    internal static void SetSpoilers(RectTransform owner, bool on)
    {
        // Turning spoilers off takes effect at once. Only turning them on needs confirming.
        if (!on)
        {
            ModConfig.ShowSpoilers.Value = false;
            return;
        }
        Ask(owner, Translations.Get(Translations.Key.ShowSpoilers),
            Translations.Get(Translations.Key.SpoilersWarning), () => ModConfig.ShowSpoilers.Value = true);
    }

    /// <summary>Ask before something that can't be undone; <c>yes</c> runs only
    /// on confirm. The prompt is its own scrim-backed window, topmost in the root
    /// canvas, replacing any prompt already standing. Without a canvas,
    /// <c>yes</c> runs at once.</summary>
    internal static void Ask(RectTransform owner, string title, string text, Action yes, bool small = false)
    {
        var canvas = owner.GetComponentInParent<Canvas>();
        // Without a canvas there is nowhere to show the prompt, so the action is treated as
        // confirmed.
        if (canvas == null) { yes(); return; }
        var rootCanvas = canvas.rootCanvas.transform;
        var existing = rootCanvas.Find(AskName);
        // Destroy is deferred, so the old prompt lingers under the same name until the end of the
        // frame. SetAsLastSibling below keeps the new one on top meanwhile.
        if (existing != null) Destroy(existing.gameObject);

        var scrim = Ui.Stretch(Ui.Rect(AskName, rootCanvas), 0f, 0f, 0f, 0f);
        // The scrim is placed last among the root canvas's children, so it draws over every window
        // and catches every click behind the panel.
        scrim.SetAsLastSibling();
        Ui.Image(scrim, Sprites.Pixel, new Color(0f, 0f, 0f, 0.55f), raycast: true);

        var width = small ? 460f : 600f;
        var height = small ? 220f : 340f;
        var panel = Window(scrim, "Window", new Vector2(width, height));
        if (small)
        {
            var t = Ui.Label("Title", panel, title, Fonts.Heading, 22f, Palette.Accent,
                TextAlignmentOptions.Center, 4f);
            t.fontStyle = FontStyles.UpperCase;
            Ui.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -26f), new Vector2(width - 56f, 30f));
            Shadowed(t);
        }
        else
            Title(panel, title, width);

        var message = Ui.Label("Text", panel, text, Fonts.Body, 17f, Palette.Ink, TextAlignmentOptions.Center, 0f);
        // The small prompt leaves 64 above and below the message for its title and buttons. The
        // large one leaves 120 above for the title and ornaments, and 74 below for the footer
        // buttons.
        Ui.Stretch(message.rectTransform, 36f, 36f, small ? 64f : 120f, small ? 64f : 74f);
        message.textWrappingMode = TextWrappingModes.Normal;
        message.enableAutoSizing = true;
        message.fontSizeMin = 13f;
        message.fontSizeMax = 17f;
        Shadowed(message);

        var ask = scrim.gameObject.AddComponent<AskWindow>();
        ask.Owner = owner;
        var navigation = panel.GetComponent<PadNav>();
        // Pad navigation's close button closes the prompt, not the window that raised it.
        if (navigation != null) navigation.Close = ask.Close;
        var popup = UnifiedPopup.instance;
        // When the game's popup has no label, the built-in localization tokens are used instead.
        var noText = Localization.instance.Localize(popup != null && !string.IsNullOrEmpty(popup.noText) ? popup.noText : "$menu_no");
        var yesText = Localization.instance.Localize(popup != null && !string.IsNullOrEmpty(popup.yesText) ? popup.yesText : "$menu_yes");
        if (small)
        {
            var sized = new Vector2(160f, 38f);
            var no = Widgets.Button(panel, "No", noText, false, sized, ask.Close);
            Ui.Place((RectTransform)no.transform, new Vector2(0.5f, 0f), new Vector2(-88f, 16f), sized);
            // Close comes before yes for the same reason. A prompt opened from yes is not torn
            // down by this one closing.
            var yesButton = Widgets.Button(panel, "Yes", yesText, false, sized, () => { ask.Close(); yes(); });
            Ui.Place((RectTransform)yesButton.transform, new Vector2(0.5f, 0f), new Vector2(88f, 16f), sized);
        }
        else
        {
            Foot(panel, "No", noText, -115f, ask.Close);
            Foot(panel, "Yes", yesText, 115f, () => { ask.Close(); yes(); });
        }
    }

    /// <summary>A prompt with one numeric entry box: the same scrim and panel as
    /// <see cref="Ask"/>, plus a field that takes focus. Ok and Enter deliver the
    /// value as typed (0 when empty). With <c>other</c> given, the left button runs
    /// it instead of cancelling.</summary>
    internal static void AskNumber(RectTransform owner, string title, string text, int initial, Action<int> ok, string otherText = null, Action other = null)
    {
        var canvas = owner != null ? owner.GetComponentInParent<Canvas>() : null;
        // Unlike Ask, a missing owner or canvas does nothing at all, and ok never runs.
        if (canvas == null) { return; }
        var rootCanvas = canvas.rootCanvas.transform;
        var existing = rootCanvas.Find(AskName);
        if (existing != null) Destroy(existing.gameObject);

        var scrim = Ui.Stretch(Ui.Rect(AskName, rootCanvas), 0f, 0f, 0f, 0f);
        scrim.SetAsLastSibling();
        Ui.Image(scrim, Sprites.Pixel, new Color(0f, 0f, 0f, 0.55f), raycast: true);

        var panel = Window(scrim, "Window", new Vector2(420f, 236f));
        var t = Ui.Label("Title", panel, title, Fonts.Heading, 22f, Palette.Accent,
            TextAlignmentOptions.Center, 4f);
        t.fontStyle = FontStyles.UpperCase;
        t.enableAutoSizing = true;
        t.fontSizeMin = 14f;
        t.fontSizeMax = 22f;
        Ui.Place(t.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -26f), new Vector2(364f, 30f));
        Shadowed(t);
        var message = Ui.Label("Text", panel, text, Fonts.Body, 16f, Palette.Ink, TextAlignmentOptions.Center, 0f);
        Ui.Place(message.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -62f), new Vector2(364f, 24f));
        Shadowed(message);

        var ask = scrim.gameObject.AddComponent<AskWindow>();
        ask.Owner = owner;
        var field = NumberField(panel, new Vector2(0f, -100f), new Vector2(120f, 44f));
        // An initial value of 0 or less shows an empty box rather than "0", matching how the
        // bumper writes zero.
        field.SetTextWithoutNotify(initial > 0 ? initial.ToString() : "");
        ask.Focus = field;

        // The bumper steps the entry by the given amount, clamped to 0..9999.
        var navigation = panel.GetComponent<PadNav>();
        if (navigation != null)
        {
            navigation.Close = ask.Close;
            navigation.BumperLabel = Translations.Get(Translations.Key.PadAmount);
            navigation.Bumper = step =>
            {
                int v = 0;
                foreach (var c in field.text)
                    if (c >= '0' && c <= '9') v = Math.Min(9999, v * 10 + (c - '0'));
                // The step is added after the parse and clamped again. For example 9990 + 25 gives
                // 9999, and 3 - 10 gives 0. Zero is shown as an empty box.
                v = Mathf.Clamp(v + step, 0, 9999);
                field.text = v > 0 ? v.ToString() : "";
            };
        }

        int value()
        {
            int v = 0;
            // A destroyed or missing field reads as 0. Empty text also reads as 0.
            foreach (var c in field != null ? field.text : "")
                if (c >= '0' && c <= '9') v = Math.Min(9999, v * 10 + (c - '0'));
            return v;
        }
        // The value is read before Close, and ok runs after it. If ok opens another prompt, that
        // prompt is the one left standing, because Close destroys only this scrim.
        void confirm() { var v = value(); ask.Close(); ok(v); }
        ask.Submit = confirm;
        var popup = UnifiedPopup.instance;
        // Same fallback as in Ask, for Cancel and Ok.
        var cancelText = Localization.instance.Localize(popup != null && !string.IsNullOrEmpty(popup.cancelText) ? popup.cancelText : "$menu_cancel");
        var okText = Localization.instance.Localize(popup != null && !string.IsNullOrEmpty(popup.okText) ? popup.okText : "$menu_ok");
        var buttonSize = new Vector2(160f, 38f);
        // The left button slot holds either the caller's alternative action or a plain cancel,
        // never both.
        var no = other != null
            ? Widgets.Button(panel, "Other", otherText, false, buttonSize, () => { ask.Close(); other(); })
            : Widgets.Button(panel, "Cancel", cancelText, false, buttonSize, ask.Close);
        Ui.Place((RectTransform)no.transform, new Vector2(0.5f, 0f), new Vector2(-88f, 16f), buttonSize);
        var yes = Widgets.Button(panel, "Ok", okText, false, buttonSize, confirm);
        Ui.Place((RectTransform)yes.transform, new Vector2(0.5f, 0f), new Vector2(88f, 16f), buttonSize);
    }

    /// <summary>A numeric entry field: a framed plate around a masked viewport
    /// holding the text, limited to four digits.</summary>
    internal static TMP_InputField NumberField(RectTransform parent, Vector2 pos, Vector2 size)
    {
        var root = Ui.Place(Ui.Rect("Amount", parent), new Vector2(0.5f, 1f), pos, size);

        // Built inactive so the input field sets itself up only once fully wired.
        root.gameObject.SetActive(false);
        Plate(root).color = Palette.WithAlpha(Palette.Accent, 0.6f);
        var viewport = Ui.Stretch(Ui.Rect("Area", root), 8f, 8f, 2f, 2f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var text = Ui.Text(Ui.Stretch(Ui.Rect("Text", viewport), 0f, 0f, 0f, 0f), "", Fonts.Heading, 24f, Palette.Ink, TextAlignmentOptions.Center);
        text.overflowMode = TextOverflowModes.Overflow;
        Shadowed(text);
        var field = root.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = viewport;
        field.textComponent = text;
        field.fontAsset = text.font;
        field.pointSize = 24f;
        field.targetGraphic = root.GetComponent<Image>();
        field.transition = Selectable.Transition.None;
        field.contentType = TMP_InputField.ContentType.Custom;
        field.lineType = TMP_InputField.LineType.SingleLine;
        // Digit validation plus a four-character limit keeps typed input within 0..9999, the same
        // range the parser and the bumper clamp to.
        field.characterValidation = TMP_InputField.CharacterValidation.Digit;
        field.characterLimit = 4;
        field.richText = false;
        field.onFocusSelectAll = true;
        field.customCaretColor = true;
        field.caretColor = Palette.Accent;
        field.caretWidth = 2;
        field.selectionColor = Palette.WithAlpha(Palette.Accent, 0.35f);
        // Activating here lets the input field set itself up with the viewport, text and font
        // already assigned.
        root.gameObject.SetActive(true);
        return field;
    }

    private static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

    /// <summary>A bare row of a check and its name; the caller supplies the state and the
    /// write, and never sees the widget.</summary>
    internal static CheckBox Check(RectTransform root, string name, string text, Func<bool> get, Action<bool> set)
    {
        var row = Ui.Place(Ui.Rect(name, root), new Vector2(0f, 0f), new Vector2(Pad, Pad - 12f), new Vector2(240f, 46f));
        Ui.Image(row, Sprites.Pixel, Palette.Clear, raycast: true);   // the whole row toggles
        var box = Ui.Place(Ui.Rect("Box", row), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(24f, 24f));
        var frame = Plate(box);
        var mark = Ui.Image(Ui.Place(Ui.Rect("Mark", box), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16f, 16f)), Shapes.Check, Palette.Accent, raycast: false);
        mark.preserveAspect = true;

        var label = Ui.Label("Text", row, text, Fonts.BodyMedium, 15f, Palette.Ink, TextAlignmentOptions.Left, 0f);
        Ui.Stretch(label.rectTransform, 34f, 0f, 0f, 0f);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Overflow;
        Shadowed(label);

        // The row is exactly as wide as its own text needs.
        row.sizeDelta = new Vector2(34f + label.GetPreferredValues(text).x + 8f, 46f);

        var check = row.gameObject.AddComponent<CheckBox>();
        check.Mark = mark;
        check.Get = get;
        var pick = row.gameObject.AddComponent<Pick>();
        pick.Frame = frame;
        pick.Rest = 0.6f;
        pick.Paint();
        // The click writes the inverse of what the getter reports, then reads the getter back. If
        // the write is refused, the mark still shows the real state.
        pick.Click = () => { set(!get()); check.Refresh(); };
        check.Refresh();
        return check;
    }

    /// <summary>Gives a label the font's shadow material, when there is one.</summary>
    internal static void Shadowed(TMP_Text t)
    {
        var shadow = Fonts.Shadow(t.font);
        if (shadow != null) t.fontSharedMaterial = shadow;
    }

    /// <summary>An inner well: a rounded dark plate under a gold frame. Returns the frame.</summary>
    internal static Image Plate(RectTransform rt)
    {
        // The dark plate takes raycasts, so the plate itself is clickable.
        Widgets.RoundedImage(rt, Palette.WithAlpha(Palette.Surface, 0.72f), 6f, true);
        var frame = Ui.Stretch(Ui.Rect("Frame", rt), 0f, 0f, 0f, 0f);
        return Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.22f), raycast: false, fallback: Sprites.Pixel, fallbackColor: Palette.Clear);
    }

    /// <summary>The standing prompt. <see cref="Open"/> tells whether one is up.</summary>
    internal sealed class AskWindow : MonoBehaviour
    {
        internal static bool Open;
        internal RectTransform Owner;
        // Focused when the keyboard is in use, and refocused whenever it loses focus.
        internal TMP_InputField Focus;
        private bool _focused, _closed;

        /// <summary>
        /// Open is a single flag shared by all prompts. It rises when any prompt is enabled and
        /// falls when any prompt is destroyed.
        /// </summary>
        private void OnEnable() => Open = true;
        private void OnDestroy() => Open = false;

        internal void Close()
        {
            _closed = true;
            // Unity's overloaded null check makes this false once the component is destroyed.
            // Close can then be called twice, from a button and from Update, without touching a
            // dead object.
            if (this != null) Destroy(gameObject);
        }

        /// <summary>Runs on Enter or keypad Enter.</summary>
        internal Action Submit;
        // Escape, or the owner going away, closes the prompt.
        private void Update()
        {
            // After Close, Object.Destroy waits until the end of the frame, so Update can still
            // run once. This guard stops a second Close or a second Submit.
            if (_closed) return;
            // Either way the prompt closes: the owner window is destroyed or hidden, or Escape is
            // pressed. A prompt never outlives the window that raised it.
            if (Owner == null || !Owner.gameObject.activeInHierarchy || ZInput.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            if (Focus != null && !ZInput.IsGamepadActive())
            {
                // With mouse and keyboard the field is focused once, then focused again on any
                // frame it has lost focus. A click elsewhere on the scrim cannot leave typing
                // dead. With a gamepad the field is left alone, so pad navigation keeps the
                // selection.
                if (!_focused || !Focus.isFocused)
                {
                    _focused = true;
                    Focus.Select();
                    Focus.ActivateInputField();
                }
            }
            // Enter runs Submit even while the field has focus. In AskNumber that is confirm, so
            // Enter and Ok behave the same.
            if (Submit != null && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))) Submit();
        }
    }

    /// <summary>
    /// A check box row. The box is read back from the getter after every write
    /// rather than assuming the write took.
    /// </summary>
    internal sealed class CheckBox : MonoBehaviour
    {
        internal Image Mark;
        internal Func<bool> Get;

        internal void Refresh()
        {
            if (Mark != null && Get != null) Mark.enabled = Get();
        }

        /// <summary>
        /// Reading the state again on enable picks up changes made while the row was hidden.
        /// </summary>
        private void OnEnable() => Refresh();
    }

    /// <summary>The detail pane at the bottom of a window: name, wrapping
    /// description, and a hint shown while nothing is described.</summary>
    internal sealed class Info
    {
        private readonly TMP_Text _name, _text, _hint;
        private readonly RectTransform _info;
        private RectTransform _button;   // shown alongside the name

        /// <summary>An action button in the pane's top-right corner; the name
        /// shrinks to make room for it.</summary>
        internal TMP_Text Button(string text, Action click)
        {
            var b = Widgets.Button(_info, "Button", text, primary: false, new Vector2(190f, 30f), click);
            _button = Ui.Place((RectTransform)b.transform, new Vector2(1f, 1f), new Vector2(-12f, -8f), new Vector2(190f, 30f));
            // The button follows the name's visibility, so a button added while the hint shows
            // stays hidden until something is described.
            _button.gameObject.SetActive(_name.gameObject.activeSelf); // hidden on the hint screen
            // The button is 190 wide and sits 12 from the right edge. The name's right edge moves
            // in to 218, leaving a small gap before the button.
            _name.rectTransform.offsetMax = new Vector2(-(14f + 204f), _name.rectTransform.offsetMax.y);
            return b.GetComponentInChildren<TMP_Text>(true);
        }

        internal Info(RectTransform root, float bottom, float height, string hint)
        {
            var info = _info = Ui.Rect("Info", root);
            info.anchorMin = new Vector2(0f, 0f);
            info.anchorMax = new Vector2(1f, 0f);
            info.pivot = new Vector2(0.5f, 0f);
            info.sizeDelta = new Vector2(-56f, height);
            info.anchoredPosition = new Vector2(0f, bottom);
            Widgets.RoundedImage(info, Palette.WithAlpha(Palette.Surface, 0.6f), 6f, raycast: false);
            var frame = Ui.Stretch(Ui.Rect("Frame", info), 0f, 0f, 0f, 0f);
            Skin.Tex(frame, "panel_border_128", Palette.WithAlpha(Palette.Accent, 0.30f), raycast: false, fallback: Sprites.Pixel, fallbackColor: Palette.Clear);

            _name = Ui.Label("Name", info, "", Fonts.Heading, 19f, Palette.Accent, TextAlignmentOptions.Left, 1f);
            Ui.Stretch(_name.rectTransform, 18f, 18f, 8f, height - 34f);
            _text = Ui.Label("Text", info, "", Fonts.Body, 16f, Palette.Ink, TextAlignmentOptions.TopLeft, 0f);
            Ui.Stretch(_text.rectTransform, 18f, 18f, 34f, 8f);
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 12f;
            _text.fontSizeMax = 16f;
            _hint = Ui.Label("Hint", info, hint, Fonts.Body, 16f, Palette.Dim, TextAlignmentOptions.Center, 0f);
            Ui.Stretch(_hint.rectTransform, 18f, 18f, 8f, 8f);
            foreach (var t in new[] { _name, _text, _hint }) Shadowed(t);
            // A new pane starts on the hint.
            Show(null, null);
        }

        /// <summary>Shows a name and its description. The hint shows until
        /// something is described.</summary>
        internal void Show(string name, string text)
        {
            var described = !string.IsNullOrEmpty(name);
            _hint.gameObject.SetActive(!described);
            _name.gameObject.SetActive(described);
            _text.gameObject.SetActive(described);
            if (_button != null) _button.gameObject.SetActive(described);
            // When nothing is described, the old name and text are kept but hidden.
            if (!described) return;
            _name.text = name;
            _text.text = text ?? "";
        }
    }

    /// <summary>
    /// Makes a frame behave like a selectable panel: the resting frame glows on
    /// hover and when selected, and a click anywhere on it runs the action.
    /// </summary>
    internal sealed class Pick : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        internal Image Frame;
        internal bool Interactive = true;
        internal System.Action Click;
        internal System.Action RightClick;

        /// <summary>The frame's resting glow.</summary>
        internal float Rest = 0.22f;

        private bool _hot, _selected;

        internal bool Selected { set { _selected = value; Paint(); } }

        /// <summary>
        /// A frame that is not interactive never glows on hover.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { _hot = Interactive; Paint(); }
        public void OnPointerExit(PointerEventData e) { _hot = false; Paint(); }
        public void OnPointerClick(PointerEventData e)
        {
            if (!Interactive) return;
            // A right click with no right-click action falls through to the ordinary click.
            if (e.button == PointerEventData.InputButton.Right && RightClick != null) { RightClick(); return; }
            Click?.Invoke();
        }

        /// <summary>
        /// A disabled object gets no pointer-exit event, so the hover glow is cleared here.
        /// Otherwise it would still glow when shown again.
        /// </summary>
        private void OnDisable() { _hot = false; Paint(); }

        internal void Paint()
        {
            // Selected outranks hover, and hover outranks rest: 0.9, then 0.5, then Rest.
            if (Frame != null) Frame.color = Palette.WithAlpha(Palette.Accent, _selected ? 0.9f : _hot ? 0.5f : Rest);
        }
    }
}
