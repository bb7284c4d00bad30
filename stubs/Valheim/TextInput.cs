// Stand-in for the game's text input dialog: asked for a text (a sign's, for one), it shows its panel with the topic and
// a field holding the current text, focused; submitting hands the text to the asker and hides the panel.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Wake builds the panel, topic and input field as child objects in code; the asker is held until
/// submit or Hide clears it.
/// </summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public GameObject m_panel;
    public TMP_Text m_topic;
    public GUIFramework.GuiInputField m_inputField;
    public TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        m_panel = Child("panel", transform, 500f, 200f).gameObject;
        m_topic = Child("topic", m_panel.transform, 400f, 40f).gameObject.AddComponent<TextMeshProUGUI>();
        m_inputField = Child("InputField", m_panel.transform, 400f, 40f).gameObject.AddComponent<GUIFramework.GuiInputField>();
        m_inputField.textViewport = Child("Text Area", m_inputField.transform, 380f, 30f);
        m_inputField.textComponent = Child("Text", m_inputField.textViewport, 380f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
        m_inputField.onSubmit.AddListener(_ => OnEnter());
        m_panel.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static RectTransform Child(string name, Transform parent, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_visible = true;
        m_panel.SetActive(true);
        m_inputField.ActivateInputField();
    }

    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
        m_panel.SetActive(false);
    }
}
