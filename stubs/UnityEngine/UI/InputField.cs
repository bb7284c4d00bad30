// Stand-in for Unity UI's legacy InputField: focus from selection or ActivateInputField, and its validation kind.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }

        private bool m_Focused;

        public CharacterValidation characterValidation { get; set; }
        public bool isFocused => m_Focused;

        /// <summary>
        /// Focus is set at once here, while Unity sets it on the next update.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) m_Focused = true; }
        public void DeactivateInputField() => m_Focused = false;
        protected override void OnDisable() { m_Focused = false; base.OnDisable(); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
    }
}
