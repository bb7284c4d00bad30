using HarmonyLib;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace JALVATOR.PerfectUI;

/// <summary>
/// A keyboard configuration change, which a layout switch fires, can clear the selected
/// object while the player is typing, so the focused input field loses focus. While such
/// a change is being handled, clearing the selection away from a focused input field is
/// skipped.
/// </summary>
[HarmonyPatch]
internal static class InputFocusFix
{
    private static bool _keyboardLayoutChange;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.OnDeviceChanged))]
    private static void OnDeviceChanged_Prefix(InputDevice device, InputDeviceChange change)
    {
        // Only a keyboard configuration change sets the flag; every other device change clears it.
        _keyboardLayoutChange = device is Keyboard && change == InputDeviceChange.ConfigurationChanged;
    }

    // Clears the flag even when OnDeviceChanged throws, and passes the exception on.
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.OnDeviceChanged))]
    private static System.Exception OnDeviceChanged_Finalizer(System.Exception __exception)
    {
        // Returning the exception passes it on unchanged; null means none happened.
        _keyboardLayoutChange = false;
        return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EventSystem), nameof(EventSystem.SetSelectedGameObject),
        new[] { typeof(UnityEngine.GameObject), typeof(BaseEventData) })]
    private static bool SetSelectedGameObject_Prefix(EventSystem __instance, UnityEngine.GameObject selected)
    {
        if (!_keyboardLayoutChange || !ModConfig.KeepFocusOnLayoutSwitch.Value) return true;

        UnityEngine.GameObject current = __instance.currentSelectedGameObject;
        // Clearing to nothing or setting the same object only counts as moving away when a focused
        // input field is current.
        if (current == null || current == selected) return true;

        TMPro.TMP_InputField field = current.GetComponent<TMPro.TMP_InputField>();
        // Returning false skips the call while a text field is focused, so typing keeps going.
        return field == null || !field.isFocused;
    }
}
