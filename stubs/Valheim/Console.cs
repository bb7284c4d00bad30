// Stand-in for the game's command console: visible or not, and its input field.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    public TMPro.TMP_InputField m_input;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
