// Stand-in for the game's chat window: its input field and whether it has the keyboard.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public TMPro.TMP_InputField m_input;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_focused || m_input != null && m_input.isFocused;
}
