// Stand-in for the game's popup dialog: visible or not, and the words of its buttons.
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public bool m_visible;
    public string yesText = "$menu_yes";
    public string noText = "$menu_no";
    public string okText = "$menu_ok";
    public string cancelText = "$menu_cancel";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
