/*
 * Moves the ammo box on each hotbar slot from above the slot to below it while the option is on
 * and the compass is on screen, or the no-compass option allows it, and moves it back otherwise.
 * Tick re-places boxes at most every quarter second and sets Shown when any box is active, while
 * Remove undoes the move.
 */
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    internal static class AmmoBelow
    {
        private const string Box = "JALVATOR_Ammo/Box";
        private const float Gap = 3f;

        private static float _next;

        /// <summary>
        /// Lets a disabled feature call Remove once, even with nothing shown, and not again on
        /// later ticks.
        /// </summary>
        private static bool _placed;

        internal static bool Shown { get; private set; }

        internal static float Room => 40f;

        internal static void Tick()
        {
            if (!ModConfig.AmmoUnderCell.Value || (!Compass.OnScreen && !ModConfig.AmmoUnderCellWithoutCompass.Value))
            {
                if (Shown || _placed) Remove();
                _placed = false;
                return;
            }

            _placed = true;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;

            bool any = false;
            HotkeyBar bar = Bar();
            if (bar != null)
            {
                foreach (HotkeyBar.ElementData element in bar.m_elements)
                {
                    RectTransform box = element?.m_go != null ? element.m_go.transform.Find(Box) as RectTransform : null;
                    if (box == null) continue;
                    // Boxes already anchored at the bottom (anchorMin.y 0) are left alone.
                    if (box.anchorMin.y != 0f) Place(box, below: true);
                    any |= box.gameObject.activeInHierarchy;
                }
            }

            // The value updates hide it outside the bar, and it means nothing while the inventory is open.
            if (!InventoryGui.IsVisible()) Shown = any;
        }

        internal static void Remove()
        {
            HotkeyBar bar = Bar();
            if (bar == null) return;
            foreach (HotkeyBar.ElementData element in bar.m_elements)
            {
                RectTransform box = element?.m_go != null ? element.m_go.transform.Find(Box) as RectTransform : null;
                if (box != null) Place(box, below: false);
            }
            Shown = false;
        }

        private static HotkeyBar Bar()
        {
            if (Hud.instance == null) return null;
            // Includes inactive children, and the first exact name match wins, else null.
            foreach (HotkeyBar found in Hud.instance.GetComponentsInChildren<HotkeyBar>(true))
                if (found.name == "HotKeyBar") return found;
            return null;
        }

        private static void Place(RectTransform box, bool below)
        {
            // Below, the anchors sit on the bottom edge, the pivot at the box's top and the offset
            // is -3, so the box hangs 3 units under the slot; above mirrors this with +3.
            box.anchorMin = new Vector2(0f, below ? 0f : 1f);
            box.anchorMax = new Vector2(1f, below ? 0f : 1f);
            box.pivot = new Vector2(0.5f, below ? 1f : 0f);
            box.anchoredPosition = new Vector2(0f, below ? -Gap : Gap);
        }
    }
}
