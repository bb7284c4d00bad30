// Stand-in for the game's input layer: keys read through Unity's Input, key codes mapped to Input System keys, and
// the named buttons (keyboard, mouse and pad), each with its Input System action.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public static ZInput instance;

    public static void Initialize()
    {
        if (instance == null) instance = new ZInput();
    }

    /// <summary>
    /// Keys are read from Unity's legacy Input class and logWarning has no effect here, whereas the
    /// game's ZInput reads keyboard keys through the Input System.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static Vector2 pointerPosition => Input.mousePosition;

    public static bool s_gamepadActive;
    public static bool s_gamepadMouseActive;
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E, ["AltPlace"] = KeyCode.LeftShift, ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M,
        ["JoyUse"] = KeyCode.JoystickButton0, ["JoyButtonA"] = KeyCode.JoystickButton0, ["JoyButtonB"] = KeyCode.JoystickButton1,
        ["JoyButtonX"] = KeyCode.JoystickButton2, ["JoyButtonY"] = KeyCode.JoystickButton3, ["JoyLBumper"] = KeyCode.JoystickButton4,
        ["JoyRBumper"] = KeyCode.JoystickButton5, ["JoyBack"] = KeyCode.JoystickButton6, ["JoyStart"] = KeyCode.JoystickButton7,
        ["JoyLStick"] = KeyCode.JoystickButton8, ["JoyRStick"] = KeyCode.JoystickButton9,
        ["AutoPickup"] = KeyCode.V, ["Hotbar1"] = KeyCode.Alpha1, ["Hotbar2"] = KeyCode.Alpha2, ["Hotbar3"] = KeyCode.Alpha3,
        ["Hotbar4"] = KeyCode.Alpha4, ["Hotbar5"] = KeyCode.Alpha5, ["Hotbar6"] = KeyCode.Alpha6, ["Hotbar7"] = KeyCode.Alpha7,
        ["Hotbar8"] = KeyCode.Alpha8, ["MouseLeft"] = KeyCode.Mouse0, ["MouseRight"] = KeyCode.Mouse1,
        ["JoyTabLeft"] = KeyCode.JoystickButton4, ["JoyTabRight"] = KeyCode.JoystickButton5,
        ["JoyLTrigger"] = KeyCode.JoystickButton10, ["JoyRTrigger"] = KeyCode.JoystickButton11, ["JoyAltKeys"] = KeyCode.JoystickButton10,
        ["JoyDPadLeft"] = KeyCode.JoystickButton12, ["JoyDPadRight"] = KeyCode.JoystickButton13,
        ["JoyDPadUp"] = KeyCode.JoystickButton14, ["JoyDPadDown"] = KeyCode.JoystickButton15,
        ["JoyHotbarLeft"] = KeyCode.JoystickButton12, ["JoyHotbarRight"] = KeyCode.JoystickButton13, ["JoyHotbarUse"] = KeyCode.JoystickButton15,
        ["JoyLStickLeft"] = KeyCode.JoystickButton16, ["JoyLStickRight"] = KeyCode.JoystickButton17,
        ["JoyLStickUp"] = KeyCode.JoystickButton18, ["JoyLStickDown"] = KeyCode.JoystickButton19,
        ["JoyRStickLeft"] = KeyCode.Joystick1Button0, ["JoyRStickRight"] = KeyCode.Joystick1Button1,
        ["JoyRStickUp"] = KeyCode.Joystick1Button2, ["JoyRStickDown"] = KeyCode.Joystick1Button3,
    };

    // Each named button's action, bound to the Input System control of its key or mouse button (pad buttons have none).
    public class ButtonDef
    {
        public string m_name;
        public InputAction ButtonAction;
    }

    public Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    private ZInput()
    {
        foreach (KeyValuePair<string, KeyCode> pair in s_buttons)
        {
            KeyCode key = pair.Value;
            UnityEngine.InputSystem.InputControl control = TryKeyCodeToKey(key, out Key k) ? Keyboard.current[k]
                : key == KeyCode.Mouse0 ? Mouse.current.leftButton : key == KeyCode.Mouse1 ? Mouse.current.rightButton
                : key == KeyCode.Mouse2 ? (UnityEngine.InputSystem.InputControl)Mouse.current.middleButton : null;
            m_buttons[pair.Key] = new ButtonDef { m_name = pair.Key, ButtonAction = control != null ? new InputAction(pair.Key, control) : new InputAction(pair.Key) };
        }
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;
    public static bool IsExclusiveGamepadActive() => s_gamepadActive && !s_gamepadMouseActive;

    public static bool IsGamepadActive() => s_gamepadActive;

    public string GetBoundKeyString(string name, bool emptyNoneKey = false) =>
        s_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : emptyNoneKey ? "" : "None";

    public InputDevice m_lastChangedDevice;

    // A changed keyboard layout lets go of the selected control.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeviceChanged(InputDevice device, InputDeviceChange change)
    {
        m_lastChangedDevice = device;
        if (change == InputDeviceChange.ConfigurationChanged && UnityEngine.EventSystems.EventSystem.current != null)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
    }
    public static bool s_nonClassicFunctionality;
    public static bool IsNonClassicFunctionality() => s_nonClassicFunctionality;
    public static bool IsGamepadMouseActive() => s_gamepadMouseActive;
    public static float GetJoyRightStickY(bool smooth = true) => Input.GetAxis("JoyAxis 5");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) ? Input.GetKey(key) : Input.GetAxis(name) != 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);


    private static readonly Dictionary<KeyCode, Key> s_keys = BuildKeys();

    private static Dictionary<KeyCode, Key> BuildKeys()
    {
        var map = new Dictionary<KeyCode, Key>();
        for (int i = 0; i < 26; i++) map[KeyCode.A + i] = Key.A + i;
        for (int i = 1; i <= 9; i++) map[KeyCode.Alpha0 + i] = Key.Digit1 + (i - 1);
        map[KeyCode.Alpha0] = Key.Digit0;
        for (int i = 0; i <= 9; i++) map[KeyCode.Keypad0 + i] = Key.Numpad0 + i;
        for (int i = 0; i < 12; i++) map[KeyCode.F1 + i] = Key.F1 + i;
        map[KeyCode.Space] = Key.Space; map[KeyCode.Return] = Key.Enter; map[KeyCode.Tab] = Key.Tab; map[KeyCode.Escape] = Key.Escape;
        map[KeyCode.BackQuote] = Key.Backquote; map[KeyCode.Quote] = Key.Quote; map[KeyCode.Semicolon] = Key.Semicolon;
        map[KeyCode.Comma] = Key.Comma; map[KeyCode.Period] = Key.Period; map[KeyCode.Slash] = Key.Slash; map[KeyCode.Backslash] = Key.Backslash;
        map[KeyCode.LeftBracket] = Key.LeftBracket; map[KeyCode.RightBracket] = Key.RightBracket; map[KeyCode.Minus] = Key.Minus; map[KeyCode.Equals] = Key.Equals;
        map[KeyCode.LeftShift] = Key.LeftShift; map[KeyCode.RightShift] = Key.RightShift; map[KeyCode.LeftAlt] = Key.LeftAlt; map[KeyCode.RightAlt] = Key.RightAlt;
        map[KeyCode.LeftControl] = Key.LeftCtrl; map[KeyCode.RightControl] = Key.RightCtrl; map[KeyCode.LeftCommand] = Key.LeftMeta; map[KeyCode.RightCommand] = Key.RightMeta;
        map[KeyCode.LeftArrow] = Key.LeftArrow; map[KeyCode.RightArrow] = Key.RightArrow; map[KeyCode.UpArrow] = Key.UpArrow; map[KeyCode.DownArrow] = Key.DownArrow;
        map[KeyCode.Backspace] = Key.Backspace; map[KeyCode.PageDown] = Key.PageDown; map[KeyCode.PageUp] = Key.PageUp; map[KeyCode.Home] = Key.Home;
        map[KeyCode.End] = Key.End; map[KeyCode.Insert] = Key.Insert; map[KeyCode.Delete] = Key.Delete; map[KeyCode.CapsLock] = Key.CapsLock;
        map[KeyCode.KeypadEnter] = Key.NumpadEnter; map[KeyCode.KeypadDivide] = Key.NumpadDivide; map[KeyCode.KeypadMultiply] = Key.NumpadMultiply;
        map[KeyCode.KeypadPlus] = Key.NumpadPlus; map[KeyCode.KeypadMinus] = Key.NumpadMinus; map[KeyCode.KeypadPeriod] = Key.NumpadPeriod;
        return map;
    }

    public static bool TryKeyCodeToKey(KeyCode keyCode, out Key key) => s_keys.TryGetValue(keyCode, out key);
}
