using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    /// <summary>
    /// Mouse Tweaks already has "Move & Drop": its sweep drags a held mouse
    /// over whole stacks while the chosen key is down. This reads its keys and
    /// reports when the sweep runs. Optional: without the plugin there is no
    /// sweep key and nothing changes.
    /// </summary>
    internal static class MouseTweaksCompat
    {
        /// <summary>
        /// Looked up in BepInEx's loaded-plugin table by this GUID. If Mouse Tweaks is absent, the
        /// sweep never reports held.
        /// </summary>
        private const string Guid = "Azumatt.MouseTweaks";
        private const string Section = "1 - Input";
        private static BaseUnityPlugin _owner;
        private static ConfigEntry<KeyboardShortcut> _key1;
        private static ConfigEntry<KeyboardShortcut> _key2;

        /// <summary>The sweep really runs: the left mouse button AND the chosen key.</summary>
        internal static bool SweepHeld()
            => KeyHeld() && UnityInput.Current.GetKey(KeyCode.Mouse0);

        private static bool KeyHeld()
            => Find() && (Held(_key1) || Held(_key2));

        private static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            // A key bound to None never counts as held, so a cleared binding turns the sweep off.
            if (entry == null || entry.Value.MainKey == KeyCode.None
                || !UnityInput.Current.GetKey(entry.Value.MainKey))
                return false;
            // Every listed modifier must also be down. Extra keys held beyond them are not
            // checked.
            foreach (KeyCode modifier in entry.Value.Modifiers)
                if (!UnityInput.Current.GetKey(modifier))
                    return false;
            return true;
        }

        /// <summary>
        /// Looks the plugin up until it is found; from then on its key
        /// entries are read live.
        /// </summary>
        private static bool Find()
        {
            // Once the plugin is found, it is never looked up again. If neither entry exists, this
            // stays false. Each entry's Value is read on every call, so rebinding takes effect at
            // once.
            if (_owner != null)
                return _key1 != null || _key2 != null;

            // Cleared before each lookup, so a failed attempt reports no keys.
            _key2 = null;
            _key1 = null;
            // A null Instance means the plugin is not ready yet. The lookup is retried on the next
            // call.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                return false;
            _owner = info.Instance;
            ConfigFile file = _owner.Config;
            file.TryGetEntry(new ConfigDefinition(Section, "Move & Drop Key1"), out _key1);
            file.TryGetEntry(new ConfigDefinition(Section, "Move & Drop Key2"), out _key2);
            return _key1 != null || _key2 != null;
        }
    }
}
