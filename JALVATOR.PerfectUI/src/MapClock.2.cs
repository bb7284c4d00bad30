/*
 * Shows the in-game day and clock time as a label in the bottom right of the minimap. Ensure
 * creates the single instance once the minimap's small root exists and the option is on. Remove
 * destroys it, and Refresh forces the next LateUpdate to rebuild the text. LateUpdate rewrites the
 * label only when the day or the minute changes, comparing against the cached _day and _minute.
 */
using TMPro;
using UnityEngine;

namespace JALVATOR.PerfectUI
{
    // Day and in-game time in the bottom right corner of the map, switched by MapClock.
    // MapLabel handles placement and text.
    internal sealed class MapClock : MonoBehaviour
    {
        private const string RootName = "JALVATOR_PerfectUI_MapClock";
        private static MapClock _instance;

        private MapLabel _label;
        /// <summary>
        /// -1 means nothing shown yet, so the first LateUpdate always writes the label.
        /// </summary>
        private int _day = -1, _minute = -1;

        internal static void Ensure()
        {
            if (_instance != null || !ModConfig.MapClock.Value) return;
            Minimap map = Minimap.instance;
            if (map == null || map.m_smallRoot == null) return;
            MapLabel label = MapLabel.Create(RootName, map, MapLabel.Corner.BottomRight);
            _instance = label.Rect.gameObject.AddComponent<MapClock>();
            _instance._label = label;
        }

        /// <summary>
        /// Resetting only _day is enough to fail the comparison, so the text is rebuilt with
        /// current settings.
        /// </summary>
        internal static void Refresh() { if (_instance != null) _instance._day = -1; }

        internal static void Remove()
        {
            if (_instance != null) Destroy(_instance.gameObject);
            _instance = null;
        }

        private void OnDestroy() { if (_instance == this) _instance = null; }

        private void LateUpdate()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null || _label == null) return;

            int day = env.GetDay();
            // Example: a fraction of 0.5 gives 720 minutes, shown as 12:00. The % 1440 folds a
            // fraction of 1.0 back to 0.
            int minute = Mathf.FloorToInt(env.GetDayFraction() * 24f * 60f) % 1440;
            if (day == _day && minute == _minute) return;
            _day = day;
            _minute = minute;

            string dayText = ModConfig.MapClockDay.Value ? Localization.instance.Localize("$msg_newday", day.ToString()) : "";
            string time = "";
            if (ModConfig.MapClockTime.Value)
            {
                int h = minute / 60, m = minute % 60;
                // In 12-hour form, h 0 becomes (0+11)%12+1 = 12 AM and h 13 becomes 1 PM.
                time = ModConfig.MapClock24h.Value ? h.ToString("00") + ":" + m.ToString("00")
                    : (h + 11) % 12 + 1 + ":" + m.ToString("00") + (h < 12 ? " AM" : " PM");
            }
            // The day and time are joined by two spaces only when both are present.
            _label.Set(dayText + (dayText.Length > 0 && time.Length > 0 ? "  " : "") + (time.Length > 0 ? "<color=#E9A53C>" + time + "</color>" : ""));
        }
    }
}
