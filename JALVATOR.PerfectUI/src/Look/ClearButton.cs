/*
 * Adds a clear button to a TMP input field, and removes it again with Detach. Attach builds the
 * round button at the field's right edge and shrinks the text viewport by a room scaled to the
 * button's size. Each LateUpdate shows the × and enables clicks only while the field holds text,
 * and moves the button left of an optional hint while that hint is active. A left click empties
 * the field and gives focus back to it. Hovering paints the × in the accent colour, and leaving or
 * disabling the button paints it back to ink.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>The × that empties a filter. It lives at the right end of the field.</summary>
    internal sealed class ClearButton : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Attach uses this child name to tell that a field already has its button, so calling
        /// Attach twice never stacks two buttons.
        /// </summary>
        private const string ObjectName = "JALVATOR_PerfectUI_Clear";
        /// <summary>
        /// Reference diameter: at this size the text is 34 and the viewport gives up exactly Room;
        /// other sizes scale both in proportion.
        /// </summary>
        private const float Size = 30f;
        private const float Room = 30f;

        private TMP_InputField _field;
        private RectTransform _rect;
        private RectTransform _hint;
        private TMP_Text _label;
        private bool _hot;
        private float _y;
        /// <summary>
        /// The width actually taken from the viewport, kept so that Detach gives back exactly what
        /// Attach took.
        /// </summary>
        private float _room;
        private float _fontSize = 34f;

        /// <summary>
        /// Gives the field's text viewport its room back and destroys the button.
        /// </summary>
        internal void Detach()
        {
            // Restores the width taken in Attach, e.g. 20 for a button of size 20.
            if (_field != null && _field.textViewport != null)
            {
                _field.textViewport.offsetMax += new Vector2(_room, 0f);
            }
            _field = null;
            // Destroy runs at the end of the frame, so unparenting first stops Find from seeing
            // the old button, and a fresh Attach in the same frame can still proceed.
            transform.SetParent(null, false);
            Destroy(gameObject);
        }

        /// <summary>size is the diameter; the text scales with it and the text viewport gives up the
        /// same amount.</summary>
        internal static void Attach(TMP_InputField field, RectTransform hint = null, float y = 0f, float size = Size)
        {
            // Fields that already have a button are left alone.
            if (field == null || field.transform.Find(ObjectName) != null) { return; }
            RectTransform rect = Ui.Rect(ObjectName, field.transform);
            // Pivot and both anchors sit at the right middle, so the position below is measured
            // leftward from the field's right edge.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(-6f, y);
            // The Image is the hit area that receives the pointer events; LateUpdate turns its
            // raycast on and off.
            Ui.Image(rect, Sprites.Pixel, Palette.Clear, true);

            // For size 20: font = 34 × 20 / 30 ≈ 22.7 and room = 30 × 20 / 30 = 20.
            float font = 34f * size / Size;
            TMP_Text label = Ui.Label("X", rect, "×", Fonts.Heading, font, Palette.Ink, TextAlignmentOptions.Center);
            Ui.Stretch(label.rectTransform, 0f, 0f, 0f, 0f);
            // Overflow lets the large glyph draw past the small rect instead of being clipped or
            // wrapped.
            label.overflowMode = TextOverflowModes.Overflow;

            ClearButton button = rect.gameObject.AddComponent<ClearButton>();
            button._field = field;
            button._rect = rect;
            button._hint = hint;
            button._label = label;
            button._y = y;
            button._fontSize = font;
            button._room = Room * size / Size;

            // The text viewport ends where the button begins, so typed text doesn't run under it.
            if (field.textViewport != null)
            {
                field.textViewport.offsetMax -= new Vector2(button._room, 0f);
            }

            rect.gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            if (_field == null) { return; }

            // If anything has changed the label's overflow mode or lowered its font size, both are
            // set back and the colour is reapplied.
            if (_label.overflowMode != TextOverflowModes.Overflow || _label.fontSize < _fontSize)
            {
                _label.overflowMode = TextOverflowModes.Overflow;
                _label.fontSize = _fontSize;
                Paint();
            }

            // The raycast goes off with the label, so an empty field's button neither shows nor
            // catches clicks meant for the field.
            bool something = !string.IsNullOrEmpty(_field.text);
            if (_label.enabled != something)
            {
                _label.enabled = something;
                GetComponent<Image>().raycastTarget = something;
            }

            // While the hint is shown, the button sits to its left.
            float x = _hint != null && _hint.gameObject.activeInHierarchy ? -6f - _hint.rect.width - 4f : -6f;
            // For a visible hint 50 wide, x = -6 - 50 - 4 = -60; the position is written only when
            // it changes.
            if (!Mathf.Approximately(_rect.anchoredPosition.x, x))
            {
                _rect.anchoredPosition = new Vector2(x, _y);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Nothing to clear, or a right or middle click, does nothing.
            if (_field == null || string.IsNullOrEmpty(_field.text) || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            _field.text = "";
            _field.ActivateInputField();
        }

        public void OnPointerEnter(PointerEventData eventData) { _hot = true; Paint(); }
        public void OnPointerExit(PointerEventData eventData) { _hot = false; Paint(); }

        private void OnDisable()
        {
            // Clears the hover state, so a button hidden while under the pointer does not come
            // back painted hot.
            _hot = false;
            Paint();
        }

        private void Paint()
        {
            if (_label != null)
            {
                _label.color = _hot ? Palette.Accent : Palette.Ink;
            }
        }
    }
}
