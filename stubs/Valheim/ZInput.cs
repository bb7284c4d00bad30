// Stand-in for the game's input layer: keys read through Unity's Input, key codes mapped to Input System keys.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public static ZInput instance;

    public static void Initialize()
    {
        if (instance == null) instance = new ZInput();
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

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
