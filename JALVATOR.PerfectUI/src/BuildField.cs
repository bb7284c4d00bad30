using TMPro;
using UnityEngine;
namespace JALVATOR.PerfectUI
{
    // Copies of the vanilla build search box: the prefab's text component, caret rendering
    // and edit navigation, minus the hint label and any build-ui wiring an instance could inherit.
    internal static class BuildField
    {
        // the vanilla build search box; null while the hud or its build ui is missing
        internal static TMP_InputField Original
        {
            get { return Hud.instance != null && Hud.instance.m_buildUi != null ? Hud.instance.m_buildUi.m_searchField : null; }
        }

        // a fresh copy under parent, empty and without listeners; null while there is no vanilla box to copy
        internal static TMP_InputField Copy(Transform parent, string name)
        {
            TMP_InputField original = Original;
            if (original == null) return null;
            // The clone carries the vanilla box's components and styling but also its listeners,
            // which are replaced below.
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, parent);
            copy.name = name;
            Transform hint = copy.transform.Find("SearchBarHint");
            // Removed immediately so it is already gone when the caller lays out the copy in this
            // frame.
            if (hint != null) UnityEngine.Object.DestroyImmediate(hint.gameObject);
            TMP_InputField field = copy.GetComponent<TMP_InputField>();
            field.onValueChanged = new TMP_InputField.OnChangeEvent();    // the vanilla box's handlers filter the build menu
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onSubmit = new TMP_InputField.SubmitEvent();
            field.onSelect = new TMP_InputField.SelectionEvent();
            field.onDeselect = new TMP_InputField.SelectionEvent();
            GUIFramework.GuiInputField gui = field as GUIFramework.GuiInputField;
            // The game's own input field subclass has a further submit event that would reach the
            // build menu.
            if (gui != null) gui.OnInputSubmit = new GUIFramework.OnInputSubmitEvent();
            // Cleared without notify, since any text copied from the vanilla box must not raise
            // events.
            field.SetTextWithoutNotify("");
            return field;
        }
    }
}
