// Stand-in for the game's popup dialog: visible or not.
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
