// Stand-in for the Input System's devices, controls and actions: the keyboard with one control per key, the mouse
// with its buttons, and an action holding the controls it is bound to.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string name { get; }
        public InputControl(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Never null in this stub, unlike the Input System, which gives null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private Keyboard() { }

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_keys.TryGetValue(key, out KeyControl control)) m_keys[key] = control = new KeyControl(key);
                return control;
            }
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
        public ButtonControl backButton { get; } = new ButtonControl("backButton");
        public ButtonControl forwardButton { get; } = new ButtonControl("forwardButton");
        private Mouse() { }
    }

    public class InputAction
    {
        public string name { get; }
        public ReadOnlyArray<InputControl> controls { get; }

        public InputAction(string name, params InputControl[] controls)
        {
            this.name = name;
            this.controls = new ReadOnlyArray<InputControl>(controls);
        }
    }

    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_array;
        public ReadOnlyArray(TValue[] array) { m_array = array ?? new TValue[0]; }
        public int Count => m_array?.Length ?? 0;
        public TValue this[int index] => m_array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public ButtonControl(string name) : base(name) { }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        /// <summary>
        /// The control is named by the Key enum name, such as "Space", whereas the Input System
        /// names key controls in lower camel case, such as "space".
        /// </summary>
        public KeyControl(Key key) : base(key.ToString()) { keyCode = key; }
    }
}
