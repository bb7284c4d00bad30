// Stand-in for the game's tab strip: tabs of a button and a page; selecting one shows its page and makes the
// other tabs' buttons clickable.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected;

    public void SetActiveTab(int index)
    {
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            Tab tab = m_tabs[i];
            if (tab.m_button != null) tab.m_button.interactable = i != index;
            if (tab.m_page != null) tab.m_page.gameObject.SetActive(i == index);
        }
        if (index >= 0 && index < m_tabs.Count) m_tabs[index].m_onClick?.Invoke();
    }
}
