// Stand-in for the ComfortMe mod: its plug-in under its guid with its on switch (off until the player turns it on),
// and, while on, its HUD line with the local player's comfort, written in the HUD's font, which it keeps in a static
// cache once taken.
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace ComfortMe
{
    [BepInPlugin("modauthor.comfortme", "ComfortMe", "1.0.0")]
    public class ComfortMe : BaseUnityPlugin
    {
        private ConfigEntry<bool> _enabled;

        private void Awake() => _enabled = Config.Bind("General", "Enabled", false, "Shows the comfort of where you stand.");

        private void Update()
        {
            if (Hud.instance == null) return;
            Transform line = Hud.instance.m_rootObject.transform.Find(HudUi.Name);
            if (_enabled.Value && line == null)
                new GameObject(HudUi.Name, typeof(RectTransform), typeof(HudUi)).transform.SetParent(Hud.instance.m_rootObject.transform, false);
            else if (!_enabled.Value && line != null)
                Destroy(line.gameObject);
        }
    }

    public class HudUi : MonoBehaviour
    {
        public const string Name = "ComfortMe_Comfort";
        private static TMP_FontAsset cachedFont;
        private TextMeshProUGUI _text;

        private void Awake() => _text = gameObject.AddComponent<TextMeshProUGUI>();

        private void Update()
        {
            if (cachedFont == null) cachedFont = Hud.instance.m_hoverName.font;
            _text.font = cachedFont;
            _text.text = Player.m_localPlayer != null ? "Comfort " + Player.m_localPlayer.GetComfortLevel() : "";
        }
    }
}
