// Stand-in for BepInEx 5's KeyboardShortcut, written for this project: a main key with modifier keys, written as "O + LeftAlt".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The IsDown, IsPressed and IsUp checks of BepInEx 5 are absent, so this struct only stores
    /// and converts the keys.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = mainKey == KeyCode.None
                ? null
                : new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => _keys != null ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys != null ? _keys.Skip(1) : Enumerable.Empty<KeyCode>();

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = (str ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Internal.LogWarning($"Failed to read keybind \"{str}\": {e.Message}");
                return Empty;
            }
        }

        public override string ToString() => _keys != null ? string.Join(" + ", _keys) : "None";

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key * 397));
    }
}
