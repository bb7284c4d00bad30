using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace JALVATOR.EquipmentSlots
{
    /// <summary>
    /// The quick-slot row's six cells, bound to configured keys. A press uses the item in the cell its key
    /// names; an empty cell does nothing. Among bindings sharing a main key, the one with the most held
    /// modifiers wins.
    ///
    /// Whether a press also reaches the game's own action on the same key is a config choice: by default
    /// plain keys yield to the vanilla actions, or keys win, hiding the press from them. A press with
    /// modifiers always hides it.
    /// </summary>
    internal static class QuickSlots
    {
        private struct Binding
        {
            /// <summary>
            /// Main key of the binding; KeyCode.None means the cell has no key, and such bindings
            /// are never added to Bindings.
            /// </summary>
            internal KeyCode Main;
            internal KeyCode[] Modifiers;
            /// <summary>
            /// Index of the quick cell this binding fires, 0 to QuickCount - 1, and so also an
            /// index into Wanted.
            /// </summary>
            internal int Slot;
        }

        private static readonly List<Binding> Bindings = new List<Binding>();

        /// <summary>
        /// the slots the keys pressed this frame named - read by the frame's handler in cell order,
        /// wherever its binding was declared
        /// </summary>
        private static readonly bool[] Wanted = new bool[SlotLayout.QuickCount];

        /// <summary>
        /// The main keys that fired this frame, each one at most once. FiredWithModifiers runs in
        /// step with this list, so both must be cleared and appended together.
        /// </summary>
        private static readonly List<KeyCode> FiredKeys = new List<KeyCode>();

        private static readonly List<bool> FiredWithModifiers = new List<bool>();

        /// <summary>
        /// The frame last resolved. It starts at -1 so the first real frame always resolves.
        /// </summary>
        private static int s_resolvedFrame = -1;

        /// <summary>
        /// Starts true so the first Resolve builds the bindings. Invalidate sets it again after a
        /// config change.
        /// </summary>
        private static bool s_bindingsDirty = true;

        /// <summary>the keys already warned about as unreadable, so each is reported once</summary>
        private static readonly HashSet<KeyCode> Warned = new HashSet<KeyCode>();

        internal static void Invalidate()
        {
            // The rebuild waits for the next Resolve, so a key change takes effect from the next
            // frame that resolves.
            s_bindingsDirty = true;
        }

        /// <summary>whether the configured alt keys are all held</summary>
        internal static bool AltHeld()
        {
            KeyCode[] keys = ModConfig.AltKeys();
            // With no alt keys configured this returns false; AllHeld on an empty array would
            // otherwise return true.
            return keys.Length != 0 && AllHeld(keys);
        }

        private static void BuildBindings()
        {
            // Cleared before the rebuild, so a warning inside the loop cannot cause a second
            // rebuild in the same pass.
            s_bindingsDirty = false;
            Bindings.Clear();

            for (int ordinal = 0; ordinal < SlotLayout.QuickCount; ordinal += 1)
            {
                Binding binding = BindingOf(ordinal);

                if (binding.Main == KeyCode.None)
                {
                    continue;
                }

                // The whole shortcut is checked here, modifiers included, because a modifier the
                // game cannot read would never count as held and the binding could never fire.
                string unreadable = Unreadable(ModConfig.SlotKey(ordinal));

                if (unreadable != null)
                {
                    // Warned is never cleared, so a key already reported stays quiet after later
                    // rebuilds.
                    if (Warned.Add(binding.Main) == true)
                    {
                        Plugin.Log.LogWarning(
                            "Quick slot " + (ordinal + 1) + ": the key " + unreadable + " cannot be read by the game's input system " +
                            "and is ignored - choose another key for QuickSlots.Key" +
                            (ordinal + 1) + ".");
                    }

                    continue;
                }

                Bindings.Add(binding);
            }
        }

        /// <summary>
        /// whether the game's own input system can read this key or mouse button at all - a key ZInput
        /// cannot convert would never fire
        /// </summary>
        internal static bool Readable(KeyCode code)
        {
            // The side mouse buttons are swapped before the check, so the button ZInput will
            // actually read is the one tested.
            KeyCode zinput = ForZInput(code);

            if (zinput == KeyCode.None)
            {
                return false;
            }

            // Mouse buttons have no Key value, so they are accepted on their range alone; keyboard
            // keys must map to a real Key.
            return IsMouse(zinput) || ZInput.TryKeyCodeToKey(zinput, out Key key) && key != Key.None;
        }

        /// <summary>the configured key's parts the game cannot read, or null when the whole key can be used</summary>
        internal static string Unreadable(KeyboardShortcut shortcut)
        {
            // A shortcut with no main key is not reported for that key; only the modifiers are
            // then checked.
            if (shortcut.MainKey != KeyCode.None && !Readable(shortcut.MainKey))
            {
                return shortcut.MainKey.ToString();
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Readable(modifier))
                {
                    return modifier.ToString();
                }
            }

            return null;
        }

        private static bool Down(KeyCode code)
        {
            // Checking Readable first means a key ZInput cannot map reads as not down, and the
            // ZInput call is skipped.
            return Readable(code) && ZInput.GetKeyDown(ForZInput(code));
        }

        private static bool Held(KeyCode code)
        {
            return Readable(code) && ZInput.GetKey(ForZInput(code));
        }

        /// <summary>one cell's key, as a binding - its config shortcut read as given, or no key when unset</summary>
        private static Binding BindingOf(int ordinal)
        {
            KeyboardShortcut shortcut = ModConfig.SlotKey(ordinal);

            return new Binding
            {
                Main = shortcut.MainKey,
                Modifiers = new List<KeyCode>(shortcut.Modifiers).ToArray(),
                Slot = ordinal
            };
        }

        internal static bool IsMouse(KeyCode key)
        {
            // Mouse0 through Mouse6, which are consecutive values of KeyCode.
            return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;
        }

        /// <summary>ZInput reads the two side mouse buttons the other way round</summary>
        private static KeyCode ForZInput(KeyCode key)
        {
            switch (key)
            {
                // Mouse3 and Mouse4 trade places; every other key passes through unchanged.
                case KeyCode.Mouse4: return KeyCode.Mouse3;
                case KeyCode.Mouse3: return KeyCode.Mouse4;
                default: return key;
            }
        }

        /// <summary>
        /// works out this frame's presses once, so the handler finding one and the filter seeing it cannot
        /// disagree. Skips physics steps and reads keys through the game's own ZInput.
        /// </summary>
        private static void Resolve()
        {
            // Both the handler and the filter call this, and only the first call in a frame does
            // work. Fixed physics steps are skipped, so their extra calls within one frame cannot
            // reset the result.
            if (s_resolvedFrame == Time.frameCount || Time.inFixedTimeStep == true)
            {
                return;
            }

            // The frame is marked before the early return on a missing ZInput, so a frame without
            // input still resolves to no presses.
            s_resolvedFrame = Time.frameCount;

            if (s_bindingsDirty == true)
            {
                BuildBindings();
            }

            for (int i = 0; i < Wanted.Length; i += 1)
            {
                Wanted[i] = false;
            }

            FiredKeys.Clear();
            FiredWithModifiers.Clear();

            if (ZInput.instance == null)
            {
                return;
            }

            for (int i = 0; i < Bindings.Count; i += 1)
            {
                KeyCode main = Bindings[i].Main;

                // A main key is resolved once per frame even when several bindings share it, so a
                // press fires at most one cell.
                if (FiredKeys.Contains(main) == true || Down(main) == false)
                {
                    continue;
                }

                /// among the bindings sharing this key whose modifiers are held, the most modified one -
                /// declaration order is the grid's, so binding every key would otherwise hang the
                /// ctrl-combinations off whichever slot came first

                int best = -1;
                // Starts at -1 so a binding with no modifiers (length 0) can still win. For
                // example, with Q, Ctrl+Q and Ctrl+Shift+Q bound and Ctrl and Shift held, the
                // scores run 0, then 1, then 2, and the last binding wins.
                int bestModifiers = -1;

                for (int j = 0; j < Bindings.Count; j += 1)
                {
                    // Strict greater-than means that of two bindings with equal modifier counts,
                    // the earlier one keeps the press.
                    if (Bindings[j].Main == main && Bindings[j].Modifiers.Length > bestModifiers && AllHeld(Bindings[j].Modifiers) == true)
                    {
                        best = j;
                        bestModifiers = Bindings[j].Modifiers.Length;
                    }
                }

                // The main key is down, but no binding for it has all its modifiers held.
                if (best < 0)
                {
                    continue;
                }

                /// the handler acts by cell order, not declaration order

                Wanted[Bindings[best].Slot] = true;
                FiredKeys.Add(main);

                /// a press with modifiers always takes its main key from the game's own actions

                FiredWithModifiers.Add(bestModifiers > 0);
            }
        }

        /// <summary>the key is down as a main key and each of its modifiers is held</summary>
        internal static bool ShortcutDown(KeyboardShortcut shortcut)
        {
            // The same guards as Resolve, so a shortcut never fires during a fixed step or before
            // ZInput exists.
            if (shortcut.MainKey == KeyCode.None || ZInput.instance == null || Time.inFixedTimeStep == true)
            {
                return false;
            }

            if (Down(shortcut.MainKey) == false)
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (Held(modifier) == false)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AllHeld(KeyCode[] keys)
        {
            for (int i = 0; i < keys.Length; i += 1)
            {
                if (Held(keys[i]) == false)
                {
                    return false;
                }
            }

            // An empty array counts as all held.
            return true;
        }

        /// <summary>
        /// uses the item in each cell whose key was pressed this frame. Nothing fires while the game does
        /// not take input - a menu, the chat or the console up - or while the radial is open.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;

            // Resolve is not reached on a blocked frame, so presses made while input is blocked
            // are never recorded for that frame.
            if (player == null || ZInput.instance == null || player.TakeInput() == false || Hud.InRadial() == true)
            {
                return;
            }

            Resolve();

            for (int ordinal = 0; ordinal < SlotLayout.QuickCount; ordinal += 1)
            {
                if (Wanted[ordinal] == false)
                {
                    continue;
                }

                SlotCell cell = SlotLayout.QuickCell(ordinal);
                // An empty cell does nothing. Cells are read in cell order, so several presses in
                // one frame are used in cell order.
                ItemDrop.ItemData item = player.m_inventory.GetItemAt(cell.Pos.x, cell.Pos.y);

                if (item != null)
                {
                    // UseItem is called with no source inventory argument; it is given only the
                    // item.
                    player.UseItem(null, item);
                }
            }
        }

        /// <summary>
        /// whether a quick-slot press this frame should hide the named game button - always when the press
        /// had modifiers, and for plain keys only when the config lets keys win over vanilla. The presses
        /// are worked out once per frame.
        /// </summary>
        internal static bool TakesButton(string name)
        {
            // Returns false wherever Tick would not act, so a press is never hidden from the game
            // without a player present.
            if (Player.m_localPlayer == null || ZInput.instance == null || Time.inFixedTimeStep == true)
            {
                return false;
            }

            Resolve();

            if (FiredKeys.Count == 0)
            {
                return false;
            }

            // An unknown button name gives a null action, and ActionUses then returns false.
            InputAction action = ZInput.instance.GetButtonDef(name)?.ButtonAction;

            for (int i = 0; i < FiredKeys.Count; i += 1)
            {
                // A plain key hides the game button only when KeysWinOverVanilla is set; a press
                // with modifiers always hides it.
                if (FiredWithModifiers[i] == true || ModConfig.KeysWinOverVanilla.Value == true)
                {
                    if (ActionUses(action, FiredKeys[i]) == true)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>the control an Input System name gives this key, when it names one</summary>
        internal static InputControl ControlOf(KeyCode code)
        {
            // Keyboard keys are tried first, and mouse buttons only when no Key matches.
            if (ZInput.TryKeyCodeToKey(code, out Key key) && key != Key.None)
            {
                return Keyboard.current?[key];
            }

            if (Mouse.current != null)
            {
                switch (code)
                {
                    case KeyCode.Mouse0: return Mouse.current.leftButton;
                    case KeyCode.Mouse1: return Mouse.current.rightButton;
                    case KeyCode.Mouse2: return Mouse.current.middleButton;
                    // Here no swap is applied: Mouse3 maps to backButton and Mouse4 to
                    // forwardButton, as given.
                    case KeyCode.Mouse3: return Mouse.current.backButton;
                    case KeyCode.Mouse4: return Mouse.current.forwardButton;
                }
            }

            return null;
        }

        /// <summary>whether the action's key bindings contain this key's control</summary>
        internal static bool ActionUses(InputAction action, KeyCode code)
        {
            // The control is compared by identity against the controls the action resolves to.
            InputControl control = action != null ? ControlOf(code) : null;

            if (control == null)
            {
                return false;
            }

            var bindings = action.controls;

            for (int i = 0; i < bindings.Count; i += 1)
            {
                if (bindings[i] == control)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string Label(int ordinal)
        {
            return Label(ModConfig.SlotKey(ordinal));
        }

        internal static string Label(KeyboardShortcut key)
        {
            System.Text.StringBuilder label = new System.Text.StringBuilder();

            foreach (KeyCode modifier in key.Modifiers)
            {
                label.Append(KeyName(modifier)).Append('+');
            }

            return label.Append(KeyName(key.MainKey)).ToString();
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                case KeyCode.None: return "-";
            }

            string name = key.ToString();

            if (IsMouse(key))
            {
                // Mouse buttons are numbered from 1. For example, Mouse0 gives "M1" and Mouse3
                // gives "M4".
                return "M" + ((int)key - (int)KeyCode.Mouse0 + 1);
            }

            // The "Alpha" prefix is dropped from the top-row number keys, so Alpha1 shows as "1".
            return name.StartsWith("Alpha") ? name.Substring(5) : name;
        }
    }
}
