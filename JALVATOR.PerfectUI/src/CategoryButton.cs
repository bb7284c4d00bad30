/*
 * Builds a round category button for the crafting menu and animates it. Create clones one of the
 * game's buttons inside a clipping container, strips the clone's gamepad hint, colour handling and
 * tooltip, then adds an icon, a selected tint and a "new" dot. The owner then calls SetRest to
 * place the button and SetIcon, SetNew, SetSelected and SetTooltip to update it. Each frame Update
 * eases a small horizontal shift towards its rest or hover target and, while hovered, shows the
 * tooltip at the button's current spot. Pointer and disable events keep the hover flag and the
 * shared CategoryTip in step.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// A round category button. Built on a clone of one of the game's own buttons so it
    /// inherits the game's look; the icon replaces the game's text.
    /// </summary>
    internal sealed class CategoryButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// A fraction of the button on each side: 0.14 anchors the icon to the middle 72% of its
        /// width and height.
        /// </summary>
        private const float IconInset = 0.14f;
        /// <summary>
        /// The outer container, not the cloned art; SetRest and Update move this one.
        /// </summary>
        internal RectTransform Rect;
        private Image _icon;
        private Image _selected;
        private GameObject _newDot;
        private InventoryGui _gui;
        private string _tipTitle;
        private string _tipText;
        private bool _hovered;
        private bool _active;

        // the button rests shifted to the right and slides to OutShift while hovered or selected
        private const float RestShift = 6f;
        private const float OutShift = 1f;
        /// <summary>
        /// An orange tint at 7% opacity, so the selected state only lightly colours the art.
        /// </summary>
        private static readonly Color ActiveTint = new Color(1f, 0.63f, 0.24f, 0.07f);

        // how far the selected tint stays inside the button
        private const float TintInset = 4f;
        /// <summary>
        /// The layout position set by SetRest; the animated shift is added on top of it.
        /// </summary>
        private Vector2 _rest;
        private float _shift;
        /// <summary>
        /// Stays false until the first SetRest, and Update does nothing before then.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// Rate used in the exponential ease in Update, per second of unscaled time.
        /// </summary>
        private const float SlideSpeed = 18f;

        internal static CategoryButton Create(Category category, RectTransform parent, Button template,
                                              Action<Category> clicked, Action doubleClicked = null)
        {
            // RectMask2D clips every child to this container, so art pushed past its right edge is
            // cut off.
            GameObject go = new GameObject("JALVATOR_Category_" + category,
                typeof(RectTransform), typeof(RectMask2D));
            go.layer = parent.gameObject.layer;
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            GameObject buttonGo;
            if (template != null)
            {
                // the clone keeps the game's look, but not its gamepad hint, its colour handling
                // or its tooltip
                buttonGo = UnityEngine.Object.Instantiate(template.gameObject, rt, false);
                // DestroyImmediate removes these at once, so none of them can act on the clone
                // during the setup below.
                foreach (UIGamePad gamePad in buttonGo.GetComponentsInChildren<UIGamePad>(true))
                {
                    UnityEngine.Object.DestroyImmediate(gamePad);
                }
                foreach (ButtonImageColor color in buttonGo.GetComponentsInChildren<ButtonImageColor>(true))
                {
                    UnityEngine.Object.DestroyImmediate(color);
                }
                foreach (UITooltip tooltip in buttonGo.GetComponentsInChildren<UITooltip>(true))
                {
                    UnityEngine.Object.DestroyImmediate(tooltip);
                }
            }
            else
            {
                // fallback art, only if there is no game template
                buttonGo = new GameObject("Button", typeof(RectTransform), typeof(Image));
                buttonGo.transform.SetParent(rt, false);
                buttonGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
                buttonGo.AddComponent<Button>();
            }
            buttonGo.name = "Button";
            buttonGo.SetActive(true);

            // the sprite's right border in canvas units, clamped: it widens the art and
            // narrows the icon and the tint by the same amount
            Image art = buttonGo.GetComponent<Image>();
            // The sprite's right 9-slice border converted to canvas units; for example a 24-pixel
            // border at 1 pixel per unit and a multiplier of 2 gives 12.
            float border = art != null && art.sprite != null && art.pixelsPerUnit > 0f
                ? art.sprite.border.z / (art.pixelsPerUnit * art.pixelsPerUnitMultiplier) : 0f;
            // A positive result is kept within 2 to 16 units, so 0.24 becomes 2; no border or no
            // sprite gives 8.
            border = border > 0f ? Mathf.Clamp(border, 2f, 16f) : 8f;
            RectTransform artRt = (RectTransform)buttonGo.transform;
            artRt.anchorMin = Vector2.zero;
            artRt.anchorMax = Vector2.one;
            artRt.pivot = new Vector2(0.5f, 0.5f);
            artRt.offsetMin = Vector2.zero;
            // Extends the art border units past the container's right edge, where the RectMask2D
            // hides it.
            artRt.offsetMax = new Vector2(border, 0f);
            artRt.localScale = Vector3.one;

            Button button = buttonGo.GetComponent<Button>();
            // A fresh event drops any listeners carried over from the template, so a click only
            // reports this category.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => clicked(category));
            if (doubleClicked != null)
            {
                // Unity's Button still fires onClick on each click, so a double click also selects
                // the category before this extra action runs.
                buttonGo.AddComponent<DoubleClick>().Action = doubleClicked;
            }
            button.interactable = true;
            // Gamepad and keyboard navigation skip the button entirely.
            button.navigation = new Navigation { mode = Navigation.Mode.None };

            CategoryButton self = go.AddComponent<CategoryButton>();
            self.Rect = rt;

            // a template's own text, if it still carries any
            Transform text = buttonGo.transform.Find("Text");
            if (text != null)
            {
                text.gameObject.SetActive(false);
            }

            Transform imageChild = buttonGo.transform.Find("Image");
            // Reuses an "Image" child of the template if it has an Image; otherwise one is created
            // below.
            self._icon = imageChild != null ? imageChild.GetComponent<Image>() : null;
            if (self._icon == null)
            {
                GameObject iconGo = new GameObject("Image", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(buttonGo.transform, false);
                self._icon = iconGo.GetComponent<Image>();
            }
            self._icon.gameObject.SetActive(true);
            self._icon.raycastTarget = false;
            self._icon.color = Color.white;
            self._icon.preserveAspect = true;
            Stretch((RectTransform)self._icon.transform, IconInset);
            ((RectTransform)self._icon.transform).offsetMax = new Vector2(-border, 0f);

            // the selected tint, behind everything else on the button
            GameObject tintGo = new GameObject("JALVATOR_Selected", typeof(RectTransform), typeof(Image));
            tintGo.layer = buttonGo.layer;
            tintGo.transform.SetParent(buttonGo.transform, false);
            // Sibling index 0 renders first, which puts the tint behind the art and icon.
            tintGo.transform.SetSiblingIndex(0);
            self._selected = tintGo.GetComponent<Image>();
            self._selected.raycastTarget = false;
            self._selected.color = ActiveTint;
            RectTransform tintRt = (RectTransform)tintGo.transform;
            Stretch(tintRt, 0f);
            tintRt.offsetMin = new Vector2(TintInset, TintInset);
            // Inset 4 units on the left, top and bottom and by the border width on the right,
            // keeping it inside the visible part of the art.
            tintRt.offsetMax = new Vector2(-border, -TintInset);
            tintGo.SetActive(false);

            // the new marker, the same dot the recipe rows use
            GameObject dotGo = new GameObject("JALVATOR_New", typeof(RectTransform), typeof(Image));
            dotGo.layer = buttonGo.layer;
            RectTransform dotRt = (RectTransform)dotGo.transform;
            dotRt.SetParent(buttonGo.transform, false);
            // top-left corner
            dotRt.anchorMax = dotRt.anchorMin = new Vector2(0f, 1f);
            // Centres the 9-unit dot 8 units right of and 8 below the art's top-left corner.
            dotRt.anchoredPosition = new Vector2(8f, -8f);
            dotRt.sizeDelta = new Vector2(9f, 9f);
            Image dotImg = dotGo.GetComponent<Image>();
            dotImg.sprite = Look.Sprites.Circle;
            dotImg.color = RowMarks.NewColor;
            dotImg.raycastTarget = false;
            self._newDot = dotGo;
            dotGo.SetActive(false);

            // The inventory GUI is taken once here, so every later tooltip call uses the instance
            // current at creation.
            self._gui = InventoryGui.instance;
            return self;
        }

        internal void SetIcon(Sprite sprite)
        {
            _icon.sprite = sprite;
            // Disabled for a null sprite, since an Image with no sprite draws a plain white
            // rectangle.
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

        /// <summary>
        /// Where the button sits, before its shift: RestShift to the right normally, OutShift
        /// while hovered or selected. The shift is animated in <see cref="Update"/>.
        /// </summary>
        internal void SetRest(Vector2 position)
        {
            _rest = position;
            if (!_placed)
            {
                _placed = true;
                // The first placement takes the target shift outright, so a new button appears in
                // place instead of sliding in.
                _shift = _hovered || _active ? OutShift : RestShift;
            }
            Rect.anchoredPosition = _rest + new Vector2(_shift, 0f);
        }

        private void Update()
        {
            if (!_placed)
            {
                return;
            }
            float aim = _hovered || _active ? OutShift : RestShift;
            // Within 0.05 of the target the shift snaps onto it, and once equal Update returns
            // early without touching the layout.
            if (Mathf.Abs(_shift - aim) < 0.05f)
            {
                if (_shift == aim)
                {
                    return;
                }
                // close enough: settle exactly
                _shift = aim;
            }
            else
            {
                // Frame-rate independent easing: at 60 fps the step is 1 - e^-0.3, about 0.26 of
                // the gap, so going from 6 towards 1 moves to about 4.7 in the first frame.
                // Unscaled time keeps it sliding while the game is paused.
                _shift = Mathf.Lerp(_shift, aim, 1f - Mathf.Exp(-SlideSpeed * Time.unscaledDeltaTime));
            }
            Rect.anchoredPosition = _rest + new Vector2(_shift, 0f);
            if (_hovered && _tipTitle != null)
            {
                // The tooltip is re-shown on each frame the button moves, so it follows the
                // sliding rect.
                CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
            }
        }

        internal void SetTooltip(string name, int count)
        {
            _tipTitle = name;
            // For a count of 12 the text is the translated recipes word followed by ": 12".
            _tipText = Categories.RecipesWord() + ": " + count;
            if (_hovered)
            {
                CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
            }
        }
        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if (_tipTitle != null)
            {
                CategoryTip.Show(_gui, Rect, _tipTitle, _tipText);
            }
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            // Hide receives this button's rect, so CategoryTip can tell which button is asking to
            // hide.
            CategoryTip.Hide(Rect);
        }

        private void OnDisable()
        {
            // A disabled button gets no pointer-exit event, so the hover flag is reset here;
            // otherwise it would return shifted out and keep its tooltip.
            _hovered = false;
            CategoryTip.Hide(Rect);
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            // The anchors set the inset as a fraction of the parent, and zero offsets make the
            // rect fill those anchors exactly.
            rt.anchorMin = new Vector2(inset, inset);
            rt.anchorMax = new Vector2(1f - inset, 1f - inset);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>Runs an extra action when a category button is double clicked.</summary>
        internal sealed class DoubleClick : MonoBehaviour, IPointerClickHandler
        {
            internal Action Action;

            public void OnPointerClick(PointerEventData eventData)
            {
                // Only a left-button click with a click count of 2 or more runs the action.
                if (eventData.button != PointerEventData.InputButton.Left || eventData.clickCount < 2 || Action == null)
                {
                    return;
                }
                try
                {
                    Action();
                }
                catch (Exception e)
                {
                    // a failing action must not break the button
                    PerfectUIPlugin.Log.LogWarning("Double click on a category: " + e.Message);
                }
            }
        }
    }
}
