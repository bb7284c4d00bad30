// Stand-in for Unity UI's Selectable and Button: selection state from hover, selection and interactable (canvas
// groups too) shown by colour tint (on the canvas renderer) or sprite swap; navigation settings are held; a button
// invokes its click event on click or submit.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] private bool m_Interactable = true;
        private bool m_Hovered, m_Selected;

        public bool interactable { get => m_Interactable; set { if (m_Interactable == value) return; m_Interactable = value; Evaluate(false); } }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// Pressed is never reached here because no pointer-down or pointer-up is handled. Unity's
        /// Selectable shows the pressed state while the pointer is held.
        /// </summary>
        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (m_Selected) return SelectionState.Selected;
                return m_Hovered ? SelectionState.Highlighted : SelectionState.Normal;
            }
        }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        protected override void OnEnable() { base.OnEnable(); Evaluate(true); }
        protected override void OnDisable() { m_Hovered = m_Selected = false; Evaluate(true); base.OnDisable(); }

        private void Evaluate(bool instant) => DoStateTransition(currentSelectionState, instant);

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (targetGraphic == null) return;
            ColorBlock c = colors;
            SpriteState s = spriteState;
            // Transition.Animation does nothing in this stub, whereas Unity sets an animator
            // trigger for each state.
            if (transition == Transition.ColorTint)
            {
                Color tint = state == SelectionState.Highlighted ? c.highlightedColor : state == SelectionState.Pressed ? c.pressedColor
                    : state == SelectionState.Selected ? c.selectedColor : state == SelectionState.Disabled ? c.disabledColor : c.normalColor;
                targetGraphic.CrossFadeColor(tint * c.colorMultiplier, instant ? 0f : c.fadeDuration, true, true);
            }
            else if (transition == Transition.SpriteSwap && targetGraphic is Image img)
                img.overrideSprite = state == SelectionState.Highlighted ? s.highlightedSprite : state == SelectionState.Pressed ? s.pressedSprite
                    : state == SelectionState.Selected ? s.selectedSprite : state == SelectionState.Disabled ? s.disabledSprite : null;
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { m_Hovered = true; Evaluate(false); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Hovered = false; Evaluate(false); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Evaluate(false); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Evaluate(false); }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static bool operator ==(ColorBlock a, ColorBlock b) => a.normalColor == b.normalColor && a.highlightedColor == b.highlightedColor && a.pressedColor == b.pressedColor
            && a.selectedColor == b.selectedColor && a.disabledColor == b.disabledColor && a.colorMultiplier == b.colorMultiplier && a.fadeDuration == b.fadeDuration;
        public static bool operator !=(ColorBlock a, ColorBlock b) => !(a == b);
        public override bool Equals(object obj) => obj is ColorBlock b && this == b;
        public override int GetHashCode() => normalColor.GetHashCode();

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        /// <summary>
        /// Only left and right targets are held, whereas Unity's Navigation also has up and down
        /// targets.
        /// </summary>
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }
}
