// Stand-in for the game's compendium: the texts a player has met (the active effects first), listed by topic.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Setup rebuilds the list: first the active effects' names, one per line, then each known text;
/// the stick moves m_selected within it.
/// </summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();
    public int m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        m_texts.Clear();
        var effects = new System.Text.StringBuilder();
        foreach (StatusEffect se in player.GetSEMan().GetStatusEffects()) effects.Append(se.m_name).Append('\n');
        m_texts.Add(new TextInfo("$inventory_activeeffects", effects.ToString()));
        foreach (KeyValuePair<string, string> known in player.m_knownTexts) m_texts.Add(new TextInfo(known.Key, known.Value));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepadInput()
    {
        if (!ZInput.IsGamepadActive() || m_texts.Count == 0) return;
        if (ZInput.GetButtonDown("JoyLStickDown")) m_selected = Mathf.Min(m_selected + 1, m_texts.Count - 1);
        if (ZInput.GetButtonDown("JoyLStickUp")) m_selected = Mathf.Max(m_selected - 1, 0);
    }

    public void Update() => UpdateGamepadInput();
    public void OnClose() => gameObject.SetActive(false);
}
