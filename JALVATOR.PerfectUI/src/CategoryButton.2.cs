using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI;

// A category tab button: its own GameObject per category, its own RectTransform
// and its own click handling.
internal sealed class CategoryButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    // The category icons have quite a bit of transparent padding around the
    // content; inset the icon to bring it closer in size to the other icons.
    private const float IconInset = 0.14f;

    /// <summary>
    /// Set by Create; the parent lays buttons out through SetRest, which positions this rect.
    /// </summary>
    internal RectTransform Rect;
    private Image _icon;
    private Image _selected;
    private GameObject _newDot;
    private InventoryGui _gui;
    private string _tipTitle, _tipText;
    private bool _hovered, _active;
    /// <summary>
    /// Resting anchored position from the last SetRest; the slide offset is added on top of it.
    /// </summary>
    private Vector2 _rest;
    /// <summary>
    /// Current horizontal offset from _rest, easing between RestShift and OutShift.
    /// </summary>
    private float _shift;
    /// <summary>
    /// False until the first SetRest; Update does nothing before then, so an unplaced button never
    /// slides in from the origin.
    /// </summary>
    private bool _placed;
    private const float RestShift = 6f;   // resting offset from the placed position
    private const float OutShift = 1f;    // hovered/selected: just clear of the panel edge
    private const float TintInset = 4f;
    // Organic ease toward the target, not a timed tween - frame-rate driven
    // (exponential approach), so the feel is identical at 30 and 144 fps.
    private const float SlideSpeed = 18f;
    private static readonly Color ActiveTint = new Color(1f, 0.63f, 0.24f, 0.07f);

    /// <summary>
    /// Builds the clip root, the button, the icon, the selected tint and the New dot; the returned
    /// item starts unselected, without the dot and unplaced.
    /// </summary>
    internal static CategoryButton Create(Category category, RectTransform parent,
        Button template, System.Action<Category> clicked)
    {
        // RectMask2D on the root clips the part of the button that reaches past its right edge.
        var root = new GameObject("JALVATOR_Category_" + category, typeof(RectTransform), typeof(RectMask2D));
        root.layer = parent.gameObject.layer;
        var rt = (RectTransform)root.transform;
        rt.SetParent(parent, false);
        // Cloned game button, or a plain one if the game's doesn't exist.
        GameObject go;
        Button button;
        if (template != null)
        {
            go = Object.Instantiate(template.gameObject, rt, false);
            // Strip the template's gamepad handling, its image colouring and its hover
            // tooltip: we supply our own look and our own tooltip.
            foreach (var gamepad in go.GetComponentsInChildren<UIGamePad>(true))
                Object.DestroyImmediate(gamepad);
            foreach (var bic in go.GetComponentsInChildren<ButtonImageColor>(true))
                Object.DestroyImmediate(bic);
            foreach (var tooltip in go.GetComponentsInChildren<UITooltip>(true))
                Object.DestroyImmediate(tooltip);
            button = go.GetComponent<Button>();
        }
        else
        {
            go = new GameObject("Button", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(rt, false);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            button = go.AddComponent<Button>();
        }
        go.name = "Button";
        go.SetActive(true);
        // The button reaches past the right edge by the sprite's right border width.
        var art = go.GetComponent<Image>();
        // The sprite's right border in UI units. For example, a border of 24 px at 100 pixels per
        // unit and multiplier 0.24 gives 24 / 24 = 1.
        var border = art != null && art.sprite != null && art.pixelsPerUnit > 0
            ? art.sprite.border.z / (art.pixelsPerUnit * art.pixelsPerUnitMultiplier)
            : 0f;
        // Clamped to 2..16 so an odd sprite can't push the button out too far or too little;
        // without a readable border the width is 8.
        var w = border > 0f ? Mathf.Clamp(border, 2f, 16f) : 8f;
        var grt = (RectTransform)go.transform;
        grt.anchorMin = Vector2.zero;
        grt.anchorMax = Vector2.one;
        grt.pivot = new Vector2(0.5f, 0.5f);
        grt.offsetMin = Vector2.zero;
        grt.offsetMax = new Vector2(w, 0f);    // reaches under the panel edge
        grt.localScale = Vector3.one;          // reset the template's scale
        // A fresh event drops any listeners copied from the template, so a click only reports this
        // category.
        button.onClick = new Button.ButtonClickedEvent();
        // The lambda captures this call's category, so each button reports its own.
        button.onClick.AddListener(() => clicked(category));
        // Excluded from gamepad/keyboard navigation, so focus never highlights
        // categories the player didn't pick.
        button.interactable = true;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // Added to the root, not the button, so Rect moves the whole clip window.
        var item = root.AddComponent<CategoryButton>();
        item.Rect = rt;
        // The template's text label is not wanted; its icon is.
        var label = go.transform.Find("Text");
        if (label != null)
            label.gameObject.SetActive(false);
        var icon = go.transform.Find("Image");  // the game names the icon child "Image"
        item._icon = icon != null ? icon.GetComponent<Image>() : null;
        if (item._icon == null)
        {
            var image = new GameObject("Image", typeof(RectTransform), typeof(Image));
            image.transform.SetParent(go.transform, false);
            item._icon = image.GetComponent<Image>();
        }
        item._icon.gameObject.SetActive(true);
        item._icon.raycastTarget = false;
        item._icon.color = Color.white;
        item._icon.preserveAspect = true;
        Stretch((RectTransform)item._icon.transform, IconInset);
        // Keep the icon inside the visible part, not the part under the panel edge.
        ((RectTransform)item._icon.transform).offsetMax = new Vector2(-w, 0f);
        // The selected glow: a dim tint behind the icon.
        var sel = new GameObject("JALVATOR_Selected", typeof(RectTransform), typeof(Image));
        sel.layer = go.layer;
        sel.transform.SetParent(go.transform, false);
        // First child, so the tint draws behind the icon and the dot.
        sel.transform.SetSiblingIndex(0);
        item._selected = sel.GetComponent<Image>();
        item._selected.raycastTarget = false;
        item._selected.color = ActiveTint;
        var srt = (RectTransform)sel.transform;
        Stretch(srt, 0f);
        srt.offsetMin = new Vector2(TintInset, TintInset);
        // The right side is inset by w as well, so the tint stops where the visible button ends.
        srt.offsetMax = new Vector2(-w, -TintInset);
        sel.SetActive(false);
        // Our own New dot.
        var dot = new GameObject("JALVATOR_New", typeof(RectTransform), typeof(Image));
        dot.layer = go.layer;
        var drt = (RectTransform)dot.transform;
        drt.SetParent(go.transform, false);
        drt.anchorMin = drt.anchorMax = new Vector2(0f, 1f);   // inside the button's top-left
        drt.anchoredPosition = new Vector2(8f, -8f);
        drt.sizeDelta = new Vector2(9f, 9f);
        var dotImage = dot.GetComponent<Image>();
        dotImage.sprite = Look.Sprites.Circle;
        dotImage.color = RowMarks.NewColor;
        dotImage.raycastTarget = false;
        item._newDot = dot;
        dot.SetActive(false);
        item._gui = InventoryGui.instance;
        return item;
    }

    internal void SetIcon(Sprite sprite)
    {
        _icon.sprite = sprite;
        // A null sprite disables the image rather than drawing a blank white square.
        _icon.enabled = sprite != null;
    }

    internal void SetNew(bool isNew)
    {
        _newDot.SetActive(isNew);
    }

    internal void SetSelected(bool selected)
    {
        _active = selected;
        _selected.gameObject.SetActive(selected);
    }

    // The placed position; the first placement starts at the state's shift.
    internal void SetRest(Vector2 position)
    {
        _rest = position;
        if (!_placed)
        {
            _placed = true;
            // Starts at the shift that matches the state on the first placement, so the button
            // doesn't ease in from elsewhere.
            _shift = _hovered || _active ? OutShift : RestShift;
        }
        // Later placements keep the current shift, so an in-progress slide continues from the new
        // rest.
        Rect.anchoredPosition = _rest + new Vector2(_shift, 0f);
    }

    private void Update()
    {
        // Eased shift toward the state's target; hovered and active items hold out.
        if (!_placed)
            return;
        var target = _hovered || _active ? OutShift : RestShift;
        // Within 0.05 the shift snaps to the target; once it is equal, frames return early and
        // don't touch the layout.
        if (Mathf.Abs(_shift - target) < 0.05f)
        {
            if (_shift == target)
                return;
            _shift = target;
        }
        else
        {
            // Frame-rate independent step: at 18/s and 60 fps about 26% of the remaining gap
            // closes each frame; after 0.1 s about 83% of it has closed.
            _shift = Mathf.Lerp(_shift, target, 1f - Mathf.Exp(-SlideSpeed * Time.unscaledDeltaTime));
        }

        Rect.anchoredPosition = _rest + new Vector2(_shift, 0f);
        // The button moved: keep the tooltip beside it.
        if (_hovered && _tipTitle != null)
            CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
    }

    // The category name with its recipe count, shown in our own tooltip.
    internal void SetTooltip(string name, int count)
    {
        _tipTitle = name;
        // The count goes straight into the text, for example "Recipes: 12" if RecipesWord returns
        // that word.
        _tipText = Categories.RecipesWord() + ": " + count;
        if (_hovered)
            CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _hovered = true;
        if (_tipTitle != null)
            CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _hovered = false;
        // Passes its own Rect, so it only hides the tooltip if this button still owns it.
        CategoryTip.Hide(Rect);
    }

    private void OnDisable()
    {
        // Whatever state the button was hidden in, the tooltip must not survive it.
        _hovered = false;
        CategoryTip.Hide(Rect);
    }

    /// <summary>
    /// inset is a fraction of the parent on each side: 0.14 leaves the middle 72% in both
    /// directions.
    /// </summary>
    private static void Stretch(RectTransform rt, float inset)
    {
        rt.anchorMin = new Vector2(inset, inset);
        rt.anchorMax = new Vector2(1f - inset, 1f - inset);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}
