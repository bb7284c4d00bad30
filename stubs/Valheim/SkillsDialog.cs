// Stand-in for the game's skills window: a row per learnt skill with its level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();

    public void Awake()
    {
        var frame = new GameObject("SkillsFrame", typeof(RectTransform));
        frame.transform.SetParent(transform, false);
        var topic = new GameObject("topic", typeof(RectTransform));
        topic.transform.SetParent(frame.transform, false);
        topic.AddComponent<TextMeshProUGUI>().text = "$skills_title";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        // Each row holds only the localized skill name and whole level, without the level bars the
        // game's window shows.
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            var row = new GameObject(skill.m_info.m_skill.ToString(), typeof(RectTransform));
            row.transform.SetParent(transform.Find("SkillsFrame"), false);
            row.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower()) + " " + (int)skill.m_level;
            m_elements.Add(row);
        }
    }

    public void OnClose() => gameObject.SetActive(false);
}
