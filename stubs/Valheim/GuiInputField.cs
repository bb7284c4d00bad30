// Stand-in for the game's own input field: a TextMeshPro input field with a further submit event.
using UnityEngine.Events;

namespace GUIFramework
{
    public class OnInputSubmitEvent : UnityEvent<string> { }

    public class GuiInputField : TMPro.TMP_InputField
    {
        public OnInputSubmitEvent OnInputSubmit = new OnInputSubmitEvent();

        public override void OnSubmit(UnityEngine.EventSystems.BaseEventData eventData)
        {
            base.OnSubmit(eventData);
            OnInputSubmit.Invoke(text);
        }
    }
}
