using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALVATOR.PerfectUI {
  // A minimap corner label for the day and the time of day, read from EnvMan.
  internal sealed class MapClock : MonoBehaviour {
    const string RootName = "JALVATOR_PerfectUI_MapClock";

    static MapClock _instance;
    MapLabel _label;
    int _day = -1;
    int _minute = -1;

    internal static void Ensure() {
      // At most one label exists. Nothing is built while the clock is turned off.
      if (_instance != null || !ModConfig.MapClock.Value) return;
      Minimap minimap = Minimap.instance;
      // Nothing is built until the minimap's small root exists, so a later call can create it.
      if (minimap == null || minimap.m_smallRoot == null) return;
      MapLabel label = MapLabel.Create(RootName, minimap, MapLabel.Corner.BottomRight);
      _instance = label.Rect.gameObject.AddComponent<MapClock>();
      _instance._label = label;
    }

    // A config change of the clock settings refreshes right away, without waiting for the
    // next minute to pass.
    internal static void Refresh() {
      // The day is never -1, so the next LateUpdate rebuilds the text.
      if (_instance != null) _instance._day = -1;
    }

    internal static void Remove() {
      // Destroy takes effect later, so the static is cleared now to let Ensure build a new label.
      if (_instance != null) Object.Destroy(_instance.gameObject);
      _instance = null;
    }

    /// <summary>
    /// If the label is destroyed along with the minimap, Ensure can build a fresh one.
    /// </summary>
    void OnDestroy() { if (_instance == this) _instance = null; }

    void LateUpdate() {
      EnvMan env = EnvMan.instance;
      if (env == null || ZNet.instance == null || _label == null) return;

      int day = env.GetDay();
      // A day fraction of 0.5 gives minute 720, which is 12:00. A fraction of 1.0 would give 1440,
      // and the % wraps it to 0.
      int minute = Mathf.FloorToInt(env.GetDayFraction() * 24f * 60f) % 1440;
      // The text is rebuilt only when the shown day or minute changes.
      if (day == _day && minute == _minute) return;
      _day = day;
      _minute = minute;

      string dayText = ModConfig.MapClockDay.Value ? Localization.instance.Localize("$msg_newday", day.ToString()) : "";
      string time = "";
      if (ModConfig.MapClockTime.Value) {
        int hour = minute / 60;
        int hourMinute = minute % 60;
        // In 12-hour form, hour 0 shows as 12 AM, hour 12 as 12 PM and hour 13 as 1 PM.
        time = ModConfig.MapClock24h.Value
            ? hour.ToString("00") + ":" + hourMinute.ToString("00")
            : ((hour + 11) % 12 + 1) + ":" + hourMinute.ToString("00") + (hour < 12 ? " AM" : " PM");
      }
      // The time is tinted; the day stays white
      _label.Set(dayText + (dayText.Length > 0 && time.Length > 0 ? "  " : "")
          + (time.Length > 0 ? "<color=#E9A53C>" + time + "</color>" : ""));
    }
  }
}
