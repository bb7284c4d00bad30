using UnityEngine;

namespace JALVATOR.PerfectUI
{
    // Moves the ammo box on the hotkey bar's slots below the bar and holds it there. The game
    // resets the box's anchors, so the placement is re-applied a few times a second.
    static class AmmoBelow
    {
        /// <summary>
        /// Path below each slot's root, so only slots that carry the box are moved.
        /// </summary>
        const string Box = "JALVATOR_Ammo/Box";
        const float Gap = 3f;

        /// <summary>
        /// Unscaled time, so the throttle keeps running when the game's time scale is zero.
        /// </summary>
        static float _next;
        static bool _placed;

        internal static bool Shown { get; private set; }

        internal static float Room { get { return 40f; } }

        internal static void Tick()
        {
            // When turned off or the compass is hidden, the box goes back above the bar once, then
            // stays untouched.
            if (!ModConfig.AmmoUnderCell.Value || !Compass.OnScreen)
            {
                if (Shown || _placed) Remove();
                _placed = false;
                return;
            }

            // Marks that a placement may be in force, so a later switch-off knows to undo it.
            _placed = true;
            // Re-apply a few times a second rather than every frame.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;

            bool any = false;
            HotkeyBar bar = Bar();
            if (bar != null)
                foreach (HotkeyBar.ElementData data in bar.m_elements)
                {
                    RectTransform box = data != null && data.m_go != null
                        ? data.m_go.transform.Find(Box) as RectTransform : null;
                    if (box == null) continue;
                    // The game resets the box's anchors, so a y other than zero means it has gone
                    // back above and needs moving again.
                    if (box.anchorMin.y != 0f) Place(box, true);
                    // Shown reports whether any slot's box is actually visible, for readers that
                    // reserve Room below the bar.
                    any |= box.gameObject.activeInHierarchy;
                }

            // Keep the last value while the inventory is open.
            if (!InventoryGui.IsVisible()) Shown = any;
        }

        internal static void Remove()
        {
            HotkeyBar bar = Bar();
            if (bar == null) return;
            foreach (HotkeyBar.ElementData data in bar.m_elements)
            {
                RectTransform box = data != null && data.m_go != null
                    ? data.m_go.transform.Find(Box) as RectTransform : null;
                if (box != null) Place(box, false);
            }
            Shown = false;
        }

        static HotkeyBar Bar()
        {
            if (Hud.instance == null) return null;
            // The first HotkeyBar named "HotKeyBar" is used; inactive children are searched too.
            foreach (HotkeyBar bar in Hud.instance.GetComponentsInChildren<HotkeyBar>(true))
                if (bar.name == "HotKeyBar") return bar;
            return null;
        }

        // Anchors the box to the bottom edge below the bar, or back to the top edge above it.
        static void Place(RectTransform box, bool below)
        {
            box.anchorMin = new Vector2(0f, below ? 0f : 1f);
            box.anchorMax = new Vector2(1f, below ? 0f : 1f);
            box.pivot = new Vector2(0.5f, below ? 1f : 0f);
            box.anchoredPosition = new Vector2(0f, below ? -Gap : Gap);
        }
    }
}
